/*
 * Runs the whole invasion mod: at start it registers the injected Il2Cpp types, installs the gun
 * hook, records the baseline tuning and builds a BoneMenu tree whose buttons call the spawn,
 * fight-back and cleanup methods here. Every frame, OnUpdate ticks each subsystem in a fixed order
 * inside one try block, timing each section, and then drives a small director. The director runs a
 * storm stage that ends by spawning a tripod, then a countdown stage that launches the military
 * counterattack, and while an invasion is active a periodic timer spawns more tripods. The public
 * static lists of tripods, military and lightning are walked in reverse so that entries can drop
 * out during the walk. Tripod kills unlock a nuke button, and after a detonation every spawn is
 * refused until StopAndCleanAll, which also runs on each scene load and at shutdown, resets the
 * state.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using BoneLib.BoneMenu;
using Il2CppInterop.Runtime.Injection;

namespace Tripod_invasion
{
    public class Main : MelonMod
    {
        /// <summary>
        /// Passed to each tripod when it is built, and SetShields pushes a change into every living
        /// tripod at once.
        /// </summary>
        public static bool ShieldEnabled = true;
        /// <summary>
        /// Compared only with living tripods, so dead ones still in ActiveTripods don't block
        /// spawns. With a limit of 2, one alive and one dead tripod, AtTripodLimit is still false.
        /// The menu clamps it to 0–20.
        /// </summary>
        public static int MaxActiveTripods = 0;          // 0 = no limit
        /// <summary>
        /// Read only when a tripod is built, so a change from the menu or from a difficulty preset
        /// affects only tripods spawned afterwards.
        /// </summary>
        public static float TripodHealth = 3500f;
        /// <summary>
        /// Rolled in SpawnTripod only when another tripod is already alive and QuestMode is off, so
        /// the first pod of a fight is always a plain Tripod. At 0.35, about one in three later
        /// spawns becomes an Uberpod.
        /// </summary>
        public static float UberpodChance = 0.35f;       // chance a spawned tripod is an Uberpod
        /// <summary>
        /// OnTripodKilled compares TripodKills with this to add the nuke button, and CallNuke
        /// refuses the strike below it.
        /// </summary>
        public static int KillsForNuke = 3;              // tripods you must kill to unlock "THE LAST RESORT"
        public static float HeatRayDamagePerSec = 42f;
        /// <summary>
        /// Movie is the baseline: its preset is whatever the field initializers hold when
        /// CaptureMovieDefaults first runs.
        /// </summary>
        public static Difficulty CurrentDifficulty = Difficulty.Movie;
        public enum Difficulty { Easy, Movie, Nightmare }
        /// <summary>
        /// Can hold destroyed entries, which Unity compares equal to null, as well as dead tripods.
        /// UpdateTripods prunes the nulls, and the counting and nearest-tripod helpers skip the
        /// dead ones.
        /// </summary>
        public static readonly List<TripodController> ActiveTripods = new List<TripodController>();
        public static readonly List<MilitaryCounterAttack> ActiveMilitary = new List<MilitaryCounterAttack>();
        public static readonly List<LightningStrikeSequence> ActiveLightning = new List<LightningStrikeSequence>();

        /// <summary>
        /// Also the value _spawnCheckTimer restarts from after each check, after StartFullSequence
        /// and after StopAndCleanAll.
        /// </summary>
        public static float SpawnCheckInterval = 120f;    // periodic check: occasionally a new Tripod shows up
        /// <summary>
        /// Only the first search pass uses this ring at full size; TryFindFarGroundPoint scales it
        /// down to as little as 7% on small maps.
        /// </summary>
        public static float SpawnMinDistance = 420f;      // Tripods show up on the horizon, not in your face
        public static float SpawnMaxDistance = 650f;
        /// <summary>
        /// Seconds between a full-sequence tripod emerging and UpdateDirector launching the
        /// counterattack.
        /// </summary>
        public static float FightBackDelay = 28f;
        /// <summary>
        /// Storm length is bolts × BoltInterval + 4 s: with the defaults, 5 × 0.9 + 4 = 8.5 s for
        /// the full sequence and 3 × 0.9 + 4 = 6.7 s for a periodic spawn.
        /// </summary>
        public static int FullSequenceBolts = 5;
        public static int PeriodicSpawnBolts = 3;
        public static float BoltInterval = 0.9f;
        public static bool Verbose = false;

        /// <summary>
        /// Gates the periodic spawn timer; it is set by StartFullSequence and BeginHuntAfterFerry
        /// and cleared by the nuke and by StopAndCleanAll.
        /// </summary>
        public static bool InvasionActive = false;
        /// <summary>
        /// Starts equal to the default interval, so the first periodic spawn comes one full
        /// interval after an invasion begins.
        /// </summary>
        private static float _spawnCheckTimer = 120f;

        /// <summary>
        /// Storm covers the lightning before the first tripod of a full sequence;
        /// WaitingToFightBack covers the countdown to the military attack.
        /// </summary>
        private enum SequenceStage { Idle, Storm, WaitingToFightBack }
        private static SequenceStage _stage = SequenceStage.Idle;
        private static float _fightBackTimer;
        /// <summary>
        /// Counts only kills made while no nuke is active or used. CallNuke zeroes it when a strike
        /// starts, and StopAndCleanAll zeroes it too.
        /// </summary>
        public static int TripodKills = 0;
        public static bool NukeUsed = false;
        /// <summary>
        /// Set before the button is added, so the nuke button is offered at most once, even if
        /// adding it throws.
        /// </summary>
        private static bool _nukeMenuAdded = false;
        /// <summary>
        /// Kept so that ApplyDifficulty can move these three menu sliders to the preset's values.
        /// </summary>
        private static IntElement _healthElement;
        private static IntElement _heatRayElement;
        private static IntElement _shieldElement;
        /// <summary>
        /// One complete set of difficulty tuning, copied by value, so that changing a copy leaves
        /// the stored Movie baseline untouched.
        /// </summary>
        private struct Preset { public float Health, HeatRay, Shield, ShieldRegen, CooldownMin, CooldownMax, Sight, BeamRadius, Charge, SpawnInterval, Uberpod; }
        private static bool _movieCaptured;
        private static Preset _movie;

        /// <summary>
        /// True only on Android. When set, ApplyQuestMode lowers effect caps, and both spawning and
        /// prewarming skip the Uberpod.
        /// </summary>
        public static bool QuestMode = false;

        /// <summary>
        /// Held so that the cage and nuke buttons can be added to the root page later, at run time.
        /// </summary>
        private static Page _mainPage;
        /// <summary>
        /// True only when all five Il2Cpp registrations succeeded; spawning and the full sequence
        /// refuse to run while it is false.
        /// </summary>
        private static bool _typesRegistered = false;
        /// <summary>
        /// Counts exceptions caught in OnUpdate, so the log can be throttled.
        /// </summary>
        private static int _errorCount = 0;

        private static bool AtTripodLimit()
        {
            return MaxActiveTripods > 0 && CountAliveTripods() >= MaxActiveTripods;
        }

        /// <summary>
        /// Runs first in OnInitializeMelon, so the lowered caps are in place before Prewarm or any
        /// effect reads them.
        /// </summary>
        private static void ApplyQuestMode()
        {
            QuestMode = Application.platform == RuntimePlatform.Android;
            if (!QuestMode) return;
            ExplosionVFX.QualityScale = 0.5f;
            MovieFX.MaxEffectDistance = 450f;
            MovieFX.MaxRedWeed = 40;
            MovieFX.MaxFires = 8;
            MovieFX.BirdsPerTripod = 5;
            MovieFX.HorizonPlumes = 2;
            BattleFX.MaxShieldRipples = 6;
            BattleFX.MaxEffectDistance = 600f;
            MilitaryCounterAttack.MaxProjectiles = 80;
            MilitaryCounterAttack.UH60Count = 2;
            MelonLogger.Msg("[Main] Quest detected: Quest Mode on (lighter effects, smaller textures).");
        }
        /// <summary>
        /// Each optional step (asset folder, gun hook, menu) sits in its own try, so one failure
        /// only logs and the rest of the start-up still happens. CaptureMovieDefaults runs before
        /// the menu exists, so the Movie preset records the field initializers rather than values
        /// from a difficulty the player has already picked.
        /// </summary>
        public override void OnInitializeMelon()
        {
            LoggerInstance.Msg("Tripod Invasion 1.0.4 starting.");
            ApplyQuestMode();
            LoggerInstance.Msg("Asset folder: " + AssetLoader.FolderPath);
            try
            {
                AssetLoader.EnsureFolderExists();
                AssetLoader.LogStatus();
            }
            catch (Exception ex) { LoggerInstance.Warning("Asset folder setup failed: " + ex.Message); }
            RegisterTypes();
            // The LabFusion bridge loads only when that mod is found by name and author; otherwise
            // the game stays single-player.
            if (MelonBase.FindMelon("LabFusion", "Lakatrazz") != null) LoadFusion();
            else LoggerInstance.Msg("LabFusion not loaded: the invasion is single-player.");
            try { GunHook.Install(HarmonyInstance); }
            catch (Exception ex) { LoggerInstance.Warning("Gun hook failed: " + ex.Message); }
            CaptureMovieDefaults();
            try { SetupBoneMenu(); }
            catch (Exception ex) { LoggerInstance.Error("BoneMenu setup failed: " + ex); }
            LoggerInstance.Msg("Ready. Open BoneMenu > Tripod Invasion.");
        }

        public override void OnSceneWasInitialized(int buildIndex, string sceneName)
        {
            // Prewarm returns at once after its first run, so only the first initialized scene
            // pays for the loading; the GPU warm-up is scheduled again on every scene.
            Prewarm();
            GpuWarmup.Schedule();
        }

        private static bool _prewarmed;
        // every big file read on the main thread is a visible hitch: do them here once,
        // so only the first scene load pays for them
        private static void Prewarm()
        {
            // The flag is set before the work, so a warm-up that throws is not retried on the next
            // scene.
            if (_prewarmed) return;
            _prewarmed = true;
            float t0 = Time.realtimeSinceStartup;
            // The matching EndWarmup sits in the finally block, so the warm-up window closes even
            // if a step throws.
            AssetLoader.BeginWarmup();
            try
            {
                // When split helicopter models are available, the single AH60 and UH60 files are
                // skipped, both here and in the mesh loop below. If the check throws, it counts as
                // false.
                bool helisSplit = false; try { helisSplit = MilitaryCounterAttack.SplitHelisAvailable(); } catch { }
                AircraftKind[] kinds = { AircraftKind.F22, AircraftKind.A10, AircraftKind.B2,
                    AircraftKind.AH60, AircraftKind.UH60, AircraftKind.B52, AircraftKind.FA18,
                    AircraftKind.MQ9, AircraftKind.C130 };
                // Parallel to kinds: the length at index k goes with the aircraft at index k (MQ9
                // gets 11, C130 gets 30), so a new kind needs a length at the same position.
                float[] lengths = { MilitaryCounterAttack.F22Length, MilitaryCounterAttack.A10Length,
                    MilitaryCounterAttack.B2Length, MilitaryCounterAttack.HeliLength, MilitaryCounterAttack.HeliLength,
                    NukeStrike.BomberLength, 18f, 11f, 30f };
                // the file reads run first; the meshes build after, one per pump, so frames keep flowing.
                try
                {
                    AssetLoader.PrefetchObj("TripodHood.obj", true);              // standard hood
                    for (int k = 0; k < kinds.Length; k++) if (!helisSplit || (kinds[k] != AircraftKind.AH60 && kinds[k] != AircraftKind.UH60))
                        AssetLoader.PrefetchObj(kinds[k].ToString() + ".obj", true);
                    AssetLoader.PrefetchObj("TripodSpotlight.obj", false);
                    AssetLoader.PrefetchObj("TripodEye.obj", false);
                    // Three legs of five segments each, so fifteen leg files are read per pod
                    // type.
                    for (int s = 1; s <= 3; s++) for (int g = 0; g < 5; g++)
                        AssetLoader.PrefetchObj("TripodLeg" + s + "Seg" + g + ".obj", false);
                    if (!QuestMode)
                    {
                        AssetLoader.PrefetchObj("UberpodHood.obj", false);
                        AssetLoader.PrefetchObj("UberpodCageA.obj", false);
                        AssetLoader.PrefetchObj("UberpodCageB.obj", false);
                        // Quest plays Tripods only and never reads these
                        for (int s = 1; s <= 3; s++) for (int g = 0; g < 5; g++)
                            AssetLoader.PrefetchObj("UberpodLeg" + s + "Seg" + g + ".obj", false);
                    }
                    AssetLoader.PrefetchObjFolder("Abrams");
                    AssetLoader.PrefetchObjFolder("Helis");
                    AssetLoader.PrefetchObjFolder("CH47");
                    if (!QuestMode) AssetLoader.PrefetchObjFolder("Battleship");
                }
                catch (Exception ex) { MelonLogger.Warning("[Main] Warm-up prefetch: " + ex.Message); }
                string[] clips = { "horn", "heatray", "footstep", "creak", "hiss", "thunder",
                    "ambience", "tankfire", "siren", "f22flyover", "a10flyover", "a10brrrt",
                    "b2flyover", "b52flyover", "rotor", "minigun", "jetflyover", "explosion" };
                // Each lookup has its own empty catch, so one missing or broken clip doesn't stop
                // the rest from loading.
                for (int i = 0; i < clips.Length; i++)
                { try { AssetLoader.GetClip(clips[i]); } catch { } }
                string[] wavs = { "nuke.wav", "explosion.wav", "c130flyover.wav", "c17flyover.wav", "missile.wav", "rocketlaunch.wav", "himars.wav", "bombwhistle.wav", "vehicle_explode.wav", "huey_rotor.wav", "artillery.wav", "incoming.wav", "distant_boom.wav", "tankfire2.wav", "rifle_burst.wav", "rifle_distant.wav", "b52_high.wav",
                    "radio_air_inbound.wav", "radio_battleships.wav", "radio_boat_aboard.wav",
                    "radio_destroyer.wav", "radio_get_in.wav", "radio_got_you.wav",
                    "radio_grab_hook.wav", "radio_grab_ring.wav", "radio_heli_down.wav",
                    "radio_landing_ship.wav", "radio_last_resort.wav", "radio_last_resort_drop.wav",
                    "radio_ram.wav", "radio_rescue_boat.wav", "radio_rescue_done.wav", "radio_rescue_heli.wav",
                    "radio_shield_down.wav", "radio_ship_hit.wav", "radio_ship_sinking.wav",
                    "radio_to_ship.wav", "radio_tomahawk.wav", "radio_tripod_down.wav", "radio_tripod_spotted.wav" };
                // Files that are absent are skipped quietly through HasFile, so a partial asset
                // folder doesn't log errors here.
                for (int i = 0; i < wavs.Length; i++)
                { try { if (AssetLoader.HasFile(wavs[i])) AssetLoader.LoadWavFile(wavs[i]); } catch { } }
                try { AssetLoader.LoadCustomHoodObj(); } catch { }
                try { AssetLoader.GetMaterialsFor(AssetLoader.GetTankMesh(), Color.white, "tank", true); } catch { }
                try { AssetLoader.GetMaterialsFor(AssetLoader.GetTruckMesh(), Color.white, "truck", true); } catch { }
                // Uses the same skip rule as the prefetch loop, so this loop builds only the
                // meshes whose files were read.
                for (int k = 0; k < kinds.Length; k++) if (!helisSplit || (kinds[k] != AircraftKind.AH60 && kinds[k] != AircraftKind.UH60))
                {
                    try
                    {
                        Mesh m = AssetLoader.GetAircraftMesh(kinds[k], lengths[k]);
                        // The B52 gets a fixed grey tint and its own "B52" key instead of
                        // AircraftColor; every other kind is keyed by its enum name.
                        Color tint = kinds[k] == AircraftKind.B52 ? new Color(0.30f, 0.32f, 0.31f) : MilitaryCounterAttack.AircraftColor(kinds[k]);
                        if (m != null) AssetLoader.GetMaterialsFor(m, tint, kinds[k] == AircraftKind.B52 ? "B52" : kinds[k].ToString(), false);
                    }
                    catch { }
                    AssetLoader.PumpWarmup(false);              // one mesh per frame
                }
                // Each family below has its own try, so a failed tripod warm-up still lets the
                // military, ships and effects warm up.
                try { TripodBuilder.Prewarm(PodKind.Tripod); } catch (Exception ex) { MelonLogger.Warning("[Main] Tripod warm-up: " + ex.Message); }
                AssetLoader.PumpWarmup(false);                  // a fresh budget for the next family
                if (!QuestMode) { try { TripodBuilder.Prewarm(PodKind.Uberpod); } catch (Exception ex) { MelonLogger.Warning("[Main] Uberpod warm-up: " + ex.Message); } AssetLoader.PumpWarmup(false); }
                try { MilitaryCounterAttack.PrewarmModels(); } catch (Exception ex) { MelonLogger.Warning("[Main] Military warm-up: " + ex.Message); }
                try { SupportHeli.PrewarmModels(); } catch (Exception ex) { MelonLogger.Warning("[Main] Chinook warm-up: " + ex.Message); }
                try { Battleships.PrewarmModels(); } catch (Exception ex) { MelonLogger.Warning("[Main] Battleship warm-up: " + ex.Message); }
                try { RescueMission.PrewarmModels(); } catch (Exception ex) { MelonLogger.Warning("[Main] Rescue warm-up: " + ex.Message); }
                try { BattleFX.Prewarm(); } catch (Exception ex) { MelonLogger.Warning("[Main] Effects warm-up: " + ex.Message); }
                try { Soldiers.Prewarm(); } catch (Exception ex) { MelonLogger.Warning("[Main] Soldier warm-up: " + ex.Message); }
                try { MilitaryCounterAttack.PrewarmNewModels(); } catch (Exception ex) { MelonLogger.Warning("[Main] New vehicles warm-up: " + ex.Message); }
            }
            finally { AssetLoader.EndWarmup(); }
            // The time is measured in real seconds from t0, so it includes the frames spent
            // pumping.
            MelonLogger.Msg("[Main] Pre-loaded the invasion's sounds, models and textures in " + (Time.realtimeSinceStartup - t0).ToString("F1") + " s.");
        }

        /// <summary>
        /// Clears all invasion state first, then lets the day-night, water and map hooks set
        /// themselves up for the new scene. The last four hooks fail silently.
        /// </summary>
        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            LoggerInstance.Msg("Scene loaded: " + sceneName + ". Clearing Tripod state.");
            StopAndCleanAll();
            DayNight.OnSceneLoaded();
            FluidLabBridge.OnSceneLoaded();
            try { NewForces.OnSceneLoaded(); } catch { }
            try { FerryScene.OnSceneLoaded(); } catch { }
            try { Probe.OnSceneLoaded(); } catch { }
            try { MapHooks.OnSceneLoaded(); } catch { }
        }

        /// <summary>
        /// Physics-rate ticks, each in its own try so one failing system doesn't skip the rest. The
        /// SpikeTrace laps time each section; the ferry and deck-ride ticks share the lap named
        /// "Deck ride".
        /// </summary>
        public override void OnFixedUpdate()
        {
            SpikeTrace.FixedBegin();
            try { UberpodCage.FixedTick(Time.fixedDeltaTime); } catch { }
            SpikeTrace.FixedLap("Uberpod cage");
            try { SupportHeli.FixedTick(Time.fixedDeltaTime); } catch { }
            SpikeTrace.FixedLap("Chinook");
            try { Battleships.FixedTick(Time.fixedDeltaTime); } catch { }
            SpikeTrace.FixedLap("Battleships");
            try { RescueMission.FixedTick(Time.fixedDeltaTime); } catch { }
            SpikeTrace.FixedLap("Rescue");
            try { FerryScene.FixedTick(Time.fixedDeltaTime); } catch { }
            try { DeckRide.FixedTick(Time.fixedDeltaTime); } catch { }
            SpikeTrace.FixedLap("Deck ride");
            try { NewForces.FixedTick(Time.fixedDeltaTime); } catch { }
            SpikeTrace.FixedLap("New forces");
        }
        /// <summary>
        /// Clears everything, so no tripods, sounds or effects outlive the mod.
        /// </summary>
        public override void OnDeinitializeMelon() { StopAndCleanAll(); }

        // ---------------- Performance diagnostics ----------------
        public static bool PerfReport = true;
        private static readonly System.Diagnostics.Stopwatch _perfSw = new System.Diagnostics.Stopwatch();
        private static double _perfSum, _perfMax, _frameSum;
        private static int _perfFrames;
        private static float _perfT;
        /// <summary>
        /// Adds up the mod's work time and the unscaled frame time every frame. After 60 s it
        /// prints averages and resets. For example, 3600 frames with 1800 ms of mod work average
        /// 0.50 ms, which is not above 0.5, so with no tripods and no military the minute passes
        /// silently.
        /// </summary>
        private static void PerfFrame(double modMs)
        {
            float dt = UnityEngine.Time.unscaledDeltaTime;
            _perfSum += modMs; if (modMs > _perfMax) _perfMax = modMs;
            _frameSum += dt * 1000.0; _perfFrames++; _perfT += dt;
            if (_perfT < 60f) return;
            // A one-minute line is printed only when something was actually happening.
            bool busy = ActiveTripods.Count > 0 || ActiveMilitary.Count > 0 || _perfSum / Math.Max(1, _perfFrames) > 0.5;
            if (PerfReport && busy)
                MelonLogger.Msg("[Perf] last minute: game frame " + (_frameSum / _perfFrames).ToString("F1") +
                    " ms avg; Tripod Invasion's own work " + (_perfSum / _perfFrames).ToString("F2") +
                    " ms avg, " + _perfMax.ToString("F1") + " ms max; Tripods " + ActiveTripods.Count +
                    ", explosions " + ExplosionVFX.Active.Count + ", " + Battleships.Status() + "; heaviest parts per frame: " + SpikeTrace.TopSections(_perfFrames, 6));
            // the per-section accumulators reset on every minute line
            SpikeTrace.TopSections(1, 0);
            _frameSum = _perfMax = _perfSum = 0; _perfFrames = 0; _perfT = 0;
        }

        /// <summary>
        /// A paused or zero-length frame skips everything. Longer frames are capped at 0.1 s, so a
        /// 0.5 s hitch moves every timer by only 0.1 s instead of jumping effects and countdowns
        /// ahead.
        /// </summary>
        public override void OnUpdate()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            if (dt > 0.1f) dt = 0.1f;
            _perfSw.Restart();
            try
            {
            // All frame work shares one try, so an exception stops every later subsystem for that
            // frame, including the director at the end. The order is fixed: tripods and effects
            // tick before military and lightning, and the director decides last.
            SpikeTrace.Begin();
            GpuWarmup.Tick(dt);
            SpikeTrace.Lap("GPU warm-up");
            ExplosionVFX.TickAll(dt);
            SpikeTrace.Lap("Explosions");
            TripodHitbox.TickAll();
            SpikeTrace.Lap("Tripod hitboxes");
            UpdateTripods();
            SpikeTrace.Lap("Tripods");
            UberpodCage.Tick(dt);
            SpikeTrace.Lap("Uberpod cage");
            Battleships.Tick(dt);
            SpikeTrace.Lap("Battleships");
            SupportHeli.Tick(dt);
            SpikeTrace.Lap("Chinook");
            RescueMission.Tick(dt);
            SpikeTrace.Lap("Rescue");
            CageRescue.Tick(dt);
            Radio.Tick();
            SpikeTrace.Lap("Radio");
            Airstrikes.Tick(dt);
            SpikeTrace.Lap("Airstrikes");
            // The BoneMenu button appears the moment the cage forms.
            if (!_cageButtonAdded && UberpodCage.IsCaged) AddCageButton();
            DayNight.Tick(dt);
            MovieFX.Tick(dt);
            SpikeTrace.Lap("Movie effects");
            BattleFX.Tick(dt);
            SpikeTrace.Lap("Battle effects");
            FluidLabBridge.Tick(dt);
            Battleships.PreloadIfWater();
            SpikeTrace.Lap("Water");
            NukeStrike.Tick(dt);
            SpikeTrace.Lap("Nuke");
            NetSync.Tick(dt);
            // Lightning callbacks can spawn tripods from inside this tick, so new tripods get
            // their first ManualUpdate on the next frame.
            UpdateLightning();
            SpikeTrace.Lap("Lightning");
            UpdateMilitary();
            SpikeTrace.Lap("Military");
            NewForces.Tick(dt);
            SpikeTrace.Lap("New forces");
            FerryScene.Tick(dt);
            SpikeTrace.Lap("Ferry scene");
            Probe.Tick(dt);
            SpikeTrace.Lap("Probe");
            CinematicCam.Tick(dt);
            SpikeTrace.Lap("Cinematic cam");
            // Runs after the military has ticked, so a counterattack started here begins moving on
            // the next frame.
            UpdateDirector(dt);
            UpdateInvasionTimer(dt);
            SpikeTrace.Lap("Director");
            }
            catch (Exception ex)
            {
                _errorCount++;
                // Logs the first five errors in full, then only every 300th, so a fault that
                // repeats every frame doesn't flood the log.
                if (_errorCount <= 5 || _errorCount % 300 == 0)
                    LoggerInstance.Error("OnUpdate error #" + _errorCount + ": " + ex);
            }
            // Measured outside the main try, so frames that threw still count in the performance
            // totals.
            try { double ms = _perfSw.Elapsed.TotalMilliseconds; PerfFrame(ms); SpikeTrace.End(ms); } catch { }
        }
        /// <summary>
        /// The &amp;= runs every TryRegister even after one fails, so each failure is logged.
        /// _typesRegistered stays false if any type fails, and a later call would try all five
        /// again.
        /// </summary>
        private void RegisterTypes()
        {
            if (_typesRegistered) return;
            bool ok = true;
            ok &= TryRegister<TripodHitbox>("TripodHitbox");
            ok &= TryRegister<ExplosionVFX>("ExplosionVFX");
            ok &= TryRegister<LightningStrikeSequence>("LightningStrikeSequence");
            ok &= TryRegister<TripodController>("TripodController");
            ok &= TryRegister<MilitaryCounterAttack>("MilitaryCounterAttack");
            _typesRegistered = ok;
            if (!ok) LoggerInstance.Error("One or more types failed to register. The mod will not work correctly. See the errors above.");
        }

        /// <summary>
        /// Returns false instead of throwing, so RegisterTypes can collect the results of all the
        /// types.
        /// </summary>
        private bool TryRegister<T>(string name) where T : class
        {
            try
            {
                ClassInjector.RegisterTypeInIl2Cpp<T>();
                if (Verbose) LoggerInstance.Msg("Registered " + name);
                return true;
            }
            catch (Exception ex) { LoggerInstance.Error("Could not register " + name + ": " + ex); return false; }
        }
        private void LoadFusion()
        {
            // A failure here only logs a warning; the rest of the mod does not depend on the
            // bridge.
            try { FusionBridge.Load(); }
            catch (Exception ex) { LoggerInstance.Warning("LabFusion module failed to load (single-player still works): " + ex.Message); }
        }
        private void SetupBoneMenu()
        {
            // The root page is kept in _mainPage so that buttons can be added to it later. Integer
            // settings clamp again inside their callbacks, repeating the slider ranges.
            _mainPage = Page.Root.CreatePage("Tripod Invasion", Color.red, 0, true);
            _mainPage.CreateFunction("Start Full Sequence", Color.green, () => StartFullSequence());
            _mainPage.CreateFunction("FERRY SCENE MOVIE", new Color(0.35f, 0.8f, 1f), () => FerryScene.StartScene());
            _mainPage.CreateFunction("Restart Ferry Scene", new Color(0.35f, 0.8f, 1f), () => FerryScene.Restart());
            // Spawns straight away with no storm, and still obeys the nuke block, client block,
            // type check and tripod limit.
            _mainPage.CreateFunction("Spawn Tripod Now", Color.yellow, () => SpawnTripodNearHorizon(useStorm: false));
            _mainPage.CreateFunction("Fight Back (Military Assault)", Color.cyan, () => StartFightBack());
            // The NewForces buttons and the evacuation buttons each sit in their own try, so a
            // failure leaves the rest of the menu intact.
            try { NewForces.BuildMainButtons(_mainPage); } catch (Exception ex) { LoggerInstance.Warning("New military buttons: " + ex.Message); }
            _mainPage.CreateFunction("CALL SUPPORT", new Color(0.3f, 1f, 0.4f), () => SupportHeli.Call());
            Page rescue = _mainPage.CreatePage("CALL RESCUE", new Color(1f, 0.55f, 0.15f), 0, true);
            rescue.CreateFunction("Rescue Helicopter", new Color(1f, 0.55f, 0.15f), () => RescueMission.RequestHeli());
            rescue.CreateFunction("Rescue Boat (maps with water)", new Color(0.4f, 0.75f, 1f), () => RescueMission.RequestBoat());
            try { NewForces.BuildEvacButtons(rescue); } catch (Exception ex) { LoggerInstance.Warning("Evac buttons: " + ex.Message); }
            _mainPage.CreateFunction("TAKE ME TO A SHIP", new Color(0.4f, 0.75f, 1f), () => RescueMission.RequestRaftToShip());
            Airstrikes.BuildMenu(_mainPage);
            _mainPage.CreateBool("Energy Shields", Color.white, ShieldEnabled, (bool value) => SetShields(value));
            // Takes effect on the next spawn attempt; tripods already alive are not removed when
            // the limit is lowered.
            _mainPage.CreateInt("Max Tripods (0 = no limit)", Color.white, MaxActiveTripods, 1, 0, 20, (int value) => { MaxActiveTripods = Mathf.Clamp(value, 0, 20); LoggerInstance.Msg("Max Tripods = " + MaxActiveTripods); });
            _mainPage.CreateEnum("Difficulty", new Color(1f, 0.6f, 0.2f), CurrentDifficulty, (Enum value) => ApplyDifficulty((Difficulty)value));
            _mainPage.CreateFunction("Stop & Clear All", Color.red, () => StopAndCleanAll());

            Page day = _mainPage.CreatePage("DAY / NIGHT", new Color(0.45f, 0.55f, 1f), 0, true);
            day.CreateBool("Day/Night Cycle Runs", Color.white, DayNight.CycleOn, (bool value) => DayNight.CycleOn = value);
            // Hours on a 24-hour clock: 7.5 is half past seven in the morning and 18.2 is about
            // 18:12.
            day.CreateFunction("Morning", new Color(1f, 0.85f, 0.6f), () => DayNight.SetHour(7.5f));
            day.CreateFunction("Midday (map as it is)", Color.white, () => DayNight.SetHour(12f));
            day.CreateFunction("Dusk", new Color(1f, 0.55f, 0.25f), () => DayNight.SetHour(18.2f));
            day.CreateFunction("Night", new Color(0.4f, 0.5f, 1f), () => DayNight.SetHour(23f));
            day.CreateFloat("Minutes Per Day", Color.white, DayNight.CycleMinutes, 5f, 5f, 120f, (float v) => DayNight.CycleMinutes = v);
            day.CreateFloat("Night Darkness", Color.white, DayNight.NightDarkness, 0.05f, 0.3f, 0.95f, (float v) => DayNight.NightDarkness = v);

            Page movie = _mainPage.CreatePage("Movie Effects", new Color(1f, 0.35f, 0.3f), 0, true);
            movie.CreateBool("Red Weed", Color.white, MovieFX.RedWeedEnabled, (bool v) => MovieFX.RedWeedEnabled = v);
            movie.CreateBool("Ash, Embers & Fires", Color.white, MovieFX.AshAndFiresEnabled, (bool v) => MovieFX.AshAndFiresEnabled = v);
            // 0 is Auto, 1 is On and 2 is Off, kept in that range by the clamp.
            movie.CreateInt("Searchlights: 0 Auto 1 On 2 Off", Color.white, MovieFX.FlashlightMode, 1, 0, 2, (int v) => MovieFX.FlashlightMode = Mathf.Clamp(v, 0, 2));
            movie.CreateBool("Birds When Shield Is Down", Color.white, MovieFX.BirdsEnabled, (bool v) => MovieFX.BirdsEnabled = v);
            movie.CreateBool("Wind Toward The Storm", Color.white, MovieFX.StormWindEnabled, (bool v) => MovieFX.StormWindEnabled = v);
            movie.CreateBool("Visible Light Beams", Color.white, MovieFX.SearchlightEnabled, (bool v) => MovieFX.SearchlightEnabled = v);
            movie.CreateBool("Smoke On The Horizon", Color.white, MovieFX.HorizonSmokeEnabled, (bool v) => MovieFX.HorizonSmokeEnabled = v);
            movie.CreateBool("Ground Bursts", Color.white, MovieFX.GroundBurstsEnabled, (bool v) => MovieFX.GroundBurstsEnabled = v);
            // Turning the option off also stops a probe that is already searching.
            movie.CreateBool("Probe Searches Buildings You Hide In", Color.white, Probe.Enabled, (bool v) => { Probe.Enabled = v; if (!v) Probe.Stop(); });
            movie.CreateBool("Silent Lightning (like the movie)", Color.white, LightningStrikeSequence.SilentLikeMovie, (bool v) => LightningStrikeSequence.SilentLikeMovie = v);
            movie.CreateBool("Storm Cloud", Color.white, BattleFX.StormCloudEnabled, (bool v) => BattleFX.StormCloudEnabled = v);
            movie.CreateBool("EMP Kills Nearby Lights", Color.white, BattleFX.EmpEnabled, (bool v) => BattleFX.EmpEnabled = v);
            movie.CreateBool("Extra Hood Lights (new Tripods)", Color.white, TripodBuilder.HoodLightsEnabled, (bool v) => TripodBuilder.HoodLightsEnabled = v);
            // Unlike health, which waits for the next spawn, fog clarity and hull shade are
            // re-applied straight away through TripodBuilder.
            movie.CreateFloat("Tripod Clear In Fog", Color.white, TripodBuilder.FogClarity, 0.1f, 0f, 1f, (float v) => { TripodBuilder.FogClarity = Mathf.Clamp01(v); TripodBuilder.ApplyFogClarity(); });
            movie.CreateBool("Black Tripod", Color.white, TripodBuilder.BlackHull, (bool v) => { TripodBuilder.BlackHull = v; TripodBuilder.ApplyHullShade(); });

            Page combat = _mainPage.CreatePage("Combat", new Color(0.4f, 0.8f, 1f), 0, true);
            combat.CreateBool("My Guns Hit The Tripod", Color.white, GunHook.Enabled, (bool v) => GunHook.Enabled = v);
            combat.CreateBool("Uberpods Grab You Into Cages", Color.white, UberpodCage.Enabled, (bool v) => UberpodCage.Enabled = v);
            combat.CreateBool("Battleships (FluidLab water)", Color.white, Battleships.Enabled, (bool v) => Battleships.Enabled = v);
            combat.CreateBool("Destroyer With The Battleships", Color.white, Battleships.DestroyerEnabled, (bool v) => Battleships.DestroyerEnabled = v);
            combat.CreateBool("Destroyer Rams Tripods In The Water", Color.white, Battleships.RamEnabled, (bool v) => Battleships.RamEnabled = v);
            combat.CreateBool("Rescue When You Go Down", Color.white, RescueMission.Enabled, (bool v) => RescueMission.Enabled = v);
            combat.CreateEnum("Water Rescue After A Crash", Color.white, (Enum)RescueMission.WaterChoice, (Enum v) => RescueMission.WaterChoice = (WaterRescueChoice)v);
            // Turning the radio off also clears any queued lines.
            combat.CreateBool("Radio Chatter", Color.white, Radio.Enabled, (bool v) => { Radio.Enabled = v; if (!v) Radio.Clear(); });
            combat.CreateInt("Bullet Damage", Color.white, (int)GunHook.PlayerShotDamage, 5, 5, 200, (int v) => GunHook.PlayerShotDamage = Mathf.Clamp(v, 5, 200));
            combat.CreateInt("AH-60 Helicopters (missiles)", Color.white, MilitaryCounterAttack.AH60Count, 1, 0, 6, (int v) => MilitaryCounterAttack.AH60Count = Mathf.Clamp(v, 0, 6));
            combat.CreateInt("UH-60 Black Hawks (miniguns)", Color.white, MilitaryCounterAttack.UH60Count, 1, 0, 6, (int v) => MilitaryCounterAttack.UH60Count = Mathf.Clamp(v, 0, 6));
            combat.CreateInt("Javelin Teams", Color.white, MilitaryCounterAttack.JavelinTeams, 1, 0, 4, (int v) => MilitaryCounterAttack.JavelinTeams = Mathf.Clamp(v, 0, 4));
            // Held in _shieldElement so that a difficulty change can move this slider to the
            // preset's shield value.
            _shieldElement = combat.CreateInt("Shield Strength", Color.white, (int)TripodController.ShieldCapacity, 100, 200, 5000, (int value) => { TripodController.ShieldCapacity = Mathf.Clamp(value, 200, 5000); });

            Page settings = _mainPage.CreatePage("Settings", Color.white, 0, true);
            settings.CreateBool("Cinematic Spectator Cam (monitor only)", Color.white, CinematicCam.Enabled, (bool value) => CinematicCam.SetEnabled(value));
            settings.CreateBool("Reduce Lightning Flashing", Color.white, LightningStrikeSequence.ReduceFlashing, (bool value) => LightningStrikeSequence.ReduceFlashing = value);
            settings.CreateFloat("Effects Quality", Color.white, ExplosionVFX.QualityScale, 0.25f, 0.25f, 1.5f, (float value) => ExplosionVFX.QualityScale = Mathf.Clamp(value, 0.25f, 1.5f));
            // The log states the rule: only tripods spawned afterwards get the new health.
            _healthElement = settings.CreateInt("Tripod Health", Color.white, (int)TripodHealth, 500, 500, 10000, (int value) => { TripodHealth = Mathf.Clamp(value, 500, 10000); LoggerInstance.Msg("New Tripods will have " + TripodHealth.ToString("F0") + " health."); });
            _heatRayElement = settings.CreateInt("Heat Ray Damage / sec", Color.white, (int)HeatRayDamagePerSec, 6, 0, 150, (int value) => HeatRayDamagePerSec = Mathf.Clamp(value, 0, 150));
            settings.CreateBool("Props Pushed By Blasts", Color.white, ExplosionVFX.PropForceEnabled, (bool value) => ExplosionVFX.PropForceEnabled = value);
            settings.CreateBool("Controller Haptics", Color.white, ExplosionVFX.HapticsEnabled, (bool value) => ExplosionVFX.HapticsEnabled = value);
            settings.CreateBool("FluidLab Water (if installed)", Color.white, FluidLabBridge.Enabled, (bool value) => { FluidLabBridge.Enabled = value; LoggerInstance.Msg(FluidLabBridge.Status()); });
            settings.CreateBool("Verbose Logging", Color.white, Verbose, (bool value) => SetVerbose(value));
            settings.CreateFunction("Log Status", Color.white, () => LogStatus());
        }

        /// <summary>
        /// Only the first call records anything. It has to run before any ApplyDifficulty
        /// overwrites the statics; otherwise the Movie preset would copy another difficulty's
        /// numbers. OnInitializeMelon calls it early, and PresetFor calls it as a backstop.
        /// </summary>
        private static void CaptureMovieDefaults()
        {
            if (_movieCaptured) return;
            _movieCaptured = true;
            _movie = new Preset
            {
                Health = TripodHealth,
                HeatRay = HeatRayDamagePerSec,
                Shield = TripodController.ShieldCapacity,
                ShieldRegen = TripodController.ShieldRegenPerSecond,
                CooldownMin = TripodController.AttackCooldownMin,
                CooldownMax = TripodController.AttackCooldownMax,
                Sight = TripodController.SightRange,
                BeamRadius = TripodController.BeamPlayerRadius,
                Charge = TripodController.ChargeSeconds,
                SpawnInterval = SpawnCheckInterval,
                Uberpod = UberpodChance,
            };
        }

        /// <summary>
        /// Starts from a copy of the Movie baseline. Easy and Nightmare overwrite every field, and
        /// Movie returns the captured values unchanged, so selecting Movie restores the start-up
        /// tuning.
        /// </summary>
        private static Preset PresetFor(Difficulty d)
        {
            CaptureMovieDefaults();
            Preset p = _movie;
            if (d == Difficulty.Easy)
            {
                p.Health = 2000f; p.HeatRay = 18f; p.Shield = 600f; p.ShieldRegen = 35f;
                p.CooldownMin = 9f; p.CooldownMax = 14f; p.Sight = 180f; p.BeamRadius = 6f;
                p.Charge = 2.0f; p.SpawnInterval = 180f; p.Uberpod = 0.22f;
            }
            else if (d == Difficulty.Nightmare)
            {
                p.Health = 6000f; p.HeatRay = 90f; p.Shield = 2400f; p.ShieldRegen = 90f;
                p.CooldownMin = 2.5f; p.CooldownMax = 5f; p.Sight = 320f; p.BeamRadius = 10f;
                p.Charge = 1.0f; p.SpawnInterval = 75f; p.Uberpod = 0.45f;
            }
            return p;
        }

        /// <summary>
        /// Writes every preset value into the live statics. Health takes effect only for later
        /// spawns, as the log line says.
        /// </summary>
        private void ApplyDifficulty(Difficulty d)
        {
            Preset p = PresetFor(d);
            CurrentDifficulty = d;
            TripodHealth = p.Health;
            HeatRayDamagePerSec = p.HeatRay;
            TripodController.ShieldCapacity = p.Shield;
            TripodController.ShieldRegenPerSecond = p.ShieldRegen;
            TripodController.AttackCooldownMin = p.CooldownMin;
            TripodController.AttackCooldownMax = p.CooldownMax;
            TripodController.SightRange = p.Sight;
            TripodController.BeamPlayerRadius = p.BeamRadius;
            TripodController.ChargeSeconds = p.Charge;
            SpawnCheckInterval = p.SpawnInterval;
            // Shortens a countdown that is already running. Switching from Easy (180 s) to
            // Nightmare (75 s) with 150 s left cuts it to 75 s, so the new pace applies at once.
            if (_spawnCheckTimer > SpawnCheckInterval) _spawnCheckTimer = SpawnCheckInterval;
            UberpodChance = p.Uberpod;
            try
            {
                // Moves the menu sliders to the new values. It is wrapped in a try, so a menu
                // fault can't undo the tuning already applied.
                if (_healthElement != null) _healthElement.Value = Mathf.RoundToInt(TripodHealth);
                if (_heatRayElement != null) _heatRayElement.Value = Mathf.RoundToInt(HeatRayDamagePerSec);
                if (_shieldElement != null) _shieldElement.Value = Mathf.RoundToInt(TripodController.ShieldCapacity);
            }
            catch { }
            LoggerInstance.Msg("Difficulty: " + d + " (Tripod health " + TripodHealth.ToString("F0")
                + ", heat ray " + HeatRayDamagePerSec.ToString("F0") + "/s, shield " + TripodController.ShieldCapacity.ToString("F0")
                + ", fires every " + p.CooldownMin.ToString("F1") + "-" + p.CooldownMax.ToString("F1")
                + " s, new Tripod check every " + SpawnCheckInterval.ToString("F0") + " s). New Tripods get the new health.");
        }
        private void SetShields(bool on)
        {
            ShieldEnabled = on;
            // Skips dead and destroyed tripods, so only living ones toggle.
            for (int i = 0; i < ActiveTripods.Count; i++) { TripodController t = ActiveTripods[i]; if (t != null && !t.IsDead) t.SetShieldEnabled(on); }
            LoggerInstance.Msg("Energy shields " + (on ? "ON" : "OFF"));
        }
        private void SetVerbose(bool on)
        {
            Verbose = on;
            // Copies the flag into each class that keeps its own switch, so the single menu toggle
            // controls all of their logging.
            TripodController.Verbose = on; TripodBuilder.Verbose = on; TripodHitbox.Verbose = on;
            ExplosionVFX.Verbose = on; MilitaryCounterAttack.Verbose = on; LightningStrikeSequence.Verbose = on;
            LoggerInstance.Msg("Verbose logging " + (on ? "ON" : "OFF"));
        }
        private void LogStatus()
        {
            int alive = CountAliveTripods();
            LoggerInstance.Msg("---- Tripod Invasion status ----");
            LoggerInstance.Msg("Types registered: " + _typesRegistered);
            LoggerInstance.Msg("Invasion active: " + InvasionActive + ", sequence stage: " + _stage);
            // Shows both numbers because the list can hold dead tripods that are still tracked.
            LoggerInstance.Msg("Tripods: " + alive + " alive / " + ActiveTripods.Count + " tracked (max " + MaxActiveTripods + ")");
            LoggerInstance.Msg("Military: " + ActiveMilitary.Count + ", lightning: " + ActiveLightning.Count);
            LoggerInstance.Msg("Shields: " + ShieldEnabled + ", health " + TripodHealth.ToString("F0") + ", heat ray " + HeatRayDamagePerSec.ToString("F0") + "/s, difficulty " + CurrentDifficulty);
            LoggerInstance.Msg(FluidLabBridge.Status());
            LoggerInstance.Msg(Battleships.Status() + ". " + SupportHeli.Status() + ". " + RescueMission.Status() + (DeckRide.CurrentDeckName != null ? ". On deck: " + DeckRide.CurrentDeckName : ""));
            for (int i = 0; i < ActiveTripods.Count; i++)
            {
                TripodController t = ActiveTripods[i];
                if (t == null) continue;
                LoggerInstance.Msg("  Tripod " + i + ": " + t.State + ", health " + t.Health.ToString("F0") + "/" + t.MaxHealth.ToString("F0") + (t.ShieldActive ? ", shield up" : ", no shield"));
            }
            AssetLoader.LogStatus();
        }

        /// <summary>
        /// Walks backwards so that removing a null doesn't shift entries not yet visited. The index
        /// check skips a slot when the list shrank during a ManualUpdate call. Destroyed Unity
        /// objects compare equal to null and are removed here.
        /// </summary>
        private static void UpdateTripods()
        {
            for (int i = ActiveTripods.Count - 1; i >= 0; i--)
            {
                if (i >= ActiveTripods.Count) continue;
                TripodController t = ActiveTripods[i];
                if (t == null) { ActiveTripods.RemoveAt(i); continue; }
                t.ManualUpdate();
            }
        }
        /// <summary>
        /// Same reverse walk and null pruning as UpdateTripods, applied to lightning sequences.
        /// </summary>
        private static void UpdateLightning()
        {
            for (int i = ActiveLightning.Count - 1; i >= 0; i--)
            {
                if (i >= ActiveLightning.Count) continue;
                LightningStrikeSequence l = ActiveLightning[i];
                if (l == null) { ActiveLightning.RemoveAt(i); continue; }
                l.ManualUpdate();
            }
        }
        /// <summary>
        /// Same reverse walk and null pruning, applied to the counterattacks.
        /// </summary>
        private static void UpdateMilitary()
        {
            for (int i = ActiveMilitary.Count - 1; i >= 0; i--)
            {
                if (i >= ActiveMilitary.Count) continue;
                MilitaryCounterAttack m = ActiveMilitary[i];
                if (m == null) { ActiveMilitary.RemoveAt(i); continue; }
                m.ManualUpdate();
            }
        }

        /// <summary>
        /// The guards run in order: nuke used, client blocked, sequence already running, types
        /// missing. A map-supplied point is preferred over a random far point. If neither is found,
        /// InvasionActive and the periodic timer go back to what they were. If lightning can't
        /// start, the tripod spawns at once, so the sequence never stalls in Storm.
        /// </summary>
        private static void StartFullSequence()
        {
            if (BlockedByNuke()) return;
            if (NetSync.BlockClientAction()) return;
            if (_stage != SequenceStage.Idle) { MelonLogger.Msg("[Main] The full sequence is already running."); return; }
            if (!_typesRegistered) { MelonLogger.Error("[Main] Types are not registered; cannot start."); return; }
            bool wasInvasionActive = InvasionActive;
            float prevSpawnCheckTimer = _spawnCheckTimer;
            InvasionActive = true;
            // Resets the periodic countdown, so no horizon spawn follows straight after this
            // sequence's own tripod.
            _spawnCheckTimer = SpawnCheckInterval;
            Vector3 p;
            if (!MapHooks.TryFirstTripodPoint(out p) && !TryFindFarGroundPoint(out p, SpawnMinDistance, SpawnMaxDistance))
            { MelonLogger.Warning("[Main] Could not find ground near the horizon to spawn on. Try again from a more open spot."); InvasionActive = wasInvasionActive; _spawnCheckTimer = prevSpawnCheckTimer; return; }
            _stage = SequenceStage.Storm;
            MelonLogger.Msg("[Main] Full sequence: storm incoming.");
            MovieFX.SetStorm(p, FullSequenceBolts * BoltInterval + 4f);
            // The callback keeps the same point, so the tripod rises where the lightning struck.
            LightningStrikeSequence strike = LightningStrikeSequence.StartAt(p, FullSequenceBolts, BoltInterval, () => OnFullSequenceStormDone(p));
            if (strike == null) OnFullSequenceStormDone(p);
        }

        /// <summary>
        /// The stage check turns a late callback into a no-op when StopAndCleanAll or the nuke has
        /// reset the stage during the storm.
        /// </summary>
        private static void OnFullSequenceStormDone(Vector3 point)
        {
            if (_stage != SequenceStage.Storm) return;
            TripodController tripod = SpawnTripod(point);
            // Drops back to Idle, so the menu can start a new full sequence.
            if (tripod == null) { MelonLogger.Warning("[Main] Tripod failed to spawn; sequence stopped."); _stage = SequenceStage.Idle; return; }
            _fightBackTimer = FightBackDelay;
            _stage = SequenceStage.WaitingToFightBack;
            MelonLogger.Msg("[Main] Tripod is emerging. The military moves in " + FightBackDelay.ToString("F0") + " s.");
        }
        /// <summary>
        /// Skips the storm and spawns nothing itself. It only arms the counterattack countdown, 28
        /// + 30 = 58 s with the defaults, and the periodic timer. If no tripod is alive when the
        /// countdown ends, UpdateDirector just logs.
        /// </summary>
        public static void BeginHuntAfterFerry()
        {
            if (NukeUsed) return;
            InvasionActive = true;
            _spawnCheckTimer = SpawnCheckInterval;
            _fightBackTimer = FightBackDelay + 30f;
            _stage = SequenceStage.WaitingToFightBack;
        }
        /// <summary>
        /// The stage goes back to Idle before StartFightBack, so the counterattack is launched only
        /// once per countdown.
        /// </summary>
        private static void UpdateDirector(float dt)
        {
            if (_stage != SequenceStage.WaitingToFightBack) return;
            _fightBackTimer -= dt;
            if (_fightBackTimer > 0f) return;
            _stage = SequenceStage.Idle;
            if (GetNearestActiveTripod() != null) StartFightBack();
            else MelonLogger.Msg("[Main] The Tripod is already gone; no counterattack needed.");
        }

        /// <summary>
        /// Targets the nearest living tripod, measured across the ground. It refuses if any
        /// counterattack is already locked onto that same tripod, so repeated presses don't stack
        /// attacks on one target.
        /// </summary>
        private static void StartFightBack()
        {
            if (NetSync.BlockClientAction()) return;
            TripodController tripod = GetNearestActiveTripod();
            if (tripod == null) { MelonLogger.Warning("[Main] There is no Tripod to fight. Spawn one first."); return; }
            for (int i = 0; i < ActiveMilitary.Count; i++)
            {
                MilitaryCounterAttack m = ActiveMilitary[i];
                if (m != null && m.LockedTripod == tripod)
                { MelonLogger.Msg("[Main] The military is already attacking that Tripod."); return; }
            }
            MilitaryCounterAttack.Begin(tripod);
        }

        /// <summary>
        /// Paused during the Storm stage but still running during WaitingToFightBack. The timer
        /// restarts before the pending-storm and limit checks, so a skipped check waits a full
        /// interval: at the limit with 120 s, the next try comes 120 s later.
        /// </summary>
        private static void UpdateInvasionTimer(float dt)
        {
            if (!InvasionActive || NukeUsed) return;
            if (_stage == SequenceStage.Storm) return;   // a sequence is running; it will handle things
            _spawnCheckTimer -= dt;
            if (_spawnCheckTimer > 0f) return;
            _spawnCheckTimer = SpawnCheckInterval;
            if (_stormPending) return;
            if (AtTripodLimit()) return;                 // at the limit, check again later
            SpawnTripodNearHorizon(useStorm: true);
        }

        /// <summary>
        /// With useStorm false it spawns at once. With true, _stormPending stops the timer from
        /// starting a second storm. The callback checks the limit again, because other tripods may
        /// have spawned during the 6.7 s storm. If lightning can't start, the flag is cleared and
        /// the tripod spawns at once.
        /// </summary>
        public static void SpawnTripodNearHorizon(bool useStorm)
        {
            if (BlockedByNuke()) return;
            if (NetSync.BlockClientAction()) return;
            if (!_typesRegistered) { MelonLogger.Error("[Main] Types are not registered; cannot spawn."); return; }
            if (AtTripodLimit()) { MelonLogger.Msg("[Main] Already at the Tripod limit (" + MaxActiveTripods + "). Raise Max Tripods or clear some."); return; }
            Vector3 point;
            if (!TryFindFarGroundPoint(out point, SpawnMinDistance, SpawnMaxDistance))
            { MelonLogger.Warning("[Main] No ground found near the horizon. Try again from a more open spot."); return; }
            if (!useStorm) { SpawnTripod(point); return; }
            _stormPending = true;
            MovieFX.SetStorm(point, PeriodicSpawnBolts * BoltInterval + 4f);
            LightningStrikeSequence strike = LightningStrikeSequence.StartAt(point, PeriodicSpawnBolts, BoltInterval, () =>
            {
                _stormPending = false;
                if (AtTripodLimit()) return;
                SpawnTripod(point);
            });
            if (strike == null) { _stormPending = false; SpawnTripod(point); }
        }
        /// <summary>
        /// Cleared by the storm callback, by a lightning start that fails, by the nuke and by
        /// StopAndCleanAll.
        /// </summary>
        private static bool _stormPending = false;

        /// <summary>
        /// Returns null when the nuke is used, the client is blocked or the builder fails.
        /// Otherwise the tripod is added to ActiveTripods and decorated before NetSync hears of it.
        /// The Uberpod roll happens before the add, so the tripod being built is never counted as
        /// already alive.
        /// </summary>
        public static TripodController SpawnTripod(Vector3 groundPos)
        {
            if (BlockedByNuke()) return null;
            if (NetSync.BlockClientAction()) return null;
            PodKind kind = (!QuestMode && CountAliveTripods() > 0 && UnityEngine.Random.value < UberpodChance) ? PodKind.Uberpod : PodKind.Tripod;
            TripodController t = TripodBuilder.CreateTripod(groundPos, TripodHealth, ShieldEnabled, kind);
            if (t == null) { MelonLogger.Error("[Main] TripodBuilder.CreateTripod returned null."); return null; }
            ActiveTripods.Add(t);
            MovieFX.DecorateTripod(t);
            NetSync.OnTripodSpawned(t);
            MelonLogger.Msg("[Main] " + (kind == PodKind.Uberpod ? "Uberpod" : "Tripod") + " spawned. Active: " + CountAliveTripods());
            return t;
        }
        /// <summary>Finds level ground between minDist and maxDist from the player, falling back to closer spots on small maps.</summary>
        public static bool TryFindFarGroundPoint(out Vector3 point, float minDist, float maxDist)
        {
            point = Vector3.zero;
            Vector3 c;
            // Falls back to the main camera position when the player head isn't found, and fails
            // outright when there is no camera.
            if (!ExplosionVFX.TryGetPlayerHead(out c)) { Camera cam = Camera.main; if (cam == null) return false; c = cam.transform.position; }
            float playerGround = c.y;
            RaycastHit floor;
            // Player ground is the floor up to 10 m below the head; with no floor there it stays
            // at head height.
            if (Physics.Raycast(c, Vector3.down, out floor, 10f, ~0, QueryTriggerInteraction.Ignore)) playerGround = floor.point.y;
            // first, looking like the movie: far spot at your level (nearly flat)
            for (int tries = 0; tries < 36; tries++)
            {
                // The first 18 tries use the full ring (420–650 m by default) and the next 18 use
                // 60% of it (252–390 m). A spot counts only if it is nearly flat (normal.y ≥ 0.85)
                // and within 25 m of the player's ground height. Rays start 150 m above the head.
                float angle = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
                float dist = UnityEngine.Random.Range(minDist, maxDist) * (tries < 18 ? 1f : 0.6f);
                Vector3 from = new Vector3(c.x + Mathf.Sin(angle) * dist, c.y + 150f, c.z + Mathf.Cos(angle) * dist);
                RaycastHit hit;
                if (Physics.Raycast(from, Vector3.down, out hit, 700f, ~0, QueryTriggerInteraction.Ignore) && hit.normal.y >= 0.85f && Mathf.Abs(hit.point.y - playerGround) <= 25f)
                { point = hit.point; return true; }
            }
            // small map fallback: closer and closer spots
            float[] fractions = new float[] { 0.45f, 0.32f, 0.22f, 0.15f, 0.10f, 0.07f };
            for (int f = 0; f < fractions.Length; f++)
            {
                float slopeMin = f < 3 ? 0.85f : 0.70f;
                for (int tries = 0; tries < 16; tries++)
                {
                    float angle = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
                    float dist = UnityEngine.Random.Range(minDist, maxDist) * fractions[f];
                    if (dist < 25f) dist = 25f;
                    float x = c.x + Mathf.Sin(angle) * dist, z = c.z + Mathf.Cos(angle) * dist;
                    if (FindFloorNearLevel(x, z, playerGround, slopeMin, out point))
                    { MelonLogger.Msg("[Main] Small map: spawning " + dist.ToString("F0") + " m away."); return true; }
                }
            }
            return false;
        }
        // Probes DOWN: one ray from above returns whatever is on top of the ground there
        // (a rooftop, a hilltop) as if it were the spot. Walk the hits until the surface
        // is back at the player's level.
        private static bool FindFloorNearLevel(float x, float z, float playerGround, float slopeMin, out Vector3 found)
        {
            found = Vector3.zero;
            float from = playerGround + 60f;
            for (int hit = 0; hit < 6; hit++)
            {
                RaycastHit h;
                if (!Physics.Raycast(new Vector3(x, from, z), Vector3.down, out h, from - playerGround + 60f, ~0, QueryTriggerInteraction.Ignore)) return false;
                float above = h.point.y - playerGround;
                if (above > 25f) { from = h.point.y - 0.5f; continue; }             // rooftop / hilltop: keep probing below it
                if (above < -25f) return false;                                     // ravine next to the player
                if (h.normal.y < slopeMin) return false;
                found = h.point;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Compares squared distances on x and z only, so height is ignored. Without a player head
        /// the world origin is used. Returns null when no living tripod is tracked.
        /// </summary>
        public static TripodController GetNearestActiveTripod()
        {
            Vector3 playerPos;
            if (!ExplosionVFX.TryGetPlayerHead(out playerPos)) playerPos = Vector3.zero;
            TripodController nearest = null;
            float bestDist = float.MaxValue;
            for (int i = 0; i < ActiveTripods.Count; i++)
            {
                TripodController t = ActiveTripods[i];
                if (t == null || t.IsDead) continue;
                Vector3 pos = t.GroundPosition;
                float dx = pos.x - playerPos.x, dz = pos.z - playerPos.z;
                float d = dx * dx + dz * dz;
                if (d < bestDist) { bestDist = d; nearest = t; }
            }
            return nearest;
        }

        /// <summary>
        /// Kills made during a nuke strike or after one don't count toward the unlock. During an
        /// invasion, a countdown longer than 30 s is cut to 30: with 100 s left, the next tripod
        /// check comes 30 s later.
        /// </summary>
        public static void OnTripodKilled(TripodController t)
        {
            MelonLogger.Msg("[Main] Tripod destroyed. Remaining: " + CountAliveTripods());
            Airstrikes.OnTripodKilled();
            if (!NukeUsed && !NukeStrike.IsActive)
            {
                TripodKills++;
                MelonLogger.Msg("[Main] Tripods killed: " + TripodKills + "/" + KillsForNuke);
                Radio.Say("radio_tripod_down", 15f);
                if (TripodKills >= KillsForNuke && !_nukeMenuAdded) UnlockNukeOption();
            }
            if (InvasionActive && _spawnCheckTimer > 30f) _spawnCheckTimer = 30f;   // another one shows up soon
        }

        /// <summary>
        /// Set before the button is added, so the cage button is offered at most once, even if
        /// adding it throws.
        /// </summary>
        private static bool _cageButtonAdded;
        // The BoneMenu button for a caged player.
        private static void AddCageButton()
        {
            _cageButtonAdded = true;
            try
            {
                if (_mainPage != null) _mainPage.CreateFunction("GET OUT OF UBERPOD CAGE", new Color(1f, 0.3f, 0.3f), () => CageRescue.Call());
                UberpodCage.Notify("CAGED!", "BoneMenu > Tripod Invasion > GET OUT OF UBERPOD CAGE sends a Black Hawk to shoot you out.");
            }
            catch (Exception ex) { MelonLogger.Warning("[Main] Could not add the cage button: " + ex.Message); }
        }

        /// <summary>
        /// Adds a button and a notice and plays the siren. The catch keeps a menu failure from
        /// breaking the kill handling that called it.
        /// </summary>
        private static void UnlockNukeOption()
        {
            _nukeMenuAdded = true;
            try
            {
                if (_mainPage != null) _mainPage.CreateFunction("THE LAST RESORT (B-52 Nuke)", new Color(1f, 0.15f, 0.1f), () => CallNuke());
                UberpodCage.Notify("THE LAST RESORT", "BoneMenu > Tripod Invasion > THE LAST RESORT is ready: the B-52 nuclear strike.");
                MelonLogger.Msg("[Main] *** THE LAST RESORT (B-52 nuclear strike) UNLOCKED: open BoneMenu > Tripod Invasion. ***");
                PlayAlert();
            }
            catch (Exception ex) { MelonLogger.Warning("[Main] Could not add the nuke option: " + ex.Message); }
        }

        /// <summary>
        /// A non-spatial siren (spatialBlend 0) at a slightly raised pitch, whose object is
        /// destroyed after 2.5 s. Nothing plays when the clip is missing.
        /// </summary>
        private static void PlayAlert()
        {
            AudioClip clip = AssetLoader.GetClip("siren");
            if (clip == null) return;
            GameObject go = new GameObject("NukeUnlockedAlert");
            AudioSource src = go.AddComponent<AudioSource>();
            src.spatialBlend = 0f; src.volume = 0.35f; src.pitch = 1.2f;
            src.clip = clip; src.Play();
            UnityEngine.Object.Destroy(go, 2.5f);
        }

        /// <summary>
        /// Kills are zeroed only when NukeStrike.Begin reports a start. NukeUsed is set later by
        /// OnNukeDetonated, so until detonation only the kill count stands in the way of a repeat
        /// call.
        /// </summary>
        private static void CallNuke()
        {
            if (NetSync.BlockClientAction()) return;
            if (NukeUsed) { MelonLogger.Msg("[Main] The nuke has already been used. Stop & Clear All, then start a new sequence."); return; }
            if (TripodKills < KillsForNuke) { MelonLogger.Msg("[Main] Kill " + (KillsForNuke - TripodKills) + " more Tripods to call in the B-52s."); return; }
            if (NukeStrike.Begin()) { TripodKills = 0; Radio.Say("radio_last_resort", 5f); }
        }

        /// <summary>
        /// Ends the invasion and clears any running stage or pending storm. From then on
        /// BlockedByNuke refuses every spawn until StopAndCleanAll resets NukeUsed.
        /// </summary>
        public static void OnNukeDetonated()
        {
            NukeUsed = true;
            InvasionActive = false;
            _stage = SequenceStage.Idle;
            _stormPending = false;
            MelonLogger.Msg("[Main] The invasion has been ended by the nuke. Stop & Clear All, then start a new sequence to play again.");
        }

        /// <summary>Multiplayer: spawn a Tripod at a position/state the host dictated. No invasion logic.</summary>
        public static TripodController SpawnNetPuppet(Vector3 groundPos, float health, bool shield, PodKind kind = PodKind.Tripod)
        {
            TripodController t = TripodBuilder.CreateTripod(groundPos, health, shield, kind);
            if (t == null) return null;
            ActiveTripods.Add(t);
            MovieFX.DecorateTripod(t);   // same spotlights + birds as the host
            return t;
        }
        /// <summary>
        /// Logs the reason each time it blocks, so every refused menu press explains itself.
        /// </summary>
        private static bool BlockedByNuke()
        {
            if (!NukeUsed) return false;
            MelonLogger.Msg("[Main] No Tripods can come back after the nuke. Use Stop & Clear All, then start a new sequence.");
            return true;
        }

        public static int CountAliveTripods()
        {
            int n = 0;
            // Skips destroyed and dead entries, so the count can be lower than
            // ActiveTripods.Count.
            for (int i = 0; i < ActiveTripods.Count; i++) { TripodController t = ActiveTripods[i]; if (t != null && !t.IsDead) n++; }
            return n;
        }

        /// <summary>
        /// Each step has its own try, so one subsystem failing doesn't leave the rest uncleared.
        /// The director state resets before any objects go. Lightning is cancelled before the
        /// tripods are destroyed. An unlocked nuke button stays on the menu, but with kills reset
        /// to 0, CallNuke refuses it until the threshold is reached again.
        /// </summary>
        public static void StopAndCleanAll()
        {
            try { FerryScene.Stop(); } catch { }
            try { Probe.Stop(); } catch { }
            try { NewForces.ClearAll(); } catch { }
            InvasionActive = false;
            _stage = SequenceStage.Idle;
            _fightBackTimer = 0f; _stormPending = false; _spawnCheckTimer = SpawnCheckInterval;
            try { UberpodCage.Reset(); } catch (Exception ex) { MelonLogger.Warning("[Main] Cage cleanup: " + ex.Message); }
            try
            {
                Battleships.Clear(); SupportHeli.Clear(); RescueMission.ClearAll();
                CageRescue.Clear(); Radio.Clear();
            }
            catch (Exception ex) { MelonLogger.Warning("[Main] Ship / helicopter cleanup: " + ex.Message); }
            try { MilitaryCounterAttack.CancelAll(); MilitaryCounterAttack.CancelStrikes(); Airstrikes.Reset(); } catch (Exception ex) { MelonLogger.Warning("[Main] Military cleanup: " + ex.Message); }
            try { LightningStrikeSequence.CancelAll(); } catch (Exception ex) { MelonLogger.Warning("[Main] Lightning cleanup: " + ex.Message); }
            // Unity defers Destroy to the end of the frame, so the lists are cleared right after,
            // instead of relying on the null pruning in the update loops.
            for (int i = ActiveTripods.Count - 1; i >= 0; i--)
            {
                TripodController t = ActiveTripods[i];
                if (t != null && t.gameObject != null) { try { UnityEngine.Object.Destroy(t.gameObject); } catch (Exception ex) { MelonLogger.Warning("[Main] Tripod cleanup: " + ex.Message); } }
            }
            ActiveTripods.Clear(); ActiveMilitary.Clear(); ActiveLightning.Clear();
            try { ExplosionVFX.ClearAll(); } catch (Exception ex) { MelonLogger.Warning("[Main] Explosion cleanup: " + ex.Message); }
            try { MovieFX.ClearAll(); } catch (Exception ex) { MelonLogger.Warning("[Main] Movie effects cleanup: " + ex.Message); }
            try { NetSync.OnClearAll(); } catch (Exception ex) { MelonLogger.Warning("[Main] Net clear: " + ex.Message); }
            try { NukeStrike.ClearAll(); } catch (Exception ex) { MelonLogger.Warning("[Main] Nuke cleanup: " + ex.Message); }
            NukeUsed = false;
            TripodKills = 0;
            try { BattleFX.ClearAll(); } catch (Exception ex) { MelonLogger.Warning("[Main] Battle effects cleanup: " + ex.Message); }
            try { TripodController.ClearScorches(); } catch (Exception ex) { MelonLogger.Warning("[Main] Scorch cleanup: " + ex.Message); }
            // The hitbox registries are static, so they are emptied here to drop references to the
            // tripods just destroyed.
            TripodHitbox.All.Clear();
            TripodHitbox.IgnoredBodies.Clear();
            MelonLogger.Msg("[Main] Everything cleared.");
        }
    }
}
