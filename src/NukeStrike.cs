/*
 * Stages a one-pass nuclear bomber strike as a per-frame state machine held in static fields, so
 * only one strike can run at a time. Begin, or BeginCosmetic on clients, fixes a ground target and
 * flight direction, starts a siren and spawns three bombers. Tick then moves the bombers and
 * releases one bomb from the lead when it is close enough. The bomb is steered to an airburst
 * point, and the detonation starts a flash, a dust ring, a player shake and distance-staggered
 * kills of living Tripods. Finish ends the strike 40 s after detonation, on any exception, or when
 * the bomber mesh is missing. Cosmetic runs queue no victims and skip Main.OnNukeDetonated.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Tripod_invasion
{
    /// <summary>
    /// B-52 nuclear strike: three bombers make a single pass, the lead drops one
    /// free-fall bomb that detonates above the target, followed by a bright flash,
    /// an expanding shockwave and fallout.
    /// </summary>
    public static class NukeStrike
    {
        public static float BomberAltitude = 420f;   // m
        /// <summary>
        /// With the defaults, the lead covers 115 × 16 = 1840 m from its start point to directly
        /// over the target.
        /// </summary>
        public static float BomberSpeed = 115f;      // m/s (~415 km/h)
        public static float BomberLength = 48f;      // m
        public static float SecondsToTarget = 16f;   // how far off the target the B-52 flies its pass
        /// <summary>
        /// The bomb is steered to this point above the ground target and explodes as soon as it
        /// drops below it.
        /// </summary>
        public static float AirburstHeight = 120f;   // detonates this far above the target spot
        /// <summary>
        /// Sets how fast the dust ring spreads, the player shake delay and each Tripod's kill
        /// delay.
        /// </summary>
        public static float ShockwaveSpeed = 160f;   // visible expanding dust ring
        /// <summary>
        /// Applies only on the host in Begin; client replays use the host's target as sent.
        /// </summary>
        public static float MinDistanceFromPlayer = 450f;
        /// <summary>
        /// Passed to MovieFX.FalloutAsh at detonation.
        /// </summary>
        public static float FalloutSeconds = 90f;

        static bool _active;
        /// <summary>
        /// Seconds since the strike began; all timings below are measured against it.
        /// </summary>
        static float _t;
        static Vector3 _target, _dir;
        /// <summary>
        /// Ground height under the target, found by raycast, with the target's own y as fallback.
        /// </summary>
        static float _groundY;
        /// <summary>
        /// Phase flags: the bomb is released once, then detonated once.
        /// </summary>
        static bool _released, _detonated;
        static GameObject _bomb;
        /// <summary>
        /// The bomb is simulated by hand in TickBomb; it has no physics body.
        /// </summary>
        static Vector3 _bombPos, _bombVel;
        /// <summary>
        /// Value of _t at detonation, used for the aftermath timings and the 40 s finish.
        /// </summary>
        static float _detonateT;
        static GameObject _siren, _flashGo;
        static Light _flash;
        /// <summary>
        /// _shockRadius grows with time after detonation; _shockEmitT counts down between dust-ring
        /// bursts.
        /// </summary>
        static float _shockRadius, _shockEmitT;
        static bool _playerShaken;
        static Mesh _bombMesh;
        static bool _cosmetic;       // client replay: visuals/audio only, no damage
        static Material _bombMat;

        static readonly List<Bomber> _bombers = new List<Bomber>();
        /// <summary>
        /// Parallel to _victimTimes: entry i is killed once _t reaches _victimTimes[i]. The two
        /// lists must be added to and removed from together.
        /// </summary>
        static readonly List<TripodController> _victims = new List<TripodController>();
        static readonly List<float> _victimTimes = new List<float>();

        public static bool IsActive => _active;

        /// <summary>Client replay of a nuke the host is running.</summary>
        public static void BeginCosmetic(Vector3 target, Vector3 dir)
        {
            // Ignores a replay while any strike is running.
            if (_active) return;
            _target = target;
            // Casts down from 500 m above across all layers, ignoring triggers, so the target sits
            // on the terrain surface.
            _groundY = Physics.Raycast(new Vector3(target.x, target.y + 500f, target.z),
                Vector3.down, out RaycastHit gh, 2000f, -1, QueryTriggerInteraction.Ignore)
                ? gh.point.y : target.y;
            _target.y = _groundY;
            // A near-zero direction from the host falls back to world forward; otherwise only its
            // horizontal part is kept.
            _dir = dir.sqrMagnitude > 0.01f ? new Vector3(dir.x, 0, dir.z).normalized : Vector3.forward;
            _t = 0f;
            _playerShaken = _detonated = _released = false;
            _victims.Clear(); _victimTimes.Clear();
            // Marks the replay visual-only, which Detonate checks before queuing victims or
            // reporting the detonation.
            _cosmetic = true;
            _active = true;
            PlaySiren();
            SpawnBombers();
        }

        /// <summary>Aims the strike at the Tripods' current position and sends it.</summary>
        public static bool Begin()
        {
            // Refuses a second strike while one is active, because all strike state is shared.
            if (_active) { MelonLoader.MelonLogger.Msg("[NukeStrike] A strike is already on its way."); return false; }

            // Aim at the centroid of living Tripods, not at any one of them.
            Vector3 centroid = Vector3.zero;
            int n = 0;
            for (int i = 0; i < Main.ActiveTripods.Count; i++)
            {
                TripodController t = Main.ActiveTripods[i];
                if (t == null || t.IsDead) continue;
                centroid += t.GroundPosition;
                n++;
            }
            if (n == 0) { MelonLoader.MelonLogger.Warning("[NukeStrike] There are no Tripods to strike."); return false; }
            // The average ground position of all living Tripods; dead or destroyed entries are
            // skipped.
            _target = centroid / n;

            // Never bomb the player. Push the target away if it landed too close.
            bool hasHead = ExplosionVFX.TryGetPlayerHead(out Vector3 head);
            if (hasHead)
            {
                Vector3 away = new Vector3(_target.x - head.x, 0, _target.z - head.z);
                // Only horizontal distance counts. For example, a centroid 200 m east of the
                // player moves to 450 m east, keeping its height.
                if (away.magnitude < MinDistanceFromPlayer)
                {
                    // If the centroid is almost under the player, the push uses world forward.
                    Vector3 from = away.sqrMagnitude > 1f ? away.normalized : Vector3.forward;
                    _target = new Vector3(head.x, _target.y, head.z) + from * MinDistanceFromPlayer;
                }
            }

            _groundY = Physics.Raycast(new Vector3(_target.x, _target.y + 500f, _target.z),
                Vector3.down, out RaycastHit hit, 2000f, -1, QueryTriggerInteraction.Ignore)
                ? hit.point.y : _target.y;
            _target.y = _groundY;

            // The B-52s fly along the line from the player to the target.
            Vector3 flat = hasHead
                ? new Vector3(_target.x - head.x, 0, _target.z - head.z) : Vector3.forward;
            // Because of the push above, the target is normally 450 m or more from the player, so
            // the player-to-target line is long enough to normalise.
            _dir = flat.sqrMagnitude > 1f ? flat.normalized : Vector3.forward;

            _t = 0f;
            _released = _detonated = _playerShaken = false;
            _victims.Clear(); _victimTimes.Clear();
            _cosmetic = false;
            _active = true;

            // Broadcast before the bombers are spawned, with the final ground-snapped target and
            // direction.
            NetSync.OnNuke(_target, _dir);
            PlaySiren();
            SpawnBombers();
            // SpawnBombers calls Finish when the mesh is missing, which clears _active, so Begin
            // reports failure.
            if (!_active) return false;
            MelonLoader.MelonLogger.Msg("[NukeStrike] B-52 nuclear strike inbound. Take cover.");
            return true;
        }

        static void PlaySiren()
        {
            AudioClip clip = AssetLoader.GetClip("siren");
            // With no siren clip there is no siren object, and the fade and cleanup code skip it.
            if (clip == null) return;
            _siren = new GameObject("NukeSiren");
            Object.DontDestroyOnLoad(_siren);
            var a = _siren.AddComponent<AudioSource>();
            // spatialBlend 0 makes the siren non-positional, so it plays at the same level
            // wherever the player is.
            a.clip = clip; a.loop = true; a.spatialBlend = 0f; a.volume = 0.55f;
            a.Play();
        }

        static void SpawnBombers()
        {
            Mesh mesh = AssetLoader.GetAircraftMesh(AircraftKind.B52, BomberLength);
            if (mesh == null)
            {
                MelonLoader.MelonLogger.Warning("[NukeStrike] B-52 mesh unavailable; strike called off.");
                Finish();
                return;
            }
            var mats = AssetLoader.GetMaterialsFor(mesh, new Color(0.30f, 0.32f, 0.31f), "B52", false);

            Vector3 right = Vector3.Cross(Vector3.up, _dir).normalized;
            // Start point for the lead: 420 m up and 1840 m back along the flight line (115 m/s ×
            // 16 s).
            Vector3 approach = _target + Vector3.up * BomberAltitude - _dir * (BomberSpeed * SecondsToTarget);

            // Three B-52s in a shallow stagger.
            Vector3[] offsets = {
                Vector3.zero,
                -right * 70f - _dir * 80f + Vector3.up * 12f,
                 right * 70f - _dir * 80f + Vector3.up * 12f
            };
            Bounds b = mesh.bounds;
            for (int i = 0; i < offsets.Length; i++)
            {
                var go = new GameObject("B52_" + i);
                Object.DontDestroyOnLoad(go);
                go.transform.position = approach + offsets[i];
                go.transform.rotation = Quaternion.LookRotation(_dir);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterials = mats;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

                var a = go.AddComponent<AudioSource>();
                a.clip = AssetLoader.GetClip("b52flyover");
                a.loop = true; a.spatialBlend = 1f; a.rolloffMode = AudioRolloffMode.Logarithmic;
                a.minDistance = 350f; a.maxDistance = 5000f; a.dopplerLevel = 0f;
                // Pitches of 0.9, 0.95 and 1.0 keep the three engine loops from matching exactly.
                a.volume = 0.8f; a.pitch = 0.9f + 0.05f * i;
                if (a.clip != null) a.Play();

                // Engine positions the contrails are emitted from.
                float span = b.size.x;
                // Engine points are in the mesh's local space, taken from its bounds: two on each
                // wing at 18% and 32% of the span, slightly below centre and toward the rear.
                // TickBombers moves them into world space each burst.
                Vector3[] engines = {
                    new Vector3(-span * 0.18f, b.center.y - b.size.y * 0.1f, b.center.z - b.size.z * 0.05f),
                    new Vector3(-span * 0.32f, b.center.y - b.size.y * 0.1f, b.center.z - b.size.z * 0.12f),
                    new Vector3( span * 0.18f, b.center.y - b.size.y * 0.1f, b.center.z - b.size.z * 0.05f),
                    new Vector3( span * 0.32f, b.center.y - b.size.y * 0.1f, b.center.z - b.size.z * 0.12f)
                };
                // ContrailT starts at 0, so each bomber emits contrails on its first tick.
                _bombers.Add(new Bomber
                {
                    Go = go, Start = go.transform.position, Engines = engines
                });
            }
        }

        // ============================================================ update
        public static void Tick(float dt)
        {
            if (!_active) return;
            try
            {
                // Order matters: bombers move and may release the bomb, the bomb then moves and
                // may detonate, and only after that does the aftermath run.
                _t += dt;
                TickBombers(dt);
                TickBomb(dt);
                if (_detonated) TickAftermath(dt);
                // Wrap up 40 s after detonation.
                if (_detonated && _t > _detonateT + 40f) Finish();
            }
            catch (System.Exception e) { MelonLoader.MelonLogger.Error("[NukeStrike] " + e); Finish(); }
        }

        static void TickBombers(float dt)
        {
            for (int i = 0; i < _bombers.Count; i++)
            {
                Bomber b = _bombers[i];
                if (b.Go == null) continue;
                // Position is computed from the start point and elapsed time, not from the last
                // frame, so errors do not build up.
                Vector3 p = b.Start + _dir * (BomberSpeed * _t);
                b.Go.transform.position = p;
                // Adds a gentle roll of up to 1.5° with a period of about 21 s (2π / 0.3). The
                // per-aircraft phase offset of i radians keeps the bombers out of step.
                b.Go.transform.rotation = Quaternion.LookRotation(_dir) *
                                          Quaternion.Euler(0f, 0f, 1.5f * Mathf.Sin(_t * 0.3f + i));
                // Every 0.07 s, each engine emits a contrail puff 6 m behind it.
                b.ContrailT -= dt;
                if (b.ContrailT <= 0f)
                {
                    b.ContrailT = 0.07f;
                    for (int e = 0; e < b.Engines.Length; e++)
                        BattleFX.Contrail(b.Go.transform.TransformPoint(b.Engines[e]) - _dir * 6f);
                }
            }

            // Release the bomb from the LEAD aircraft only, and only once, when the
            // remaining distance along the flight line is short enough for the fall.
            if (!_released && _bombers.Count > 0 && _bombers[0].Go != null)
            {
                Vector3 lead = _bombers[0].Go.transform.position;
                // Free fall from BomberAltitude to the airburst height.
                float dropHeight = BomberAltitude - AirburstHeight;
                // With the defaults, the drop is 300 m, so sqrt(600 / 9.81) ≈ 7.8 s, padded by
                // 1.25 to ≈ 9.8 s.
                float fallTime = Mathf.Sqrt(2f * dropHeight / 9.81f) * 1.25f;
                // Release when the target is roughly ahead along the flight line.
                Vector3 toTarget = new Vector3(_target.x - lead.x, 0, _target.z - lead.z);
                float along = Vector3.Dot(toTarget, _dir);
                // The release threshold is 115 × 9.8 × 0.6 ≈ 675 m ahead. The lead starts 1840 m
                // back, so it releases at about 10.1 s.
                if (along <= BomberSpeed * fallTime * 0.6f)
                    ReleaseBomb(lead);
            }

            // After 16 × 2.6 = 41.6 s, the bombers are removed, which is well past release.
            if (_t > SecondsToTarget * 2.6f)
            {
                for (int i = 0; i < _bombers.Count; i++)
                    if (_bombers[i].Go != null) Object.Destroy(_bombers[i].Go);
                _bombers.Clear();
            }
        }

        static void ReleaseBomb(Vector3 lead)
        {
            // Set first so the release cannot repeat, even if the setup below throws.
            _released = true;
            // The capsule mesh is taken from a temporary primitive once and cached; the primitive
            // itself is destroyed.
            if (_bombMesh == null)
            {
                GameObject capsule = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                _bombMesh = capsule.GetComponent<MeshFilter>().sharedMesh;
                Object.Destroy(capsule);
            }
            if (_bombMat == null)
            {
                _bombMat = AssetLoader.CreateSafeMaterial(null,
                    new Color(0.15f, 0.15f, 0.16f), "NukeBomb_Mat");
                // HideAndDontSave keeps the cached material from being unloaded with a scene.
                if (_bombMat != null) _bombMat.hideFlags = HideFlags.HideAndDontSave;
            }

            _bomb = new GameObject("NuclearBomb");
            Object.DontDestroyOnLoad(_bomb);
            _bombPos = lead + Vector3.down * 4f;
            // Along with the spawn point 4 m below the lead, the bomb first moves with the bomber
            // and then falls away.
            _bombVel = _dir * BomberSpeed;   // inherits the aircraft's forward speed
            _bomb.transform.position = _bombPos;
            _bomb.transform.localScale = new Vector3(1.1f, 2.4f, 1.1f);
            _bomb.AddComponent<MeshFilter>().sharedMesh = _bombMesh;
            var mr = _bomb.AddComponent<MeshRenderer>();
            mr.sharedMaterial = _bombMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            AudioClip hiss = AssetLoader.GetClip("hiss");
            if (hiss != null)
            {
                var a = _bomb.AddComponent<AudioSource>();
                a.clip = hiss; a.loop = true; a.spatialBlend = 1f; a.rolloffMode = AudioRolloffMode.Logarithmic;
                a.minDistance = 120f; a.maxDistance = 3000f; a.dopplerLevel = 0f;
                a.pitch = 1.5f; a.Play();
            }
            MelonLoader.MelonLogger.Msg("[NukeStrike] Bomb released.");
        }

        static void TickBomb(float dt)
        {
            if (!_released || _detonated || _bomb == null) return;
            // Gravity first, then a drag that scales velocity by 1 - 0.08·dt, about 8% per second.
            _bombVel += Vector3.down * 9.81f * dt;
            _bombVel *= 1f - 0.08f * dt;   // small drag - this is not a bullet

            // Steer gently toward the pre-set airburst point instead of the ground, so
            // it detonates in the air even if release timing is off by a second or two.
            Vector3 aim = _target + Vector3.up * AirburstHeight;
            // Height left above the burst point, clamped to at least 1 m so the time estimate
            // below stays positive.
            float fall = Mathf.Max(1f, _bombPos.y - aim.y);
            // Free-fall time estimate. Just after release, about 296 m remain, giving sqrt(592 /
            // 9.81) + 0.1 ≈ 7.9 s.
            float tLeft = Mathf.Sqrt(2f * fall / 9.81f) + 0.1f;
            // The wanted horizontal speed covers the remaining gap in tLeft. For example, 675 m /
            // 7.9 s ≈ 86 m/s, so the 115 m/s bomb slows down. The vertical speed is left as it is.
            Vector3 want = new Vector3((aim.x - _bombPos.x) / tLeft, _bombVel.y,
                                       (aim.z - _bombPos.z) / tLeft);
            // Velocity changes by at most 30 m/s per second, so the correction stays gradual.
            _bombVel = Vector3.MoveTowards(_bombVel, want, 30f * dt);

            _bombPos += _bombVel * dt;
            _bomb.transform.position = _bombPos;
            // Turns the capsule's long axis to lie along the direction of travel.
            _bomb.transform.rotation = Quaternion.FromToRotation(Vector3.up, -_bombVel.normalized);

            // Hiss pitch drops as the bomb nears the burst height.
            AudioSource a = _bomb.GetComponent<AudioSource>();
            if (a != null)
                a.pitch = Mathf.Lerp(0.7f, 1.5f,
                    Mathf.Clamp01((_bombPos.y - aim.y) / Mathf.Max(1f, BomberAltitude - AirburstHeight)));

            // Detonates at the bomb's actual position, which may be off the target if steering did
            // not fully correct it.
            if (_bombPos.y <= aim.y) Detonate(_bombPos);
        }

        static void Detonate(Vector3 p)
        {
            _detonated = true;
            _detonateT = _t;
            // The bomb reference is cleared so TickBomb stops at once.
            if (_bomb != null) Object.Destroy(_bomb);
            _bomb = null;

            ExplosionVFX.SpawnMicroNuke(p, 3f, _groundY);

            // One-shot bright flash.
            _flashGo = new GameObject("NukeFlash");
            Object.DontDestroyOnLoad(_flashGo);
            _flashGo.transform.position = p + Vector3.up * 40f;
            _flash = _flashGo.AddComponent<Light>();
            _flash.type = LightType.Point;
            _flash.range = 4000f;
            _flash.color = new Color(1f, 0.95f, 0.85f);
            // Intensity 40 decays in TickAftermath as 40·e^(-1.4·t), about 9.9 after 1 s.
            _flash.intensity = 40f;
            _flash.shadows = LightShadows.None;

            ExplosionVFX.ShakeFromDistance(p, 6000f, 0.6f, 1.2f);
            ExplosionVFX.PulseControllers(0.7f, 0.5f);

            // Queue every living Tripod, staggered by distance so the ring looks
            // like it goes outward rather than everything vanishing at once.
            Vector3 flat = new Vector3(p.x, _groundY, p.z);
            // The !_cosmetic condition keeps client replays from queuing any victims; their
            // Tripods die through host messages.
            for (int i = 0; i < Main.ActiveTripods.Count && !_cosmetic; i++)
            {
                TripodController t = Main.ActiveTripods[i];
                if (t == null || t.IsDead) continue;
                float d = Vector3.Distance(new Vector3(t.GroundPosition.x, 0, t.GroundPosition.z),
                    new Vector3(flat.x, 0, flat.z));
                _victims.Add(t);
                // The kill delay is horizontal distance over the shockwave speed. For example, a
                // Tripod 800 m away dies 800 / 160 = 5 s after detonation.
                _victimTimes.Add(_t + d / ShockwaveSpeed);
            }
            _shockRadius = 0f;
            MovieFX.FalloutAsh(FalloutSeconds);
            // Only a real strike reports its detonation to Main.
            if (!_cosmetic) Main.OnNukeDetonated();
            MelonLoader.MelonLogger.Msg("[NukeStrike] Detonation. " + _victims.Count + " Tripod(s) caught in the blast.");
        }

        static void TickAftermath(float dt)
        {
            float since = _t - _detonateT;

            if (_flash != null)
            {
                _flash.intensity = 40f * Mathf.Exp(-since * 1.4f);
                // After 6 s the flash is at about 40·e^(-8.4) ≈ 0.01, and the light object is
                // destroyed.
                if (since > 6f) { Object.Destroy(_flashGo); _flash = null; _flashGo = null; }
            }

            // Expanding dust ring as the shockwave travels outward, fading by 9s.
            Vector3 center = new Vector3(_target.x, _groundY, _target.z);
            // The ring stops growing at 9 × 160 = 1440 m. After that, _shockRadius keeps its last
            // value.
            if (since < 9f)
            {
                _shockRadius = since * ShockwaveSpeed;
                _shockEmitT -= dt;
                if (_shockEmitT <= 0f)
                {
                    _shockEmitT = 0.2f;
                    // A random angle offset of less than one step turns each burst of 10 points,
                    // so the bursts do not form fixed spokes.
                    float off = Random.Range(0f, 1f);
                    for (int i = 0; i < 10; i++)
                    {
                        float ang = (i + off) / 10f * Mathf.PI * 2f;
                        Vector3 p = center + new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)) * _shockRadius;
                        // Each point is dropped onto the ground below it; if the ray misses, the
                        // point stays at the target's ground height.
                        if (Physics.Raycast(new Vector3(p.x, _groundY + 200f, p.z), Vector3.down,
                                out RaycastHit h, 600f, -1, QueryTriggerInteraction.Ignore))
                            p.y = h.point.y;
                        BattleFX.DustRing(p, 22f);
                    }
                }
            }

            // Player reaction waits for the wave to actually arrive at their distance,
            // not a fixed timer, so being farther away delays the shake.
            if (!_playerShaken && ExplosionVFX.TryGetPlayerHead(out Vector3 head))
            {
                float dist = Vector3.Distance(new Vector3(head.x, 0, head.z), new Vector3(center.x, 0, center.z));
                // Since the radius stops at about 1440 m, only a player within that distance gets
                // this reaction, and at most once.
                if (_shockRadius >= dist)
                {
                    _playerShaken = true;
                    ExplosionVFX.ShakeFromDistance(head, 10f, 1f, 2.5f);
                    ExplosionVFX.PulseControllers(1f, 1.5f);
                }
            }

            // The loop runs backwards so RemoveAt does not skip the entry after a removed one.
            for (int i = _victims.Count - 1; i >= 0; i--)
            {
                if (_t < _victimTimes[i]) continue;
                TripodController t = _victims[i];
                // The queued Tripod may have died meanwhile; its entry is removed either way.
                if (t != null && !t.IsDead) t.KillByBlast(center);
                _victims.RemoveAt(i); _victimTimes.RemoveAt(i);
            }

            // After 4 s, the siren volume falls by 0.15 per second. From 0.55 it reaches 0.01 in
            // about 3.6 s, and the siren is destroyed.
            if (_siren != null && since > 4f)
            {
                AudioSource a = _siren.GetComponent<AudioSource>();
                if (a != null) a.volume = Mathf.Max(0f, a.volume - dt * 0.15f);
                if (a == null || a.volume <= 0.01f) { Object.Destroy(_siren); _siren = null; }
            }
        }

        /// <summary>Kills any Tripods still waiting for the blast and cleans up.</summary>
        static void Finish()
        {
            // Any Tripod still waiting for the ring dies at once, so an early finish (40 s timeout
            // or exception) spares none.
            for (int i = 0; i < _victims.Count; i++)
                if (_victims[i] != null && !_victims[i].IsDead) _victims[i].KillByBlast(_target);
            _victims.Clear(); _victimTimes.Clear();
            DestroyObjects();
            _active = false;
        }

        public static void ClearAll()
        {
            // Unlike Finish, this drops queued victims without killing them and resets the phase
            // flags.
            _victims.Clear(); _victimTimes.Clear();
            DestroyObjects();
            _active = false; _released = _detonated = false;
        }

        /// <summary>
        /// Shared teardown for every created object. Each is marked DontDestroyOnLoad and survives
        /// scene loads until this runs.
        /// </summary>
        static void DestroyObjects()
        {
            for (int i = 0; i < _bombers.Count; i++)
                if (_bombers[i].Go != null) Object.Destroy(_bombers[i].Go);
            _bombers.Clear();
            if (_bomb != null) Object.Destroy(_bomb);
            if (_siren != null) Object.Destroy(_siren);
            if (_flashGo != null) Object.Destroy(_flashGo);
            _flashGo = _siren = _bomb = null; _flash = null;
        }

        /// <summary>
        /// Per-aircraft state: Start is the spawn point that TickBombers measures from, and
        /// ContrailT counts down to the next contrail puff.
        /// </summary>
        class Bomber
        {
            public GameObject Go;
            public Vector3 Start;
            public float ContrailT;
            public Vector3[] Engines;
        }
    }
}
