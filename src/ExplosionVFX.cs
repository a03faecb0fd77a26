/*
 * Builds procedural explosion effects for a MelonLoader mod. Each ExplosionVFX component owns
 * pooled sphere and cube particles, LineRenderer shockwave rings, two point lights and an
 * AudioSource, and when it starts it also pulses the XR controllers and pushes nearby rigidbodies.
 * The static spawn methods clamp their inputs and may ask a Marrow spawn path, reached by
 * reflection through MarrowBridge, to place a crate by barcode. They then call Create or
 * BeginSparks, which register the component in Active or _sparkList. Each frame, TickAll or
 * Unity's Update drives ManualUpdate, which advances the emission schedule, particles, rings and
 * lights, and calls Finish once everything has run out. Particle objects outlive scenes and are
 * reused, so every effect hands them back through Finish, including from OnDestroy.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using MelonLoader;
using UnityEngine;
using UnityEngine.XR;

namespace Tripod_invasion
{
    /// <summary>
    /// Instances are only built by Create and SpawnImpactSparks, which add the component to a fresh
    /// GameObject and call Begin or BeginSparks at once. A component added any other way keeps zero
    /// schedule, audio and particle state, so its first ManualUpdate finishes and destroys it.
    /// </summary>
    public class ExplosionVFX : MonoBehaviour
    {
        /// <summary>
        /// Crate barcodes handed to SpawnCustomBarcode: SpawnAt uses the first alongside the
        /// built-in blast, and SpawnMicroNuke uses the second alongside the nuke visuals.
        /// </summary>
        public const string BarcodeSmall = "BaBaCorp.MiscExplosiveDevices.Spawnable.ExplosionSmallBigDamage";
        public const string BarcodeNuke = "BaBaCorp.MiscExplosiveDevices.Spawnable.ExplosionMicroNuke";

        // ======================================================================= settings
        public static float QualityScale = 1f;            // global particle multiplier
        public static bool  UseBaBaCorp = true;           // try real BaBaCorp barcodes
        public static bool  PropForceEnabled = true;      // RigidBody.AddExplosionForce on nearby props
        public static bool  HapticsEnabled = true;
        public static bool  SoundDelayEnabled = true;     // modest sound-speed delay
        public static bool  Verbose = false;
        /// <summary>
        /// Create evicts the oldest entries of Active until fewer than this many remain before it
        /// adds a new one. A value of zero or below still lets one effect exist, because the
        /// eviction loop stops once Active is empty.
        /// </summary>
        public static int   MaxConcurrent = 10;
        /// <summary>
        /// Checked by ConsumeBarcodeBudget over a sliding one-second window. The budget is spent
        /// before the crate-missing check and the spawn attempts, so refused or failed spawns still
        /// count against it.
        /// </summary>
        public static int   MaxBarcodeSpawnsPerSecond = 6; // rate limit for real prop spawns
        /// <summary>
        /// ApplyBlastForce skips bodies heavier than this; a body of exactly this mass is still
        /// pushed.
        /// </summary>
        public static float MaxPropMass = 150f;           // skip huge objects

        /// <summary>
        /// Full explosions in creation order, so index 0 is always the oldest, which Create evicts
        /// first. TickAll and ClearAll walk it backwards because ManualUpdate and Finish can remove
        /// the current entry.
        /// </summary>
        public static readonly List<ExplosionVFX> Active = new List<ExplosionVFX>();
        /// <summary>
        /// Live spark bursts, ticked together with Active but counted apart, so impact sparks never
        /// evict full explosions. SpawnImpactSparks refuses new bursts once MaxSparkBursts are
        /// live.
        /// </summary>
        private static readonly List<ExplosionVFX> _sparkList = new List<ExplosionVFX>();
        public static int MaxSparkBursts = 24;
        /// <summary>
        /// Inactive particle objects, split by mesh because a pooled particle keeps the mesh it was
        /// built with. RentParticle draws from the pool matching the requested shape, and
        /// ReturnParticle pushes back according to Particle.IsCube.
        /// </summary>
        private static readonly Stack<Particle> _spherePool = new Stack<Particle>();
        private static readonly Stack<Particle> _cubePool = new Stack<Particle>();
        /// <summary>
        /// Shader property ID for _Color, looked up lazily on the first ApplyVisual; -1 means it
        /// has not been resolved yet.
        /// </summary>
        private static int _colorId = -1;

        // ======================================================================= instance state

        private float _age;
        /// <summary>
        /// Blast radius in world units after the callers' clamping. Almost every size, speed and
        /// count in the build methods scales with it, and spark bursts fix it at 1.
        /// </summary>
        private float _radius;
        private float _lifetime;
        /// <summary>
        /// Age at which the sound has finished, set by SetupAudio to delay plus clip length plus
        /// 0.3. It stays 0 when no clip exists.
        /// </summary>
        private float _audioEnd;
        /// <summary>
        /// Age before which ManualUpdate will not finish the effect, so the queued smoke, stem and
        /// cap emissions get their turn even while no particle is alive.
        /// </summary>
        private float _scheduleEnd;
        private bool _nuke;
        private bool _hasGround;
        /// <summary>
        /// Set once by Finish. Every later Finish or ManualUpdate call returns early, and TickAll
        /// drops the entry.
        /// </summary>
        private bool _dead;
        private bool _capDone;
        /// <summary>
        /// Height of the surface below the origin. It only has meaning when _hasGround is true, and
        /// it is copied into each emitted particle for its floor clamp.
        /// </summary>
        private float _groundY;
        private Vector3 _origin;
        private bool _isSparkBurst;

        private Light _flash;
        private Light _glow;
        /// <summary>
        /// _flashIntensity and _glowIntensity are the starting values that UpdateLights decays
        /// from; _flashDecay is the flash's exponential rate per second.
        /// </summary>
        private float _flashIntensity;
        private float _flashDecay;
        private float _glowIntensity;

        /// <summary>
        /// Remaining queued smoke and stem puffs. UpdateSchedule counts them down each time the
        /// matching timer, reduced by dt and refilled by the interval, reaches zero or below.
        /// </summary>
        private int _smokeLeft;
        private int _stemLeft;
        private float _smokeTimer;
        private float _smokeInterval;
        private float _stemTimer;
        private float _stemInterval;
        /// <summary>
        /// _capTime is the age at which the nuke's mushroom cap is emitted, once. _stemSpeed is the
        /// stem's rise speed and also sets the cap's height.
        /// </summary>
        private float _capTime;
        private float _stemSpeed;

        /// <summary>
        /// Particles currently rented by this effect; UpdateParticles and Finish are what hand them
        /// back to the pools.
        /// </summary>
        private List<Particle> _particles = new List<Particle>();
        private List<Ring> _rings = new List<Ring>();

        /// <summary>
        /// Pointer constructor needed by a MonoBehaviour injected into IL2CPP; the runtime uses it
        /// when AddComponent creates the component.
        /// </summary>
        public ExplosionVFX(IntPtr ptr) : base(ptr) { }

        // ======================================================================= spawn API

        public static void SpawnAt(Vector3 position, float radius, float groundY = float.NaN)
        {
            // The radius is clamped to 0.5..120 before the crate scale is derived. Radius 12 gives
            // a crate scale of clamp(12 / 6, 0.5, 3) = 2, and radius 30 is capped at 3.
            radius = Mathf.Clamp(radius, 0.5f, 120f);
            if (UseBaBaCorp)
                SpawnCustomBarcode(BarcodeSmall, position, Mathf.Clamp(radius / 6f, 0.5f, 3f));
            // The built-in effect is spawned whether or not the crate spawn succeeded. Spawn
            // clamps the radius again, which changes nothing here.
            Spawn(position, radius, groundY);
        }

        /// <summary>
        /// Built-in effect only, with no crate spawn. A groundY of NaN makes Begin probe for ground
        /// with a raycast instead.
        /// </summary>
        public static void Spawn(Vector3 position, float radius, float groundY = float.NaN)
        {
            radius = Mathf.Clamp(radius, 0.5f, 120f);
            Create(position, radius, false, groundY);
        }

        public static void SpawnMicroNuke(Vector3 position, float scale = 1f, float groundY = float.NaN)
        {
            // A scale of 0.25..3 maps to a nuke radius of 6..72 through the 24-unit base below;
            // for example, scale 1.5 gives radius 36.
            scale = Mathf.Clamp(scale, 0.25f, 3f);
            if (UseBaBaCorp)
                SpawnCustomBarcode(BarcodeNuke, position, scale);
            Create(position, 24f * scale, true, groundY);
        }

        /// <summary>Small directional spark burst just in front of a hit surface.</summary>
        public static void SpawnImpactSparks(Vector3 position, Vector3 normal, bool shielded,
            int count = 8)
        {
            try
            {
                // When BattleFX.Sparks returns true, no burst is built here.
                if (BattleFX.Sparks(position, normal, shielded, count))
                    return;
                // Bursts past the cap are dropped rather than evicting older ones.
                if (_sparkList.Count >= MaxSparkBursts)
                    return;
                var go = new GameObject("TripodImpactSparks");
                go.transform.position = position;
                var fx = go.AddComponent<ExplosionVFX>();
                // A null component would leave an empty GameObject behind, so that object is
                // destroyed before returning.
                if (fx == null)
                {
                    UnityEngine.Object.Destroy(go);
                    return;
                }
                // Registered before BeginSparks. TickAll then drives the burst, and the frame
                // guard in ManualUpdate stops Update from stepping it a second time in the same
                // frame.
                _sparkList.Add(fx);
                fx.BeginSparks(normal, shielded, count);
            }
            catch (Exception e) { WarnOnce("sparksEx", "SpawnImpactSparks failed: " + e.Message); }
        }

        /// <summary>
        /// Returns true only when one of the two Marrow spawn paths invoked its spawn method
        /// without throwing. A false result leaves the caller's built-in VFX as the only effect.
        /// The checks run from cheapest to costliest: the argument, the network role, the rate
        /// budget, the cached warehouse lookup, and then the two reflection paths.
        /// </summary>
        public static bool SpawnCustomBarcode(string barcode, Vector3 position, float scale)
        {
            try
            {
                if (string.IsNullOrEmpty(barcode))
                    return false;
                // Only the host spawns crates; clients would cause duplicates.
                if (NetSync.IsClient)
                    return false;
                // Returning here once the per-second limit has been reached keeps rapid chains of
                // explosions from requesting a crate for every blast.
                if (!ConsumeBarcodeBudget())
                    return false;
                // Known-missing results are cached for 30 seconds inside MarrowBridge. Because the
                // barcode is part of the key, the warning is logged once per barcode.
                if (MarrowBridge.IsCrateKnownMissing(barcode))
                {
                    WarnOnce("missing:" + barcode,
                        "BaBaCorp crate not installed (" + barcode + "), using built-in VFX only.");
                    return false;
                }
                // BoneLib is tried first. AssetSpawner is only attempted when no usable SpawnCrate
                // is found or the BoneLib call throws.
                if (MarrowBridge.TrySpawnViaBoneLib(barcode, position, scale))
                    return true;
                if (MarrowBridge.TrySpawnViaAssetSpawner(barcode, position, scale))
                    return true;
                // Logged once for the whole session whichever barcode failed, because the key does
                // not include the barcode.
                WarnOnce("nospawn", "No working Marrow spawn path found; built-in VFX will be used.");
                return false;
            }
            catch (Exception e) { WarnOnce("barcodeEx", "SpawnCustomBarcode failed: " + e.Message); }
            return false;
        }

        // ======================================================================= global tick

        public static void TickAll(float dt)
        {
            // Entries that compare equal to null (a destroyed Unity object) or are marked dead are
            // dropped without being ticked. The backward walk keeps both this RemoveAt and the
            // Remove that Finish performs from skipping the next entry.
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                var fx = Active[i];
                if (fx == null || fx._dead)
                {
                    Active.RemoveAt(i);
                    continue;
                }
                fx.ManualUpdate(dt);
            }
            for (int i = _sparkList.Count - 1; i >= 0; i--)
            {
                var fx = _sparkList[i];
                if (fx == null || fx._dead)
                {
                    _sparkList.RemoveAt(i);
                    continue;
                }
                fx.ManualUpdate(dt);
            }
        }

        /// <summary>
        /// Finishes every explosion and spark burst, which returns their particles to the pools and
        /// destroys their GameObjects. The lists are cleared afterwards even though Finish already
        /// removes each entry; the Clear also drops any null entries.
        /// </summary>
        public static void ClearAll()
        {
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                var fx = Active[i];
                if (fx != null) fx.Finish();
            }
            Active.Clear();
            for (int i = _sparkList.Count - 1; i >= 0; i--)
            {
                var fx = _sparkList[i];
                if (fx != null) fx.Finish();
            }
            _sparkList.Clear();
        }

        /// <summary>
        /// Evicts from the front of Active until there is room, builds a new GameObject at the
        /// position and runs Begin. On failure it logs once and returns null.
        /// </summary>
        private static ExplosionVFX Create(Vector3 position, float radius, bool nuke, float groundY)
        {
            try
            {
                // Without the Count > 0 test, an empty list with a cap of zero or less would read
                // Active[0] and throw. Example: with the cap at 10 and 10 live effects, the oldest
                // is finished and the new effect becomes the tenth.
                while (Active.Count >= MaxConcurrent && Active.Count > 0)
                {
                    var old = Active[0];
                    Active.RemoveAt(0);
                    if (old != null) old.Finish();
                }

                var go = new GameObject(nuke ? "TripodMicroNukeVFX" : "TripodExplosionVFX");
                go.transform.position = position;

                var fx = go.AddComponent<ExplosionVFX>();
                if (fx == null)
                {
                    WarnOnce("addcomp", "ExplosionVFX is not registered with ClassInjector; call RegisterTypeInIl2Cpp first.");
                    UnityEngine.Object.Destroy(go);
                    return null;
                }
                Active.Add(fx);
                fx.Begin(radius, nuke, groundY);
                return fx;
            }
            catch (Exception e) { WarnOnce("createEx", "Explosion creation failed: " + e); }
            return null;
        }

        private static readonly Queue<float> _barcodeTimes = new Queue<float>();
        private static readonly HashSet<string> _warnedOnce = new HashSet<string>();

        /// <summary>
        /// Keeps the times of recent crate requests in a queue. Entries older than one second of
        /// unscaled time, so pausing or slowing the game does not stretch the window, are dropped
        /// first. The request is then refused if the remaining count is at the limit, and a refused
        /// request is not queued. Example with the limit 6: requests at 0.0, 0.1 … 0.5 s fill the
        /// window, a seventh at 0.9 s is refused, and one at 1.05 s succeeds because the 0.0 entry
        /// has expired.
        /// </summary>
        private static bool ConsumeBarcodeBudget()
        {
            float now = Time.unscaledTime;
            while (_barcodeTimes.Count > 0 && now - _barcodeTimes.Peek() > 1f)
                _barcodeTimes.Dequeue();
            if (_barcodeTimes.Count >= MaxBarcodeSpawnsPerSecond)
                return false;
            _barcodeTimes.Enqueue(now);
            return true;
        }

        /// <summary>
        /// HashSet.Add returns false for a key it already holds, so each key logs at most once for
        /// the life of the process.
        /// </summary>
        private static void WarnOnce(string key, string message)
        {
            if (_warnedOnce.Add(key))
                MelonLoader.MelonLogger.Warning("[ExplosionVFX] " + message);
        }

        // ======================================================================= VFX build

        /// <summary>Runtime-scales authored particle counts (legacy-VFX compensation).</summary>
        public static float LegacyParticleScale = 0.35f;

        /// <summary>
        /// Scales a base particle count by QualityScale times LegacyParticleScale, then clamps the
        /// result between 1 and the cap scaled the same way. With the default factor of 0.35,
        /// Count(24, 60) gives round(8.4) = 8, within the cap round(21) = 21. Count(200, 60) is
        /// held at 21, and a base of 0 still yields 1.
        /// </summary>
        private int Count(int baseCount, int maxCount)
        {
            float s = QualityScale * LegacyParticleScale;
            return Mathf.Clamp(Mathf.RoundToInt(baseCount * s), 1, Mathf.Max(1, Mathf.RoundToInt(maxCount * s)));
        }

        /// <summary>
        /// Runs once per explosion, right after the component is added. It records the radius and
        /// origin, settles the ground height, builds every visual and side effect, and sets the
        /// lifetime last. _hasGround and _groundY must be set before any Emit call, because Emit
        /// copies them into each particle.
        /// </summary>
        private void Begin(float radius, bool nuke, float groundY)
        {
            if (_particles == null) _particles = new List<Particle>();
            if (_rings == null) _rings = new List<Ring>();
            _radius = radius;
            _nuke = nuke;
            _origin = transform.position;
            // NaN means the caller gave no ground height, so a probe reaches radius * 2.5 + 6
            // below the origin, which is 31 units for radius 10. A failed probe leaves _hasGround
            // false. That turns off the scorch, the nuke's dust ring and particle floor clamping,
            // and puts the rings at the origin's height.
            if (float.IsNaN(groundY))
                _hasGround = TryFindGround(_origin, radius * 2.5f + 6f, out _groundY);
            else
            {
                _groundY = groundY;
                _hasGround = true;
            }

            Vector3 head;
            // Distance from the camera sets the sound delay and the haptic strength; 60 is used
            // when no camera is found.
            float dist = TryGetPlayerHead(out head) ? Vector3.Distance(head, _origin) : 60f;

            // BattleFX.Explosion receives NaN instead of a ground height when none was found.
            BattleFX.Explosion(_origin, radius, nuke,
                _hasGround ? _groundY : float.NaN);
            // Lights and the immediate particles (fireball, fire puffs, sparks and debris) are
            // created now. Smoke, stem and cap puffs are only queued by SetupSchedule and emitted
            // over later ticks.
            SetupLights();
            EmitFireball();
            EmitFirePuffs();
            EmitSparks();
            EmitDebris();
            SetupSchedule();
            SetupRings();
            EmitScorch();
            SetupAudio(dist);
            ApplyHaptics(dist);
            // Rigidbodies are pushed once, at creation; later ticks apply no force.
            if (PropForceEnabled)
                ApplyBlastForce();

            // The visual life is a floor for _lifetime. A blast on the ground lasts max(6.5, audio
            // end, 14) = 14 s and a nuke on the ground lasts 30 s. An airborne blast whose sound
            // ends at 4 s ends at 6.5 s.
            float visualLife = nuke ? 13f : 6.5f;
            // _scheduleEnd lies past the last queued emission: blast smoke runs over 0.8 s, nuke
            // smoke over 2.6 s, stem puffs until before 2.3 s, and the cap comes at 1.7 s.
            _scheduleEnd = nuke ? 4.2f : 1f;
            // _lifetime covers at least the sound, so the object and its AudioSource are not
            // destroyed mid-playback, and on ground the scorch's whole life. This relies on
            // SetupAudio having already set _audioEnd, so SetupAudio must stay above this line in
            // Begin.
            _lifetime = Mathf.Max(Mathf.Max(visualLife, _audioEnd), _hasGround ? ScorchLife : 0f);

            if (Verbose)
                MelonLoader.MelonLogger.Msg("[ExplosionVFX] " + (nuke ? "NUKE" : "blast") +
                    " r=" + radius.ToString("F1") + " ground=" + _hasGround + " dist=" + dist.ToString("F0"));
        }

        /// <summary>Short spark-only burst for shield deflections / impacts.</summary>
        private void BeginSparks(Vector3 normal, bool shielded, int count)
        {
            if (_particles == null) _particles = new List<Particle>();
            if (_rings == null) _rings = new List<Ring>();
            // A spark burst has no lights, audio, rings, smoke schedule or ground, so only its
            // particles keep it alive.
            _isSparkBurst = true;
            _radius = 1f;
            _origin = transform.position;
            _hasGround = false;
            _nuke = false;

            // A near-zero normal would normalise to a zero vector, so straight up is used instead.
            Vector3 n = normal.sqrMagnitude > 0.0001f ? normal.normalized : Vector3.up;
            // Only QualityScale applies here, not LegacyParticleScale. The default count of 8
            // stays 8, and the result is held in 2..30.
            int c = Mathf.Clamp(Mathf.RoundToInt(count * QualityScale), 2, 30);
            for (int i = 0; i < c; i++)
            {
                // Adding a random offset of length 0.8 to the unit normal keeps every spark on the
                // surface's side, because the sum's component along the normal is at least 1 − 0.8
                // = 0.2.
                Vector3 dir = (n + UnityEngine.Random.onUnitSphere * 0.8f).normalized;
                float speed = UnityEngine.Random.Range(4f, 14f);
                var p = Emit(true, _origin, dir * speed,
                    life: UnityEngine.Random.Range(0.25f, 0.6f),
                    s0: 0.06f, sPeak: 0.06f, peakAt: 0.5f, sEnd: 0f);
                // Positive gravity pulls down in UpdateParticles. A drag of 0.5 trims the speed by
                // 0.5% per 10 ms step.
                p.Gravity = 9.8f;
                p.Drag = 0.5f;
                // Shield hits fade from cyan to dark blue. Other hits use the first 55% of the
                // fire ramp, white through yellow to just past orange.
                if (shielded)
                {
                    p.C0 = new Color(0.45f, 0.92f, 1f);
                    p.C1 = new Color(0.1f, 0.3f, 0.55f);
                }
                else
                {
                    p.UseRamp = true;
                    p.RampFrom = 0f;
                    p.RampTo = 0.55f;
                }
            }
            // With no schedule or sound, the burst ends once its last particle expires, at most
            // 0.6 s later. A _lifetime of 1 puts the hard stop at 9 s.
            _scheduleEnd = 0f;
            _audioEnd = 0f;
            _lifetime = 1f;
        }

        // Guarded against double-updates when ticked both manually and by Unity.
        private int _lastTickFrame = -1;

        /// <summary>
        /// Advances one effect by dt. The frame check turns a second call in the same frame into a
        /// no-op, whether that call comes from TickAll or from Update. dt is clamped to 0.1 s, so
        /// after a long hitch the timers release at most 0.1 s of backlog in one tick.
        /// </summary>
        public void ManualUpdate(float dt)
        {
            if (_dead)
                return;
            if (_lastTickFrame == Time.frameCount)
                return;
            _lastTickFrame = Time.frameCount;

            dt = Mathf.Clamp(dt, 0f, 0.1f);
            _age += dt;
            // The schedule runs before UpdateParticles, so a puff emitted now is already advanced
            // by this same dt.
            UpdateSchedule(dt);
            UpdateParticles(dt);
            UpdateRings(dt);
            UpdateLights();

            // Normal end: past the schedule window, with no particles or rings left and the sound
            // over. The second test is a hard stop 8 s past _lifetime, at 22 s for a grounded
            // blast, even if something is still alive.
            if ((_age >= _scheduleEnd && _particles.Count == 0 && _rings.Count == 0 &&
                 _age >= _audioEnd) ||
                _age >= _lifetime + 8f)
                Finish();
        }

        /// <summary>
        /// Unity calls this every frame while the component is enabled. Together with TickAll, the
        /// frame guard keeps it to one step per frame.
        /// </summary>
        public void Update()
        {
            ManualUpdate(Time.deltaTime);
        }

        /// <summary>
        /// An effect destroyed unfinished (a scene unload, before ClearAll runs) still hands its
        /// pooled particles back.
        /// </summary>
        public void OnDestroy()
        {
            // Finish returns at once when _dead is set, so the OnDestroy caused by Finish's own
            // Destroy(gameObject) does nothing more.
            Finish();
        }

        /// <summary>
        /// Tears the effect down once. It hands every live particle back to the pools, because
        /// particles are not children of this object and destroying the object would not remove
        /// them. It also destroys the ring objects, unregisters from both lists and destroys the
        /// GameObject, which takes the lights and AudioSource with it.
        /// </summary>
        private void Finish()
        {
            if (_dead)
                return;
            // _dead is set before the loops so that the OnDestroy triggered below returns
            // immediately.
            _dead = true;
            for (int i = 0; i < _particles.Count; i++)
                ReturnParticle(_particles[i]);
            _particles.Clear();
            for (int i = 0; i < _rings.Count; i++)
                if (_rings[i].Go != null)
                    UnityEngine.Object.Destroy(_rings[i].Go);
            _rings.Clear();
            Active.Remove(this);
            _sparkList.Remove(this);
            if (gameObject != null)
                UnityEngine.Object.Destroy(gameObject);
        }

        // ======================================================================= schedule

        private void UpdateSchedule(float dt)
        {
            // Each counter drains against a timer. The timer drops by dt, and while it is at or
            // below zero one puff is emitted and one interval is added back, so a long step emits
            // several puffs. Example: with an interval of 0.08 s, a 0.1 s step starting at timer 0
            // emits two puffs and leaves the timer at 0.06.
            if (_smokeLeft > 0)
            {
                _smokeTimer -= dt;
                while (_smokeTimer <= 0f && _smokeLeft > 0)
                {
                    EmitSmokePuff();
                    _smokeLeft--;
                    _smokeTimer += _smokeInterval;
                }
            }
            if (_nuke)
            {
                if (_stemLeft > 0)
                {
                    _stemTimer -= dt;
                    while (_stemTimer <= 0f && _stemLeft > 0)
                    {
                        EmitStemPuff();
                        _stemLeft--;
                        _stemTimer += _stemInterval;
                    }
                }
                // _capDone makes the cap fire exactly once, on the first tick at or after 1.7 s.
                if (!_capDone && _age >= _capTime)
                {
                    _capDone = true;
                    EmitMushroomCap();
                }
            }
        }

        /// <summary>
        /// Derives the queued puff counts and intervals from the radius. For a blast of radius 10,
        /// the scale is 2 and the smoke count is Count(28, 40) = 10 puffs spread over 0.8 s, an
        /// interval of 0.08 s. A nuke also queues Count(24, 24) = 8 stem puffs 0.275 s apart,
        /// schedules the cap at 1.7 s and emits its dust ring immediately.
        /// </summary>
        private void SetupSchedule()
        {
            float scale = Mathf.Clamp(_radius / 5f, 0.4f, 6f);
            _smokeLeft = Count(Mathf.RoundToInt(14f * scale), 40);
            // Dividing by the count spreads the puffs evenly. The Max(1, …) only guards the
            // division, since Count never returns less than 1.
            _smokeInterval = (_nuke ? 2.6f : 0.8f) / Mathf.Max(1, _smokeLeft);
            // A timer of zero makes the first smoke puff appear on the first tick.
            _smokeTimer = 0f;

            if (_nuke)
            {
                _stemLeft = Count(24, 24);
                _stemInterval = 2.2f / Mathf.Max(1, _stemLeft);
                // The stem waits 0.1 s before its first puff.
                _stemTimer = 0.1f;
                _stemSpeed = 18f;
                _capTime = 1.7f;
                EmitGroundDustRing();
            }
        }

        // ======================================================================= particles

        private static readonly Color[] FireStops = new Color[]
        {
            new Color(1f, 0.97f, 0.85f),  // white core
            new Color(1f, 0.78f, 0.25f),  // bright yellow
            new Color(1f, 0.42f, 0.06f),  // orange
            new Color(0.42f, 0.08f, 0.03f), // dark red
            new Color(0.1f, 0.09f, 0.09f) // near-black smoke
        };

        /// <summary>
        /// Maps t in 0..1 across the five stops in four equal segments. t = 0.6 becomes 2.4, so the
        /// result is stop 2 (orange) lerped toward stop 3 (dark red) by 0.4. The Min keeps t = 1 on
        /// the last segment: 4 gives i = 3 and a lerp factor of 1, exactly the final stop, without
        /// reading past the array.
        /// </summary>
        private static Color FireColor(float t)
        {
            t = Mathf.Clamp01(t) * (FireStops.Length - 1);
            int i = Mathf.Min((int)t, FireStops.Length - 2);
            return Color.Lerp(FireStops[i], FireStops[i + 1], t - i);
        }

        /// <summary>
        /// Quadratic ease-out, fast at first and flat at the end; 0.5 maps to 0.75.
        /// </summary>
        private static float EaseOut(float t)
        {
            t = Mathf.Clamp01(t);
            return 1f - (1f - t) * (1f - t);
        }

        /// <summary>
        /// Quadratic ease-in, slow at first; 0.5 maps to 0.25.
        /// </summary>
        private static float EaseIn(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t;
        }

        // ======================================================================= mesh/mat/pool

        private static Mesh _sphereMesh;
        /// <summary>
        /// Meshes, materials and clips are built once and shared by every effect. _fallbackMaterial
        /// is the primitive's own material, captured the first time a mesh is borrowed.
        /// </summary>
        private static Mesh _cubeMesh;
        private static Material _fxMaterial;
        private static Material _fallbackMaterial;
        private static Material _ringMaterial;
        private static MaterialPropertyBlock _mpb;
        private static AudioClip _boomSmall;
        private static AudioClip _boomNuke;

        /// <summary>
        /// Borrows a built-in mesh by creating a throwaway primitive and taking its shared mesh,
        /// plus its material the first time, then destroying the object. The mesh asset outlives
        /// the destroyed primitive, so it is cached per type and fetched again only if the cache no
        /// longer holds a live mesh.
        /// </summary>
        private static Mesh GetPrimitiveMesh(PrimitiveType type)
        {
            Mesh cached = type == PrimitiveType.Sphere ? _sphereMesh : _cubeMesh;
            if (cached != null)
                return cached;

            var tmp = GameObject.CreatePrimitive(type);
            var mf = tmp.GetComponent<MeshFilter>();
            cached = mf != null ? mf.sharedMesh : null;
            if (_fallbackMaterial == null)
            {
                var fmr = tmp.GetComponent<MeshRenderer>();
                if (fmr != null)
                    _fallbackMaterial = fmr.sharedMaterial;
            }
            UnityEngine.Object.Destroy(tmp);
            if (type == PrimitiveType.Sphere) _sphereMesh = cached;
            else _cubeMesh = cached;
            return cached;
        }

        /// <summary>
        /// The fallback only exists once GetPrimitiveMesh has run, which RentParticle ensures by
        /// fetching the mesh before the material. HideAndDontSave keeps the material from being
        /// unloaded with unused assets or saved with a scene, so the cache stays valid across scene
        /// loads.
        /// </summary>
        private static Material GetFxMaterial()
        {
            if (_fxMaterial != null)
                return _fxMaterial;
            _fxMaterial = AssetLoader.CreateSafeMaterial(null, Color.white, "TripodFX_Mat");
            if (_fxMaterial == null)
                _fxMaterial = _fallbackMaterial;
            if (_fxMaterial != null)
                _fxMaterial.hideFlags = HideFlags.HideAndDontSave;
            return _fxMaterial;
        }

        /// <summary>
        /// Unlike the particle material there is no fallback. When creation fails the LineRenderer
        /// keeps its default material, and the next call tries again.
        /// </summary>
        private static Material GetRingMaterial()
        {
            if (_ringMaterial != null)
                return _ringMaterial;
            _ringMaterial = AssetLoader.CreateSafeMaterial(null, Color.white, "TripodRing_Mat");
            if (_ringMaterial != null)
                _ringMaterial.hideFlags = HideFlags.HideAndDontSave;
            return _ringMaterial;
        }

        /// <summary>
        /// Pops pooled particles until it finds one whose Transform still exists, discarding
        /// destroyed ones, then resets and reactivates it. Otherwise it builds a new MeshRenderer
        /// object with shadows off and marks it DontDestroyOnLoad, so pooled particles survive
        /// scene changes.
        /// </summary>
        private static Particle RentParticle(bool cube)
        {
            var pool = cube ? _cubePool : _spherePool;
            while (pool.Count > 0)
            {
                var p = pool.Pop();
                if (p.T != null)
                {
                    p.Reset();
                    p.T.gameObject.SetActive(true);
                    return p;
                }
            }
            var np = new Particle { IsCube = cube };
            var go = new GameObject(cube ? "fx_cube" : "fx_sphere");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<MeshFilter>().sharedMesh =
                GetPrimitiveMesh(cube ? PrimitiveType.Cube : PrimitiveType.Sphere);
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = GetFxMaterial();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            np.T = go.transform;
            np.R = mr;
            // Reset gives a new particle the same defaults as a reused one before Emit overwrites
            // its fields.
            np.Reset();
            return np;
        }

        /// <summary>
        /// Hides the particle and pushes it onto the pool for its mesh; a particle whose object is
        /// gone is dropped.
        /// </summary>
        private static void ReturnParticle(Particle p)
        {
            if (p == null || p.T == null)
                return;
            p.T.gameObject.SetActive(false);
            (p.IsCube ? _cubePool : _spherePool).Push(p);
        }

        /// <summary>
        /// Rents a particle, fills in its motion, life and size curve, copies this effect's ground
        /// data, registers it in _particles and draws it once at t = 0, so it shows in its spawn
        /// pose before the next update. Callers then set colour, drag, gravity, bounce and spin on
        /// the returned particle. Life is floored at 0.05 s and peakAt is kept in 0..1.
        /// </summary>
        private Particle Emit(bool cube, Vector3 pos, Vector3 vel,
            float life, float s0, float sPeak, float peakAt, float sEnd)
        {
            var p = RentParticle(cube);
            p.Pos = pos;
            p.Vel = vel;
            p.Life = Mathf.Max(0.05f, life);
            p.Size0 = s0;
            p.SizePeak = sPeak;
            p.PeakAt = Mathf.Clamp01(peakAt);
            p.SizeEnd = sEnd;
            // A HoldAt of -1 means no hold: the size starts shrinking right after the peak.
            p.HoldAt = -1f;
            p.GroundY = _groundY;
            p.HasGround = _hasGround;
            p.Floor = 0f;
            _particles.Add(p);
            ApplyVisual(p, 0f);
            return p;
        }

        /// <summary>
        /// Draws a particle at normalised age t (0..1). The size grows from Size0 to SizePeak with
        /// ease-out until PeakAt, stays at SizePeak until HoldAt when one is set, then falls to
        /// SizeEnd with ease-in. The colour comes from the fire ramp between RampFrom and RampTo,
        /// or else a straight lerp from C0 to C1.
        /// </summary>
        private static void ApplyVisual(Particle p, float t)
        {
            if (p.T == null)
                return;
            // A hold earlier than the peak is overridden by the peak. Example: the scorch, with
            // PeakAt 0.02, HoldAt 0.8 and a 14 s life, grows for 0.28 s, holds until 11.2 s, then
            // shrinks to nothing by 14 s.
            float hold = p.HoldAt >= 0f ? Mathf.Max(p.HoldAt, p.PeakAt) : p.PeakAt;
            float size;
            // The PeakAt test avoids dividing by zero when a particle starts at its peak.
            if (t < p.PeakAt && p.PeakAt > 0.0001f)
                size = Mathf.Lerp(p.Size0, p.SizePeak, EaseOut(t / p.PeakAt));
            else if (t < hold)
                size = p.SizePeak;
            else
                size = Mathf.Lerp(p.SizePeak, p.SizeEnd, EaseIn((t - hold) / Mathf.Max(0.0001f, 1f - hold)));
            // Keeps the scale above zero even when SizeEnd is 0.
            size = Mathf.Max(0.001f, size);

            p.T.position = p.Pos;
            // Flat scales only Y; Reset sets it to 1, so it squashes only particles that change
            // it.
            p.T.localScale = new Vector3(size, size * p.Flat, size);

            Color c = p.UseRamp
                ? FireColor(Mathf.Lerp(p.RampFrom, p.RampTo, t))
                : Color.Lerp(p.C0, p.C1, t);
            c.a = 1f;
            // One shared MaterialPropertyBlock sets _Color per renderer, so all particles use a
            // single material yet each shows its own colour.
            if (_mpb == null)
                _mpb = new MaterialPropertyBlock();
            if (_colorId < 0)
                _colorId = Shader.PropertyToID("_Color");
            _mpb.SetColor(_colorId, c);
            p.R.SetPropertyBlock(_mpb);
        }

        /// <summary>
        /// Steps each particle through age, gravity, drag, position and the floor test, then draws
        /// and spins it. Expired particles, and those whose object was destroyed, go back to the
        /// pool. The loop runs backwards so RemoveAt does not skip entries.
        /// </summary>
        private void UpdateParticles(float dt)
        {
            for (int i = _particles.Count - 1; i >= 0; i--)
            {
                var p = _particles[i];
                p.Age += dt;
                if (p.Age >= p.Life || p.T == null)
                {
                    ReturnParticle(p);
                    _particles.RemoveAt(i);
                    continue;
                }

                // Gravity is signed: positive values pull down and negative ones make particles
                // rise. For example, -1.5 adds 1.5 units/s of upward speed every second.
                p.Vel.y -= p.Gravity * dt;
                if (p.Drag > 0f)
                    p.Vel *= Mathf.Max(0f, 1f - p.Drag * dt);
                p.Pos += p.Vel * dt;

                // Floor raises the resting height, by half a chunk's size for sparks and debris,
                // so cubes sit on the surface instead of half inside it.
                if (p.HasGround && p.Pos.y < p.GroundY + p.Floor)
                {
                    p.Pos.y = p.GroundY + p.Floor;
                    // A bounce keeps 35% of the vertical speed, now upward, and 70% of the
                    // horizontal speed, so a particle landing at -10 units/s leaves at 3.5.
                    // Particles that don't bounce stop dead on the ground.
                    if (p.Bounce)
                    {
                        p.Vel.y = Mathf.Abs(p.Vel.y) * 0.35f;
                        p.Vel.x *= 0.7f;
                        p.Vel.z *= 0.7f;
                        p.SpinSpeed *= 0.6f;
                    }
                    else
                        p.Vel = Vector3.zero;
                }

                // The normalised age here is below 1, since expired particles were removed above.
                ApplyVisual(p, p.Age / p.Life);
                // Spin is in degrees per second around a world axis; values at or below 1 skip the
                // rotation.
                if (p.SpinSpeed > 1f)
                    p.T.Rotate(p.SpinAxis, p.SpinSpeed * dt, Space.World);
            }
        }

        /// <summary>
        /// Three still spheres stacked 0.12r apart; each lower shell is smaller, shorter-lived and
        /// uses an earlier, hotter slice of the ramp. For radius 10 the peaks are 5.5, 8.5 and 11.5
        /// units, reached at 35% of lives of 0.45, 0.7 and 1.05 s. All three lives are 2.2 times
        /// longer for a nuke.
        /// </summary>
        private void EmitFireball()
        {
            float r = _radius;
            // Expanding shells at different rates read as one mass blowing out.
            float[] sizeMul = { 0.55f, 0.85f, 1.15f };
            float[] lifeMul = { 0.45f, 0.7f, 1.05f };
            float[] fromT = { 0.0f, 0.1f, 0.2f };
            float[] toT = { 0.45f, 0.7f, 1.0f };
            for (int k = 0; k < 3; k++)
            {
                var p = Emit(false,
                    _origin + Vector3.up * (r * 0.12f * k),
                    Vector3.zero,
                    life: lifeMul[k] * (_nuke ? 2.2f : 1f),
                    s0: r * 0.08f,
                    sPeak: r * sizeMul[k],
                    peakAt: 0.35f,
                    sEnd: 0f);
                p.UseRamp = true;
                p.RampFrom = fromT[k];
                p.RampTo = toT[k];
            }
        }

        /// <summary>
        /// Puffs fly outward and always upward: dir.y becomes |y| * 0.7 + 0.2, between 0.2 and 0.9.
        /// The direction is not renormalised, so the actual speed varies with it. Strong drag stops
        /// the puffs quickly, negative gravity lets them drift up, and the ramp runs from
        /// near-white to smoke black.
        /// </summary>
        private void EmitFirePuffs()
        {
            float r = _radius;
            float scale = Mathf.Clamp(r / 5f, 0.4f, 6f);
            int n = Count(Mathf.RoundToInt(12f * scale), 60);
            for (int i = 0; i < n; i++)
            {
                Vector3 dir = UnityEngine.Random.onUnitSphere;
                dir.y = Mathf.Abs(dir.y) * 0.7f + 0.2f;
                float speed = r * UnityEngine.Random.Range(2f, 5f);
                float peak = r * UnityEngine.Random.Range(0.35f, 0.6f);
                var p = Emit(false,
                    _origin + dir * (r * 0.15f),
                    dir * speed,
                    life: UnityEngine.Random.Range(0.8f, 1.6f) * (_nuke ? 1.8f : 1f),
                    s0: r * 0.12f,
                    sPeak: peak,
                    peakAt: 0.4f,
                    sEnd: 0f);
                p.Drag = 2.2f;
                p.Gravity = -1.5f;
                p.UseRamp = true;
                p.RampFrom = 0.05f;
                p.RampTo = 1f;
            }
        }

        /// <summary>
        /// Small spinning cubes thrown mostly upward at 3 to 9 times the radius per second, falling
        /// under gravity and bouncing. Their size is 2% of the radius held in 0.05..0.45, which is
        /// 0.2 for radius 10. Floor is half of that size so they rest on the ground.
        /// </summary>
        private void EmitSparks()
        {
            float r = _radius;
            float scale = Mathf.Clamp(r / 5f, 0.4f, 6f);
            int n = Count(Mathf.RoundToInt(26f * scale), 70);
            float peakS = Mathf.Clamp(r * 0.02f, 0.05f, 0.45f);
            for (int i = 0; i < n; i++)
            {
                Vector3 dir = UnityEngine.Random.onUnitSphere;
                dir.y = Mathf.Abs(dir.y) * 0.8f + 0.3f;
                float speed = r * UnityEngine.Random.Range(3f, 9f);
                var p = Emit(true,
                    _origin,
                    dir * speed,
                    life: UnityEngine.Random.Range(0.6f, 1.5f),
                    s0: peakS, sPeak: peakS, peakAt: 0.5f, sEnd: 0f);
                p.Gravity = 9.8f;
                p.Drag = 0.3f;
                p.Bounce = true;
                p.Floor = peakS * 0.5f;
                p.UseRamp = true;
                p.RampFrom = 0f;
                p.RampTo = 0.55f;
                p.SpinAxis = UnityEngine.Random.onUnitSphere;
                p.SpinSpeed = UnityEngine.Random.Range(200f, 700f);
            }
        }

        /// <summary>
        /// Darker, larger and slower chunks with lives of 2.5..4 s and sizes of 4–12% of the
        /// radius. Their soot colour is constant because C1 equals C0.
        /// </summary>
        private void EmitDebris()
        {
            float r = _radius;
            float scale = Mathf.Clamp(r / 5f, 0.4f, 6f);
            int n = Count(Mathf.RoundToInt(10f * scale), 24);
            for (int i = 0; i < n; i++)
            {
                Vector3 dir = UnityEngine.Random.onUnitSphere;
                dir.y = Mathf.Abs(dir.y) * 0.9f + 0.4f;
                float size = r * UnityEngine.Random.Range(0.04f, 0.12f);
                float dark = UnityEngine.Random.Range(0.08f, 0.2f);
                float speed = r * UnityEngine.Random.Range(1.5f, 4f);
                var p = Emit(true,
                    _origin,
                    dir * speed,
                    life: UnityEngine.Random.Range(2.5f, 4f),
                    s0: size, sPeak: size, peakAt: 0.8f, sEnd: 0f);
                p.Gravity = 9.8f;
                p.Bounce = true;
                p.Floor = size * 0.5f;
                p.Drag = 0.1f;
                p.C0 = new Color(dark, dark * 0.9f, dark * 0.8f);
                p.C1 = p.C0;
                p.SpinAxis = UnityEngine.Random.onUnitSphere;
                p.SpinSpeed = UnityEngine.Random.Range(150f, 500f);
            }
        }

        /// <summary>
        /// One queued smoke puff, starting inside a disc of 0.4r around the origin and up to 0.3r
        /// above it. The rise speed grows with the square root of the radius, so radius 20 doubles
        /// the 3..7 units/s that radius 5 gets.
        /// </summary>
        private void EmitSmokePuff()
        {
            float r = _radius;
            Vector2 o2 = UnityEngine.Random.insideUnitCircle * r * 0.4f;
            Vector3 pos = _origin + new Vector3(o2.x, UnityEngine.Random.Range(0f, r * 0.3f), o2.y);
            float up = UnityEngine.Random.Range(3f, 7f) * Mathf.Sqrt(r / 5f);
            Vector3 vel = new Vector3(
                UnityEngine.Random.Range(-1f, 1f),
                up,
                UnityEngine.Random.Range(-1f, 1f));
            float peak = r * UnityEngine.Random.Range(0.55f, 0.85f);
            var p = Emit(false, pos, vel,
                life: UnityEngine.Random.Range(3.5f, 5.5f) * (_nuke ? 1.6f : 1f),
                s0: r * 0.2f,
                sPeak: peak,
                peakAt: 0.5f,
                sEnd: 0f);
            p.Drag = 0.6f;
            p.Gravity = -0.4f;
            // dark brown-grey to near-black
            p.C0 = new Color(0.20f, 0.09f, 0.05f);
            p.C1 = new Color(0.07f, 0.07f, 0.07f);
        }

        /// <summary>
        /// One nuke stem puff. It starts in a narrow disc of 0.18r at the origin's height, rises at
        /// 85–120% of _stemSpeed and drifts outward by a tenth of its offset, so the column widens
        /// slightly.
        /// </summary>
        private void EmitStemPuff()
        {
            float r = _radius;
            Vector2 o2 = UnityEngine.Random.insideUnitCircle * r * 0.18f;
            Vector3 pos = _origin + new Vector3(o2.x, 0f, o2.y);
            Vector3 vel = new Vector3(
                o2.x * 0.1f,
                _stemSpeed * UnityEngine.Random.Range(0.85f, 1.2f),
                o2.y * 0.1f);
            float peak = r * UnityEngine.Random.Range(0.28f, 0.42f);
            var p = Emit(false, pos, vel,
                life: 6.5f,
                s0: r * 0.18f, sPeak: peak, peakAt: 0.35f, sEnd: 0f);
            p.Drag = 0.12f;
            p.Gravity = -0.2f;
            p.UseRamp = true;
            p.RampFrom = 0.25f;
            p.RampTo = 1f;
        }

        /// <summary>
        /// The cap sits at the stem speed times 90% of the cap time, 18 * 1.7 * 0.9 = 27.54 units
        /// above the origin, whatever the radius. Three core spheres stack above that point with
        /// peaks of 1.1r, 0.9r and 0.7r. A ring of puffs, evenly spaced by angle, is then pushed
        /// outward and slightly up.
        /// </summary>
        private void EmitMushroomCap()
        {
            float r = _radius;
            Vector3 top = _origin + Vector3.up * (_stemSpeed * _capTime * 0.9f);
            // central fireball core
            for (int k = 0; k < 3; k++)
            {
                var p = Emit(false, top + Vector3.up * (r * 0.15f * k),
                    Vector3.up * 2f, 4.5f,
                    r * 0.2f, r * (1.1f - 0.2f * k), 0.4f, 0f);
                p.UseRamp = true;
                p.RampFrom = 0.05f * k;
                p.RampTo = 0.9f;
                p.Drag = 0.2f;
            }
            // roiling cap puffs pushed outward to form the mushroom hat
            int n = Count(16, 24);
            for (int i = 0; i < n; i++)
            {
                // The angle step is 2π/n plus up to ±0.15 rad, so the puffs keep an even spacing
                // with small random offsets.
                float ang = (Mathf.PI * 2f) * i / n + UnityEngine.Random.Range(-0.15f, 0.15f);
                Vector3 outDir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                Vector3 vel = outDir * r * UnityEngine.Random.Range(0.4f, 0.7f) +
                              Vector3.up * UnityEngine.Random.Range(1f, 4f);
                var p = Emit(false, top + outDir * r * 0.3f, vel,
                    life: UnityEngine.Random.Range(5.5f, 7.5f),
                    s0: r * 0.25f, sPeak: r * UnityEngine.Random.Range(0.8f, 1.2f),
                    peakAt: 0.5f, sEnd: 0f);
                p.Drag = 0.5f;
                // Positive gravity here makes the cap sink slowly while it spreads.
                p.Gravity = 0.15f;
                p.UseRamp = true;
                p.RampFrom = 0.15f;
                p.RampTo = 1f;
            }
        }

        /// <summary>
        /// Only nukes on detected ground get this ring. Its puffs start 1 unit above the ground at
        /// 0.3r out and race outward at 1.4–2.2 times the radius per second, held back by a drag of
        /// 1.1.
        /// </summary>
        private void EmitGroundDustRing()
        {
            if (!_hasGround)
                return;
            float r = _radius;
            int n = Count(20, 28);
            for (int i = 0; i < n; i++)
            {
                float ang = (Mathf.PI * 2f) * i / n;
                Vector3 dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                var p = Emit(false,
                    new Vector3(_origin.x, _groundY + 1f, _origin.z) + dir * r * 0.3f,
                    dir * r * UnityEngine.Random.Range(1.4f, 2.2f),
                    life: UnityEngine.Random.Range(3f, 4.5f),
                    s0: r * 0.15f, sPeak: r * UnityEngine.Random.Range(0.35f, 0.55f),
                    peakAt: 0.35f, sEnd: 0f);
                p.Drag = 1.1f;
                p.Gravity = -0.1f;
                p.C0 = new Color(0.45f, 0.36f, 0.27f);
                p.C1 = new Color(0.2f, 0.17f, 0.14f);
            }
        }

        /// <summary>Seconds the ground scorch of this blast lasts.</summary>
        private float ScorchLife => _nuke ? 30f : 14f;

        /// <summary>
        /// A single dark, flattened sphere just above the ground. Its long life is why Begin
        /// stretches _lifetime to ScorchLife when there is ground, and its sEnd of 0 shrinks it
        /// away over the last 20% of that life.
        /// </summary>
        private void EmitScorch()
        {
            if (!_hasGround)
                return;
            float r = _radius;
            var p = Emit(false,
                new Vector3(_origin.x, _groundY + 0.03f, _origin.z),
                Vector3.zero,
                life: ScorchLife,
                s0: 0f,
                sPeak: r * (_nuke ? 1.3f : 1.1f),
                peakAt: 0.02f,
                sEnd: 0f);
            p.HoldAt = 0.8f;
            p.Flat = 0.02f;       // flattened disc hugging the ground
            p.HasGround = false;  // never sink
            p.C0 = new Color(0.04f, 0.04f, 0.04f);
            p.C1 = p.C0;
        }

        // ======================================================================= shockwave rings

        private void SetupRings()
        {
            // Rings sit 0.15 above the ground, or at the blast's height in the air. The main ring
            // grows to 3r in 0.7 s (5r in 1.6 s for a nuke), with a starting width of 12% of the
            // radius held in 0.3..2.5. A nuke adds a second, wider ring 0.25 s later.
            float y = _hasGround ? _groundY + 0.15f : _origin.y;
            AddRing(0f, _radius * (_nuke ? 5.0f : 3.0f), _nuke ? 1.6f : 0.7f,
                Mathf.Clamp(_radius * 0.12f, 0.3f, 2.5f), y,
                new Color(1f, 0.95f, 0.85f));
            if (_nuke)
                AddRing(0.25f, _radius * 7.5f, 2.4f, 2.2f, y,
                    new Color(0.9f, 0.9f, 0.95f));
        }

        /// <summary>
        /// Builds one shockwave as a looped 40-point LineRenderer on a child of the effect, so
        /// destroying the effect also removes it. The points are in world space and are rewritten
        /// every tick. The renderer stays disabled until the delay has passed, so it never draws
        /// its unset points.
        /// </summary>
        private void AddRing(float delay, float maxRadius, float life, float width, float y, Color col)
        {
            var ring = new Ring();
            ring.Delay = delay;
            ring.Life = life;
            ring.MaxRadius = maxRadius;
            ring.Width0 = width;
            ring.Y = y;
            ring.Col = col;
            ring.Pts = new Vector3[40];
            ring.Go = new GameObject("Shockwave");
            ring.Go.transform.SetParent(transform, false);
            ring.Lr = ring.Go.AddComponent<LineRenderer>();
            ring.Lr.positionCount = ring.Pts.Length;
            ring.Lr.loop = true;
            ring.Lr.useWorldSpace = true;
            ring.Lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Material rm = GetRingMaterial();
            if (rm != null)
                ring.Lr.sharedMaterial = rm;
            ring.Lr.enabled = delay <= 0f;
            _rings.Add(ring);
        }

        /// <summary>
        /// Counts down each ring's delay, then ages and redraws the ring; rings whose LineRenderer
        /// is gone are dropped. The radius eases out toward MaxRadius while the width shrinks
        /// linearly to 0.05 and the colour fades toward grey. Example: a blast of radius 10 at t =
        /// 0.5 has a ring of radius 30 * 0.75 = 22.5 units.
        /// </summary>
        private void UpdateRings(float dt)
        {
            for (int i = _rings.Count - 1; i >= 0; i--)
            {
                var ring = _rings[i];
                if (ring.Lr == null)
                {
                    _rings.RemoveAt(i);
                    continue;
                }
                if (ring.Delay > 0f)
                {
                    ring.Delay -= dt;
                    if (ring.Delay > 0f)
                        continue;
                    ring.Lr.enabled = true;
                }
                ring.Age += dt;
                if (ring.Age >= ring.Life)
                {
                    UnityEngine.Object.Destroy(ring.Go);
                    _rings.RemoveAt(i);
                    continue;
                }
                float t = ring.Age / ring.Life;
                // The 0.1 minimum keeps a ring from collapsing all its points onto the centre at
                // age zero.
                float rad = Mathf.Max(0.1f, ring.MaxRadius * EaseOut(t));
                float w = Mathf.Lerp(ring.Width0, 0.05f, t);
                for (int p = 0; p < ring.Pts.Length; p++)
                {
                    float ang = (Mathf.PI * 2f) * p / ring.Pts.Length;
                    ring.Pts[p] = new Vector3(_origin.x + Mathf.Cos(ang) * rad,
                        ring.Y, _origin.z + Mathf.Sin(ang) * rad);
                }
                ring.Lr.SetPositions(ring.Pts);
                ring.Lr.startWidth = w;
                ring.Lr.endWidth = w;
                Color c = Color.Lerp(ring.Col, new Color(0.25f, 0.25f, 0.25f), t);
                c.a = 1f;
                ring.Lr.startColor = c;
                ring.Lr.endColor = c;
            }
        }

        // ======================================================================= lights

        private void SetupLights()
        {
            // The flash lives on the effect's own object and the afterglow on a child raised 0.4r;
            // neither casts shadows.
            float r = _radius;
            _flash = gameObject.AddComponent<Light>();
            _flash.type = LightType.Point;
            _flash.color = new Color(1f, 0.82f, 0.55f);
            _flash.shadows = LightShadows.None;
            // The flash range is 6r, limited to 30..260.
            _flash.range = Mathf.Clamp(r * 6f, 30f, 260f);
            // The multiplication belongs only to the blast branch, so a nuke always starts at 14
            // while a blast scales with its radius. Radius 12 gives 6 * 2 = 12, and any radius of
            // 24 or more gives 24.
            _flashIntensity = _nuke ? 14f : 6f * Mathf.Clamp(r / 6f, 0.6f, 4f);
            _flashDecay = _nuke ? 2.2f : 6f;
            _flash.intensity = _flashIntensity;

            var glowGo = new GameObject("Afterglow");
            glowGo.transform.SetParent(transform, false);
            glowGo.transform.localPosition = Vector3.up * (r * 0.4f);
            _glow = glowGo.AddComponent<Light>();
            _glow.type = LightType.Point;
            _glow.color = new Color(1f, 0.45f, 0.12f);
            _glow.shadows = LightShadows.None;
            _glow.range = Mathf.Clamp(r * 4f, 20f, 180f);
            // As with the flash, only the blast branch scales. Radius 12 gives 2.2 * 2 = 4.4, and
            // from radius 18 up it stays at 6.6.
            _glowIntensity = _nuke ? 5f : 2.2f * Mathf.Clamp(r / 6f, 0.6f, 3f);
            _glow.intensity = _glowIntensity;
        }

        /// <summary>
        /// The flash decays exponentially: a blast's is down to e^-3, about 5%, at 0.5 s, while a
        /// nuke's rate of 2.2 leaves about a third at that age. The glow falls with the square of
        /// the remaining fraction over 2.5 s or 7 s and reaches zero at that time.
        /// </summary>
        private void UpdateLights()
        {
            if (_flash != null)
                _flash.intensity = _flashIntensity * Mathf.Exp(-_age * _flashDecay);
            if (_glow != null)
            {
                float fadeTime = _nuke ? 7f : 2.5f;
                float k = Mathf.Clamp01(1f - _age / fadeTime);
                _glow.intensity = _glowIntensity * k * k;
            }
        }

        // ======================================================================= audio

        private void SetupAudio(float headDistance)
        {
            // Adds a fully 3D AudioSource with no Doppler and plays the boom after a sound-travel
            // delay of distance / 343, capped at 2.2 s; a camera 100 units away hears it 0.29 s
            // late. _audioEnd then adds the clip length and 0.3 s, and ManualUpdate and Begin use
            // it to keep the object alive through playback. With no clip nothing plays and
            // _audioEnd stays 0.
            AudioClip clip = GetBoomClip(_nuke);
            if (clip == null)
                return;
            var src = gameObject.AddComponent<AudioSource>();
            src.clip = clip;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            // The full-volume distance is at least 8 and grows to twice the radius for larger
            // blasts.
            src.minDistance = Mathf.Max(8f, _radius * 2f);
            src.maxDistance = _nuke ? 900f : 400f;
            src.dopplerLevel = 0f;
            src.volume = _nuke ? 1f : 0.9f;
            src.playOnAwake = false;
            float delay = SoundDelayEnabled ? Mathf.Min(headDistance / 343f, 2.2f) : 0f;
            src.PlayDelayed(delay);
            _audioEnd = delay + clip.length + 0.3f;
        }

        /// <summary>
        /// Caches one clip per kind. A WAV loaded by AssetLoader takes precedence; otherwise the
        /// clip is synthesised. If both come back null, the cache stays null and the next call
        /// tries again.
        /// </summary>
        private static AudioClip GetBoomClip(bool nuke)
        {
            AudioClip cached = nuke ? _boomNuke : _boomSmall;
            if (cached != null)
                return cached;
            AudioClip loaded = AssetLoader.LoadWavFile(nuke ? "nuke.wav" : "explosion.wav");
            AudioClip clip = loaded != null ? loaded : SynthesizeBoom(nuke);
            if (clip != null)
                clip.hideFlags = HideFlags.HideAndDontSave;
            if (nuke) _boomNuke = clip;
            else _boomSmall = clip;
            return clip;
        }

        /// <summary>
        /// Generates a mono 22050 Hz boom: 3.2 s (70,560 samples) for a blast and 9 s (198,450) for
        /// a nuke. A fixed seed makes the clip identical every time. Each sample mixes filtered
        /// noise under a 3 ms attack and an exponential decay, a sine thump whose pitch falls from
        /// 77 Hz toward 22 Hz, a sharp noise crack that dies within tens of milliseconds, and, for
        /// the nuke, a 31 Hz rumble. The mix is then soft-clipped with tanh.
        /// </summary>
        private static AudioClip SynthesizeBoom(bool nuke)
        {
            const int rate = 22050;
            float duration = nuke ? 9f : 3.2f;
            int samples = (int)(duration * rate);
            var data = new float[samples];
            var rng = new System.Random(nuke ? 911 : 377);
            float lowPass1 = 0f;
            float lowPass2 = 0f;
            float phase = 0f;
            float twoPi = Mathf.PI * 2f;
            for (int i = 0; i < samples; i++)
            {
                float t = i / (float)rate;
                float noise = (float)(rng.NextDouble() * 2.0 - 1.0);
                // The filter cutoff slides from 2500 Hz to 140 Hz (900 to 60 for a nuke) over the
                // first 70% of the clip, so the noise darkens as it decays.
                float cutoff = Mathf.Lerp(nuke ? 900f : 2500f, nuke ? 60f : 140f,
                    Mathf.Clamp01(t / (duration * 0.7f)));
                // One-pole smoothing coefficient for the cutoff: at 2500 Hz it is 1 −
                // e^(−2π·2500/22050) ≈ 0.51. Two such stages in series give a steeper roll-off.
                float alpha = 1f - Mathf.Exp(-twoPi * cutoff / rate);
                lowPass1 += alpha * (noise - lowPass1);
                lowPass2 += alpha * (lowPass1 - lowPass2);
                float env = Mathf.Min(1f, t / 0.003f) * Mathf.Exp(-t * (nuke ? 0.55f : 1.6f));
                phase += twoPi * (22f + 55f * Mathf.Exp(-t * 3f)) / rate;
                float thump = Mathf.Sin(phase) * Mathf.Exp(-t * (nuke ? 1f : 4f));
                float crack = noise * Mathf.Exp(-t * 60f) * 0.8f;
                float rumble = nuke ? Mathf.Sin(twoPi * 31f * t) * Mathf.Exp(-t * 0.4f) * 0.5f : 0f;
                float mix = lowPass2 * 5f * env + thump * 0.9f + crack + rumble;
                data[i] = (float)Math.Tanh(mix * 1.2f);
            }

            // Normalises the clip to a peak of 0.95; starting at 0.0001 avoids dividing by zero on
            // silence. The last 6615 samples (0.3 s) then fade linearly to zero, or the last half
            // for a clip shorter than 0.6 s.
            float peak = 0.0001f;
            for (int i = 0; i < samples; i++)
                peak = Mathf.Max(peak, Mathf.Abs(data[i]));
            int fade = Mathf.Min(samples / 2, 6615);
            for (int i = 0; i < samples; i++)
            {
                data[i] *= 0.95f / peak;
                if (i >= samples - fade)
                    data[i] *= (samples - 1 - i) / (float)fade;
            }

            var clip = AudioClip.Create(nuke ? "proc_nuke" : "proc_explosion", samples, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        // ======================================================================= haptics

        private void ApplyHaptics(float headDistance)
        {
            // Strength falls with the square of closeness within the range, which is 700 units for
            // a nuke and max(60, 14r) for a blast. Example: radius 10 gives a range of 140. At 35
            // units k = 0.75, the amplitude is 0.65 * 0.5625 + 0.08 ≈ 0.45 and the duration is
            // lerp(0.12, 0.45, 0.75) ≈ 0.37 s. Beyond 98% of the range nothing is sent.
            float range = _nuke ? 700f : Mathf.Max(60f, _radius * 14f);
            float k = 1f - Mathf.Clamp01(headDistance / range);
            if (k <= 0.02f)
                return;
            float amplitude = Mathf.Clamp01((_nuke ? 1f : 0.65f) * k * k + 0.08f);
            float duration = _nuke ? 1.2f : Mathf.Lerp(0.12f, 0.45f, k);
            PulseControllers(amplitude, duration);
        }

        /// <summary>
        /// Sends the pulse to both hands. The HapticsEnabled switch is checked here, so every
        /// caller honours it. Amplitude is held in 0..1 and duration in 0.02..1.5 s, and a failure
        /// from the XR layer is logged once instead of thrown.
        /// </summary>
        public static void PulseControllers(float amplitude, float duration)
        {
            if (!HapticsEnabled)
                return;
            try
            {
                amplitude = Mathf.Clamp01(amplitude);
                duration = Mathf.Clamp(duration, 0.02f, 1.5f);
                PulseNode(XRNode.LeftHand, amplitude, duration);
                PulseNode(XRNode.RightHand, amplitude, duration);
            }
            catch (Exception e) { WarnOnce("haptics", "Haptics unavailable: " + e.Message); }
        }

        /// <summary>
        /// Linear falloff: at half of maxRange the pulse has half the amplitude. A maxRange below 1
        /// counts as 1, which avoids dividing by zero, and nothing happens when no camera is found.
        /// </summary>
        public static void ShakeFromDistance(Vector3 worldPos, float maxRange, float amplitude, float duration)
        {
            Vector3 head;
            if (!TryGetPlayerHead(out head))
                return;
            float k = 1f - Mathf.Clamp01(Vector3.Distance(head, worldPos) / Mathf.Max(1f, maxRange));
            if (k > 0.02f)
                PulseControllers(amplitude * k, duration);
        }

        /// <summary>
        /// Sends on haptic channel 0 only to a device that reports valid, so a missing controller
        /// is skipped silently.
        /// </summary>
        private static void PulseNode(XRNode node, float amplitude, float duration)
        {
            InputDevice device = InputDevices.GetDeviceAtXRNode(node);
            if (device.isValid)
                device.SendHapticImpulse(0u, amplitude, duration);
        }

        // ======================================================================= player lookup / ground probe

        public static bool TryGetPlayerHead(out Vector3 position)
        {
            try
            {
                // Uses Camera.main, or else the first enabled camera in Camera.allCameras, as the
                // player's head. Any exception is swallowed and reported as not found, with
                // position zero.
                Camera cam = Camera.main;
                if (cam == null)
                {
                    var cams = Camera.allCameras;
                    for (int i = 0; i < cams.Length; i++)
                    {
                        if (cams[i] != null && cams[i].enabled)
                        {
                            cam = cams[i];
                            break;
                        }
                    }
                }
                if (cam != null)
                {
                    position = cam.transform.position;
                    return true;
                }
            }
            catch { }
            position = Vector3.zero;
            return false;
        }

        private static bool TryFindGround(Vector3 position, float maxDrop, out float groundY)
        {
            // groundY starts at the probe's own height, so it holds a usable value even when false
            // is returned.
            groundY = position.y;
            try
            {
                RaycastHit hit;
                // The ray starts 2 units above the point, so ground slightly above the blast is
                // still found, and its length adds those 2 units so it reaches maxDrop below. It
                // tests every layer (-1) but ignores triggers.
                if (Physics.Raycast(position + Vector3.up * 2f, Vector3.down, out hit, maxDrop + 2f,
                        -1, QueryTriggerInteraction.Ignore))
                {
                    groundY = hit.point.y;
                    return true;
                }
            }
            catch { }
            return false;
        }

        // ======================================================================= prop blast force

        private static bool IsProtectedRigName(string name)
        {
            // Case-insensitive substring match on a root object's name; a null or empty name is
            // not protected.
            if (string.IsNullOrEmpty(name))
                return false;
            return name.IndexOf("RigManager", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("PhysicsRig", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("Player", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("Tripod", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Pushes loose rigidbodies within 1.6r, once. Each body is handled once even if several of
        /// its colliders overlap the sphere, and kinematic, too heavy or protected bodies are
        /// skipped. The impulse scales with the square root of mass plus one, so heavier props
        /// still move: a 24 kg body in a blast gets 14 * 5 = 70 before Unity's falloff with
        /// distance, with an upward modifier of 0.6.
        /// </summary>
        private void ApplyBlastForce()
        {
            try
            {
                float range = _radius * 1.6f;
                var hits = Physics.OverlapSphere(_origin, range);
                if (hits == null)
                    return;
                var seen = new HashSet<int>();
                float force = _nuke ? 60f : 14f;
                for (int i = 0; i < hits.Length; i++)
                {
                    var col = hits[i];
                    if (col == null)
                        continue;
                    var rb = col.attachedRigidbody;
                    if (rb == null || rb.isKinematic || rb.mass > MaxPropMass)
                        continue;
                    if (!seen.Add(rb.GetInstanceID()))
                        continue;
                    // The name test is made on the hierarchy root, so a prop parented under a
                    // protected rig is skipped as well.
                    if (IsProtectedRigName(rb.transform.root.name))
                        continue;
                    rb.AddExplosionForce(force * Mathf.Sqrt(rb.mass + 1f), _origin, range, 0.6f, ForceMode.Impulse);
                }
            }
            catch (Exception e) { WarnOnce("force", "Blast force skipped: " + e.Message); }
        }

        // ======================================================================= marrow crate spawn bridge

        private static class MarrowBridge
        {
            /// <summary>
            /// _types caches FindType results by short name, misses included. _missingUntil holds,
            /// per barcode, the unscaled time until which a missing crate is not rechecked.
            /// _confirmedPresent remembers crates that were found, and the warehouse is not asked
            /// about them again.
            /// </summary>
            private static readonly Dictionary<string, Type> _types = new Dictionary<string, Type>();
            private static readonly Dictionary<string, float> _missingUntil = new Dictionary<string, float>();
            private static readonly HashSet<string> _confirmedPresent = new HashSet<string>();

            /// <summary>
            /// Looks first for an exact full name in every loaded assembly, then for the short name
            /// in assemblies whose names contain Marrow, Assembly-CSharp or BoneLib. The result,
            /// null included, is cached under the short name, so later calls neither rescan nor
            /// look at their own full-name lists.
            /// </summary>
            public static Type FindType(string shortName, params string[] fullNames)
            {
                Type cached;
                if (_types.TryGetValue(shortName, out cached))
                    return cached;

                Type found = null;
                var assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int a = 0; a < assemblies.Length && found == null; a++)
                {
                    for (int n = 0; n < fullNames.Length && found == null; n++)
                    {
                        try { found = assemblies[a].GetType(fullNames[n], false); }
                        catch { }
                    }
                }

                if (found == null)
                {
                    for (int a = 0; a < assemblies.Length && found == null; a++)
                    {
                        string asmName = assemblies[a].GetName().Name ?? "";
                        if (asmName.IndexOf("Marrow", StringComparison.OrdinalIgnoreCase) < 0 &&
                            asmName.IndexOf("Assembly-CSharp", StringComparison.OrdinalIgnoreCase) < 0 &&
                            asmName.IndexOf("BoneLib", StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                        Type[] types;
                        // A partial load still yields the types that did load; the null slots in
                        // that array are skipped below.
                        try { types = assemblies[a].GetTypes(); }
                        catch (ReflectionTypeLoadException e) { types = e.Types; }
                        catch { continue; }
                        if (types == null)
                            continue;
                        for (int i = 0; i < types.Length; i++)
                        {
                            var t = types[i];
                            if (t != null && t.Name == shortName)
                            {
                                found = t;
                                break;
                            }
                        }
                    }
                }

                _types[shortName] = found;
                return found;
            }

            /// <summary>
            /// Fills parameters that the caller cannot supply: an empty string for strings, null
            /// for other reference types and a default instance for value types.
            /// </summary>
            private static object DefaultFor(Type t)
            {
                if (t == typeof(string))
                    return "";
                if (!t.IsValueType)
                    return null;
                return Activator.CreateInstance(t);
            }

            /// <summary>
            /// Finds the public static SpawnCrate overload that takes a string first and has at
            /// least two parameters, preferring the one with the most parameters, and fills its
            /// arguments by type. A hypothetical signature (string, Vector3, Quaternion, Vector3,
            /// bool, Action) would receive the barcode, the position, identity, (scale, scale,
            /// scale), false and null. It returns true as soon as Invoke returns; any failure is
            /// logged once and returns false.
            /// </summary>
            public static bool TrySpawnViaBoneLib(string barcode, Vector3 position, float scale)
            {
                try
                {
                    Type helpers = FindType("HelperMethods", "BoneLib.HelperMethods");
                    if (helpers == null)
                        return false;

                    MethodInfo best = null;
                    foreach (var m in helpers.GetMethods(BindingFlags.Static | BindingFlags.Public))
                    {
                        if (m.Name != "SpawnCrate")
                            continue;
                        var ps = m.GetParameters();
                        if (ps.Length < 2 || ps[0].ParameterType != typeof(string))
                            continue;
                        if (best == null || ps.Length > best.GetParameters().Length)
                            best = m;
                    }
                    if (best == null)
                        return false;

                    var parms = best.GetParameters();
                    var args = new object[parms.Length];
                    int vectorsSeen = 0;
                    for (int i = 0; i < parms.Length; i++)
                    {
                        Type pt = parms[i].ParameterType;
                        // Strings get the barcode. The first Vector3 is taken as the position and
                        // every later one as the uniform scale.
                        if (pt == typeof(string))
                            args[i] = barcode;
                        else if (pt == typeof(Vector3))
                            args[i] = vectorsSeen++ == 0 ? position : Vector3.one * scale;
                        else if (pt == typeof(Quaternion))
                            args[i] = Quaternion.identity;
                        else if (pt == typeof(bool))
                            args[i] = false;
                        else
                            args[i] = DefaultFor(pt);
                    }
                    best.Invoke(null, args);
                    if (Verbose)
                        MelonLoader.MelonLogger.Msg("[ExplosionVFX] Spawned " + barcode + " via BoneLib");
                    return true;
                }
                catch (Exception e)
                {
                    WarnOnce("bonelib", "BoneLib spawn path failed: " + Unwrap(e).Message);
                    return false;
                }
            }

            /// <summary>
            /// Builds the crate reference and the spawnable by reflection and sets the spawnable's
            /// crateRef member. It registers the spawnable with a one-parameter Register overload
            /// if there is one, then calls the Spawn overload that takes the spawnable first and
            /// has the fewest parameters, at least three. A missing type or member returns false
            /// before anything is invoked.
            /// </summary>
            public static bool TrySpawnViaAssetSpawner(string barcode, Vector3 position, float scale)
            {
                try
                {
                    Type crateRefType = FindType("SpawnableCrateReference",
                        "Il2CppSLZ.Marrow.Warehouse.SpawnableCrateReference",
                        "SLZ.Marrow.Warehouse.SpawnableCrateReference");
                    Type spawnableType = FindType("Spawnable",
                        "Il2CppSLZ.Marrow.Warehouse.Spawnable",
                        "Il2CppSLZ.Marrow.Data.Spawnable",
                        "SLZ.Marrow.Warehouse.Spawnable");
                    Type spawnerType = FindType("AssetSpawner",
                        "Il2CppSLZ.Marrow.Warehouse.AssetSpawner",
                        "Il2CppSLZ.Marrow.Data.AssetSpawner",
                        "SLZ.Marrow.Data.AssetSpawner");
                    if (crateRefType == null || spawnableType == null || spawnerType == null)
                        return false;

                    object crateRef = Activator.CreateInstance(crateRefType, new object[] { barcode });
                    object spawnable = Activator.CreateInstance(spawnableType);
                    if (!SetMember(spawnable, "crateRef", crateRef))
                        return false;

                    foreach (var m in spawnerType.GetMethods(BindingFlags.Static | BindingFlags.Public))
                    {
                        var ps = m.GetParameters();
                        if (m.Name != "Register" || ps.Length != 1 || ps[0].ParameterType != spawnableType)
                            continue;
                        // Register failures are ignored, and only the first matching overload is
                        // tried.
                        try { m.Invoke(null, new object[] { spawnable }); }
                        catch { }
                        break;
                    }

                    MethodInfo spawn = null;
                    foreach (var m in spawnerType.GetMethods(BindingFlags.Static | BindingFlags.Public))
                    {
                        var ps = m.GetParameters();
                        if (m.Name != "Spawn" || ps.Length < 3 || ps[0].ParameterType != spawnableType)
                            continue;
                        if (spawn == null || ps.Length < spawn.GetParameters().Length)
                            spawn = m;
                    }
                    if (spawn == null)
                        return false;

                    var parms = spawn.GetParameters();
                    var args = new object[parms.Length];
                    args[0] = spawnable;
                    int vectorsSeen = 0;
                    for (int i = 1; i < parms.Length; i++)
                    {
                        Type pt = parms[i].ParameterType;
                        if (pt == typeof(Vector3))
                            args[i] = vectorsSeen++ == 0 ? position : Vector3.one * scale;
                        else if (pt == typeof(Quaternion))
                            args[i] = Quaternion.identity;
                        else if (pt == typeof(bool))
                            args[i] = false;
                        else if (pt.IsValueType && pt.IsGenericType)
                        {
                            // Generic value types with a Vector3 constructor, such as
                            // Nullable<Vector3>, receive the scale vector when they come after the
                            // second parameter. In earlier positions, or without such a
                            // constructor, they get a default value.
                            ConstructorInfo ctor = pt.GetConstructor(new Type[] { typeof(Vector3) });
                            args[i] = ctor != null && i > 2
                                ? ctor.Invoke(new object[] { Vector3.one * scale })
                                : DefaultFor(pt);
                        }
                        else
                            args[i] = DefaultFor(pt);
                    }
                    spawn.Invoke(null, args);
                    if (Verbose)
                        MelonLoader.MelonLogger.Msg("[ExplosionVFX] Spawned " + barcode + " via AssetSpawner");
                    return true;
                }
                catch (Exception e)
                {
                    WarnOnce("assetspawner", "AssetSpawner path failed: " + Unwrap(e).Message);
                    return false;
                }
            }

            /// <summary>
            /// Answers true only when the warehouse's HasCrate returns false. Unknown types, no
            /// warehouse instance, no HasCrate method, a non-bool result or any exception all
            /// answer false, so spawning is still attempted. A true answer is cached for 30 s, and
            /// a crate found present is remembered for the session.
            /// </summary>
            public static bool IsCrateKnownMissing(string barcode)
            {
                try
                {
                    if (_confirmedPresent.Contains(barcode))
                        return false;
                    float until;
                    if (_missingUntil.TryGetValue(barcode, out until) && Time.unscaledTime < until)
                        return true;

                    Type warehouseType = FindType("AssetWarehouse",
                        "Il2CppSLZ.Marrow.Warehouse.AssetWarehouse",
                        "SLZ.Marrow.Warehouse.AssetWarehouse");
                    Type barcodeType = FindType("Barcode",
                        "Il2CppSLZ.Marrow.Warehouse.Barcode",
                        "SLZ.Marrow.Warehouse.Barcode");
                    if (warehouseType == null || barcodeType == null)
                        return false;

                    object warehouse = null;
                    // The singleton may be exposed as a property or as a field, so both are
                    // checked.
                    PropertyInfo instanceProp = warehouseType.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public);
                    if (instanceProp != null)
                        warehouse = instanceProp.GetValue(null);
                    if (warehouse == null)
                    {
                        FieldInfo instanceField = warehouseType.GetField("Instance", BindingFlags.Static | BindingFlags.Public);
                        if (instanceField != null)
                            warehouse = instanceField.GetValue(null);
                    }
                    if (warehouse == null)
                        return false;

                    MethodInfo hasCrate = warehouseType.GetMethod("HasCrate", new Type[] { barcodeType });
                    if (hasCrate == null)
                        return false;

                    object barcodeObj = Activator.CreateInstance(barcodeType, new object[] { barcode });
                    object result = hasCrate.Invoke(warehouse, new object[] { barcodeObj });
                    if (result is bool)
                    {
                        if ((bool)result)
                        {
                            _confirmedPresent.Add(barcode);
                            return false;
                        }
                        _missingUntil[barcode] = Time.unscaledTime + 30f;
                        return true;
                    }
                }
                catch { }
                return false;
            }

            /// <summary>
            /// Writes a public instance property when it is writable, else a public field of that
            /// name; returns false when neither exists.
            /// </summary>
            private static bool SetMember(object target, string name, object value)
            {
                Type type = target.GetType();
                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public;
                PropertyInfo prop = type.GetProperty(name, flags);
                if (prop != null && prop.CanWrite)
                {
                    prop.SetValue(target, value);
                    return true;
                }
                FieldInfo field = type.GetField(name, flags);
                if (field != null)
                {
                    field.SetValue(target, value);
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Strips the TargetInvocationException layers that MethodInfo.Invoke adds, so the log
            /// shows the exception thrown inside the spawn method.
            /// </summary>
            private static Exception Unwrap(Exception e)
            {
                while (e is TargetInvocationException && e.InnerException != null)
                    e = e.InnerException;
                return e;
            }
        }

        /// <summary>
        /// Pooled particle record. T, R and IsCube belong to the pooled object and survive Reset;
        /// the other fields describe one emission and are reset on each rent.
        /// </summary>
        private class Particle
        {
            public Transform T;
            public MeshRenderer R;
            public bool IsCube;

            public Vector3 Pos;
            public Vector3 Vel;
            public Vector3 SpinAxis;

            public float Age;
            public float Life;

            /// <summary>
            /// Size curve: Size0 at birth, SizePeak at the PeakAt fraction of life, held until
            /// HoldAt when that is 0 or more, then SizeEnd at death.
            /// </summary>
            public float Size0;
            public float SizePeak;
            public float SizeEnd;
            public float PeakAt;
            public float HoldAt;

            /// <summary>
            /// Drag is a linear factor per second, Gravity is signed with positive pulling down,
            /// Flat scales only Y, and Floor is the height above GroundY at which the particle
            /// rests.
            /// </summary>
            public float Drag;
            public float Gravity;
            public float Flat;
            public float Floor;
            public float GroundY;

            public float SpinSpeed;
            /// <summary>
            /// When UseRamp is set, RampFrom and RampTo pick the slice of FireColor used over the
            /// life; otherwise C0 and C1 are used.
            /// </summary>
            public float RampFrom;
            public float RampTo;

            public bool HasGround;
            public bool Bounce;
            public bool UseRamp;
            public bool Done;

            public Color C0;
            public Color C1;

            /// <summary>
            /// Returns a rented particle to defaults: full height, no motion, a peak at 0.3, no
            /// hold, a ramp over 0..1 and white colours.
            /// </summary>
            public void Reset()
            {
                Pos = Vel = SpinAxis = Vector3.zero;
                Age = 0f;
                Life = 1f;
                Size0 = SizePeak = SizeEnd = 0f;
                PeakAt = 0.3f;
                HoldAt = -1f;
                Drag = Gravity = SpinSpeed = RampFrom = 0f;
                RampTo = 1f;
                Flat = 1f;
                Floor = 0f;
                GroundY = 0f;
                HasGround = Bounce = UseRamp = Done = false;
                C0 = C1 = Color.white;
            }
        }

        /// <summary>
        /// One shockwave: its child GameObject and LineRenderer, a reusable 40-point buffer, the
        /// delay left before it starts, its age and life, the radius it grows to, its starting
        /// width, its drawing height and its starting colour.
        /// </summary>
        private class Ring
        {
            public GameObject Go;
            public LineRenderer Lr;
            public Vector3[] Pts;
            public float Delay;
            public float Age;
            public float Life;
            public float MaxRadius;
            public float Width0;
            public float Y;
            public Color Col;
        }
    }
}
