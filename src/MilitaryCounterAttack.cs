/*
 * Runs one scripted counterattack or one airstrike as a Unity component that keeps its own clock
 * `_t`. Begin, BeginCosmetic and BeginStrike create the GameObject, set it up, and register it in
 * Main.ActiveMilitary or in Strikes. Each frame, ManualUpdate advances `_t` and runs the strike,
 * battle-mode or timeline path. It then ticks every vehicle, javelin team, aircraft, helicopter,
 * debris, projectile and extra list. Heat-ray hits come back through the static OnHeatRayAt, which
 * fans out to every registered counterattack. Cancel sets `_t` negative and destroys the object,
 * and OnDestroy unregisters it from both registries.
 */
using MelonLoader;
using System.Collections.Generic;
using UnityEngine;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Tripod_invasion
{
    /// <summary>
    /// One scripted "military" event against one locked Tripod:
    /// Abrams main battle tanks and a truck column take up positions around it, missile
    /// teams engage from the flanks, F-22 and A-10 jets make strike runs, a B-2 bomber
    /// makes one run, and helicopters arrive. The Tripod fights back: every few seconds
    /// it aims its heat ray at the nearest vehicle or at a helicopter in range, and
    /// heat-ray hits (OnHeatRayAt) destroy vehicles close to the point of impact.
    /// </summary>
    public partial class MilitaryCounterAttack : MonoBehaviour
    {
        private const float Gravity = 9.81f;

        /// <summary>
        /// The Tripod this instance attacks. In strike mode, ManualUpdate swaps it for the nearest
        /// living Tripod once it is null or dead.
        /// </summary>
        private TripodController _lockedTripod;
        /// <summary>The locked Tripod.</summary>
        public TripodController LockedTripod { get { return _lockedTripod; } }
        /// <summary>
        /// Frame number of the last ManualUpdate pass. Update and any outside caller in the same
        /// frame therefore advance the clock only once. The start value of -1 lets the first frame
        /// run.
        /// </summary>
        private int _lastFrame = -1;
        /// <summary>
        /// Seconds since launch, compared against every timeline and end time. Cancel sets it to
        /// -1, which stops ManualUpdate and makes IsFinished true.
        /// </summary>
        private float _t;
        /// <summary>
        /// Set only by Launch or BeginStrike. ManualUpdate returns at once until it is true.
        /// </summary>
        private bool _launched;
        /// <summary>
        /// Refreshed from _lockedTripod on the strike and timeline paths. While true, it blocks
        /// timeline spawns, javelin fire and fight-back, and it starts the stand-down countdown.
        /// </summary>
        private bool _targetDead;
        /// <summary>
        /// Grows only while the target is dead on the paths that use the stand-down rule. Cancel
        /// runs once it reaches EndDelayAfterKill.
        /// </summary>
        private float _deadTimer;
        /// <summary>
        /// One-shot latches, so each timeline event fires once even though RunTimeline runs every
        /// frame.
        /// </summary>
        private bool _f22Done, _a10Done, _b2Done, _spottedSaid;
        private readonly List<MilVehicle> _vehicles = new List<MilVehicle>();
        private readonly List<MilAircraft> _aircraft = new List<MilAircraft>();
        private readonly List<MilProjectile> _projectiles = new List<MilProjectile>();
        private readonly List<MilJavelinTeam> _javelins = new List<MilJavelinTeam>();
        private readonly List<MilHeli> _helis = new List<MilHeli>();

        /// <summary>
        /// Horizontal unit vector from the Tripod towards the player's head at launch. Vehicle and
        /// javelin placement angles are rotated around it.
        /// </summary>
        private Vector3 _basePlayerDir;
        /// <summary>
        /// Seconds until the first fight-back shot. Later waits come from FightBackInterval scaled
        /// by _fightScale.
        /// </summary>
        private float _fightBackTimer = 6f;

        private readonly List<MilDebris> _debris = new List<MilDebris>();

        // ----- airstrike mode (BeginStrike) -----
        public bool IsFinished { get { return _launched && _t < 0f; } }
        public float Elapsed { get { return _t; } }
        /// <summary>
        /// True only for instances made by BeginStrike. It switches ManualUpdate to RunStrike and
        /// to the strike end rule.
        /// </summary>
        private bool _strikeOnly;
        /// <summary>
        /// Latched when RunStrike spawns its aircraft. The strike cannot finish early until this is
        /// set.
        /// </summary>
        private bool _strikeSpawned;
        private StrikeKind _strikeKind;
        /// <summary>
        /// Seconds after BeginStrike before the aircraft spawn. The end check also waits until 3 s
        /// past this time, 4.2 s by default.
        /// </summary>
        private float _strikeSpawnAt = 1.2f;

        // ----- helicopters -----
        private bool _heliDone;
        private Vector3 _heliAnchor;
        private Vector3 _heliStation;
        private bool _heliOnStation;
        private static Mesh _rotorDiscMesh;
        private static Material _matRotorDisc;

        // The helicopter the Tripod is currently aiming its heat ray at.
        private MilHeli _heatRayHeli;

        private static MilHeli _snapHeli;
        private static MilitaryCounterAttack _snapOwner;

        /// <summary>
        /// Static, so one mesh and one set of materials serve every instance. EnsureAssets only
        /// builds what is null.
        /// </summary>
        private static Mesh _boxMesh;
        private static Material _matShell, _matTracer, _matRocket, _matBomb, _matTrail, _matBurner,
            _matTank, _matTruck;
        private static Material _matChute;

        // ----- extra objects and battle modes -----
        private const int X_FLYBY = 1;
        private const int X_PALLET = 2;
        private const int X_WRECK = 3;
        private const int X_AC130 = 4;
        private const int X_HIMARS = 5;
        private const int X_APACHE = 6;
        private const int X_DROPPER = 7;
        private const int X_PARACHUTIST = 8;
        /// <summary>
        /// Any value other than None makes ManualUpdate call RunMode instead of the timeline.
        /// AirAssault and MovieLoss also use the _modeEndAt end rule.
        /// </summary>
        private BattleMode _mode;
        private float _modeSoldierT;
        private bool _movieFinale;
        private bool _breakSaid;
        private int _convoyId;
        private Vector3 _modeCenter;
        private static Material _matCargoChute;
        private int _airWave;
        /// <summary>
        /// Counted by ManualUpdate: a strike or an AirAssault cannot end while it still holds
        /// entries.
        /// </summary>
        private readonly List<XObj> _x = new List<XObj>();
        private readonly List<int> _modeEvents = new List<int>();
        /// <summary>
        /// Multiplier on the fight-back wait; 1 keeps the base rate, larger values make the Tripod
        /// shoot less often.
        /// </summary>
        private float _fightScale = 1f;
        private float _heliLeaveAt = float.MaxValue;
        /// <summary>
        /// Value of _t after which AirAssault or MovieLoss may end. Zero or less disables it,
        /// leaving only the 900 s cap.
        /// </summary>
        private float _modeEndAt = -1f;

        /// <summary>
        /// Set by BeginCosmetic. Launch then leaves the Tripod's damage floor alone and passes the
        /// flag to Battleships.Deploy.
        /// </summary>
        public bool Cosmetic { get; private set; }

        /// <summary>
        /// Il2CppInterop needs this pointer constructor to wrap the native object for an injected
        /// MonoBehaviour. Instances come from AddComponent, not from `new`.
        /// </summary>
        public MilitaryCounterAttack(System.IntPtr ptr) : base(ptr) { }

        /// <summary>
        /// Starts a counterattack in cosmetic mode: the Tripod's damage floor is left unchanged.
        /// </summary>
        public static MilitaryCounterAttack BeginCosmetic(TripodController target)
        {
            // A null or dead target returns null straight away; unlike Begin, no nearest Tripod is
            // looked up.
            if (target == null || target.IsDead) { return null; }
            var go = new GameObject("TripodMilitaryCounterAttack");
            var comp = go.AddComponent<MilitaryCounterAttack>();
            // AddComponent yields null when the type is not registered with ClassInjector, so the
            // empty GameObject is removed.
            if (comp == null) { Object.Destroy(go); return null; }
            comp.Cosmetic = true;
            // A failed launch destroys the GameObject, and OnDestroy then clears anything already
            // spawned. Unlike Begin, no NetSync call is made.
            try { comp.Launch(target); }
            catch (System.Exception e)
            {
                MelonLogger.Error("[Military] Cosmetic launch failed: " + e);
                Object.Destroy(go);
                return null;
            }

            // Registration is what lets CancelAll and OnHeatRayAt reach this instance.
            if (Main.ActiveMilitary != null) { Main.ActiveMilitary.Add(comp); }
            return comp;
        }
        /// <summary>
        /// Attacks the given Tripod (or the nearest living one), creates the counter attack,
        /// and registers it in Main.ActiveMilitary.
        /// </summary>
        public static MilitaryCounterAttack Begin(TripodController target)
        {
            // Only a null argument falls back to the nearest Tripod. A dead Tripod that is passed
            // in is rejected, not replaced.
            if (target == null) { target = Main.GetNearestActiveTripod(); }
            if (target == null || target.IsDead)
            {
                MelonLogger.Warning("[Military] No living Tripod to attack.");
                return null;
            }

            var go = new GameObject("TripodMilitaryCounterAttack");
            var comp = go.AddComponent<MilitaryCounterAttack>();
            if (comp == null)
            {
                MelonLogger.Error("[Military] MilitaryCounterAttack is not registered with ClassInjector; " +
                                  "call RegisterTypeInIl2Cpp first.");
                Object.Destroy(go);
                return null;
            }

            try
            {
                // NetSync is told only after Launch succeeds. An exception from either destroys
                // the object and returns null.
                comp.Launch(target);
                NetSync.OnMilitary(target);
            }
            catch (System.Exception e)
            {
                MelonLogger.Error("[Military] Launch failed: " + e);
                Object.Destroy(go);
                return null;
            }

            if (Main.ActiveMilitary != null) { Main.ActiveMilitary.Add(comp); }
            MelonLogger.Msg("[Military] Counterattack launched. Locked on one Tripod.");
            return comp;
        }

        /// <summary>Cancels every registered counterattack.</summary>
        public static void CancelAll()
        {
            if (Main.ActiveMilitary == null) { return; }
            // Runs backwards and clears at the end. Object.Destroy is deferred until the end of
            // the frame, so OnDestroy's own removal comes later, and Clear empties the list now.
            for (int i = Main.ActiveMilitary.Count - 1; i >= 0; i--)
            {
                var m = Main.ActiveMilitary[i];
                if (m != null) { m.Cancel(); }
            }
            Main.ActiveMilitary.Clear();
        }

        /// <remarks>
        /// Removes everything immediately and destroys this object.
        /// </remarks>
        public void Cancel()
        {
            // DestroyEverything runs here at once and again from OnDestroy when Unity destroys the
            // GameObject.
            DestroyEverything();
            _t = -1f; // stop all spawning
            // Destroying the GameObject triggers OnDestroy, which removes this instance from
            // Strikes and Main.ActiveMilitary.
            Object.Destroy(this.gameObject);
        }

        [HideFromIl2Cpp]
        private void Launch(TripodController target)
        {
            _lockedTripod = target;
            _t = 0f;
            _launched = true;
            // Non-cosmetic runs set the Tripod's damage floor to SurvivalFloorFraction.
            if (!Cosmetic) { target.DamageFloorFraction = SurvivalFloorFraction; }

            Vector3 gp = target.GroundPosition;
            Vector3 playerHead;
            // Flattens the Tripod-to-head vector. A Tripod at (0,0,0) and a head at (30,1.7,40)
            // give (30,0,40), which normalizes to (0.6,0,0.8). With no head, it falls back to the
            // direction behind the Tripod.
            Vector3 dir = ExplosionVFX.TryGetPlayerHead(out playerHead)
                ? new Vector3(playerHead.x - gp.x, 0f, playerHead.z - gp.z)
                : -target.Forward;
            // A player within 1 m horizontally gives no usable direction, so Vector3.back is used.
            if (dir.sqrMagnitude < 1f) { dir = Vector3.back; }
            _basePlayerDir = dir.normalized;

            // Builds the shared mesh and materials before anything is spawned or fired.
            EnsureAssets();
            SpawnVehicles();
            Radio.Say("radio_air_inbound", 60f);
            Battleships.Deploy(target, Cosmetic);
        }
        // ----- Unity scheduling -----

        public void Update()
        {
            // Forwards to ManualUpdate, whose frame guard makes an extra call in the same frame
            // harmless.
            ManualUpdate();
        }

        public void OnDestroy()
        {
            // Runs on every destruction path, including Cancel, and removes the instance from both
            // registries.
            DestroyEverything();
            Strikes.Remove(this);
            if (Main.ActiveMilitary != null) { Main.ActiveMilitary.Remove(this); }
        }

        public void ManualUpdate()
        {
            // Does nothing before launch or after Cancel has set `_t` to -1.
            if (!_launched || _t < 0f) { return; }

            // Run at most once per frame.
            int frame = Time.frameCount;
            if (_lastFrame == frame) { return; }
            _lastFrame = frame;

            // Caps the step at 0.1 s, so a 0.5 s hitch advances the clock and every subsystem by
            // only 0.1 s. A zero step, as with a paused game, skips the frame.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            if (dt <= 0f) { return; }

            // Errors are logged and not rethrown, so the instance carries on next frame with `_t`
            // already advanced.
            try
            {
                _t += dt;

                // Airstrike mode: the locked Tripod is whichever one is nearest,
                // retargeted on kills.
                if (_strikeOnly)
                {
                    // Retargets only when the current Tripod is gone. If no living Tripod remains,
                    // the dead one stays locked.
                    if (_lockedTripod == null || _lockedTripod.IsDead)
                    {
                        TripodController st = Main.GetNearestActiveTripod();
                        if (st != null && !st.IsDead) { _lockedTripod = st; }
                    }
                    _targetDead = _lockedTripod == null || _lockedTripod.IsDead;
                    RunStrike();
                }
                else if (_mode != BattleMode.None)
                {
                    // Battle modes run their own schedule, and `_targetDead` is not refreshed on
                    // this path.
                    RunMode(dt);
                }
                else
                {
                    _targetDead = _lockedTripod == null || _lockedTripod.IsDead;
                    // The timeline only advances while the Tripod lives. Objects already spawned
                    // keep ticking below.
                    if (!_targetDead) { RunTimeline(); }
                }

                // The subsystems tick after the schedule, so anything spawned this frame gets its
                // first update in the same frame.
                UpdateVehicles(dt);
                UpdateJavelinTeams(dt);
                UpdateFightBack(dt);
                UpdateAircraft(dt);
                UpdateHelicopters(dt);
                UpdateDebris(dt);
                UpdateProjectiles(dt);
                UpdateExtras(dt);

                // A strike ends once it has spawned, its aircraft, projectiles and extras are all
                // gone, and 3 s have passed since the spawn time. It also ends after 150 s
                // regardless, which is the only exit when the target died before spawning.
                if (_strikeOnly)
                {
                    // Strike finished (everything it spawned is gone) or timed out.
                    if ((_strikeSpawned && _aircraft.Count == 0 && _projectiles.Count == 0 && _x.Count == 0
                         && _t > _strikeSpawnAt + 3f) || _t > 150f)
                    {
                        Cancel();
                    }
                }
                else if (_mode == BattleMode.AirAssault || _mode == BattleMode.MovieLoss)
                {
                    // MovieLoss ends as soon as _modeEndAt has passed. AirAssault also waits for
                    // its aircraft and extras to clear, and both stop at 900 s.
                    if (_modeEndAt > 0f && _t > _modeEndAt
                        && (_mode == BattleMode.MovieLoss || (_aircraft.Count == 0 && _x.Count == 0)))
                    {
                        Cancel();
                    }
                    else if (_t > 900f)
                    {
                        Cancel();
                    }
                }
                else if (_targetDead)
                {
                    // Tripod gone: stand down after a short delay.
                    _deadTimer += dt;
                    // The stand-down delay covers the timeline path and any battle mode other than
                    // AirAssault and MovieLoss.
                    if (_deadTimer >= EndDelayAfterKill)
                    {
                        MelonLogger.Msg("[Military] Target destroyed; standing down.");
                        Cancel();
                    }
                }
            }
            catch (System.Exception e)
            {
                MelonLogger.Error("[Military] ManualUpdate error: " + e);
            }
        }

        /// <summary>
        /// Each event fires on the first frame `_t` reaches its time. Events due at the same time
        /// all fire in that frame, helicopters first.
        /// </summary>
        private void RunTimeline()
        {
            if (!_heliDone && _t >= HeliTime) { _heliDone = true; SpawnHelicopters(); }
            if (!_f22Done && _t >= F22Time) { _f22Done = true; SpawnAircraft(AircraftKind.F22); }
            if (!_a10Done && _t >= A10Time) { _a10Done = true; SpawnAircraft(AircraftKind.A10); }
            if (!_b2Done && _t >= B2Time) { _b2Done = true; SpawnAircraft(AircraftKind.B2); }
            // The spotted radio call waits 7 s.
            if (!_spottedSaid && _t >= 7f)
            {
                _spottedSaid = true;
                Radio.Say("radio_tripod_spotted", 90f);
            }
        }

        // ===================== airstrike mode =====================
        public static MilitaryCounterAttack BeginStrike(StrikeKind kind, TripodController target)
        {
            // Unlike Begin, a dead target passed in is replaced by the nearest living Tripod.
            if (target == null || target.IsDead) { target = Main.GetNearestActiveTripod(); }
            if (target == null || target.IsDead) { return null; }

            var go = new GameObject("TripodAirstrike_" + kind);
            var comp = go.AddComponent<MilitaryCounterAttack>();
            if (comp == null) { Object.Destroy(go); return null; }
            try
            {
                // Sets the fields directly without Launch, so a strike spawns no ground vehicles
                // or ships, sets no damage floor and sends no opening radio call.
                comp._strikeOnly = true;
                comp._strikeKind = kind;
                comp._lockedTripod = target;
                comp._t = 0f;
                comp._launched = true;
                Vector3 gp = target.GroundPosition;
                Vector3 ph;
                Vector3 dir = ExplosionVFX.TryGetPlayerHead(out ph)
                    ? new Vector3(ph.x - gp.x, 0f, ph.z - gp.z)
                    : -target.Forward;
                if (dir.sqrMagnitude < 1f) { dir = Vector3.back; }
                comp._basePlayerDir = dir.normalized;
                EnsureAssets();
            }
            catch (System.Exception e)
            {
                MelonLogger.Error("[Airstrike] Failed: " + e);
                Object.Destroy(go);
                return null;
            }

            // Registered in Strikes, not Main.ActiveMilitary, so CancelAll and OnHeatRayAt skip it
            // and CancelStrikes reaches it.
            Strikes.Add(comp);
            MelonLogger.Msg("[Airstrike] " + kind + " called in.");
            return comp;
        }

        public static void CancelStrikes()
        {
            // Backwards loop and final Clear for the same deferred-destroy reason as CancelAll.
            for (int i = Strikes.Count - 1; i >= 0; i--)
            {
                if (Strikes[i] != null) { Strikes[i].Cancel(); }
            }
            Strikes.Clear();
        }

        private void RunStrike()
        {
            // Spawns once, only after _strikeSpawnAt. While no living target is locked, it keeps
            // waiting frame by frame.
            if (_strikeSpawned || _t < _strikeSpawnAt || _targetDead) { return; }
            _strikeSpawned = true;
            switch (_strikeKind)
            {
                case StrikeKind.F22: SpawnPass(AircraftKind.F22, true, 0f, 0f); break;
                case StrikeKind.A10: SpawnPass(AircraftKind.A10, true, 0f, 0f); break;
                case StrikeKind.B2: SpawnPass(AircraftKind.B2, true, 0f, 0f); break;
                case StrikeKind.B52: SpawnPass(AircraftKind.B52, true, 0f, 0f); break;
                case StrikeKind.Reaper: SpawnPass(AircraftKind.MQ9, true, 0f, 0f); break;
                case StrikeKind.Hornets:
                    // The two FA18 passes differ only in the last two SpawnPass arguments: -16 and
                    // 0 against 16 and 0.7.
                    SpawnPass(AircraftKind.FA18, true, -16f, 0f);
                    SpawnPass(AircraftKind.FA18, true, 16f, 0.7f);
                    break;
                case StrikeKind.LastResort: SpawnPass(AircraftKind.C130, true, 0f, 0f); break;
                // These kinds go through RunExtraStrike instead of SpawnPass. A kind with no case
                // sets the latch and spawns nothing.
                case StrikeKind.AC130:
                case StrikeKind.HIMARS:
                case StrikeKind.Apache:
                    RunExtraStrike(_strikeKind); break;
            }
        }

        // =================================================
        // assets & helpers
        // =================================================
        private static void EnsureAssets()
        {
            // Unity's null check is also true for destroyed objects, so any asset that was
            // destroyed is rebuilt on the next call.
            if (_boxMesh == null) { _boxMesh = BuildBoxMesh(); }
            if (_matShell == null) { _matShell = MakeMat(new Color(1f, 0.55f, 0.15f), "Mil_Shell"); }
            if (_matTracer == null) { _matTracer = MakeMat(new Color(1f, 0.92f, 0.35f), "Mil_Tracer"); }
            if (_matRocket == null) { _matRocket = MakeSolidMat(new Color(0.88f, 0.88f, 0.92f), "Mil_Rocket"); }
            if (_matBomb == null) { _matBomb = MakeSolidMat(new Color(0.14f, 0.14f, 0.16f), "Mil_Bomb"); }
            if (_matTrail == null) { _matTrail = MakeMat(Color.white, "Mil_Trail"); }
            if (_matBurner == null) { _matBurner = MakeMat(new Color(1f, 0.72f, 0.35f), "Mil_Afterburner"); }
            // Tank and truck materials come from named textures with a white tint.
            if (_matTank == null) { _matTank = AssetLoader.CreateTexturedMaterial("tank", Color.white); }
            if (_matTruck == null) { _matTruck = AssetLoader.CreateTexturedMaterial("truck", Color.white); }
        }

        private static Material MakeSolidMat(Color c, string name)
        {
            Material m = AssetLoader.CreateSolidMaterial(null, c, name);
            // HideAndDontSave keeps the material out of the hierarchy and scene saving, and out of
            // unused-asset unloading.
            if (m != null) { m.hideFlags = HideFlags.HideAndDontSave; }
            return m;
        }

        private static Material MakeMat(Color c, string name)
        {
            Material m = AssetLoader.CreateSafeMaterial(null, c, name);
            // Queue 3012 draws these materials among and after ordinary transparent geometry
            // (3000).
            m.renderQueue = 3012;
            return m;
        }

        /// <summary>
        /// Keeps this member out of the IL2CPP type registration, which may not handle its managed
        /// enum parameter.
        /// </summary>
        [HideFromIl2Cpp]
        public static Color AircraftColor(AircraftKind kind)
        {
            switch (kind)
            {
                case AircraftKind.UH60: return new Color(0.24f, 0.26f, 0.19f);
                case AircraftKind.AH60: return new Color(0.19f, 0.21f, 0.17f);
                case AircraftKind.A10: return new Color(0.36f, 0.39f, 0.31f);
                case AircraftKind.F22: return new Color(0.46f, 0.49f, 0.54f);
                default: return new Color(0.17f, 0.18f, 0.2f);
            }
        }

        // Per-kind custom vehicle texture if one exists, otherwise a solid colour; cached per kind.
        private static Material AircraftMat(AircraftKind kind)
        {
            Material cached;
            // The cached material is reused unless it has been destroyed.
            if (AircraftMats.TryGetValue(kind, out cached) && cached != null) { return cached; }
            Color fallback = AircraftColor(kind);
            // Loads a texture by the kind's enum name. With a texture the tint is white, so it
            // shows unchanged; without one, the fallback colour is used.
            Texture2D tex = AssetLoader.LoadCustomVehicleTexture(kind.ToString());
            Material mat = AssetLoader.CreateSolidMaterial(tex,
                tex != null ? Color.white : fallback, "Mil_" + kind);
            AircraftMats[kind] = mat;
            return mat;
        }

        private static Mesh BuildBoxMesh()
        {
            // A 1 m cube centred on the origin with eight shared corners, so transform scale gives
            // any box size.
            Vector3[] v = new Vector3[]
            {
                new Vector3(-0.5f, -0.5f, -0.5f), new Vector3(0.5f, -0.5f, -0.5f),
                new Vector3(0.5f, 0.5f, -0.5f),   new Vector3(-0.5f, 0.5f, -0.5f),
                new Vector3(-0.5f, -0.5f, 0.5f),  new Vector3(0.5f, -0.5f, 0.5f),
                new Vector3(0.5f, 0.5f, 0.5f),    new Vector3(-0.5f, 0.5f, 0.5f)
            };
            // Twelve triangles, two per face.
            int[] tris = new int[]
            {
                0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4,
                3, 7, 6, 3, 6, 2, 0, 4, 7, 0, 7, 3, 1, 2, 6, 1, 6, 5
            };
            var colors = new Color32[8];
            // White vertex colours leave the material's colour unchanged.
            for (int i = 0; i < 8; i++) { colors[i] = new Color32(255, 255, 255, 255); }
            var mesh = new Mesh();
            mesh.name = "MilitaryBox";
            mesh.vertices = v;
            mesh.colors32 = colors;
            mesh.triangles = tris;
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Maps a packed cell key to the last ground hit found for that cell.
        /// </summary>
        private readonly Dictionary<long, GroundHit> _groundCache =
            new Dictionary<long, GroundHit>();
        private float _groundCacheClear;

        private float GroundAt(Vector3 p, out Vector3 normal)
        {
            normal = Vector3.up;
            // The Tripod's ground height is the reference band and the fallback answer when no
            // ground is hit.
            float surfaceY = _lockedTripod != null ? _lockedTripod.GroundY : p.y;

            // Ground queries are expensive: results are cached per 0.25 m cell and
            // height band for half a second; the whole cache is cleared every 5 s.
            float now = Time.time;
            if (now > _groundCacheClear)
            {
                _groundCache.Clear();
                _groundCacheClear = now + 5f;
            }
            // Packs 20 bits each of quarter-metre x and z cells, plus 10 bits each of 6 m bands
            // for p.y and surfaceY. For p=(10.3,2,-5.1) and surfaceY 0, x gives 41 and z gives
            // -21, masked to 1048555, with both bands 0. Cells repeat every 2^20 quarter metres.
            long key = ((long)Mathf.FloorToInt(p.x * 4f) & 0xFFFFF)
                       | (((long)Mathf.FloorToInt(p.z * 4f) & 0xFFFFF) << 20)
                       | (((long)Mathf.FloorToInt(p.y / 6f) & 0x3FF) << 40)
                       | (((long)Mathf.FloorToInt(surfaceY / 6f) & 0x3FF) << 50);
            GroundHit cached;
            // A cached hit is reused only within 0.5 s of being found.
            if (_groundCache.TryGetValue(key, out cached) && now - cached.T < 0.5f)
            {
                normal = cached.N;
                return cached.Y;
            }
            try
            {
                // Starts 120 m above the higher of the point and the reference surface and casts
                // 500 m down.
                Vector3 origin = new Vector3(p.x,
                    Mathf.Max(surfaceY, p.y) + 120f,
                    p.z);
                float desiredY = p.y;
                // RaycastNonAlloc fills this shared buffer and drops hits beyond its length.
                var hits = _groundBuf;
                int n = Physics.RaycastNonAlloc(origin, Vector3.down, hits, 500f,
                    -1, QueryTriggerInteraction.Ignore);
                float best = float.MaxValue;
                float ground = surfaceY;
                bool found = false;
                for (int i = 0; i < n; i++)
                {
                    RaycastHit h = hits[i];
                    // Skips slopes steeper than about 63 degrees (normal.y under 0.45).
                    if (h.normal.y < 0.45f) { continue; }
                    // Loose physics objects (non-kinematic rigidbodies) must not count as ground.
                    if (h.rigidbody != null && !h.rigidbody.isKinematic) { continue; }
                    // Picks the hit closest in height to the query point, not the highest. A point
                    // under a roof or bridge therefore gets the surface at its own level.
                    float d = Mathf.Abs(h.point.y - desiredY);
                    if (d < best)
                    {
                        best = d;
                        ground = h.point.y;
                        normal = h.normal;
                        found = true;
                    }
                }
                // Misses are not cached, so the next query raycasts again.
                if (found)
                {
                    _groundCache[key] = new GroundHit { Y = ground, N = normal, T = now };
                    return ground;
                }
            }
            catch
            {
            }
            // The reference surface height is returned after a miss or an exception.
            return surfaceY;
        }

        private static bool _abramsChecked, _abramsOk;

        private void SpawnVehicles()
        {
            Vector3 tp = _lockedTripod.GroundPosition;

            // Angles in degrees off _basePlayerDir, cycling per index. Tank 5 reuses -16 with a
            // stage value of 400, and truck 0 uses -42 with 340.
            float[] sides = new float[] { -16f, 16f, -26f, 26f, 0f };
            float[] truckSides = new float[] { -42f, 42f, -56f, 56f, 0f };

            // Mostly-water levels get no ground vehicles, except on the ferry map.
            bool skipGround = FluidLabBridge.HasLiquids
                              && FluidLabBridge.LargestWaterSpan() >= NoGroundVehiclesWaterSpan
                              && !FerryScene.OnFerryMap;
            // On such levels the tank and truck loops below are skipped, while javelin teams are
            // still placed.
            if (skipGround)
            {
                MelonLogger.Msg("[Military] This level is mostly water (FluidLab): "
                                + "no tanks or trucks, the helicopters attack.");
            }
            if (!skipGround) for (int i = 0; i < TankCount; i++)
            {
                float side = sides[i % sides.Length];
                float stage = 300f + 20f * i;
                SpawnVehicle(true, tp, side, stage);
            }
            if (!skipGround) for (int i = 0; i < TruckCount; i++)
            {
                float side = truckSides[i % truckSides.Length];
                float stage = 340f + 20f * i;
                SpawnVehicle(false, tp, side, stage);
            }

            // Javelin teams sit wider, at -72 to 95 degrees, 215 m plus 15 m per team. FindDrySpot
            // may change both angle and distance through its ref arguments.
            float[] jvSides = new float[] { -72f, 72f, -95f, 95f };
            for (int i = 0; i < JavelinTeams; i++)
            {
                float side = jvSides[i % jvSides.Length];
                float dist = 215f + 15f * i;
                if (!FindDrySpot(tp, ref side, ref dist, float.MaxValue))
                {
                    continue; // skip a team rather than stand it in a lake
                }
                Vector3 dir = Quaternion.Euler(0f, side, 0f) * _basePlayerDir;
                Vector3 pos = tp + dir * dist;
                Vector3 nUnused;
                // Puts the team on the ground under its final position.
                pos.y = GroundAt(pos, out nUnused);

                var team = new MilJavelinTeam();
                team.Pos = pos;
                // Staggers the first shots: 3 to 7 s plus 2 s per index, so team 2 first fires
                // between 7 and 11 s.
                team.Timer = Random.Range(3f, 7f) + i * 2f;
                team.Go = new GameObject("MilJavelinTeam");
                // Parented to this object, so the team's GameObject is destroyed along with it.
                team.Go.transform.SetParent(transform, false);
                team.Go.transform.position = pos + Vector3.up * 1.5f;
                team.Src = team.Go.AddComponent<AudioSource>();
                team.Src.playOnAwake = false;
                // Fully 3D sound with logarithmic falloff from 25 m to 900 m and no pitch shift
                // from motion.
                team.Src.spatialBlend = 1f;
                team.Src.rolloffMode = AudioRolloffMode.Logarithmic;
                team.Src.minDistance = 25f;
                team.Src.maxDistance = 900f;
                team.Src.dopplerLevel = 0f;
                _javelins.Add(team);
            }
        }

        private void UpdateJavelinTeams(float dt)
        {
            // Teams stop firing while the target is dead, and their timers freeze.
            if (_targetDead) { return; }
            for (int i = 0; i < _javelins.Count; i++)
            {
                MilJavelinTeam team = _javelins[i];
                team.Timer -= dt;
                if (team.Timer > 0f) { continue; }
                // The timer resets before firing, so each team fires at most once per frame. The
                // reload is 0.85 to 1.2 times JavelinReload.
                team.Timer = JavelinReload * Random.Range(0.85f, 1.2f);
                FireJavelin(team);
            }
        }

        [HideFromIl2Cpp]
        private void FireJavelin(MilJavelinTeam team)
        {
            Vector3 launch = team.Pos + Vector3.up * 1.6f;
            Vector3 flat = _lockedTripod.GroundPosition - team.Pos;
            flat.y = 0f;
            // Flattens the aim; a Tripod within 1 m horizontally falls back to world forward.
            Vector3 dir = flat.sqrMagnitude > 1f ? flat.normalized : Vector3.forward;
            // Adding 0.9 upward to a horizontal unit vector lifts the launch about 42 degrees. The
            // result is then normalized and scaled to 24.
            Vector3 vel = (dir + Vector3.up * 0.9f).normalized * 24f;
            MilProjectile p = SpawnProjectile(ProjectileKind.Javelin, launch, vel, 14f, JavelinDamage,
                JavelinRadius, new Vector3(0.45f, 0.45f, 3.2f), _matRocket, 0f, 0f, Color.white);
            if (p == null) { return; }
            // Starts at launch speed and is allowed to reach 165 with an acceleration of 120 and a
            // turn rate of 2.4. UpdateProjectiles applies these.
            p.Speed = vel.magnitude;
            p.MaxSpeed = 165f;
            p.Accel = 120f;
            p.Turn = 2.4f;
            // The blast points opposite the flight direction, behind the launcher.
            BattleFX.MuzzleBlast(launch, -dir, 0.6f, false, float.NaN);
            // Raises the pitch to 1.3 unless missile.wav exists.
            PlayClip(team.Src, AssetLoader.ClipOr("missile", "hiss"), 0.7f,
                AssetLoader.HasFile("missile.wav") ? 1f : 1.3f);
        }

        private void UpdateFightBack(float dt)
        {
            if (_targetDead || _lockedTripod == null) { return; }

            // Keep the beam leading the helicopter it is tracking.
            if (_heatRayHeli != null)
            {
                // Stops tracking when the Tripod is no longer attacking a point, the helicopter's
                // object is gone, or its phase is 3 or higher.
                if (!_lockedTripod.IsAttackingPoint || _heatRayHeli.Go == null || _heatRayHeli.Phase >= 3)
                {
                    _heatRayHeli = null;
                }
                else
                {
                    // Leads by 0.6 s of velocity: a helicopter at 40 m/s is aimed 24 m ahead.
                    _lockedTripod.UpdateAttackPoint(_heatRayHeli.Pos + _heatRayHeli.Vel * 0.6f);
                }
            }

            _fightBackTimer -= dt;
            if (_fightBackTimer > 0f) { return; }
            // The next wait is 0.8 to 1.3 times FightBackInterval times _fightScale.
            _fightBackTimer = FightBackInterval * _fightScale * Random.Range(0.8f, 1.3f);

            Vector3 tp = _lockedTripod.GroundPosition;
            MilVehicle nearest = null;
            float bestSq = float.MaxValue;
            // Nearest live vehicle by 3D distance from its BasePos. Dead and dropping vehicles are
            // ignored.
            for (int i = 0; i < _vehicles.Count; i++)
            {
                MilVehicle v = _vehicles[i];
                if (v == null || v.Go == null || v.Dead || v.Dropping) { continue; }
                float d = (v.BasePos - tp).sqrMagnitude;
                if (d < bestSq)
                {
                    bestSq = d;
                    nearest = v;
                }
            }

            MilHeli heli = PickHeliTarget(tp);
            // A helicopter in range is always chosen when no vehicle is left; otherwise it is
            // chosen with HeliTargetChance probability.
            if (heli != null && (nearest == null || Random.value < HeliTargetChance))
            {
                if (_lockedTripod.RequestAttackAirTarget(heli.Pos, HeliAttackRange))
                {
                    _heatRayHeli = heli;
                    MelonLogger.Msg("[Military] The Tripod is turning its heat ray on " + HeliName(heli.Kind) + "!");
                    return;
                }
                // If the Tripod refuses the air shot, it retries within 2.5 s at most and skips
                // the vehicle fallback this turn.
                _fightBackTimer = Mathf.Min(_fightBackTimer, 2.5f);
                return;
            }

            // If the Tripod refuses the ground shot, nothing happens until the next interval.
            if (nearest != null && _lockedTripod.RequestAttackPoint(nearest.BasePos))
            {
                MelonLogger.Msg("[Military] The Tripod is turning its heat ray on a "
                                + (nearest.IsTank ? "tank" : "truck") + "!");
            }
        }

        /// <summary>The nearest orbiting helicopter within HeliAttackRange (horizontal), or null.</summary>
        [HideFromIl2Cpp]
        private MilHeli PickHeliTarget(Vector3 tp)
        {
            MilHeli best = null;
            // Starting at the range squared means only helicopters inside HeliAttackRange qualify.
            // Height is ignored and only phase 1 counts.
            float bestSq = HeliAttackRange * HeliAttackRange;
            for (int i = 0; i < _helis.Count; i++)
            {
                MilHeli h = _helis[i];
                if (h == null || h.Go == null || h.Phase != 1) { continue; }
                float dx = h.Pos.x - tp.x;
                float dz = h.Pos.z - tp.z;
                float d = dx * dx + dz * dz;
                if (d < bestSq)
                {
                    bestSq = d;
                    best = h;
                }
            }
            return best;
        }

        private static string HeliName(AircraftKind kind)
        {
            // Any kind other than UH60 is named as an Apache.
            return kind == AircraftKind.UH60 ? "a UH-60 Black Hawk" : "an AH-64 Apache";
        }

        /// <summary>A damage-ray hit: passed on to ships and soldiers, and vehicles close to
        /// the point burn in every active counterattack.</summary>
        public static void OnHeatRayAt(Vector3 point)
        {
            Battleships.OnHeatRayAt(point);
            // Errors from soldiers are swallowed, so vehicles still burn; an error from
            // Battleships is not caught.
            try { Soldiers.OnHeatRayAt(point); }
            catch { }
            if (Main.ActiveMilitary == null) { return; }
            // Only instances in Main.ActiveMilitary are reached; airstrike instances are not.
            for (int i = 0; i < Main.ActiveMilitary.Count; i++)
            {
                var m = Main.ActiveMilitary[i];
                if (m != null) { m.BurnVehiclesNear(point); }
            }
        }

        private void BurnVehiclesNear(Vector3 point)
        {
            // Squared radius for comparisons without square roots.
            float killSq = VehicleKillRadius * VehicleKillRadius;
            for (int i = 0; i < _vehicles.Count; i++)
            {
                MilVehicle v = _vehicles[i];
                if (v == null || v.Go == null || v.Dead || v.Dropping) { continue; }
                Vector3 d = v.BasePos - point;
                // Height is dropped, so vehicles are measured horizontally only.
                d.y = 0f;
                // A hit within 60 m breaks up the convoy the vehicle belongs to.
                if (v.ConvoyId > 0 && !v.BrokeOff && d.sqrMagnitude < 3600f)
                {
                    BreakConvoy(v.ConvoyId, "under fire");
                }
                // A vehicle can both break its convoy and be killed by the same hit.
                if (d.sqrMagnitude <= killSq) { KillVehicle(v); }
            }
        }
    }
}
