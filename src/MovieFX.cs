/*
 * Builds, on first use, a shared pool of hand-emitted particle systems, procedural meshes and
 * materials under one persistent root object, then drives cosmetic Tripod effects from that pool.
 * Public entry points such as heat ray impacts, footfalls, ground bursts, fires, cracks, fallout
 * and storms either emit particles at once or record state in static lists and timers. Tick,
 * called once per frame, refreshes the player head position, rechecks darkness, then advances
 * every list and eases each decorated Tripod's lights and birds. Most entry points call
 * EnsureBuilt first, so a failed build turns the effects off for the session. ClearAll destroys
 * what was spawned but keeps the built pool.
 */
using MelonLoader;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Tripod_invasion
{
    /// <summary>
    /// Movie style effects on top of classic Tripod behaviour: red weed growing where a Tripod
    /// walks, persistent fires where one burns or falls, searchlight beams and sweeping scan
    /// lights in darkness, bird swarms around each Tripod, and storm wind when one threatens
    /// you. All cosmetic. Every effect destroys itself or hides disabled, so the game stays as
    /// it was. If setup fails the whole thing switches off.
    /// </summary>
    public static class MovieFX
    {
        // Settings, overwritten by the mod settings file.
        public static bool RedWeedEnabled = true;
        /// <summary>
        /// Gates heat ray impact effects and every fire added through AddFire, including wreck
        /// fires; fires already in the list keep burning, and FalloutAsh ignores this flag.
        /// </summary>
        public static bool AshAndFiresEnabled = true;
        /// <summary>
        /// Read every frame in TickBirds, so switching it off eases existing flocks out and hides
        /// them rather than destroying them.
        /// </summary>
        public static bool BirdsEnabled = true;
        /// <summary>
        /// Only suppresses the wind streaks; a storm timer set by SetStorm still counts down while
        /// this is off.
        /// </summary>
        public static bool StormWindEnabled = true;
        public static bool SearchlightEnabled = true;      // visible light cones, shown when it is dark (see Tick)
        /// <summary>
        /// Any value other than 0 or 1 behaves like 2, because LightsOn only tests for those two.
        /// </summary>
        public static int FlashlightMode = 0;              // 0 auto (dark map = on), 1 always on, 2 always off
        public static float NightEyeBoost = 2.5f;          // glow brightness in darkness, 1 = daylight level
        public static float ScanLightIntensity = 9f;            // brightness of each scan lamp in darkness
        /// <summary>
        /// DetectDarkness compares this against ambient luminance times
        /// RenderSettings.ambientIntensity, and a lit sun above the horizon overrides it entirely.
        /// </summary>
        public static float DarkAmbientThreshold = 0.16f;  // perceived ambient brightness below which the searchlights turn on
        public static bool HorizonSmokeEnabled = true;
        public static bool GroundBurstsEnabled = true;
        /// <summary>
        /// Far compares squared distances, so 700 is tested as 490000; while no head position is
        /// known, Far returns false and nothing is culled.
        /// </summary>
        public static float MaxEffectDistance = 700f;      // nothing is built near this far from you
        /// <summary>
        /// The cap is scaled by Q with a floor of 10: at Q 0.25, 90 gives 22.5, which rounds to 22.
        /// </summary>
        public static int MaxRedWeed = 90;
        /// <summary>
        /// Scaled by Q with a floor of 4, so at Q 0.25 the cap is exactly 4 and at Q 1.5 it is 24.
        /// </summary>
        public static int MaxFires = 16;
        /// <summary>
        /// Scaled by Q capped at 1 with a floor of 3: a Q of 0.25 gives 2.5, rounded to 2 and
        /// lifted to 3, and a Q above 1 adds no birds.
        /// </summary>
        public static int BirdsPerTripod = 10;
        /// <summary>
        /// Read only when the plumes are laid out, so a change takes effect the next time
        /// TickHorizonSmoke rebuilds them.
        /// </summary>
        public static int HorizonPlumes = 5;
        /// <summary>
        /// TickWeeds reads this every frame, and a weed whose age is past it is treated as fully
        /// grown and skipped.
        /// </summary>
        public static float RedWeedGrowSeconds = 14f;

        // Derived from how good the hardware is right now (see ExplosionVFX.QualityScale), so the
        // same mod plays on a Quest and on a PC without turning either one into a slideshow.
        private static float Q => Mathf.Clamp(ExplosionVFX.QualityScale, 0.25f, 1.5f);

        // True while the searchlights should be on. Each tripod eases toward it through its
        // LightBlend (see TickSearchlights).
        public static bool LightsOn => FlashlightMode == 1 || (FlashlightMode == 0 && _isDark);

        // Tripods whose lights a scripted scene keeps off until it releases them.
        public static readonly HashSet<TripodController> LightsHeld = new HashSet<TripodController>();

        // Effect pool
        private static bool _built;
        /// <summary>
        /// Once set, EnsureBuilt returns false without retrying, so every guarded entry point
        /// becomes a no-op for the rest of the session.
        /// </summary>
        private static bool _failed;
        /// <summary>
        /// Parent of all the particle systems; marked DontDestroyOnLoad so the pool survives scene
        /// loads.
        /// </summary>
        private static GameObject _rootGo;
        private static readonly List<Weed> _weeds = new List<Weed>();
        private static readonly List<Fire> _fires = new List<Fire>();
        /// <summary>
        /// One record per DecorateTripod call; TickTripods drops a record once its controller has
        /// been destroyed.
        /// </summary>
        private static readonly List<Decorated> _tripods = new List<Decorated>();
        /// <summary>
        /// Parallel to _plumeTimers by index, so entries must be added and cleared in both lists
        /// together.
        /// </summary>
        private static readonly List<Vector3> _plumes = new List<Vector3>();
        private static readonly List<float> _plumeTimers = new List<float>();
        private static readonly List<Crack> _cracks = new List<Crack>();
        /// <summary>
        /// Each system is shared by every effect of its kind: EmitAt moves it to the spot, then
        /// emits there.
        /// </summary>
        private static ParticleSystem _ash;
        private static ParticleSystem _embers;
        private static ParticleSystem _flame;
        private static ParticleSystem _smoke;
        private static ParticleSystem _bigSmoke;
        private static ParticleSystem _debris;
        private static ParticleSystem _vapor;
        private static ParticleSystem _wind;
        /// <summary>
        /// Refreshed at the start of every Tick; while _haveHead is false, distance checks and
        /// head-relative effects are skipped or treated as near.
        /// </summary>
        private static Vector3 _head;
        private static bool _haveHead;
        /// <summary>
        /// Four variants from fixed seeds, picked at random for each weed patch.
        /// </summary>
        private static Mesh[] _weedMeshes;
        private static Material _weedMat;
        private static Mesh _coneMesh;
        private static Mesh _birdUp;
        private static Mesh _birdDown;
        private static Material _coneMat;
        private static Material _birdMat;
        private static bool _isDark;        // is the map dark right now; decides whether the searchlights and glow are on (see Tick)
        /// <summary>
        /// Starts at zero, so the first Tick checks darkness immediately; after that the check runs
        /// every two seconds.
        /// </summary>
        private static float _darkCheckT;
        private static Vector3 _stormPoint;
        private static float _stormTimer;
        /// <summary>
        /// Countdown to the next wind streak; it only advances while a storm is running and a head
        /// position is known.
        /// </summary>
        private static float _windT;
        private static bool _plumesBuilt;
        /// <summary>
        /// These four impact timers are shared by every heat ray, so the emission rate they
        /// throttle is global, not per beam.
        /// </summary>
        private static float _impVaporT;
        private static float _impAshT;
        private static float _impEmberT;
        private static float _impDebrisT;
        /// <summary>
        /// The only remembered fire spot for all beams; a new fire starts when any impact lands
        /// more than 7 m from it.
        /// </summary>
        private static Vector3 _lastFirePos;
        private static bool _hasFirePos;
        /// <summary>
        /// Remaining fallout seconds; FalloutAsh only ever raises it, and TickFallout counts it
        /// down.
        /// </summary>
        private static float _falloutTimer;
        private static float _falloutEmitT;

        /// <summary>
        /// Created lazily by the first ground crack rather than in EnsureBuilt, then reused for all
        /// later cracks.
        /// </summary>
        private static Material _crackMat;

        /// <summary>
        /// Target is the final uniform scale the weed grows to; Age stops advancing once it passes
        /// RedWeedGrowSeconds.
        /// </summary>
        private class Weed { public GameObject Go; public float Age; public float Target; }
        /// <summary>
        /// Pure data with no scene object: TickFires ages it, and each timer counts down to that
        /// fire's next flame, smoke or ember emission.
        /// </summary>
        private class Fire
        {
            public Vector3 Pos;
            public float Age;
            public float Life;
            public float Size;
            public float FlameT;
            public float SmokeT;
            public float EmberT;
        }
        /// <summary>
        /// Angle is the orbit position in radians, Speed is in radians per second and its sign sets
        /// the direction of travel, and FlyOff is the offset from the orbit where the bird sits
        /// when its blend is zero.
        /// </summary>
        private class Bird
        {
            public GameObject Go;
            public MeshFilter Filter;
            public float Angle, Radius, Height, Speed, Phase, FlapT;
            public bool WingsUp;
            public Vector3 FlyOff;
        }
        /// <summary>
        /// Per-Tripod state: the eye cone and scan lamps built at decoration, the eased light and
        /// bird blends, the one-time death latch and the last weed drop position.
        /// </summary>
        private class Decorated
        {
            public TripodController Ctl;
            public GameObject Cone;
            public Light[] ScanLights;
            public GameObject[] ScanCones;
            public float ScanPhase;
            public float LightBlend;        // 0 lights off, 1 fully on; eased so darkness and damage fade rather than snap
            public Bird[] Birds;
            public float BirdBlend;         // 0 hidden, 1 formation around the hood
            public bool BirdsActive;
            public bool WasDead;
            public bool HasWeedPos;
            public Vector3 LastWeedPos;
        }

        /// <summary>
        /// A crack in the ground left by a ground burst: eight fissures radiate from the centre
        /// and grow outward over a couple of seconds, following the terrain, then stay until
        /// their life runs out.
        /// </summary>
        private class Crack
        {
            public GameObject Go;
            public LineRenderer Lr;
            public Vector3[] Pts;   // Ground-conforming fissure points, centre included
            public float Age;
            public float Grow;      // seconds for the full tendrils to extend and finish
            public float Life;      // total life; the tendrils then stay to the end
        }

        /// <summary>
        /// Ground cracks under and around a spot: several arms of a fissure network extend
        /// outward for growSeconds and stay afterwards, following the terrain while they grow.
        /// Every call (each shockwave firing) adds another network.
        /// </summary>
        public static void SpawnGroundCracks(Vector3 centre, float radius, float growSeconds)
        {
            // Returns without effect if the pool failed to build; unlike the other spawns there is
            // no distance check, so cracks appear at any range.
            if (!EnsureBuilt()) return;
            try
            {
                // Built once and then shared by every crack; if CreateSafeMaterial returns null,
                // the lines keep the renderer's default material.
                if (_crackMat == null)
                {
                    _crackMat = AssetLoader.CreateSafeMaterial(null, new Color(0.03f, 0.025f, 0.02f), "GroundCrack_Mat");
                    if (_crackMat != null) { _crackMat.renderQueue = 2897; _crackMat.hideFlags = HideFlags.HideAndDontSave; } // just below the transparent queue
                }
                // Each call adds eight Crack entries, one GameObject and LineRenderer per arm, all
                // aged on their own in TickCracks.
                int arms = 8; // enough to split into a network
                for (int a = 0; a < arms; a++)
                {
                    // Even angle distribution with jitter, taper out to the end
                    const int segs = 12;
                    // Arm a of 8 sits at a/8 of a full turn plus up to 0.04 turn of jitter: arm 2
                    // aims at 90 degrees, give or take about 14 degrees.
                    float ang = ((a / (float)arms) + UnityEngine.Random.Range(-0.04f, 0.04f)) * Mathf.PI * 2f;
                    // Each arm is 70 to 130 percent of the radius long, so the network has an
                    // uneven outline.
                    float arm = radius * UnityEngine.Random.Range(0.7f, 1.3f);
                    var pts = new Vector3[segs];
                    float curAng = ang;
                    Vector3 p = centre;
                    // Twelve points give eleven equal steps of arm/11, with point 0 at the centre
                    // itself.
                    for (int i = 0; i < segs; i++)
                    {
                        if (i > 0)
                        {
                            // Meander, so no two arms and no two steps between them look like the same diagonal.
                            curAng += UnityEngine.Random.Range(-0.35f, 0.35f);
                            p += new Vector3(Mathf.Cos(curAng), 0f, Mathf.Sin(curAng)) * (arm / (segs - 1));
                        }
                        // Conform to terrain so the fissure lies on the ground, not floats
                        Vector3 pg = p;
                        // The ray starts 30 m above the centre's height, not the point's, and
                        // reaches 80 m down, so ground from 30 m above to 50 m below the centre is
                        // found; on a miss the point keeps its flat height.
                        if (Physics.Raycast(new Vector3(p.x, centre.y + 30f, p.z), Vector3.down, out RaycastHit hit, 80f, ~0, QueryTriggerInteraction.Ignore))
                            pg.y = hit.point.y;
                        // Lifted 6 cm so the line sits just above the surface it was snapped to.
                        pts[i] = pg + Vector3.up * 0.06f;
                    }
                    var go = new GameObject("GroundCrack");
                    // Survives scene loads; it is removed only when its life ends in TickCracks or
                    // by ClearAll.
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    var lr = go.AddComponent<LineRenderer>();
                    lr.useWorldSpace = true;
                    // Starts as a zero-length two-point line at the centre; TickCracks lengthens
                    // it frame by frame.
                    lr.positionCount = 2;
                    lr.SetPosition(0, pts[0]);
                    lr.SetPosition(1, pts[0]);
                    lr.startWidth = 1.1f;   // thick at the centre...
                    lr.endWidth = 0.08f;    // ...needle thin at the tip
                    lr.numCornerVertices = 2; // smoother taper
                    lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    lr.receiveShadows = false; // no cast or received shadow
                    lr.startColor = Color.white;
                    lr.endColor = Color.white;
                    if (_crackMat != null) lr.sharedMaterial = _crackMat;
                    // Growth time varies by 20 percent either way per arm, so arms finish at
                    // different moments; life is a fixed 120 s.
                    _cracks.Add(new Crack { Go = go, Lr = lr, Pts = pts,
                        Grow = growSeconds * UnityEngine.Random.Range(0.8f, 1.2f), Life = 120f });
                }
            }
            catch (Exception e) { MelonLogger.Warning("[MovieFX] Ground cracks failed: " + e.Message); }
        }

        private static void TickCracks(float dt)
        {
            // Iterates backwards so RemoveAt does not skip the next entry.
            for (int i = _cracks.Count - 1; i >= 0; i--)
            {
                var c = _cracks[i];
                // Drops entries whose object was destroyed elsewhere.
                if (c.Go == null) { _cracks.RemoveAt(i); continue; }
                c.Age += dt;
                if (c.Age >= c.Life)
                {
                    UnityEngine.Object.Destroy(c.Go);
                    _cracks.RemoveAt(i);
                    continue;
                }
                // The extra 0.1 s lets the frames just after Grow draw the complete line before
                // updates stop.
                if (c.Age > c.Grow + 0.1f) continue; // fully drawn, nothing to update
                // Grow: draw progressively more of the polyline
                float f = Mathf.Clamp01(c.Age / c.Grow) * (c.Pts.Length - 1);
                int whole = Mathf.FloorToInt(f);
                int drawn = Mathf.Min(c.Pts.Length, whole + 2);
                c.Lr.positionCount = drawn;
                for (int k = 0; k < drawn - 1; k++) c.Lr.SetPosition(k, c.Pts[k]);
                // At full growth whole equals the last index, so prog is clamped to it and the
                // moving tip rests exactly on the final point.
                int prog = Mathf.Min(whole + 1, c.Pts.Length - 1);
                c.Lr.SetPosition(drawn - 1, Vector3.Lerp(c.Pts[whole], c.Pts[prog], f - whole));
            }
        }

        /// <summary>
        /// One footstep: a little debris thrown up where a leg came down.
        /// </summary>
        public static void Footfall(Vector3 pos)
        {
            // Four debris particles before quality scaling, raised 0.3 m and tilted up to 45
            // degrees off vertical.
            if (!GroundBurstsEnabled || !EnsureBuilt() || Far(pos)) return;
            Burst(_debris, pos + Vector3.up * 0.3f, Tilted(45f), 4);
        }

        /// <summary>
        /// A ground burst: debris thrown up around the shock point and a puff of smoke.
        /// Strength scales both.
        /// </summary>
        public static void GroundBurst(Vector3 pos, float strength)
        {
            if (!GroundBurstsEnabled || !EnsureBuilt() || Far(pos)) return;
            // Strength 2 gives 18 debris in each of three puffs scattered within 4 m, plus 6
            // smoke; Burst then scales every count by Q, and a strength of zero emits nothing.
            int debris = Mathf.RoundToInt(9f * strength);
            for (int k = 0; k < 3; k++)
                Burst(_debris, pos + Vector3.up * 0.5f + RandomFlat(2f * strength), Tilted(40f), debris);
            Burst(_smoke, pos, Quaternion.Euler(-90f, 0f, 0f), Mathf.RoundToInt(3 * strength));
        }

        /// <summary>
        /// Ashes falling around the player for a while, even with fires off.
        /// </summary>
        public static void FalloutAsh(float seconds)
        {
            // Takes the longer of the remaining and requested time, so a short call never cuts an
            // ongoing fallout; calls do not add up.
            _falloutTimer = Mathf.Max(_falloutTimer, seconds);
        }

        private static void TickFallout(float dt)
        {
            // The timer runs down even without a head position, so fallout can expire while
            // nothing is shown.
            if (_falloutTimer <= 0f) return;
            _falloutTimer -= dt;
            if (!_haveHead) return;
            _falloutEmitT -= dt;
            if (_falloutEmitT > 0f) return;
            // Every 0.08 s, six ash flakes before scaling appear within 35 m horizontally and 15
            // to 30 m above the head; the 90 degree pitch points the emitter cone down.
            _falloutEmitT = 0.08f;
            Burst(_ash, _head + RandomFlat(35f) + Vector3.up * UnityEngine.Random.Range(15f, 30f),
                Quaternion.Euler(90f, 0f, 0f), 6);
        }

        /// <summary>
        /// Adds the searchlight cone and the two scan lights to a fresh Tripod. Called at spawn.
        /// </summary>
        public static void DecorateTripod(TripodController t)
        {
            // Nothing happens without a controller and its parts; each call appends a new record,
            // so a Tripod is decorated once per call.
            if (t == null || t.Parts == null) return;
            if (!EnsureBuilt()) return;
            try
            {
                TripodParts p = t.Parts;
                // A random phase in radians keeps different Tripods' scan sweeps out of step.
                var d = new Decorated { Ctl = t, ScanPhase = UnityEngine.Random.Range(0f, 6.2832f) };
                if (p.EyeSpot != null)
                {
                    // The cone mesh is one unit long along +Z, so this scale makes the beam 160 m
                    // long and 18 m wide; it stays hidden until TickSearchlights shows it.
                    d.Cone = BuildCone(p.EyeSpot.transform, new Vector3(18f, 18f, 160f));
                    d.Cone.SetActive(false);
                }
                // Leaves ScanLights null when there is no hood pivot; TickSearchlights checks for
                // that.
                BuildScanLights(p, d);
                _tripods.Add(d);
            }
            catch (Exception e) { MelonLogger.Warning("[MovieFX] DecorateTripod failed: " + e.Message); }
        }

        /// <summary>
        /// Vapor, ash, embers and debris where a heat ray hits, and a fire the first time the
        /// beam reaches a new patch of ground, sometimes with red weed. env is the hit's
        /// strength 0..1; below 0.2 nothing happens.
        /// </summary>
        public static void OnHeatRayImpact(Vector3 point, Vector3 normal, float env, float dt)
        {
            // Strength below 0.2, fires switched off, a failed build or a far hit all return
            // before any timer changes.
            if (!AshAndFiresEnabled || env < 0.2f || !EnsureBuilt() || Far(point)) return;
            Quaternion up = Quaternion.Euler(-90f, 0f, 0f);
            // Rising vapor at the hit point
            _impVaporT -= dt;
            // Vapor fires every 0.06 s, ash every 0.12 s, embers every 0.05 s and debris every 0.3
            // s; because the timers are shared, several beams hitting in the same frame drain them
            // together.
            if (_impVaporT <= 0f) { _impVaporT = 0.06f; Burst(_vapor, point + Vector3.up * 0.5f, up, 2); }
            _impAshT -= dt;
            if (_impAshT <= 0f) { _impAshT = 0.12f; Burst(_ash, point + Vector3.up * 2.5f, up, 4); }
            _impEmberT -= dt;
            if (_impEmberT <= 0f) { _impEmberT = 0.05f; Burst(_embers, point, Tilted(30f), 3); }
            _impDebrisT -= dt;
            if (_impDebrisT <= 0f && GroundBurstsEnabled)
            {
                _impDebrisT = 0.3f;
                Burst(_debris, point, Tilted(35f), 3);
            }
            // One full fire per patch, the first moment the beam settles there
            if (!_hasFirePos || (point - _lastFirePos).sqrMagnitude > 7f * 7f)
            {
                _hasFirePos = true;
                _lastFirePos = point;
                // Impact fires last 18 to 30 s at size 0.8 to 1.3, and one in four also tries to
                // place red weed within 4 m.
                AddFire(point, UnityEngine.Random.Range(18f, 30f), UnityEngine.Random.Range(0.8f, 1.3f));
                if (UnityEngine.Random.value < 0.25f) SpawnRedWeed(point + RandomFlat(4f), UnityEngine.Random.Range(0.7f, 1.1f));
            }
        }

        /// <summary>
        /// A lasting fire at a spot: licking flames, smoke and drifting embers for the given
        /// life, fading in and out.
        /// </summary>
        public static void StartFire(Vector3 pos, float life, float size)
        {
            // Builds the pool first because AddFire does not; AddFire still ignores the call when
            // fires are switched off.
            if (!EnsureBuilt()) return;
            AddFire(pos, life, size);
        }

        private static void AddFire(Vector3 pos, float life, float size)
        {
            if (!AshAndFiresEnabled) return;
            // When the list is full the oldest fires are dropped first: at Q 0.5 the cap is 8, so
            // a ninth fire removes the first.
            int maxFires = Mathf.Max(4, Mathf.RoundToInt(MaxFires * Q));
            while (_fires.Count >= maxFires) _fires.RemoveAt(0);
            // Random starting timers keep fires added in the same frame from emitting on the same
            // frame.
            _fires.Add(new Fire
            {
                Pos = pos, Life = life, Size = size,
                FlameT = UnityEngine.Random.Range(0f, 0.1f), SmokeT = UnityEngine.Random.Range(0f, 0.4f),
                EmberT = UnityEngine.Random.Range(0f, 0.5f)
            });
        }

        /// <summary>
        /// Per frame update of all effects. Rechecks every two seconds whether the map is dark.
        /// </summary>
        public static void Tick(float dt)
        {
            // The head position is refreshed before any sub-tick, so Far and every distance check
            // in this frame use the current position.
            if (!EnsureBuilt()) return;
            _haveHead = ExplosionVFX.TryGetPlayerHead(out _head);
            _darkCheckT -= dt;
            if (_darkCheckT <= 0f)
            {
                _darkCheckT = 2f;
                bool dark = DetectDarkness();
                // Logs only when the state flips, not on every two-second check.
                if (dark != _isDark)
                    MelonLogger.Msg("[MovieFX] Map is " + (dark ? "dark: Tripod searchlights ON." : "bright: Tripod searchlights OFF."));
                _isDark = dark;
            }
            // TickTripods runs before TickFires, so wreck fires added on the frame a Tripod dies
            // already age in that same frame.
            TickTripods(dt);
            TickWeeds(dt);
            TickFires(dt);
            TickStormWind(dt);
            TickHorizonSmoke(dt);
            TickCracks(dt);
            TickFallout(dt);
        }

        /// <summary>
        /// Storm wind blowing from the player toward a point for a while.
        /// </summary>
        public static void SetStorm(Vector3 point, float seconds)
        {
            // The point is replaced at once, while the duration only grows, taking the longer of
            // the remaining and requested time.
            _stormPoint = point;
            _stormTimer = Mathf.Max(_stormTimer, seconds);
        }

        /// <summary>
        /// Removes every effect that is alive right now.
        /// </summary>
        public static void ClearAll()
        {
            // Spawned objects are destroyed and the lists emptied, but the shared systems, meshes
            // and materials stay built for reuse.
            for (int i = 0; i < _weeds.Count; i++)
                if (_weeds[i].Go != null) UnityEngine.Object.Destroy(_weeds[i].Go);
            _weeds.Clear();
            // The Tripod records are forgotten too, so their cones and scan lamps keep whatever
            // state they were last set to and are not updated again unless DecorateTripod runs for
            // them.
            for (int i = 0; i < _tripods.Count; i++) DestroyBirds(_tripods[i]);
            _tripods.Clear();
            for (int i = 0; i < _cracks.Count; i++)
                if (_cracks[i].Go != null) UnityEngine.Object.Destroy(_cracks[i].Go);
            _cracks.Clear();
            // Fires are data only, so clearing the list stops them; particles they already emitted
            // are cleared below.
            _fires.Clear();
            _plumes.Clear();
            _plumeTimers.Clear();
            // Plumes are laid out again around the player on the next tick while the invasion is
            // active.
            _plumesBuilt = false;
            _stormTimer = 0f;
            _hasFirePos = false;
            _falloutTimer = 0f;
            ClearSystem(_ash);
            ClearSystem(_embers);
            ClearSystem(_flame);
            ClearSystem(_smoke);
            ClearSystem(_bigSmoke);
            ClearSystem(_debris);
            ClearSystem(_vapor);
            ClearSystem(_wind);
        }

        private static void TickTripods(float dt)
        {
            // Iterates backwards because destroyed Tripods are removed during the loop.
            for (int i = _tripods.Count - 1; i >= 0; i--)
            {
                var d = _tripods[i];
                // A destroyed controller compares equal to null in Unity, so its birds are
                // destroyed and its record dropped.
                if (d.Ctl == null)
                {
                    DestroyBirds(d);
                    _tripods.RemoveAt(i);
                    continue;
                }
                TripodController t = d.Ctl;
                bool dead = t.IsDead;
                // WasDead latches, so the wreck effects run exactly once per Tripod, on the first
                // frame it reports dead.
                if (dead && !d.WasDead)
                {
                    // Brought down: a field of fires around the wreck
                    d.WasDead = true;
                    Vector3 ground = t.GroundPosition;
                    if (AshAndFiresEnabled)
                    {
                        // Six fires within 20 m of the wreck, lasting 55 to 80 s at size 1.4 to 2;
                        // they are added even when far, and TickFires only skips their emission
                        // while out of range.
                        for (int k = 0; k < 6; k++)
                            AddFire(ground + RandomFlat(20f), UnityEngine.Random.Range(55f, 80f), UnityEngine.Random.Range(1.4f, 2f));
                        if (!Far(ground))
                            Burst(_bigSmoke, ground + Vector3.up * 5f, Quaternion.Euler(-90f, 0f, 0f), 3);
                    }
                }
                TickSearchlights(d, dt);
                TickBirds(d, dt);
                // Weed is dropped only by a live Tripod whose State is not the default value and
                // whose parts include feet.
                if (RedWeedEnabled && !dead && t.State != default && t.Parts != null && t.Parts.Feet != null)
                {
                    // A walking Tripod drops weed behind it every 35 m or so
                    Vector3 ground = t.GroundPosition;
                    // The first sample only records the reference point, so no weed appears at the
                    // spawn spot.
                    if (!d.HasWeedPos)
                    {
                        d.HasWeedPos = true;
                        d.LastWeedPos = ground;
                    }
                    else if ((ground - d.LastWeedPos).sqrMagnitude > 35f * 35f)
                    {
                        d.LastWeedPos = ground;
                        // After each 35 m of ground travel there is a 65 percent chance of weed
                        // within 6 m of a random foot, at scale 1 to 1.6; SpawnRedWeed can still
                        // reject the spot.
                        if (UnityEngine.Random.value < 0.65f)
                        {
                            Transform foot = t.Parts.Feet[UnityEngine.Random.Range(0, t.Parts.Feet.Length)];
                            if (foot != null) SpawnRedWeed(foot.position + RandomFlat(6f), UnityEngine.Random.Range(1f, 1.6f));
                        }
                    }
                }
            }
        }

        private static bool DetectDarkness()
        {
            try
            {
                // A real sun above the horizon means daylight
                Light sun = RenderSettings.sun;
                // A downward-pointing forward vector means the light travels downward, that is,
                // the sun is above the horizon; with enough intensity that counts as day whatever
                // the ambient colour.
                if (sun != null && sun.isActiveAndEnabled && sun.intensity > 0.25f && sun.transform.forward.y < -0.08f)
                    return false;
                // Trilight and Skybox modes are judged by the sky colour, and every other mode by
                // the flat ambient light colour.
                Color amb = (RenderSettings.ambientMode == UnityEngine.Rendering.AmbientMode.Trilight
                             || RenderSettings.ambientMode == UnityEngine.Rendering.AmbientMode.Skybox)
                    ? RenderSettings.ambientSkyColor
                    : RenderSettings.ambientLight;
                // Standard luminance weights that sum to 1: a grey ambient of 0.2 at intensity 0.7
                // gives 0.14, which is below the default 0.16, so the map counts as dark.
                float lum = 0.2126f * amb.r + 0.7152f * amb.g + 0.0722f * amb.b;
                return lum * Mathf.Max(0.0001f, RenderSettings.ambientIntensity) < DarkAmbientThreshold;
            }
            catch
            {
                // Any error counts as bright, which keeps automatic lights off.
                return false;
            }
        }

        private static void BuildScanLights(TripodParts p, Decorated d)
        {
            // Without a hood pivot there is nowhere to mount the lamps, so none are built.
            if (p.HoodPivot == null) return;
            d.ScanLights = new Light[2];
            d.ScanCones = new GameObject[2];
            for (int i = 0; i < 2; i++)
            {
                Transform optic = i == 0 ? p.LeftCheekOptic : p.RightCheekOptic;
                // When an optic is missing, the lamp falls back to 4 m to the side, 2 m down and 8
                // m forward in hood space.
                Vector3 at = optic != null ? optic.localPosition : new Vector3(i == 0 ? -4f : 4f, -2f, 8f);
                var go = new GameObject(i == 0 ? "ScanLightL" : "ScanLightR");
                go.transform.SetParent(p.HoodPivot, false);
                go.transform.localPosition = at + new Vector3(0f, -0.6f, 0.4f);
                // Initial aim is 30 degrees down and 20 degrees outward; TickSearchlights
                // overwrites the rotation on every lit frame.
                go.transform.localRotation = Quaternion.Euler(30f, i == 0 ? -20f : 20f, 0f);
                var lamp = go.AddComponent<Light>();
                lamp.type = LightType.Spot;
                lamp.color = new Color(0.92f, 0.97f, 1f);
                lamp.range = 320f;
                lamp.spotAngle = 24f;
                // Lamps start dark and disabled; TickSearchlights enables them once the blend
                // rises.
                lamp.intensity = 0f;
                lamp.shadows = LightShadows.None;
                lamp.enabled = false;
                d.ScanLights[i] = lamp;
                // The cone is parented to the lamp, so it follows every sweep of the lamp's
                // rotation.
                d.ScanCones[i] = BuildCone(go.transform, new Vector3(9f, 9f, 120f));
                d.ScanCones[i].SetActive(false);
            }
        }

        private static void TickSearchlights(Decorated d, float dt)
        {
            TripodController t = d.Ctl;
            bool alive = !t.IsDead;
            // Counts as near within 900 m, or whenever the head position is unknown.
            bool near = !_haveHead || (t.GroundPosition - _head).sqrMagnitude < 900f * 900f;
            bool want = LightsOn && alive && near && !LightsHeld.Contains(t);
            // Moving by dt/1.5 per frame makes a full fade in or out take 1.5 s.
            d.LightBlend = Mathf.MoveTowards(d.LightBlend, want ? 1f : 0f, dt / 1.5f);
            float blend = d.LightBlend;
            // Cones need SearchlightEnabled and a blend above 0.02, while the lamps below need
            // only a blend above 0.01, so turning SearchlightEnabled off keeps the lamps but hides
            // every cone.
            bool showCones = SearchlightEnabled && blend > 0.02f;
            // SetActive is called only on a change, not every frame.
            if (d.Cone != null && d.Cone.activeSelf != showCones) d.Cone.SetActive(showCones);
            if (t.Parts != null && t.Parts.EyeSpot != null && blend > 0f)
            {
                Light eye = t.Parts.EyeSpot;
                eye.intensity = Mathf.Min(eye.intensity * Mathf.Lerp(1f, NightEyeBoost, blend), 60f);
                eye.range = Mathf.Lerp(450f, 650f, blend);
            }
            if (d.ScanLights == null) return;
            float now = Time.time;
            for (int i = 0; i < d.ScanLights.Length; i++)
            {
                Light lamp = d.ScanLights[i];
                if (lamp == null) continue;
                bool on = blend > 0.01f;
                if (lamp.enabled != on) lamp.enabled = on;
                if (d.ScanCones[i] != null && d.ScanCones[i].activeSelf != showCones) d.ScanCones[i].SetActive(showCones);
                if (!on) continue;
                // Slow sweep left and right, each lamp on its own side
                float yaw = (i == 0 ? -1f : 1f) * (22f + 26f * Mathf.Sin(now * 0.35f + d.ScanPhase + i * 1.7f));
                // Pitch swings between 22 and 42 degrees down on a slower cycle of about 27 s, so
                // the pattern does not repeat with the yaw.
                float pitch = 32f + 10f * Mathf.Sin(now * 0.23f + d.ScanPhase * 2f + i);
                lamp.transform.localRotation = Quaternion.Euler(pitch, yaw, 0f);
                // The flicker ranges from 0.92 to 1: at intensity 9 and half blend the lamp runs
                // between about 4.1 and 4.5.
                float flicker = 0.96f + 0.04f * Mathf.Sin(now * 13f + i * 3f);
                lamp.intensity = ScanLightIntensity * blend * flicker;
            }
        }

        private static void TickBirds(Decorated d, float dt)
        {
            TripodController t = d.Ctl;
            if (t.Parts == null || t.Parts.HoodPivot == null) return;
            // Birds are wanted only for a live Tripod in a non-default State with no active
            // shield, within MaxEffectDistance of the head or with no head known.
            bool want = BirdsEnabled && !t.IsDead && t.State != default && !t.ShieldActive
                && (!_haveHead || (t.GroundPosition - _head).sqrMagnitude < MaxEffectDistance * MaxEffectDistance);
            // Created lazily the first time they are wanted; hiding them later never destroys
            // them.
            if (want && d.Birds == null) CreateBirds(d);
            if (d.Birds == null) return;
            // Easing in takes 5 s and easing out 6 s.
            d.BirdBlend = Mathf.MoveTowards(d.BirdBlend, want ? 1f : 0f, dt / (want ? 5f : 6f));
            bool active = d.BirdBlend > 0.001f;
            // Objects are switched on or off only when the active state changes.
            if (active != d.BirdsActive)
            {
                d.BirdsActive = active;
                for (int i = 0; i < d.Birds.Length; i++)
                    if (d.Birds[i].Go != null) d.Birds[i].Go.SetActive(active);
            }
            if (!active) return;
            Vector3 hood = t.Parts.HoodPivot.position;
            // Smoothstep of the blend, so arrival and departure start and end gently.
            float ease = d.BirdBlend * d.BirdBlend * (3f - 2f * d.BirdBlend);
            float now = Time.time;
            for (int i = 0; i < d.Birds.Length; i++)
            {
                Bird b = d.Birds[i];
                if (b.Go == null) continue;
                b.Angle += b.Speed * dt;
                float cos = Mathf.Cos(b.Angle);
                float sin = Mathf.Sin(b.Angle);
                // Each bird circles the hood at its own radius and height, bobbing up to 1.8 m.
                Vector3 orbit = hood + new Vector3(cos * b.Radius, b.Height + Mathf.Sin(now * 0.7f + b.Phase) * 1.8f, sin * b.Radius);
                // Fly in from far away while appearing, back out while leaving
                Vector3 pos = Vector3.Lerp(orbit + b.FlyOff, orbit, ease);
                Vector3 tangent = new Vector3(-sin, 0f, cos) * Mathf.Sign(b.Speed);
                // Heading blends from pointing back toward the hood along the fly-off line to the
                // orbit tangent; the small upward term keeps the look direction from lying exactly
                // flat.
                Vector3 dir = Vector3.Lerp(-b.FlyOff.normalized, tangent, ease) + Vector3.up * 0.05f;
                b.Go.transform.position = pos;
                if (dir.sqrMagnitude > 0.0001f)
                    b.Go.transform.rotation = Quaternion.LookRotation(dir.normalized, Vector3.up) * Quaternion.Euler(0f, 0f, -18f * Mathf.Sign(b.Speed));
                // During a glide window WingsUp is forced false, so the wings stay down; otherwise
                // they alternate, up for 0.09 s and down for 0.12 s.
                bool gliding = Mathf.Sin(now * 0.45f + b.Phase * 3f) > 0.35f;
                b.FlapT -= dt;
                if (b.FlapT <= 0f)
                {
                    b.WingsUp = !gliding && !b.WingsUp;
                    b.FlapT = b.WingsUp ? 0.09f : 0.12f;
                    b.Filter.sharedMesh = b.WingsUp ? _birdUp : _birdDown;
                }
            }
        }

        private static void CreateBirds(Decorated d)
        {
            // The count never drops below 3, and a Q above 1 never adds birds.
            int count = Mathf.Max(3, Mathf.RoundToInt(BirdsPerTripod * Mathf.Min(1f, Q)));
            d.Birds = new Bird[count];
            for (int i = 0; i < count; i++)
            {
                var b = new Bird();
                var go = new GameObject("TripodBird");
                UnityEngine.Object.DontDestroyOnLoad(go);
                b.Filter = go.AddComponent<MeshFilter>();
                b.Filter.sharedMesh = _birdDown;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = _birdMat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                float scale = UnityEngine.Random.Range(1.3f, 1.8f);
                go.transform.localScale = new Vector3(scale, scale, scale);
                go.SetActive(false);
                b.Go = go;
                b.Angle = UnityEngine.Random.Range(0f, 6.2832f);
                b.Radius = UnityEngine.Random.Range(13f, 30f);
                b.Height = UnityEngine.Random.Range(1f, 16f);
                // Four in five birds circle one way and the rest the opposite way.
                b.Speed = UnityEngine.Random.Range(0.25f, 0.55f) * (UnityEngine.Random.value < 0.8f ? 1f : -1f);
                b.Phase = UnityEngine.Random.Range(0f, 6.2832f);
                b.FlapT = UnityEngine.Random.Range(0f, 0.2f);
                float offAng = UnityEngine.Random.Range(0f, 6.2832f);
                // The upward part of the offset direction is 0.2 to 0.6 before scaling, so birds
                // arrive from high and far out.
                b.FlyOff = new Vector3(Mathf.Cos(offAng), UnityEngine.Random.Range(0.2f, 0.6f), Mathf.Sin(offAng)) * UnityEngine.Random.Range(160f, 260f);
                d.Birds[i] = b;
            }
            // Birds start hidden; TickBirds raises the blend and shows them.
            d.BirdBlend = 0f;
            d.BirdsActive = false;
        }

        private static void DestroyBirds(Decorated d)
        {
            // Setting Birds to null lets TickBirds build a new flock later if the record is still
            // in use.
            if (d.Birds == null) return;
            for (int i = 0; i < d.Birds.Length; i++)
                if (d.Birds[i] != null && d.Birds[i].Go != null) UnityEngine.Object.Destroy(d.Birds[i].Go);
            d.Birds = null;
        }

        private static void SpawnRedWeed(Vector3 approx, float scale)
        {
            // Skipped when weed is off or the spot is far; the downward ray then finds real ground
            // within 30 m above to 50 m below the given point.
            if (!RedWeedEnabled || Far(approx)) return;
            if (!Physics.Raycast(approx + Vector3.up * 30f, Vector3.down, out RaycastHit hit, 80f, ~0, QueryTriggerInteraction.Ignore)) return;
            // A normal y below 0.55 means a slope steeper than about 57 degrees.
            if (hit.normal.y < 0.55f) return;          // too steep
            // Surfaces belonging to a rigidbody are rejected, so weed never sits on movable
            // objects.
            if (hit.rigidbody != null) return;         // never on loose props
            for (int i = 0; i < _weeds.Count; i++)
            {
                // Rejects spots within 3 m of an existing weed, since 9 is 3 squared.
                if (_weeds[i].Go != null && (_weeds[i].Go.transform.position - hit.point).sqrMagnitude < 9f) return;
            }
            int maxWeeds = Mathf.Max(10, Mathf.RoundToInt(MaxRedWeed * Q));
            // The oldest weed is destroyed first to make room under the quality-scaled cap.
            while (_weeds.Count >= maxWeeds)
            {
                if (_weeds[0].Go != null) UnityEngine.Object.Destroy(_weeds[0].Go);
                _weeds.RemoveAt(0);
            }
            var go = new GameObject("RedWeed");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<MeshFilter>().sharedMesh = _weedMeshes[UnityEngine.Random.Range(0, _weedMeshes.Length)];
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = _weedMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            // Lifted 4 cm along the normal so the pad sits above the surface it rests on.
            go.transform.position = hit.point + hit.normal * 0.04f;
            // Aligned to the ground slope, then spun to a random heading so repeated meshes look
            // different.
            go.transform.rotation = Quaternion.FromToRotation(Vector3.up, hit.normal) * Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            // Starts tiny; TickWeeds grows it toward Target.
            go.transform.localScale = Vector3.one * 0.05f;
            // The final size is the given scale times 0.8 to 1.4.
            _weeds.Add(new Weed { Go = go, Age = 0f, Target = scale * UnityEngine.Random.Range(0.8f, 1.4f) });
        }

        private static void TickWeeds(float dt)
        {
            for (int i = _weeds.Count - 1; i >= 0; i--)
            {
                var w = _weeds[i];
                if (w.Go == null) { _weeds.RemoveAt(i); continue; }
                // A weed past the grow time is skipped; the last update before that clamps f to 1,
                // so it always reaches full size.
                if (w.Age > RedWeedGrowSeconds) continue; // fully grown
                w.Age += dt;
                float f = Mathf.Clamp01(w.Age / RedWeedGrowSeconds);
                // Ease-out curve: halfway through the grow time the weed is already at 75 percent
                // of its size.
                f = 1f - (1f - f) * (1f - f);
                // The 0.05 floor keeps a weed from shrinking below its starting scale.
                w.Go.transform.localScale = Vector3.one * Mathf.Max(0.05f, w.Target * f);
            }
        }

        private static void TickFires(float dt)
        {
            Quaternion up = Quaternion.Euler(-90f, 0f, 0f);
            for (int i = _fires.Count - 1; i >= 0; i--)
            {
                var f = _fires[i];
                f.Age += dt;
                // Fires are removed at the end of their life whether or not they were ever in
                // range.
                if (f.Age >= f.Life) { _fires.RemoveAt(i); continue; }
                // A far fire keeps ageing but emits nothing until the player comes within range.
                if (Far(f.Pos)) continue;
                // Fade in over a second, fade out over the last 40% of the life
                float strength = Mathf.Clamp01(f.Age / 1f) * (1f - Mathf.Clamp01((f.Age - f.Life * 0.6f) / (f.Life * 0.4f)));
                // Near-zero strength is skipped, which also keeps the divisions below from
                // producing huge intervals.
                if (strength <= 0.02f) continue;
                f.FlameT -= dt;
                if (f.FlameT <= 0f)
                {
                    // The interval shrinks as strength and size grow: strength 1 at size 1 emits a
                    // flame every 0.08 s, and at size 2 every 0.04 s.
                    f.FlameT = 0.08f / (strength * f.Size);
                    Burst(_flame, f.Pos + RandomFlat(1.3f * f.Size), up, 1);
                }
                f.SmokeT -= dt;
                if (f.SmokeT <= 0f)
                {
                    f.SmokeT = 0.45f / strength;
                    Burst(_smoke, f.Pos + Vector3.up * 1.5f, up, 1);
                }
                f.EmberT -= dt;
                if (f.EmberT <= 0f)
                {
                    f.EmberT = UnityEngine.Random.Range(0.3f, 0.8f) / strength;
                    Burst(_embers, f.Pos, Tilted(20f), 2);
                }
            }
        }

        private static void TickStormWind(float dt)
        {
            // The timer runs down even while wind is switched off or the head is unknown.
            if (_stormTimer <= 0f) return;
            _stormTimer -= dt;
            if (!StormWindEnabled || !_haveHead) return;
            Vector3 dir = new Vector3(_stormPoint.x - _head.x, 0f, _stormPoint.z - _head.z);
            // Within 5 m of the storm point there is no direction worth blowing along, so no
            // streaks are emitted.
            if (dir.sqrMagnitude < 25f) return;
            dir.Normalize();
            // Horizontal perpendicular to the wind direction, used to spread streaks sideways.
            Vector3 side = new Vector3(dir.z, 0f, -dir.x);
            _windT -= dt;
            if (_windT > 0f) return;
            // Streaks come every 0.035 s at full quality; at Q 0.5 that stretches to 0.07 s.
            _windT = 0.035f / Q;
            // Streaks start behind the player and blow toward the storm point
            Vector3 pos = _head - dir * UnityEngine.Random.Range(4f, 30f) + side * UnityEngine.Random.Range(-28f, 28f);
            pos.y = _head.y + UnityEngine.Random.Range(-1.2f, 5f);
            Burst(_wind, pos, Quaternion.LookRotation(dir + Vector3.up * 0.08f), 2);
        }

        private static void TickHorizonSmoke(float dt)
        {
            // Switching off forgets the plume positions, so they are laid out again around the
            // player's position the next time smoke is on.
            if (!Main.InvasionActive || !HorizonSmokeEnabled)
            {
                if (_plumesBuilt)
                {
                    _plumes.Clear();
                    _plumeTimers.Clear();
                    _plumesBuilt = false;
                }
                return;
            }
            if (!_haveHead) return;
            if (!_plumesBuilt)
            {
                // Distant smoke columns spread around the player
                _plumesBuilt = true;
                for (int i = 0; i < HorizonPlumes; i++)
                {
                    // Plumes are spread evenly around the player with a little angular jitter, at
                    // 650 to 1100 m.
                    float ang = (i / (float)HorizonPlumes + UnityEngine.Random.Range(-0.06f, 0.06f)) * 6.2832f;
                    float dist = UnityEngine.Random.Range(650f, 1100f);
                    Vector3 p = new Vector3(_head.x + Mathf.Cos(ang) * dist, _head.y + 500f, _head.z + Mathf.Sin(ang) * dist);
                    // The ray starts 500 m above head height and reaches 1500 m down; on a miss
                    // the plume sits 10 m below the head.
                    p.y = Physics.Raycast(p, Vector3.down, out RaycastHit hit, 1500f, ~0, QueryTriggerInteraction.Ignore) ? hit.point.y : _head.y - 10f;
                    _plumes.Add(p);
                    _plumeTimers.Add(UnityEngine.Random.Range(0f, 2f));
                }
            }
            Quaternion up = Quaternion.Euler(-90f, 0f, 0f);
            for (int i = 0; i < _plumes.Count; i++)
            {
                _plumeTimers[i] -= dt;
                if (_plumeTimers[i] > 0f) continue;
                // Once placed, plumes stay fixed in the world and each emits one large puff every
                // 1.4/Q seconds; EmitAt is used directly, so the count is not scaled by quality
                // and no distance check applies.
                _plumeTimers[i] = 1.4f / Q;
                EmitAt(_bigSmoke, _plumes[i] + RandomFlat(20f), up, 1);
            }
        }

        private static GameObject BuildCone(Transform parent, Vector3 scale)
        {
            var go = new GameObject("SearchlightCone");
            // Placed at the parent's origin and aligned with it, so the beam runs along the
            // parent's forward axis.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = scale;
            go.AddComponent<MeshFilter>().sharedMesh = _coneMesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = _coneMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return go;
        }

        private static bool Far(Vector3 p)
        {
            // Returns false whenever no head position is known, so effects are never culled then.
            return _haveHead && (p - _head).sqrMagnitude > MaxEffectDistance * MaxEffectDistance;
        }

        private static Vector3 RandomFlat(float radius)
        {
            // A uniform random point inside a horizontal disc of the given radius.
            Vector2 r = UnityEngine.Random.insideUnitCircle * radius;
            return new Vector3(r.x, 0f, r.y);
        }

        private static Quaternion Tilted(float maxTilt)
        {
            // A -90 degree pitch turns the emitter from +Z to straight up; the tilt jitter and
            // random yaw spread the throw around vertical.
            return Quaternion.Euler(-90f + UnityEngine.Random.Range(-maxTilt, maxTilt), UnityEngine.Random.Range(0f, 360f), 0f);
        }

        // Scales the particle count by quality, rounding the remainder at random
        private static void Burst(ParticleSystem ps, Vector3 pos, Quaternion rot, int count)
        {
            // Example: 3 particles at Q 0.5 gives 1.5, so one particle plus a 50 percent chance of
            // a second; on average the scaled count is kept.
            float scaled = count * Q;
            int n = Mathf.FloorToInt(scaled);
            if (UnityEngine.Random.value < scaled - n) n++;
            EmitAt(ps, pos, rot, n);
        }

        private static void EmitAt(ParticleSystem ps, Vector3 pos, Quaternion rot, int n)
        {
            if (ps == null || n <= 0) return;
            try
            {
                // Moving the shared system does not move particles already emitted, because every
                // system simulates in world space.
                Transform tr = ps.transform;
                tr.position = pos;
                tr.rotation = rot;
                // Errors from emitting are swallowed so a single bad emit does not break the
                // frame.
                ps.Emit(n);
            }
            catch { }
        }

        private static void ClearSystem(ParticleSystem ps)
        {
            if (ps == null) return;
            try { ps.Clear(); }
            catch { }
        }

        private static bool EnsureBuilt()
        {
            // Successful builds happen once; after a failure no build is tried again.
            if (_built) return true;
            if (_failed) return false;
            try
            {
                _rootGo = new GameObject("TripodMovieFX");
                UnityEngine.Object.DontDestroyOnLoad(_rootGo);
                // Fixed seeds make the textures the same on every run.
                Texture2D flameTex = MakeSoftTexture(64, 0.25f, 11);
                Texture2D smokeTex = MakeSoftTexture(64, 0.55f, 23);
                Texture2D ashTex = MakeShardTexture(32, 0f, 5);
                Texture2D debrisTex = MakeShardTexture(32, 0.35f, 9);
                // MakeSystem takes name, texture, render queue, then min and max lifetime, speed
                // and size, then two start colours, gravity, particle cap, size curve and cone
                // radius, in that order.
                _vapor = MakeSystem("Vapor", smokeTex, 3005, 1f, 2f, 3f, 7f, 2f, 4.5f,
                    new Color(0.6f, 0.6f, 0.58f), new Color(0.8f, 0.8f, 0.78f), -0.02f, 300, Curve(0f, 0.4f, 0.5f, 1.2f, 1f, 0f), 0.8f);
                _smoke = MakeSystem("Smoke", smokeTex, 3006, 6f, 11f, 1.5f, 4f, 3f, 6.5f,
                    new Color(0.07f, 0.065f, 0.06f), new Color(0.17f, 0.16f, 0.15f), -0.03f, 500, Curve(0f, 0.3f, 0.7f, 1.3f, 1f, 0f), 0.6f);
                _bigSmoke = MakeSystem("HorizonSmoke", smokeTex, 3005, 30f, 45f, 4f, 8f, 40f, 85f,
                    new Color(0.06f, 0.055f, 0.05f), new Color(0.13f, 0.12f, 0.11f), -0.01f, 260, Curve(0f, 0.25f, 0.7f, 1.4f, 1f, 0f), 2f);
                _flame = MakeSystem("Flame", flameTex, 3007, 0.5f, 1f, 2f, 5f, 1.1f, 2.6f,
                    new Color(1f, 0.45f, 0.08f), new Color(1f, 0.78f, 0.3f), -0.15f, 400, Curve(0f, 0.6f, 0.25f, 1f, 1f, 0f), 0.3f);
                _embers = MakeSystem("Embers", flameTex, 3008, 1f, 2.5f, 4f, 10f, 0.08f, 0.2f,
                    new Color(1f, 0.4f, 0.06f), new Color(1f, 0.75f, 0.25f), -0.03f, 600, Curve(0f, 1f, 0.7f, 1f, 1f, 0f), 0.4f);
                _ash = MakeSystem("Ash", ashTex, 3006, 6f, 10f, 1f, 4f, 0.08f, 0.22f,
                    new Color(0.1f, 0.1f, 0.1f), new Color(0.32f, 0.31f, 0.3f), 0.035f, 1500, Curve(0f, 1f, 0.85f, 1f, 1f, 0f), 2f);
                // Debris is the only system with full gravity, so its chunks arc back down; ash
                // and wind drift slowly down, and the rest rise.
                _debris = MakeSystem("Debris", debrisTex, 3006, 1.8f, 3.2f, 8f, 20f, 0.4f, 1.8f,
                    new Color(0.1f, 0.08f, 0.06f), new Color(0.25f, 0.2f, 0.15f), 1f, 600, Curve(0f, 1f, 0.9f, 1f, 1f, 0f), 1f);
                _wind = MakeSystem("StormWind", ashTex, 3006, 3f, 5f, 9f, 16f, 0.1f, 0.3f,
                    new Color(0.12f, 0.1f, 0.05f), new Color(0.25f, 0.22f, 0.12f), 0.03f, 800, Curve(0f, 1f, 0.85f, 1f, 1f, 0f), 0.5f);
                _weedMeshes = new Mesh[4];
                // Seeds 1000, 1077, 1154 and 1231 give four fixed weed shapes.
                for (int i = 0; i < _weedMeshes.Length; i++) _weedMeshes[i] = BuildWeedMesh(1000 + i * 77);
                _weedMat = MakeMat(null, Color.white, "RedWeed_Mat", 2896);
                _coneMesh = BuildConeMesh();
                _coneMat = MakeMat(null, Color.white, "Searchlight_Mat", 3005);
                _birdUp = BuildBirdMesh(true);
                _birdDown = BuildBirdMesh(false);
                _birdMat = MakeMat(null, new Color(0.02f, 0.02f, 0.022f), "Bird_Mat", 2905);
                // Set only after every step succeeds; on an exception nothing built before it is
                // used, since _failed blocks every later call.
                _built = true;
                MelonLogger.Msg("[MovieFX] Movie effects ready.");
                return true;
            }
            catch (Exception e)
            {
                _failed = true;
                MelonLogger.Error("[MovieFX] Setup failed, movie effects are off: " + e?.ToString());
                return false;
            }
        }

        private static Material MakeMat(Texture2D tex, Color tint, string name, int queue)
        {
            Material m = AssetLoader.CreateSafeMaterial(tex, tint, name);
            // A null material is returned as is, and callers check for it before assigning.
            if (m != null)
            {
                m.renderQueue = queue;
                m.hideFlags = HideFlags.HideAndDontSave;
            }
            return m;
        }

        private static AnimationCurve Curve(float t0, float v0, float t1, float v1, float t2, float v2)
        {
            // Three keys over the normalised lifetime, used as the size multiplier of each
            // particle.
            var curve = new AnimationCurve();
            curve.AddKey(t0, v0);
            curve.AddKey(t1, v1);
            curve.AddKey(t2, v2);
            return curve;
        }

        private static ParticleSystem MakeSystem(string name, Texture2D tex, int queue, float lifeMin, float lifeMax,
            float speedMin, float speedMax, float sizeMin, float sizeMax, Color c0, Color c1, float gravity,
            int maxParticles, AnimationCurve sizeCurve, float coneRadius)
        {
            var go = new GameObject("MovieFX_" + name);
            go.transform.SetParent(_rootGo.transform, false);
            var ps = go.AddComponent<ParticleSystem>();

            var main = ps.main;
            // Looping with no automatic play on spawn; Play at the end keeps the system running,
            // and with zero emission rate it only produces what Emit adds.
            main.loop = true;
            main.playOnAwake = false;
            main.duration = 5f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, lifeMax);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speedMin, speedMax);
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            // Alpha is forced to 1 whatever colours are passed in, so transparency comes from the
            // texture and the size curve.
            c0.a = 1f;
            c1.a = 1f;
            main.startColor = new ParticleSystem.MinMaxGradient(c0, c1);
            main.gravityModifier = new ParticleSystem.MinMaxCurve(gravity);
            // The cap scales up when Q is above 1 but never down: 500 at Q 1.5 becomes 750, and
            // 500 at Q 0.5 stays 500.
            main.maxParticles = Mathf.Max(16, Mathf.RoundToInt(maxParticles * Mathf.Max(1f, Q)));
            // World simulation space keeps emitted particles in place when EmitAt moves the system
            // for the next effect.
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            // Emitted by hand only
            var emission = ps.emission;
            emission.enabled = true;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);

            var shape = ps.shape;
            // The cone shape emits along the system's +Z, which is why callers rotate it to point
            // up, down or tilted.
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.radius = coneRadius;

            var sol = ps.sizeOverLifetime;
            sol.enabled = true;
            sol.size = new ParticleSystem.MinMaxCurve(1f, sizeCurve);

            var psr = go.GetComponent<ParticleSystemRenderer>();
            if (psr != null)
            {
                Material mat = MakeMat(tex, Color.white, "MovieFX_" + name + "_Mat", queue);
                if (mat != null) psr.sharedMaterial = mat;
                psr.renderMode = ParticleSystemRenderMode.Billboard;
                psr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                psr.receiveShadows = false;
            }
            ps.Play();
            return ps;
        }

        // Round, lumpy puff for smoke and flame
        private static Texture2D MakeSoftTexture(int size, float lumpiness, int seed)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            var px = new Color32[size * size];
            float ox = seed * 3.17f;
            float oy = seed * 1.91f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // u and v run from -1 to 1 across pixel centres, so r is 0 at the middle and 1
                    // at the edge midpoints.
                    float u = (x + 0.5f) / size * 2f - 1f;
                    float v = (y + 0.5f) / size * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    // Two noise layers weighted 0.6 and 0.4 keep the sum roughly between 0 and 1.
                    float noise = Mathf.PerlinNoise(ox + x * 0.11f, oy + y * 0.11f) * 0.6f
                                + Mathf.PerlinNoise(ox + x * 0.27f, oy + y * 0.27f) * 0.4f;
                    // Noise warps the effective radius in proportion to lumpiness; with lumpiness
                    // 0 the result is a plain disc, fully opaque out to r 0.2 and fading to
                    // nothing at r 1.
                    float alpha = Mathf.Clamp01((1f - r * (1f + lumpiness * (noise - 0.5f) * 1.6f)) * 1.25f);
                    // Smoothstep softens the rim of the alpha falloff.
                    alpha = alpha * alpha * (3f - 2f * alpha);
                    float shade = 1f - lumpiness * 0.35f * (1f - noise);
                    // The grey channels are multiplied by alpha, so colour darkens along with
                    // coverage.
                    byte grey = (byte)Mathf.RoundToInt(alpha * shade * 255f);
                    byte a = (byte)Mathf.RoundToInt(alpha * 255f);
                    // Pixels are stored row by row from the bottom, as SetPixels32 expects.
                    px[y * size + x] = new Color32(grey, grey, grey, a);
                }
            }
            return FinishTexture(tex, px);
        }

        // Irregular hard-edged flake for ash and debris
        private static Texture2D MakeShardTexture(int size, float shading, int seed)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            var px = new Color32[size * size];
            float p1 = seed * 0.73f;
            float p2 = seed * 1.37f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float u = (x + 0.5f) / size * 2f - 1f;
                    float v = (y + 0.5f) / size * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    float ang = Mathf.Atan2(v, u);
                    // The edge radius is 0.62 varied by three-lobed and five-lobed waves, so it
                    // ranges from about 0.32 to 0.92, giving a jagged flake.
                    float edge = 0.62f + 0.18f * Mathf.Sin(ang * 3f + p1) + 0.12f * Mathf.Sin(ang * 5f + p2);
                    // The factor of size times 0.25 is 8 for a 32 pixel texture, so alpha rises
                    // from 0 to 1 over about two pixels inside the edge.
                    float alpha = Mathf.Clamp01((edge - r) * size * 0.25f);
                    // Darkens toward the +u +v corner by up to the shading amount, a simple
                    // lit-from-one-side look.
                    float shade = 1f - shading * Mathf.Clamp01((u + v) * 0.5f + 0.5f);
                    byte grey = (byte)Mathf.RoundToInt(alpha * shade * 255f);
                    byte a = (byte)Mathf.RoundToInt(alpha * 255f);
                    px[y * size + x] = new Color32(grey, grey, grey, a);
                }
            }
            return FinishTexture(tex, px);
        }

        private static Texture2D FinishTexture(Texture2D tex, Color32[] px)
        {
            tex.SetPixels32(px);
            // Uploaded without mipmaps; clamp wrapping keeps the edges from bleeding across the
            // quad.
            tex.Apply(false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.hideFlags = HideFlags.HideAndDontSave;
            return tex;
        }

        private static Mesh FinishMesh(string name, List<Vector3> v, List<Color> c, List<int> t)
        {
            var mesh = new Mesh();
            mesh.name = name;
            // Vertex and colour lists must be the same length, and every triangle index must point
            // into the vertex list.
            mesh.vertices = v.ToArray();
            mesh.colors = c.ToArray();
            mesh.triangles = t.ToArray();
            mesh.RecalculateBounds();
            mesh.hideFlags = HideFlags.HideAndDontSave;
            return mesh;
        }

        // A flat red pad with creeping tendrils and bulbous pods, coloured by vertex
        private static Mesh BuildWeedMesh(int seed)
        {
            // A seeded System.Random, separate from Unity's generator, makes each weed mesh the
            // same every run.
            var rng = new System.Random(seed);
            Func<float, float, float> range = (min, max) => min + (float)rng.NextDouble() * (max - min);
            var verts = new List<Vector3>();
            var cols = new List<Color>();
            var tris = new List<int>();
            Color dark = new Color(0.16f, 0.012f, 0.014f);
            Color mid = new Color(0.3f, 0.025f, 0.022f);
            Color tip = new Color(0.5f, 0.05f, 0.04f);

            // Irregular pad at the root
            const int rim = 11;
            // Index of the pad centre; the rim vertices follow it, so rim vertex i is centre + 1 +
            // i.
            int centre = verts.Count;
            verts.Add(new Vector3(0f, 0.03f, 0f));
            cols.Add(dark);
            for (int i = 0; i < rim; i++)
            {
                float ang = i / (float)rim * 6.2832f;
                float rad = range(0.9f, 1.7f);
                verts.Add(new Vector3(Mathf.Cos(ang) * rad, 0.015f, Mathf.Sin(ang) * rad));
                cols.Add(Color.Lerp(dark, mid, range(0f, 0.6f)));
            }
            for (int i = 0; i < rim; i++)
            {
                // Each fan triangle joins the centre, the next rim vertex and the current one,
                // wound so the pad faces upward.
                tris.Add(centre);
                tris.Add(centre + 1 + (i + 1) % rim);
                tris.Add(centre + 1 + i);
            }

            // Tendrils creeping outward, some arching off the ground
            int tendrils = rng.Next(7, 11);
            var podSpots = new List<Vector3>();
            for (int n = 0; n < tendrils; n++)
            {
                float baseAng = n / (float)tendrils * 6.2832f + range(-0.3f, 0.3f);
                float length = range(2.5f, 6.5f);
                // About a third of the tendrils arch up to 0.7 m off the ground at their midpoint;
                // the rest lie flat.
                float arch = rng.NextDouble() < 0.35 ? range(0.25f, 0.7f) : 0f;
                float curl = range(-0.12f, 0.12f);
                float wiggle = range(0.2f, 0.45f);
                float wigglePhase = range(0f, 6.28f);
                float width = range(0.35f, 0.6f);
                Vector3 pos = new Vector3(Mathf.Cos(baseAng) * 0.6f, 0f, Mathf.Sin(baseAng) * 0.6f);
                float heading = baseAng;
                int first = verts.Count;
                // Eleven samples make ten segments; each sample adds two vertices, one either side
                // of the spine.
                for (int s = 0; s <= 10; s++)
                {
                    float along = s / 10f;
                    if (s > 0)
                    {
                        heading += curl + Mathf.Sin(s * 0.8f + wigglePhase) * wiggle * 0.25f;
                        pos += new Vector3(Mathf.Cos(heading), 0f, Mathf.Sin(heading)) * (length / 10f);
                    }
                    float height = 0.04f + arch * Mathf.Sin(along * Mathf.PI);
                    // The width tapers from the tendril's base width to 5 cm at its tip.
                    float w = Mathf.Lerp(width, 0.05f, along);
                    Vector3 side = new Vector3(-Mathf.Sin(heading), 0f, Mathf.Cos(heading)) * (w * 0.5f);
                    Vector3 spine = new Vector3(pos.x, height, pos.z);
                    verts.Add(spine - side);
                    verts.Add(spine + side + new Vector3(0f, 0.03f, 0f));
                    Color baseCol = Color.Lerp(mid, tip, along);
                    float vary = range(0.85f, 1.1f);
                    Color lit = new Color(baseCol.r * vary, baseCol.g * vary, baseCol.b * vary, 1f);
                    Color shaded = new Color(lit.r * 0.8f, lit.g * 0.8f, lit.b * 0.8f, 1f);
                    cols.Add(shaded);
                    cols.Add(lit);
                    // Beyond the fourth sample, each sample has an 18 percent chance of becoming a
                    // pod spot.
                    if (s > 3 && rng.NextDouble() < 0.18) podSpots.Add(spine);
                }
                for (int s = 0; s < 10; s++)
                {
                    // Every pair of consecutive samples forms one quad of two triangles from four
                    // vertices.
                    int i0 = first + s * 2;
                    tris.Add(i0);
                    tris.Add(i0 + 1);
                    tris.Add(i0 + 2);
                    tris.Add(i0 + 1);
                    tris.Add(i0 + 3);
                    tris.Add(i0 + 2);
                }
                // The tip of each tendril is always a pod candidate.
                podSpots.Add(new Vector3(pos.x, 0.04f, pos.z));
            }

            // Pods: small double pyramids along and at the ends of the tendrils
            Color podTop = new Color(0.58f, 0.06f, 0.05f);
            Color podBottom = new Color(0.18f, 0.015f, 0.015f);
            for (int i = 0; i < podSpots.Count; i++)
            {
                // About a third of all candidate spots are skipped, so pods stay uneven.
                if (rng.NextDouble() < 0.35) continue;
                float pr = range(0.15f, 0.5f);
                // Raising the centre by 0.45 of the pod radius puts the bottom point on the spot
                // itself.
                Vector3 c = podSpots[i] + new Vector3(0f, pr * 0.45f, 0f);
                int top = verts.Count;
                verts.Add(c + new Vector3(0f, pr * 0.75f, 0f));
                cols.Add(podTop);
                verts.Add(c + new Vector3(0f, -pr * 0.45f, 0f));
                cols.Add(podBottom);
                verts.Add(c + new Vector3(pr, 0f, 0f));
                cols.Add(Color.Lerp(podTop, podBottom, 0.4f));
                verts.Add(c + new Vector3(0f, 0f, pr));
                cols.Add(Color.Lerp(podTop, podBottom, 0.3f));
                verts.Add(c + new Vector3(-pr, 0f, 0f));
                cols.Add(Color.Lerp(podTop, podBottom, 0.5f));
                verts.Add(c + new Vector3(0f, 0f, -pr));
                cols.Add(Color.Lerp(podTop, podBottom, 0.45f));
                // Four triangles to the top point and four to the bottom point close each double
                // pyramid.
                for (int k = 0; k < 4; k++)
                {
                    int a = top + 2 + k;
                    int b = top + 2 + (k + 1) % 4;
                    tris.Add(top);
                    tris.Add(b);
                    tris.Add(a);
                    tris.Add(top + 1);
                    tris.Add(a);
                    tris.Add(b);
                }
            }
            return FinishMesh("RedWeed", verts, cols, tris);
        }

        // Open cone along +Z, brightest just past the lamp and fading to nothing at the far end
        private static Mesh BuildConeMesh()
        {
            var verts = new List<Vector3>();
            var cols = new List<Color>();
            var tris = new List<int>();
            // Ring radius is 0.03 plus its depth, so the unit cone widens to about 1 at the far
            // end; alpha peaks just past the lamp and is zero at both ends.
            float[] ringZ = { 0f, 0.025f, 0.12f, 0.45f, 1f };
            float[] ringAlpha = { 0f, 0.09f, 0.065f, 0.03f, 0f };
            const int segs = 18;
            Color warm = new Color(1f, 0.96f, 0.86f);
            for (int r = 0; r < ringZ.Length; r++)
            {
                float rad = 0.03f + ringZ[r];
                for (int s = 0; s < segs; s++)
                {
                    float ang = s / (float)segs * 6.2832f;
                    verts.Add(new Vector3(Mathf.Cos(ang) * rad, Mathf.Sin(ang) * rad, ringZ[r]));
                    cols.Add(new Color(warm.r, warm.g, warm.b, ringAlpha[r]));
                }
            }
            // Joins each ring to the next with quads; there are no end caps, so the cone is open
            // at both ends.
            for (int r = 0; r < ringZ.Length - 1; r++)
            {
                for (int s = 0; s < segs; s++)
                {
                    int a = r * segs + s;
                    int b = r * segs + (s + 1) % segs;
                    int c = a + segs;
                    int d = b + segs;
                    tris.Add(a);
                    tris.Add(c);
                    tris.Add(b);
                    tris.Add(b);
                    tris.Add(c);
                    tris.Add(d);
                }
            }
            return FinishMesh("SearchlightCone", verts, cols, tris);
        }

        // Low poly bird: diamond body, tail and two wings, up or down
        private static Mesh BuildBirdMesh(bool wingsUp)
        {
            var verts = new List<Vector3>();
            var cols = new List<Color>();
            var tris = new List<int>();
            Color shadow = new Color(0.6f, 0.6f, 0.6f);
            Color lit = Color.white;

            // Nose, tail and four side points form the body's double diamond, closed by the eight
            // triangles below.
            verts.Add(new Vector3(0f, 0f, 0.32f)); cols.Add(lit);
            verts.Add(new Vector3(0f, 0f, -0.38f)); cols.Add(shadow);
            verts.Add(new Vector3(-0.07f, 0f, 0f)); cols.Add(shadow);
            verts.Add(new Vector3(0.07f, 0f, 0f)); cols.Add(shadow);
            verts.Add(new Vector3(0f, 0.06f, 0f)); cols.Add(lit);
            verts.Add(new Vector3(0f, -0.05f, 0f)); cols.Add(shadow);
            tris.AddRange(new[] { 0, 4, 2, 0, 3, 4, 1, 2, 4, 1, 4, 3, 0, 2, 5, 0, 5, 3, 1, 5, 2, 1, 3, 5 });

            int tail = verts.Count;
            verts.Add(new Vector3(0f, 0f, -0.3f)); cols.Add(shadow);
            verts.Add(new Vector3(-0.1f, 0f, -0.5f)); cols.Add(shadow);
            verts.Add(new Vector3(0.1f, 0f, -0.5f)); cols.Add(shadow);
            tris.Add(tail);
            tris.Add(tail + 1);
            tris.Add(tail + 2);

            // Only the wing tip and elbow heights differ between the two poses, so swapping meshes
            // reads as a flap.
            float tipY = wingsUp ? 0.32f : -0.22f;
            float elbowY = wingsUp ? 0.16f : -0.06f;
            // The loop runs for side -1 and side 1, mirroring each wing across the body.
            for (int side = -1; side <= 1; side += 2)
            {
                int w = verts.Count;
                verts.Add(new Vector3(side * 0.05f, 0.01f, 0.12f)); cols.Add(lit);
                verts.Add(new Vector3(side * 0.05f, 0.01f, -0.12f)); cols.Add(shadow);
                verts.Add(new Vector3(side * 0.38f, elbowY, 0.04f)); cols.Add(lit);
                verts.Add(new Vector3(side * 0.38f, elbowY, -0.14f)); cols.Add(shadow);
                verts.Add(new Vector3(side * 0.72f, tipY, -0.12f)); cols.Add(shadow);
                tris.Add(w);
                tris.Add(w + 2);
                tris.Add(w + 1);
                tris.Add(w + 1);
                tris.Add(w + 2);
                tris.Add(w + 3);
                tris.Add(w + 2);
                tris.Add(w + 4);
                tris.Add(w + 3);
            }
            return FinishMesh(wingsUp ? "BirdUp" : "BirdDown", verts, cols, tris);
        }
    }
}
