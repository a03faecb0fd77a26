/*
 * Runs a timed lightning storm around one ground point. StartAt creates a host object with this
 * component, adds it to Main.ActiveLightning, tells NetSync and calls Begin, which sets up a high
 * sky light, schedules sheet flashes, starts a distant rumble and triggers the storm cloud and EMP
 * effects. Each frame ManualUpdate advances the storm clock, fires bolts on a fixed schedule after
 * the build-up, and drives every bolt's lines, ground light and impact sphere through one
 * brightness envelope while the sky light follows the brightest flash. Once every bolt has fired
 * the completion callback runs once, and the host lingers until its scorches, audio and visuals
 * finish, then Cleanup destroys it.
 */
using MelonLoader;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using System;
using System.Collections.Generic;

namespace Tripod_invasion
{
    // Storm event: sky flashes during the build-up, then forked bolts strike the ground
    // with delayed thunder.
    public class LightningStrikeSequence : MonoBehaviour
    {
        /// <summary>
        /// Length of the build-up before the first bolt; it also rescales the sheet-flash start
        /// times, and below 0.2 no sheet flashes are made.
        /// </summary>
        public static float PreStormSeconds = 0.7f;
        /// <summary>
        /// Seconds the storm host stays alive after completion; scorches shrink away in the last 2
        /// s of this window.
        /// </summary>
        public static float LingerSeconds = 10f;
        /// <summary>
        /// Vertical range, above the strike point, from which each main bolt starts.
        /// </summary>
        public static float SkyHeightMin = 230f;
        public static float SkyHeightMax = 320f;
        public static bool ThunderEnabled = true;
        /// <summary>
        /// When true, each bolt plays a short high-pitched crackle at the strike instead of
        /// thunder, and the distant rumble is skipped.
        /// </summary>
        public static bool SilentLikeMovie = false;
        public static bool ExtraBranches = true;
        /// <summary>
        /// Scales both the sky light and the per-bolt ground light by 0.45 and turns off the sheet
        /// flashes.
        /// </summary>
        public static bool ReduceFlashing = false;
        public static float FlashIntensityScale = 1f;
        public static bool Verbose = false;
        /// <summary>
        /// Visual lifetime of one bolt in seconds; BoltBrightness is 0 from this age on and the
        /// bolt's objects are then destroyed.
        /// </summary>
        private const float BoltLife = 0.3f;
        /// <summary>
        /// Metres per second, used to delay thunder and the second shake by distance.
        /// </summary>
        private const float SpeedOfSound = 343f;
        /// <summary>
        /// Static caches shared by every storm: one material for all lines and spheres, one sphere
        /// mesh, and one property block that only carries a per-renderer color.
        /// </summary>
        private static Material _boltMaterial;
        private static Mesh _sphereMesh;
        private static MaterialPropertyBlock _mpb;
        private static int _colorId = -1;

        /// <summary>
        /// One line renderer with its base start and end widths; each frame the drawn widths are
        /// these times the bolt's brightness.
        /// </summary>
        private class Line
        {
            public LineRenderer Lr;
            public float W0;
            public float W1;
        }

        /// <summary>
        /// State of one strike: its brightness clock, randomized flicker, light and impact sizes,
        /// when its delayed shake is due, and the objects destroyed once its visuals end.
        /// </summary>
        private class Bolt
        {
            public Vector3 Strike;
            public float Age;
            public float Flicker;
            public float LightPeak;
            public float ImpactSize;
            public float HitTime;
            public float HapticTime;
            public bool HapticDone;
            public bool VisualsDone;
            public GameObject LightGo;
            public GameObject ImpactGo;
            public Light GroundLight;
            public List<Line> Lines = new List<Line>();
        }

        /// <summary>
        /// A pre-storm sky flash: start time on the storm clock, length, and peak of its half-sine
        /// envelope.
        /// </summary>
        private class Sheet
        {
            public float Start;
            public float Duration;
            public float Peak;
        }

        /// <summary>
        /// A flattened dark sphere left at a strike, with its radius kept so the fade can shrink it
        /// from full size.
        /// </summary>
        private class Scorch
        {
            public GameObject Go;
            public float Radius;
        }

        /// <summary>
        /// Storm parameters set by Begin; _distScale widens bolts and impacts for a distant viewer.
        /// </summary>
        private Vector3 _groundPos;
        private int _boltCount;
        private float _interval;
        private float _distScale;
        private Action _onComplete;
        /// <summary>
        /// Storm clock in seconds, advanced by clamped frame time; all schedule times below are
        /// measured on it.
        /// </summary>
        private float _age;
        private float _lingerEnd;
        /// <summary>
        /// Latest storm time at which any spawned sound is still playing; cleanup waits for it.
        /// </summary>
        private float _thunderEnd;
        /// <summary>
        /// Index of the next bolt to fire; bolts fire strictly in order.
        /// </summary>
        private int _nextBolt;
        private bool _completed;
        /// <summary>
        /// Set once by Cleanup; stops all further updates and makes Cleanup idempotent.
        /// </summary>
        private bool _dead;
        private Light _skyLight;
        private List<Bolt> _bolts = new List<Bolt>();
        private List<Sheet> _sheets = new List<Sheet>();
        private List<Scorch> _scorches = new List<Scorch>();
        private readonly List<GameObject> _audioObjects = new List<GameObject>();
        /// <summary>
        /// Frame counter that keeps the storm from advancing twice in one frame.
        /// </summary>
        private int _lastFrame = -1;

        /// <summary>
        /// Pointer constructor needed for an Il2Cpp-injected component; instances come from
        /// AddComponent in StartAt.
        /// </summary>
        public LightningStrikeSequence(IntPtr ptr) : base(ptr) { }

        public bool IsFinished => _dead;

        /// <summary>
        /// Creates and starts a storm at groundPos; returns null on failure after still invoking
        /// onComplete, so a caller waiting on it is never left hanging.
        /// </summary>
        public static LightningStrikeSequence StartAt(Vector3 groundPos, int boltCount,
            float interval, Action onComplete = null)
        {
            try
            {
                GameObject host = new GameObject("TripodLightningStorm");
                host.transform.position = groundPos;
                LightningStrikeSequence seq = host.AddComponent<LightningStrikeSequence>();
                // A null component is treated as the type not being registered with the injector,
                // so the host is removed and the callback fires immediately.
                if (seq == null)
                {
                    MelonLogger.Error("[Lightning] LightningStrikeSequence is not registered with ClassInjector.");
                    UnityEngine.Object.Destroy(host);
                    if (onComplete != null) onComplete.Invoke();
                    return null;
                }
                if (Main.ActiveLightning != null) Main.ActiveLightning.Add(seq);
                // The network notification is sent with the raw arguments, before Begin clamps
                // them.
                NetSync.OnLightning(groundPos, boltCount, interval);
                // Bolt count is clamped to at least 0 and interval to at least 0.05 s; with 0
                // bolts the storm completes as soon as the build-up has elapsed.
                seq.Begin(groundPos, Mathf.Max(0, boltCount), Mathf.Max(0.05f, interval), onComplete);
                return seq;
            }
            catch (Exception ex)
            {
                MelonLogger.Error("[Lightning] StartAt failed: " + ex);
                try { if (onComplete != null) onComplete.Invoke(); } catch { }
                return null;
            }
        }

        /// <summary>
        /// Drops the callback before cleaning up, so a cancelled storm never reports completion.
        /// </summary>
        public void Cancel()
        {
            _onComplete = null;
            Cleanup();
        }

        /// <summary>
        /// Walks backwards because each Cancel runs Cleanup, which removes that storm from the same
        /// list; the final Clear also drops any null entries.
        /// </summary>
        public static void CancelAll()
        {
            if (Main.ActiveLightning == null) return;
            for (int i = Main.ActiveLightning.Count - 1; i >= 0; i--)
            {
                LightningStrikeSequence l = Main.ActiveLightning[i];
                if (l != null) l.Cancel();
            }
            Main.ActiveLightning.Clear();
        }

        /// <summary>
        /// Null checks re-create the lists in case the field initializers did not run for the
        /// injected instance.
        /// </summary>
        private void Begin(Vector3 groundPos, int boltCount, float interval, Action onComplete)
        {
            if (_bolts == null) _bolts = new List<Bolt>();
            if (_sheets == null) _sheets = new List<Sheet>();
            if (_scorches == null) _scorches = new List<Scorch>();
            _groundPos = groundPos;
            _boltCount = boltCount;
            _interval = interval;
            _onComplete = onComplete;

            Vector3 head;
            bool hasHead = ExplosionVFX.TryGetPlayerHead(out head);
            // With no player head known, a 150 m distance is assumed. The width scale is distance
            // over 50, clamped to 1..6: 30 m gives 1, 150 m gives 3, 400 m gives 6.
            float dist = hasHead ? Vector3.Distance(head, groundPos) : 150f;
            _distScale = Mathf.Clamp(dist / 50f, 1f, 6f);

            // Storm light: one point light high up, flashed by sheet events and bolts.
            // Positioned halfway between the player and the strike area.
            Vector3 lightPos = hasHead
                ? head + (groundPos - head) * 0.5f + Vector3.up * 150f
                : groundPos + Vector3.up * 150f;
            GameObject lightGo = new GameObject("StormSkyLight");
            lightGo.transform.SetParent(transform, false);
            lightGo.transform.position = lightPos;
            _skyLight = lightGo.AddComponent<Light>();
            _skyLight.type = LightType.Point;
            _skyLight.color = new Color(0.72f, 0.82f, 1f);
            _skyLight.range = 500f;
            _skyLight.shadows = LightShadows.None;
            // Starts dark; UpdateSkyLight sets its intensity every frame.
            _skyLight.intensity = 0f;

            BuildSheetFlashes();
            if (!SilentLikeMovie) PlayDistantRumble(dist);

            // Time from start to the last bolt; e.g. 0.7 s build-up plus 4 bolts at 0.5 s gives
            // 2.7 s, so the cloud runs 20.7 s and the EMP 5.7 s.
            float totalVisual = PreStormSeconds + boltCount * interval;
            BattleFX.StormCloud(groundPos, totalVisual + 18f);
            BattleFX.BeginEMP(totalVisual + 3f);
            if (Verbose) MelonLogger.Msg("[Lightning] storm at " + groundPos + " bolts=" + boltCount + " dist=" + dist.ToString("F0"));
        }

        private void BuildSheetFlashes()
        {
            // Skipped when flashing is reduced or the build-up is too short to hold three flashes.
            if (ReduceFlashing || PreStormSeconds < 0.2f)
            {
                return;
            }
            // Three sheet flashes spread over the build-up
            float[] seeds = { 0.1f, 0.42f, 0.66f };
            for (int i = 0; i < seeds.Length; i++)
            {
                Sheet s = new Sheet();
                // The seeds are times for a 0.7 s build-up and scale with it: at 1.4 s the flashes
                // start at 0.2, 0.84 and 1.32 s.
                s.Start = seeds[i] * PreStormSeconds / 0.7f;
                s.Duration = UnityEngine.Random.Range(0.10f, 0.18f);
                s.Peak = UnityEngine.Random.Range(0.35f, 0.8f);
                _sheets.Add(s);
            }
        }

        /// <summary>
        /// Advances the storm by one frame; safe to call from outside as well as from Update,
        /// because the frame check lets only the first call per frame do work.
        /// </summary>
        public void ManualUpdate()
        {
            if (_dead) return;
            if (_lastFrame == Time.frameCount) return;
            _lastFrame = Time.frameCount;
            // Time step is capped at 0.1 s, so after a long hitch the storm clock falls behind
            // real time rather than jumping ahead.
            float dt = Mathf.Clamp(Time.deltaTime, 0f, 0.1f);
            _age += dt;

            // Fire scheduled bolts.
            while (_nextBolt < _boltCount && _age >= PreStormSeconds + _nextBolt * _interval)
            {
                FireBolt(_nextBolt);
                _nextBolt++;
            }

            // Update bolts; track the hottest remaining brightness for the sky light.
            float boltBrightness = 0f;
            for (int i = 0; i < _bolts.Count; i++)
            {
                Bolt b = _bolts[i];
                // Bolts whose visuals are done still update so their delayed shake can fire; only
                // live ones feed the sky brightness.
                UpdateBolt(b, dt);
                if (!b.VisualsDone)
                {
                    float br = BoltBrightness(b);
                    if (br > boltBrightness) boltBrightness = br;
                }
            }
            UpdateSkyLight(boltBrightness);
            UpdateScorches();

            // Completion: all bolts done AND build-up elapsed.
            if (!_completed && _nextBolt >= _boltCount && _age >= PreStormSeconds)
            {
                _completed = true;
                _lingerEnd = _age + LingerSeconds;
                InvokeComplete();
            }
            // Teardown needs all three: linger elapsed, the last sound finished, and no bolt still
            // showing.
            if (_completed && _age >= _lingerEnd && _age >= _thunderEnd && AllVisualsDone())
            {
                Cleanup();
            }
        }

        public void Update()
        {
            ManualUpdate();
        }

        private bool AllVisualsDone()
        {
            for (int i = 0; i < _bolts.Count; i++)
            {
                if (!_bolts[i].VisualsDone) return false;
            }
            return true;
        }

        /// <summary>
        /// Clears the field before calling, so the callback runs at most once even if it cancels
        /// this storm; an exception from it is logged and not rethrown.
        /// </summary>
        private void InvokeComplete()
        {
            Action cb = _onComplete;
            _onComplete = null;
            if (cb == null) return;
            try { cb(); }
            catch (Exception ex) { MelonLogger.Error("[Lightning] onComplete threw: " + ex); }
        }

        /// <summary>
        /// Destroys every tracked child, unregisters the storm and destroys the host; children not
        /// tracked here, such as the sky light, go with the host since they are parented to it.
        /// </summary>
        private void Cleanup()
        {
            if (_dead) return;
            _dead = true;
            for (int i = 0; i < _bolts.Count; i++)
            {
                DestroyBoltVisuals(_bolts[i]);
            }
            _bolts.Clear();
            for (int i = 0; i < _scorches.Count; i++)
            {
                if (_scorches[i].Go != null) UnityEngine.Object.Destroy(_scorches[i].Go);
            }
            _scorches.Clear();
            for (int i = 0; i < _audioObjects.Count; i++)
            {
                if (_audioObjects[i] != null) UnityEngine.Object.Destroy(_audioObjects[i]);
            }
            _audioObjects.Clear();
            if (Main.ActiveLightning != null) Main.ActiveLightning.Remove(this);
            if (gameObject != null) UnityEngine.Object.Destroy(gameObject);
        }

        private void FireBolt(int index)
        {
            // The strike point is computed first so the thunder delay below uses the real distance
            // to this bolt.
            Vector3 strike = PickStrikePoint(index);
            Vector3 head;
            bool hasHead = ExplosionVFX.TryGetPlayerHead(out head);
            float dist = hasHead ? Vector3.Distance(head, strike) : 150f;

            Bolt b = new Bolt();
            b.Strike = strike;
            b.HitTime = _age;
            b.Flicker = UnityEngine.Random.Range(0.8f, 1.3f);
            // The final bolt is the strongest: brighter light, bigger impact and a larger scorch.
            bool last = index == _boltCount - 1;
            b.LightPeak = last ? 30f : 20f;
            // Distance scale is capped at 3 here, so the impact is at most 21 for the last bolt
            // and 13.5 otherwise.
            b.ImpactSize = (last ? 7.0f : 4.5f) * Mathf.Min(_distScale, 3f);

            // Main bolt: jagged polyline from up high to the ground, plus 3-6 forks.
            Vector2 topOffset = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(35f, 90f);
            Vector3 skyStart = strike + new Vector3(topOffset.x, UnityEngine.Random.Range(SkyHeightMin, SkyHeightMax), topOffset.y);
            // Six subdivision generations give 65 points, with the first offset at 8% of the bolt
            // length.
            List<Vector3> mainPts = BuildJagged(skyStart, strike, 6, Vector3.Distance(skyStart, strike) * 0.08f);
            // The glow line is drawn before the core; both share the same path and are scaled from
            // the distance factor.
            float baseWidth = 0.35f * _distScale;
            float glowWidth = 1.4f * _distScale;
            b.Lines.Add(MakeLine("BoltGlow", mainPts, glowWidth * 0.35f, glowWidth, new Color(0.45f, 0.62f, 1f)));
            b.Lines.Add(MakeLine("BoltCore", mainPts, baseWidth * 0.4f, baseWidth, Color.white));

            // Forks: random midpoints, downward wander.
            {
                // Integer Random.Range excludes its upper bound, so this gives 3 to 6 forks.
                int forks = UnityEngine.Random.Range(3, 7);
                for (int f = 0; f < forks; f++)
                {
                    // Forks branch from the middle of the main path: with 65 points the index is
                    // 10 to 48.
                    int mi = UnityEngine.Random.Range(Mathf.RoundToInt(mainPts.Count * 0.15f), Mathf.RoundToInt(mainPts.Count * 0.75f));
                    Vector3 fStart = mainPts[mi];
                    Vector2 wander = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(25f, 80f);
                    Vector3 fEnd = fStart + new Vector3(wander.x, -UnityEngine.Random.Range(30f, 90f), wander.y);
                    // Fork ends are kept at least 3 m above the strike height so they stay visible
                    // above the ground.
                    fEnd.y = Mathf.Max(fEnd.y, strike.y + 3f);
                    List<Vector3> fPts = BuildJagged(fStart, fEnd, 4, Vector3.Distance(fStart, fEnd) * 0.1f);
                    b.Lines.Add(MakeLine("BoltFork", fPts, baseWidth * 0.15f, baseWidth * 0.5f, new Color(0.85f, 0.92f, 1f)));
                    // Up to two small twigs off the fork when Extra Branches is on.
                    if (ExtraBranches && fPts.Count > 4)
                    {
                        int twigs = UnityEngine.Random.Range(0, 3);
                        for (int t = 0; t < twigs; t++)
                        {
                            Vector3 ts = fPts[UnityEngine.Random.Range(1, fPts.Count - 2)];
                            Vector2 w2 = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(10f, 35f);
                            Vector3 te = ts + new Vector3(w2.x, -UnityEngine.Random.Range(12f, 40f), w2.y);
                            te.y = Mathf.Max(te.y, strike.y + 3f);
                            List<Vector3> tPts = BuildJagged(ts, te, 3, Vector3.Distance(ts, te) * 0.12f);
                            b.Lines.Add(MakeLine("BoltTwig", tPts, baseWidth * 0.06f, baseWidth * 0.25f, new Color(0.75f, 0.85f, 1f)));
                        }
                    }
                }
            }

            // Light flash at ground + bright impact sphere.
            b.LightGo = new GameObject("BoltLight");
            b.LightGo.transform.SetParent(transform, false);
            // Light hangs 18 m above the strike so it lights the surrounding ground rather than
            // one spot.
            b.LightGo.transform.position = strike + Vector3.up * 18f;
            b.GroundLight = b.LightGo.AddComponent<Light>();
            b.GroundLight.type = LightType.Point;
            b.GroundLight.color = new Color(0.75f, 0.85f, 1f);
            b.GroundLight.range = 220f;
            b.GroundLight.shadows = LightShadows.None;
            b.GroundLight.intensity = 0f;
            b.ImpactGo = MakeSphere("BoltImpact", strike + Vector3.up * 0.3f, new Color(0.85f, 0.92f, 1f), false);

            // Scorch decal.
            AddScorch(strike, last ? 3.2f : 1.3f, index);

            // Thunder: delayed by the sound-speed propagation of that bolt.
            float dSound = Mathf.Min(dist / SpeedOfSound, 2.0f);
            b.HapticTime = _age + dSound;

            if (SilentLikeMovie)
            {
                // Silent mode: a crackle instead of thunder.
                PlayCrackle(strike, last);
            }
            else if (ThunderEnabled)
            {
                // Earlier bolts are quieter: with 5 bolts the volumes are 0.45, 0.5875, 0.725,
                // 0.8625 and 1.
                float fadeByTotal = _boltCount <= 1 ? 1f : Mathf.Lerp(0.45f, 1f, (float)index / (float)(_boltCount - 1));
                PlayThunder(strike, dSound, fadeByTotal, UnityEngine.Random.Range(0.85f, 1.10f));
            }
            BattleFX.LightningGround(strike, last);

            // Immediate camera shake at the strike.
            ExplosionVFX.ShakeFromDistance(strike, 350f, 0.15f, 0.08f);
            _bolts.Add(b);
            if (Verbose) MelonLogger.Msg("[Lightning] bolt " + (index + 1) + "/" + _boltCount + " at " + strike);
        }

        /// <summary>
        /// Bolts walk in towards the target: with 5 bolts the scatter radius is 4, 3, 2, 1 and 0 m,
        /// so the last one lands exactly on the target point.
        /// </summary>
        private Vector3 PickStrikePoint(int index)
        {
            // The first bolt lands up to 4m out; later ones close in until the last lands on the target point.
            float t = _boltCount <= 1 ? 1f : (float)index / (float)(_boltCount - 1);
            float radius = Mathf.Lerp(4f, 0f, t);
            Vector2 off = UnityEngine.Random.insideUnitCircle * radius;
            Vector3 pos = _groundPos + new Vector3(off.x, 0f, off.y);
            try
            {
                RaycastHit hit;
                // Casts down from 40 m above to snap the point to the surface, reaching up to 80 m
                // below the target; on a miss or an exception the target height is kept.
                if (Physics.Raycast(pos + Vector3.up * 40f, Vector3.down, out hit, 120f, -1, QueryTriggerInteraction.Ignore))
                {
                    pos.y = hit.point.y;
                }
            }
            catch { }
            return pos;
        }

        private void UpdateBolt(Bolt b, float dt)
        {
            // Visual work runs only until the bolt's objects are destroyed; the shake check below
            // is independent of it.
            if (!b.VisualsDone)
            {
                b.Age += dt;
                float br = BoltBrightness(b);
                for (int i = 0; i < b.Lines.Count; i++)
                {
                    Line ln = b.Lines[i];
                    if (ln.Lr == null) continue;
                    // Below 0.03 brightness lines are hidden rather than drawn at near-zero width.
                    if (br < 0.03f)
                    {
                        ln.Lr.enabled = false;
                    }
                    else
                    {
                        ln.Lr.enabled = true;
                        ln.Lr.startWidth = ln.W0 * br;
                        ln.Lr.endWidth = ln.W1 * br;
                    }
                }
                if (b.GroundLight != null)
                {
                    float reduce = ReduceFlashing ? 0.45f : 1f;
                    // Brightness is squared so the light drops faster than the lines: at
                    // brightness 0.5 a normal bolt's light is 20 × 0.25 = 5.
                    b.GroundLight.intensity = b.LightPeak * br * br * reduce * FlashIntensityScale;
                }
                if (b.ImpactGo != null)
                {
                    // The sphere grows from 0.4 to 1.4 times ImpactSize over the bolt life and is
                    // also scaled by brightness; the 0.01 floor keeps the scale from reaching
                    // zero.
                    float grow = b.ImpactSize * (0.4f + EaseOut(b.Age / BoltLife)) * br;
                    b.ImpactGo.transform.localScale = Vector3.one * Mathf.Max(0.01f, grow);
                    b.ImpactGo.SetActive(br > 0.03f);
                }
                if (b.Age >= BoltLife)
                {
                    DestroyBoltVisuals(b);
                    b.VisualsDone = true;
                }
            }
            if (!b.HapticDone && _age >= b.HapticTime)
            {
                b.HapticDone = true;
                ExplosionVFX.ShakeFromDistance(b.Strike, 450f, 0.55f, 0.28f);
            }
        }

        // Piecewise bolt envelope: bright 0-0.05 / flicker drop / brighter peak
        // up to 0.16 / fade 0.16-0.3.
        private float BoltBrightness(Bolt b)
        {
            // With Flicker 1.0: full from 0 to 0.05 s, 0.2 until 0.085 s, full until 0.16 s, then
            // linear down, e.g. 0.5 at 0.23 s, and 0 from 0.3 s. Flicker stretches only the dim
            // dip.
            float t = b.Age;
            float f = b.Flicker;
            if (t < 0.05f) return 1f;
            if (t < 0.05f + 0.035f * f) return 0.2f;
            if (t < 0.16f) return 1f;
            if (t < BoltLife) return Mathf.Clamp01(1f - (t - 0.16f) / (BoltLife - 0.16f));
            return 0f;
        }

        /// <summary>
        /// Releases every object of one bolt and nulls the references, so a second call does
        /// nothing.
        /// </summary>
        private void DestroyBoltVisuals(Bolt b)
        {
            for (int i = 0; i < b.Lines.Count; i++)
            {
                if (b.Lines[i].Lr != null) UnityEngine.Object.Destroy(b.Lines[i].Lr.gameObject);
            }
            b.Lines.Clear();
            if (b.LightGo != null) UnityEngine.Object.Destroy(b.LightGo);
            if (b.ImpactGo != null) UnityEngine.Object.Destroy(b.ImpactGo);
            b.LightGo = null;
            b.ImpactGo = null;
            b.GroundLight = null;
        }

        /// <summary>
        /// Sheet flashes peak at 6 × Peak, at most 4.8, while a full-brightness bolt gives 12, so
        /// bolts dominate when both are active.
        /// </summary>
        private void UpdateSkyLight(float boltBrightness)
        {
            if (_skyLight == null) return;
            // Max of: any active sheet-flash envelope, and the brightest active bolt.
            float sheet = 0f;
            for (int i = 0; i < _sheets.Count; i++)
            {
                Sheet s = _sheets[i];
                // Time into this sheet flash; flashes not yet started or already over are skipped.
                float t = _age - s.Start;
                if (t < 0f || t > s.Duration) continue;
                // Half-sine envelope per sheet flash.
                float env = Mathf.Sin(Mathf.PI * t / s.Duration) * s.Peak;
                if (env > sheet) sheet = env;
            }
            float reduce = ReduceFlashing ? 0.45f : 1f;
            _skyLight.intensity = Mathf.Max(sheet * 6f, boltBrightness * boltBrightness * 12f) * reduce * FlashIntensityScale;
        }

        /// <summary>
        /// Midpoint displacement: each generation doubles the number of segments, so the result has
        /// 2^generations + 1 points, both ends are kept unchanged, and the offset shrinks by 0.55
        /// each generation.
        /// </summary>
        private static List<Vector3> BuildJagged(Vector3 a, Vector3 b, int generations, float displacement)
        {
            List<Vector3> pts = new List<Vector3> { a, b };
            for (int g = 0; g < generations; g++)
            {
                List<Vector3> next = new List<Vector3>(pts.Count * 2);
                for (int i = 0; i < pts.Count - 1; i++)
                {
                    Vector3 p0 = pts[i];
                    Vector3 p1 = pts[i + 1];
                    Vector3 along = p1 - p0;
                    // Perpendicular offset now (scaled by current displacement).
                    Vector3 perp = Vector3.Cross(along, UnityEngine.Random.onUnitSphere);
                    if (perp.sqrMagnitude < 1e-4f) perp = Vector3.right;
                    // Random sign and size within the current displacement, so points bend to
                    // either side.
                    perp = perp.normalized * UnityEngine.Random.Range(-1f, 1f) * displacement;
                    next.Add(p0);
                    next.Add((p0 + p1) * 0.5f + perp);
                }
                next.Add(pts[pts.Count - 1]);
                pts = next;
                displacement *= 0.55f;
            }
            return pts;
        }

        /// <summary>
        /// Created once and shared by every line and sphere; HideAndDontSave keeps it out of the
        /// hierarchy and across scene loads. A null result leaves renderers on their default
        /// material.
        /// </summary>
        private static Material GetBoltMaterial()
        {
            if (_boltMaterial != null) return _boltMaterial;
            _boltMaterial = AssetLoader.CreateSafeMaterial(null, Color.white, "TripodBolt_Mat");
            if (_boltMaterial != null) _boltMaterial.hideFlags = HideFlags.HideAndDontSave;
            return _boltMaterial;
        }

        /// <summary>
        /// Widths passed here are the base widths kept in the Line; UpdateBolt later scales them by
        /// brightness.
        /// </summary>
        private Line MakeLine(string name, List<Vector3> pts, float startWidth, float endWidth, Color color)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.positionCount = pts.Count;
            lr.SetPositions(pts.ToArray());
            lr.numCapVertices = 2;
            lr.numCornerVertices = 2;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            // Alpha is forced to 1 so any passed-in transparency is ignored.
            color.a = 1f;
            lr.startColor = color;
            lr.endColor = color;
            Material mat = GetBoltMaterial();
            if (mat != null) lr.sharedMaterial = mat;
            lr.startWidth = startWidth;
            lr.endWidth = endWidth;
            return new Line { Lr = lr, W0 = startWidth, W1 = endWidth };
        }

        /// <summary>
        /// Borrows the mesh of a temporary primitive sphere and destroys the primitive, keeping
        /// only its shared mesh, which is cached for every later sphere.
        /// </summary>
        private static Mesh GetSphereMesh()
        {
            if (_sphereMesh != null) return _sphereMesh;
            GameObject proto = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            _sphereMesh = proto.GetComponent<MeshFilter>().sharedMesh;
            UnityEngine.Object.Destroy(proto);
            return _sphereMesh;
        }

        private GameObject MakeSphere(string name, Vector3 position, Color color, bool flat)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.transform.position = position;
            go.AddComponent<MeshFilter>().sharedMesh = GetSphereMesh();
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            Material mat = GetBoltMaterial();
            if (mat != null) mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            // One property block is reused for all spheres; it only sets _Color per renderer, so
            // they all keep sharing the one material.
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            if (_colorId < 0) _colorId = Shader.PropertyToID("_Color");
            color.a = 1f;
            _mpb.SetColor(_colorId, color);
            mr.SetPropertyBlock(_mpb);
            // Flat spheres become thin discs; AddScorch then sets the exact radius.
            go.transform.localScale = flat ? new Vector3(1f, 0.02f, 1f) : Vector3.one;
            return go;
        }

        private void AddScorch(Vector3 strike, float radius, int index)
        {
            // Each later scorch is raised 1 cm more than the previous, so overlapping discs do not
            // share a plane.
            GameObject go = MakeSphere("BoltScorch", strike + Vector3.up * (0.04f + 0.01f * index),
                new Color(0.04f, 0.04f, 0.04f), true);
            go.transform.localScale = new Vector3(radius * 2f, 0.02f, radius * 2f);
            Scorch s = new Scorch();
            s.Go = go;
            s.Radius = radius;
            _scorches.Add(s);
        }

        private void UpdateScorches()
        {
            // Scorches stay at full size until completion and the last 2 s of the linger window.
            if (!_completed) return;
            // Fade out during the last 2s of the linger window.
            float remaining = _lingerEnd - _age;
            if (remaining > 2f) return;
            // Shrinks linearly to zero: with 1 s left a 3.2 m scorch is drawn 3.2 m wide instead
            // of 6.4 m.
            float k = Mathf.Clamp01(remaining / 2f);
            for (int i = 0; i < _scorches.Count; i++)
            {
                Scorch s = _scorches[i];
                if (s.Go == null) continue;
                float scale = s.Radius * 2f * k;
                s.Go.transform.localScale = new Vector3(scale, 0.02f, scale);
            }
        }

        /// <summary>
        /// Quadratic ease-out on a clamped input: 0.5 gives 0.75, 1 or more gives 1.
        /// </summary>
        private static float EaseOut(float t)
        {
            t = Mathf.Clamp01(t);
            return 1f - (1f - t) * (1f - t);
        }

        /// <summary>
        /// The sound starts after the propagation delay; a missing clip just means a silent bolt.
        /// </summary>
        private void PlayThunder(Vector3 position, float delay, float volume, float pitch)
        {
            AudioClip clip = AssetLoader.GetClip("thunder");
            if (clip == null) return;
            GameObject go = new GameObject("ThunderSource");
            go.transform.SetParent(transform, false);
            go.transform.position = position + Vector3.up * 30f;
            _audioObjects.Add(go);
            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = 40f;
            src.maxDistance = 1200f;
            src.dopplerLevel = 0f;
            src.volume = Mathf.Clamp01(volume);
            src.pitch = pitch;
            src.playOnAwake = false;
            src.PlayDelayed(delay);
            // Extends the teardown time to the end of this playback: e.g. delay 1 s, a 6 s clip at
            // pitch 0.9 and the 0.3 s bolt life give 1 + 6.67 + 0.3 s after now.
            _thunderEnd = Mathf.Max(_thunderEnd, _age + delay + clip.length / Mathf.Max(0.1f, pitch) + BoltLife);
        }

        /// <summary>
        /// Plays immediately at 1.7 to 2.2 times pitch, so it ends much sooner than thunder.
        /// </summary>
        private void PlayCrackle(Vector3 position, bool last)
        {
            AudioClip clip = AssetLoader.GetClip("hiss");
            if (clip == null) return;
            GameObject go = new GameObject("CrackleSource");
            go.transform.SetParent(transform, false);
            go.transform.position = position + Vector3.up * 3f;
            _audioObjects.Add(go);
            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = 25f;
            src.maxDistance = 700f;
            src.dopplerLevel = 0f;
            src.volume = last ? 1.0f : 0.75f;
            src.pitch = UnityEngine.Random.Range(1.7f, 2.2f);
            src.playOnAwake = false;
            src.Play();
            _thunderEnd = Mathf.Max(_thunderEnd, _age + clip.length / src.pitch + 0.2f);
        }

        /// <summary>
        /// A quiet, slowed copy of the thunder clip played at the start of the storm.
        /// </summary>
        private void PlayDistantRumble(float dist)
        {
            if (!ThunderEnabled) return;
            AudioClip clip = AssetLoader.GetClip("thunder");
            if (clip == null) return;
            GameObject go = new GameObject("DistantRumble");
            go.transform.SetParent(transform, false);
            // Pseudo-distant: 150m out from the strike area, 60m up.
            Vector3 dir = new Vector3(UnityEngine.Random.Range(-1f, 1f), 0f, UnityEngine.Random.Range(-1f, 1f)).normalized;
            Vector3 pos = _groundPos + dir * 150f;
            go.transform.position = pos + Vector3.up * 60f;
            _audioObjects.Add(go);
            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = 60f;
            src.maxDistance = 1500f;
            src.dopplerLevel = 0f;
            src.volume = 0.25f;
            src.pitch = 0.7f;
            src.playOnAwake = false;
            src.Play();
            // Runs from Begin while the storm clock is still 0, so the end time is measured from
            // the start.
            _thunderEnd = Mathf.Max(_thunderEnd, clip.length / 0.7f + BoltLife);
        }
    }
}
