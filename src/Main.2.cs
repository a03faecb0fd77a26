/*
 * Runs an alien Tripod invasion in the game. It registers its injected types, builds the BoneMenu
 * of actions and settings, and each frame drives the tripods, lightning storms and military
 * attacks held in three shared static lists. A full sequence moves a small stage machine from Idle
 * to Storm (lightning at a far ground point), then to WaitingToFightBack (a Tripod has landed),
 * and after a delay starts a counterattack on the nearest live Tripod. While an invasion is
 * active, a periodic timer spawns more Tripods through a shorter storm, within the Max Tripods
 * setting. Kills count toward unlocking a B-52 strike button, and once the nuke detonates,
 * spawning stays blocked until StopAndCleanAll resets everything. StopAndCleanAll also runs on
 * every scene load.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using BoneLib;
using BoneLib.BoneMenu;

namespace Tripod_invasion
{
    /// <summary>
    /// All state is static, so the menu lambdas and public static callbacks such as OnTripodKilled
    /// and OnNukeDetonated reach it without needing the mod instance.
    /// </summary>
    public class Main : MelonMod
    {
        //--- Settings ------------------------------------------------------
        public static bool ShieldEnabled = true;
        /// <summary>
        /// Zero means no limit: AtTripodLimit only applies the cap when this is above 0. The menu
        /// clamps it to 0–20.
        /// </summary>
        public static int MaxActiveTripods = 0;
        /// <summary>
        /// Read only when a Tripod is built and passed to TripodBuilder.CreateTripod, so a change
        /// affects new Tripods only.
        /// </summary>
        public static float TripodHealth = 3500f;
        /// <summary>
        /// OnTripodKilled compares TripodKills against this to add the strike button. CallNuke uses
        /// it again to refuse an early call.
        /// </summary>
        public static int KillsForNuke = 10;

        /// <summary>
        /// Dead Tripods stay in this list, so live counts go through CountAliveTripods. Null or
        /// destroyed entries are pruned in UpdateTripods. StopAndCleanAll destroys every entry's
        /// GameObject and then empties the list.
        /// </summary>
        public static readonly List<TripodController> ActiveTripods =
            new List<TripodController>();

        /// <summary>
        /// Main only ticks this list, prunes nulls from it, checks it for duplicate attacks in
        /// StartFightBack and clears it. Entries are added elsewhere.
        /// </summary>
        public static readonly List<MilitaryCounterAttack> ActiveMilitary =
            new List<MilitaryCounterAttack>();

        /// <summary>
        /// Ticked, pruned and cleared here the same way as ActiveMilitary.
        /// </summary>
        public static readonly List<LightningStrikeSequence> ActiveLightning =
            new List<LightningStrikeSequence>();

        // Random tripod spawns. Should not fire instantly on a fresh invasion.
        public static float SpawnCheckInterval = 120f;
        /// <summary>
        /// The random distance range, in metres from the player, used by TryFindFarGroundPoint. It
        /// is scaled down in steps when the map is too small.
        /// </summary>
        public static float SpawnMinDistance = 420f;
        public static float SpawnMaxDistance = 650f;

        /// <summary>
        /// Seconds between a full-sequence Tripod landing and the automatic counterattack, counted
        /// down in UpdateDirector.
        /// </summary>
        public static float FightBackDelay = 28f;

        // Lightning: bolts per storm and the delay between them.
        public static int FullSequenceBolts = 5;
        /// <summary>
        /// The storm vortex lasts bolts times BoltInterval plus 4 s. With these values that is 5 ×
        /// 0.9 + 4 = 8.5 s for the full sequence and 3 × 0.9 + 4 = 6.7 s for a periodic spawn.
        /// </summary>
        public static int PeriodicSpawnBolts = 3;
        public static float BoltInterval = 0.9f;

        public static float HeatRayDamagePerSec = 42f;

        /// <summary>
        /// SetVerbose copies this flag into the other classes' own Verbose switches.
        /// </summary>
        public static bool Verbose = false;

        //--- Broadcast / kill tracking --------------------------------------

        public static bool InvasionActive = false;
        /// <summary>
        /// Reset to 0 when NukeStrike.Begin succeeds and in StopAndCleanAll.
        /// </summary>
        public static int TripodKills = 0;
        /// <summary>
        /// Once true, BlockedByNuke refuses every spawn path and UpdateInvasionTimer stops. Only
        /// StopAndCleanAll sets it back to false.
        /// </summary>
        public static bool NukeUsed = false;
        /// <summary>
        /// Nothing resets this flag, so the strike button is added to the menu at most once per
        /// run, even after StopAndCleanAll resets the kill count.
        /// </summary>
        private static bool _nukeMenuAdded = false;

        /// <summary>
        /// A countdown in seconds that starts at a full interval, so the first periodic spawn comes
        /// SpawnCheckInterval seconds after the invasion begins.
        /// </summary>
        private static float _spawnCheckTimer = SpawnCheckInterval;

        //--- Internal state --------------------------------------------------
        private enum SequenceStage
        {
            /// <summary>
            /// No full sequence is running, so StartFullSequence may begin a new one.
            /// </summary>
            Idle,
            /// <summary>
            /// The full sequence's lightning is running and OnFullSequenceStormDone is awaited. The
            /// periodic spawner is paused in this stage.
            /// </summary>
            Storm,
            /// <summary>
            /// The Tripod has landed and UpdateDirector is counting _fightBackTimer down to the
            /// counterattack.
            /// </summary>
            WaitingToFightBack
        }

        // Quest is much weaker than a PC. Detected at startup by platform.
        public static bool QuestMode = false;

        // On a Quest, drop the heavier effect settings so the headset does not stutter.
        private static void ApplyQuestMode()
        {
            // Android is taken as the Quest. This runs before SetupBoneMenu, so the menu shows the
            // lowered values as its starting values. On other platforms nothing is changed.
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
        /// Moved only by StartFullSequence, OnFullSequenceStormDone, UpdateDirector,
        /// OnNukeDetonated and StopAndCleanAll.
        /// </summary>
        private static SequenceStage _stage = SequenceStage.Idle;
        /// <summary>
        /// Meaningful only in WaitingToFightBack; it is set from FightBackDelay when the Tripod
        /// lands.
        /// </summary>
        private static float _fightBackTimer = 0f;
        /// <summary>
        /// True while a periodic storm's lightning is still running, so the timer does not start a
        /// second storm over it.
        /// </summary>
        private static bool _stormPending = false;

        /// <summary>
        /// Kept so UnlockNukeOption can add the strike button to the same page later.
        /// </summary>
        private static BoneLib.BoneMenu.Page _mainPage;
        /// <summary>
        /// True only if all five types registered. StartFullSequence and SpawnTripodNearHorizon
        /// refuse to run otherwise.
        /// </summary>
        private static bool _typesRegistered = false;
        /// <summary>
        /// Counts every OnUpdate exception, so the log can be throttled.
        /// </summary>
        private static int _errorCount = 0;

        //--- MelonMod lifecycle ----------------------------------------------

        public override void OnInitializeMelon()
        {
            // ApplyQuestMode must run before SetupBoneMenu so the menu picks up the reduced
            // values. RegisterTypes must run before anything creates the injected components.
            LoggerInstance.Msg("Tripod Invasion 1.0.2 starting.");
            ApplyQuestMode();
            LoggerInstance.Msg("Asset folder: " + AssetLoader.FolderPath);

            // A failure here is only logged, so the mod still starts without its asset folder.
            try
            {
                AssetLoader.EnsureFolderExists();
                AssetLoader.LogStatus();
            }
            catch (Exception e)
            {
                LoggerInstance.Warning("Asset folder setup failed: " + e.Message);
            }

            // The injected classes must be registered with IL2CPP before any instance of them can
            // be created.
            RegisterTypes();

            // The Fusion module is loaded only when a melon named LabFusion by that author is
            // present.
            if (MelonBase.FindMelon("LabFusion", "Lakatrazz") != null)
                LoadFusion();

            // Each setup step has its own try/catch, so a failed gun hook does not stop the
            // BoneMenu from being built.
            try { GunHook.Install(HarmonyInstance); }
            catch (Exception ex) { LoggerInstance.Warning("Gun hook failed: " + ex.Message); }

            try { SetupBoneMenu(); }
            catch (Exception e) { LoggerInstance.Error("BoneMenu setup failed: " + e); }

            LoggerInstance.Msg("Ready. Open BoneMenu > Tripod Invasion.");
        }

        /// <summary>
        /// Makes Prewarm a one-time step for the whole session rather than once per scene.
        /// </summary>
        private static bool _prewarmed = false;

        public override void OnSceneWasInitialized(int buildIndex, string sceneName)
        {
            // Called on every scene initialization, but Prewarm returns at once after its first
            // run.
            Prewarm();
        }

        // Loads every clip, model and texture the invasion uses, once, up front, so none
        // of it has to be fetched and decoded the first time a lightning strike, a
        // Tripod, a tank or an aircraft shows up.
        private static void Prewarm()
        {
            if (_prewarmed) return;
            // Set before the work starts, so even a prewarm that throws is not repeated on the
            // next scene.
            _prewarmed = true;
            float t = Time.realtimeSinceStartup;
            string[] clips = new string[] { "horn", "heatray", "footstep", "creak", "hiss", "thunder",
                "ambience", "tankfire", "siren", "f22flyover", "a10flyover", "a10brrrt", "b2flyover",
                "b52flyover", "rotor", "minigun" };
            for (int i = 0; i < clips.Length; i++)
            {
                // Each asset loads in its own try/catch and the result is discarded. One missing
                // clip only loses its own prewarm and does not stop the others.
                try { AssetLoader.GetClip(clips[i]); }
                catch { }
            }
            try { AssetLoader.LoadCustomHoodObj(); } catch { }
            try { AssetLoader.GetMaterialsFor(AssetLoader.GetTankMesh(), Color.white, "tank", true); }
            catch { }
            try { AssetLoader.GetMaterialsFor(AssetLoader.GetTruckMesh(), Color.white, "truck", true); }
            catch { }

            // Each aircraft's mesh, at the same fit length and colour WarPlane gives it,
            // so its material set is cached rather than decoded mid-fight.
            var kinds = new AircraftKind[] { AircraftKind.F22, AircraftKind.A10, AircraftKind.B2,
                AircraftKind.AH60, AircraftKind.UH60, AircraftKind.B52 };
            // This array must stay index-aligned with kinds. Both helicopters share HeliLength,
            // and the B-52 takes NukeStrike's bomber length, so adding an aircraft needs an entry
            // in both arrays.
            float[] lengths = new float[] { MilitaryCounterAttack.F22Length, MilitaryCounterAttack.A10Length,
                MilitaryCounterAttack.B2Length, MilitaryCounterAttack.HeliLength,
                MilitaryCounterAttack.HeliLength, NukeStrike.BomberLength };
            for (int i = 0; i < kinds.Length; i++)
            {
                try
                {
                    Mesh mesh = AssetLoader.GetAircraftMesh(kinds[i], lengths[i]);
                    // The B-52 gets a fixed dark grey and the material key "B52". Every other kind
                    // uses MilitaryCounterAttack's colour and its enum name as the key.
                    Color c = kinds[i] == AircraftKind.B52 ? new Color(0.3f, 0.32f, 0.31f)
                                                           : MilitaryCounterAttack.AircraftColor(kinds[i]);
                    // A kind whose mesh is not found is skipped, with no materials built for it.
                    if (mesh != null)
                        AssetLoader.GetMaterialsFor(mesh, c, kinds[i] == AircraftKind.B52 ? "B52" : kinds[i].ToString(), false);
                }
                catch { }
            }
            MelonLogger.Msg("[Main] Pre-loaded the invasion's sounds, models and textures in "
                            + (Time.realtimeSinceStartup - t).ToString("F1") + " s.");
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            LoggerInstance.Msg("Scene loaded: " + sceneName + ". Clearing Tripod state.");
            // A scene change drops every Tripod, storm and attack, since their objects belong to
            // the old scene.
            StopAndCleanAll();
        }

        public override void OnDeinitializeMelon()
        {
            StopAndCleanAll();
        }

        public override void OnUpdate()
        {
            // The step is clamped so a hitch cannot jump the timers. A 0.5 s frame advances them
            // by only 0.1 s, and a zero or negative step, as when paused, skips the whole frame.
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            if (dt > 0.1f) dt = 0.1f;

            // The ticks run in a fixed order, and an exception in one skips every tick after it
            // for that frame only.
            try
            {
                ExplosionVFX.TickAll(dt);
                TripodHitbox.TickAll();
                UpdateTripods();
                MovieFX.Tick(dt);
                BattleFX.Tick(dt);
                NukeStrike.Tick(dt);
                NetSync.Tick(dt);
                UpdateLightning();
                UpdateMilitary();
                UpdateDirector(dt);
                UpdateInvasionTimer(dt);
            }
            catch (Exception e)
            {
                _errorCount++;
                // The first five errors are logged, then only every 300th (300, 600, …), so a
                // fault that repeats each frame does not flood the log.
                if (_errorCount <= 5 || (_errorCount % 300) == 0)
                    LoggerInstance.Error("OnUpdate error #" + _errorCount + ": " + e);
            }
        }

        //--- Registration ----------------------------------------------------

        private void RegisterTypes()
        {
            // A full success is never repeated. After a partial failure the flag stays false, and
            // another call would retry all five.
            if (_typesRegistered) return;

            // The non-short-circuit & makes every TryRegister run, so each failing type logs its
            // own error instead of the first failure hiding the rest.
            _typesRegistered = TryRegister<TripodHitbox>("TripodHitbox")
                             & TryRegister<ExplosionVFX>("ExplosionVFX")
                             & TryRegister<LightningStrikeSequence>("LightningStrikeSequence")
                             & TryRegister<TripodController>("TripodController")
                             & TryRegister<MilitaryCounterAttack>("MilitaryCounterAttack");

            if (!_typesRegistered)
                LoggerInstance.Error("One or more types failed to register. The mod will not work correctly. See the errors above.");
        }

        // Loads the LabFusion side of the mod if the host has LabFusion installed.
        // Kept in its own method so the LabFusion bridge is only touched when Fusion is present.
        private void LoadFusion()
        {
            // A Fusion load failure is caught and logged as a warning, leaving single-player play
            // unaffected.
            try { FusionBridge.Load(); }
            catch (Exception e)
            {
                LoggerInstance.Warning("LabFusion module failed to load (single-player still works): " + e.Message);
            }
        }

        private bool TryRegister<T>(string name) where T : class
        {
            try
            {
                // Registers T with IL2CPP and returns true, or logs the exception and returns
                // false.
                ClassInjector.RegisterTypeInIl2Cpp<T>();
                if (Verbose) LoggerInstance.Msg("Registered " + name);
                return true;
            }
            catch (Exception e)
            {
                LoggerInstance.Error("Could not register " + name + ": " + e);
                return false;
            }
        }

        //--- BoneMenu --------------------------------------------------------

        private void SetupBoneMenu()
        {
            // Red accent matches the Tripod theme.
            _mainPage = BoneLib.BoneMenu.Page.Root.CreatePage("Tripod Invasion", Color.red, 0, true);

            // Each entry calls the same method a script or network caller would, so all the usual
            // guards (nuke, client, limit) still apply.
            _mainPage.CreateFunction("Start Full Sequence", Color.green, () => { StartFullSequence(); });
            _mainPage.CreateFunction("Spawn Tripod Now", Color.yellow, () => { SpawnTripodNearHorizon(false); });
            _mainPage.CreateFunction("Fight Back (Military Assault)", Color.cyan, () => { StartFightBack(); });

            _mainPage.CreateBool("Energy Shields", Color.white, ShieldEnabled, (v) => { SetShields(v); });
            // The arguments are the start value, step 1, minimum 0 and maximum 20. The setter
            // clamps again before storing.
            _mainPage.CreateInt("Max Tripods (0 = no limit)", Color.white, MaxActiveTripods, 1, 0, 20, (v) =>
            {
                MaxActiveTripods = Mathf.Clamp(v, 0, 20);
                LoggerInstance.Msg("Max Tripods = " + MaxActiveTripods);
            });

            _mainPage.CreateFunction("Stop & Clear All", Color.red, () => { StopAndCleanAll(); });

            // A dedicated page for the movie-style effects, since there are enough of them
            // that they read better away from the main controls.
            Page fx = _mainPage.CreatePage("Movie Effects", new Color(1f, 0.35f, 0.3f), 0, true);
            // These toggles write straight into the effect classes' static flags, which are read
            // while their effects run.
            fx.CreateBool("Red Weed", Color.white, MovieFX.RedWeedEnabled,
                v => MovieFX.RedWeedEnabled = v);
            fx.CreateBool("Ash, Embers & Fires", Color.white, MovieFX.AshAndFiresEnabled,
                v => MovieFX.AshAndFiresEnabled = v);
            // Values run 0 to 2, where 0 is Auto, 1 is On and 2 is Off, and are clamped before
            // storing.
            fx.CreateInt("Searchlights: 0 Auto 1 On 2 Off", Color.white, MovieFX.FlashlightMode, 1, 0, 2,
                v => MovieFX.FlashlightMode = Mathf.Clamp(v, 0, 2));
            fx.CreateBool("Birds When Shield Is Down", Color.white, MovieFX.BirdsEnabled,
                v => MovieFX.BirdsEnabled = v);
            fx.CreateBool("Wind Toward The Storm", Color.white, MovieFX.StormWindEnabled,
                v => MovieFX.StormWindEnabled = v);
            fx.CreateBool("Visible Light Beams", Color.white, MovieFX.SearchlightEnabled,
                v => MovieFX.SearchlightEnabled = v);
            fx.CreateBool("Smoke On The Horizon", Color.white, MovieFX.HorizonSmokeEnabled,
                v => MovieFX.HorizonSmokeEnabled = v);
            fx.CreateBool("Ground Bursts", Color.white, MovieFX.GroundBurstsEnabled,
                v => MovieFX.GroundBurstsEnabled = v);
            fx.CreateBool("Silent Lightning (like the movie)", Color.white, LightningStrikeSequence.SilentLikeMovie,
                v => LightningStrikeSequence.SilentLikeMovie = v);
            fx.CreateBool("Storm Cloud", Color.white, BattleFX.StormCloudEnabled,
                v => BattleFX.StormCloudEnabled = v);
            fx.CreateBool("EMP Kills Nearby Lights", Color.white, BattleFX.EmpEnabled,
                v => BattleFX.EmpEnabled = v);

            Page combat = _mainPage.CreatePage("Combat", new Color(0.4f, 0.8f, 1f), 0, true);
            combat.CreateBool("My Guns Hit The Tripod", Color.white, GunHook.Enabled,
                v => GunHook.Enabled = v);
            // The damage is shown as an int, moves in steps of 5 and is kept to 5–200.
            combat.CreateInt("Bullet Damage", Color.white, (int)GunHook.PlayerShotDamage,
                5, 5, 200, v => GunHook.PlayerShotDamage = Mathf.Clamp(v, 5, 200));
            combat.CreateInt("AH-60 Helicopters (missiles)", Color.white, MilitaryCounterAttack.AH60Count,
                1, 0, 6, v => MilitaryCounterAttack.AH60Count = Mathf.Clamp(v, 0, 6));
            combat.CreateInt("UH-60 Black Hawks (miniguns)", Color.white, MilitaryCounterAttack.UH60Count,
                1, 0, 6, v => MilitaryCounterAttack.UH60Count = Mathf.Clamp(v, 0, 6));
            combat.CreateInt("Javelin Teams", Color.white, MilitaryCounterAttack.JavelinTeams,
                1, 0, 4, v => MilitaryCounterAttack.JavelinTeams = Mathf.Clamp(v, 0, 4));
            // Steps of 100 within 200–5000. It changes TripodController's static capacity, which
            // Main itself does not read.
            combat.CreateInt("Shield Strength", Color.white, (int)TripodController.ShieldCapacity,
                100, 200, 5000, v => TripodController.ShieldCapacity = Mathf.Clamp(v, 200, 5000));

            Page settings = _mainPage.CreatePage("Settings", Color.white, 0, true);
            settings.CreateBool("Reduce Lightning Flashing", Color.white, LightningStrikeSequence.ReduceFlashing,
                v => LightningStrikeSequence.ReduceFlashing = v);

            // The only float setting: steps of 0.25 from 0.25 to 1.5. On a Quest it starts at the
            // 0.5 set by ApplyQuestMode.
            settings.CreateFloat("Effects Quality", Color.white, ExplosionVFX.QualityScale,
                0.25f, 0.25f, 1.5f, v => ExplosionVFX.QualityScale = Mathf.Clamp(v, 0.25f, 1.5f));
            // The log line points out that only Tripods built afterwards get the new health.
            settings.CreateInt("Tripod Health", Color.white, (int)TripodHealth, 500, 500, 10000,
                v => { TripodHealth = Mathf.Clamp(v, 500, 10000); LoggerInstance.Msg("New Tripods will have " + TripodHealth.ToString("F0") + " health."); });
            settings.CreateInt("Heat Ray Damage / sec", Color.white, (int)HeatRayDamagePerSec, 6, 0, 150,
                v => HeatRayDamagePerSec = Mathf.Clamp(v, 0, 150));
            settings.CreateBool("Props Pushed By Blasts", Color.white, ExplosionVFX.PropForceEnabled,
                (v) => { ExplosionVFX.PropForceEnabled = v; });
            settings.CreateBool("Controller Haptics", Color.white, ExplosionVFX.HapticsEnabled,
                (v) => { ExplosionVFX.HapticsEnabled = v; });
            settings.CreateBool("Verbose Logging", Color.white, Verbose, (v) => { SetVerbose(v); });
            settings.CreateFunction("Log Status", Color.white, () => { LogStatus(); });
        }

        private void SetShields(bool on)
        {
            // Stored first, so future spawns get it through CreateTripod. Then it is pushed to
            // every live Tripod, while dead ones are left alone.
            ShieldEnabled = on;
            for (int i = 0; i < ActiveTripods.Count; i++)
            {
                TripodController t = ActiveTripods[i];
                if (t != null && !t.IsDead) t.SetShieldEnabled(on);
            }
            LoggerInstance.Msg("Energy shields " + (on ? "ON" : "OFF"));
        }

        private void SetVerbose(bool on)
        {
            // One switch fans out to the static Verbose flags of the other classes.
            Verbose = on;
            TripodController.Verbose = on;
            TripodBuilder.Verbose = on;
            TripodHitbox.Verbose = on;
            ExplosionVFX.Verbose = on;
            MilitaryCounterAttack.Verbose = on;
            LoggerInstance.Msg("Verbose logging " + (on ? "ON" : "OFF"));
        }

        private void LogStatus()
        {
            // The live count can be lower than ActiveTripods.Count, because dead Tripods stay
            // tracked until cleanup.
            int alive = CountAliveTripods();
            LoggerInstance.Msg("---- Tripod Invasion status ----");
            LoggerInstance.Msg("Types registered: " + _typesRegistered);
            LoggerInstance.Msg("Invasion active: " + InvasionActive + ", sequence stage: " + _stage);
            LoggerInstance.Msg("Tripods: " + alive + " alive / " + ActiveTripods.Count + " tracked (max " + MaxActiveTripods + ")");
            LoggerInstance.Msg("Military: " + ActiveMilitary.Count + ", lightning: " + ActiveLightning.Count);
            LoggerInstance.Msg("Shields: " + ShieldEnabled + ", health " + TripodHealth.ToString("F0")
                + ", heat ray " + HeatRayDamagePerSec.ToString("F0") + "/s");
            for (int i = 0; i < ActiveTripods.Count; i++)
            {
                TripodController t = ActiveTripods[i];
                // Null entries are skipped, but i keeps counting, so the printed numbers match
                // list indices.
                if (t == null) continue;
                LoggerInstance.Msg("  Tripod " + i + ": " + t.State + ", health "
                    + t.Health.ToString("F0") + "/" + t.MaxHealth.ToString("F0")
                    + (t.ShieldActive ? ", shield up" : ", no shield"));
            }
            AssetLoader.LogStatus();
        }

        //--- Per-frame -------------------------------------------------------

        private static void UpdateTripods()
        {
            // The list is walked backwards so that RemoveAt does not shift entries still to be
            // visited.
            for (int i = ActiveTripods.Count - 1; i >= 0; i--)
            {
                // ManualUpdate may shrink the list during the loop, so an index past the current
                // end is skipped instead of throwing.
                if (i >= ActiveTripods.Count) continue;
                TripodController t = ActiveTripods[i];
                // Unity's == null also holds for destroyed components, so destroyed Tripods are
                // pruned here along with true nulls.
                if (t == null) { ActiveTripods.RemoveAt(i); continue; }
                t.ManualUpdate();
            }
        }

        private static void UpdateLightning()
        {
            // Same backward walk and pruning as UpdateTripods, for lightning sequences.
            for (int i = ActiveLightning.Count - 1; i >= 0; i--)
            {
                if (i >= ActiveLightning.Count) continue;
                LightningStrikeSequence s = ActiveLightning[i];
                if (s == null) { ActiveLightning.RemoveAt(i); continue; }
                s.ManualUpdate();
            }
        }

        private static void UpdateMilitary()
        {
            // Same backward walk and pruning as UpdateTripods, for military attacks.
            for (int i = ActiveMilitary.Count - 1; i >= 0; i--)
            {
                if (i >= ActiveMilitary.Count) continue;
                MilitaryCounterAttack m = ActiveMilitary[i];
                if (m == null) { ActiveMilitary.RemoveAt(i); continue; }
                m.ManualUpdate();
            }
        }

        //--- Director: Full Sequence -> lightning -> land -> counterattack ---

        // The storm strikes at a ground point near the horizon, the Tripod lands there,
        // and the military moves in after FightBackDelay.
        private static void StartFullSequence()
        {
            // The guards run in order: no nuke, not a blocked network client, nothing already
            // running, types registered.
            if (BlockedByNuke()) return;
            if (NetSync.BlockClientAction()) return;
            if (_stage != SequenceStage.Idle)
            {
                MelonLogger.Msg("[Main] The full sequence is already running.");
                return;
            }
            if (!_typesRegistered)
            {
                MelonLogger.Error("[Main] Types are not registered; cannot start.");
                return;
            }

            // The previous values are saved because the invasion flags are set before the ground
            // search and may need rolling back.
            bool wasInvasionActive = InvasionActive;
            float prevSpawnCheckTimer = _spawnCheckTimer;
            InvasionActive = true;
            // Resetting the timer here means the periodic spawner waits a full interval after this
            // sequence.
            _spawnCheckTimer = SpawnCheckInterval;

            Vector3 point;
            if (!TryFindFarGroundPoint(out point, SpawnMinDistance, SpawnMaxDistance))
            {
                MelonLogger.Warning("[Main] Could not find ground near the horizon to spawn on. Try again from a more open spot.");
                // Rolled back so a failed start leaves the periodic spawner as it was before.
                InvasionActive = wasInvasionActive;
                _spawnCheckTimer = prevSpawnCheckTimer;
                return;
            }

            _stage = SequenceStage.Storm;
            MelonLogger.Msg("[Main] Full sequence: storm incoming.");

            // The charging vortex swirls where the attack will come from.
            MovieFX.SetStorm(point, FullSequenceBolts * BoltInterval + 4f);

            // StartAt runs the callback when its bolts finish. A null return means no lightning
            // could start, and the Tripod then lands straight away.
            LightningStrikeSequence bolt = LightningStrikeSequence.StartAt(point, FullSequenceBolts, BoltInterval, () =>
            {
                OnFullSequenceStormDone(point);
            });
            if (bolt == null) OnFullSequenceStormDone(point);
        }

        private static void OnFullSequenceStormDone(Vector3 point)
        {
            // If cleanup or the nuke already set the stage back to Idle during the storm, a late
            // callback spawns nothing.
            if (_stage != SequenceStage.Storm) return;

            TripodController landed = SpawnTripod(point);
            // SpawnTripod returns null when blocked by the nuke, by a network client check, or
            // when the builder fails. The sequence then returns to Idle.
            if (landed == null)
            {
                MelonLogger.Warning("[Main] Tripod failed to spawn; sequence stopped.");
                _stage = SequenceStage.Idle;
                return;
            }

            _fightBackTimer = FightBackDelay;
            _stage = SequenceStage.WaitingToFightBack;
            MelonLogger.Msg("[Main] Tripod is emerging. The military moves in " + FightBackDelay.ToString("F0") + " s.");
        }

        private static void UpdateDirector(float dt)
        {
            // Only the WaitingToFightBack stage counts down. Other stages leave the timer alone.
            if (_stage != SequenceStage.WaitingToFightBack) return;

            _fightBackTimer -= dt;
            if (_fightBackTimer <= 0f)
            {
                // The stage returns to Idle before the attack starts, so a new full sequence may
                // begin at once. If the Tripod died during the wait, no attack is sent.
                _stage = SequenceStage.Idle;
                TripodController target = GetNearestActiveTripod();
                if (target != null)
                    StartFightBack();
                else
                    MelonLogger.Msg("[Main] The Tripod is already gone; no counterattack needed.");
            }
        }

        //--- Military fight-back ---------------------------------------------

        private static void StartFightBack()
        {
            if (NetSync.BlockClientAction()) return;
            // The attack goes to the Tripod nearest the player, which may not be the one the full
            // sequence landed.
            TripodController target = GetNearestActiveTripod();
            if (target == null)
            {
                MelonLogger.Warning("[Main] There is no Tripod to fight. Spawn one first.");
                return;
            }
            // Only one attack is allowed per Tripod: any existing attack locked on the chosen
            // target cancels the request.
            for (int i = 0; i < ActiveMilitary.Count; i++)
            {
                MilitaryCounterAttack m = ActiveMilitary[i];
                if (m != null && m.LockedTripod == target)
                {
                    MelonLogger.Msg("[Main] The military is already attacking that Tripod.");
                    return;
                }
            }
            MilitaryCounterAttack.Begin(target);
        }

        //--- Periodic spawn while the invasion is running --------------------

        // Gentle: after the full sequence (or a previous periodic spawn) the next one
        // only happens after SpawnCheckInterval. The periodic spawn never starts the
        // military fight.
        private static void UpdateInvasionTimer(float dt)
        {
            // The countdown keeps running during WaitingToFightBack and pauses only during the
            // storm.
            if (!InvasionActive) return;
            if (NukeUsed) return;
            // The full sequence runs its own storm + spawn + counterattack; the periodic
            // spawn must not stack a second storm and a second Tripod on top of it.
            if (_stage == SequenceStage.Storm) return;

            _spawnCheckTimer -= dt;
            if (_spawnCheckTimer > 0f) return;
            // The timer is reset even when the spawn below is skipped, so a pending storm or a
            // full limit delays the next try by a whole interval, 120 s by default.
            _spawnCheckTimer = SpawnCheckInterval;

            if (_stormPending) return;
            if (AtTripodLimit()) return;

            SpawnTripodNearHorizon(true);
        }

        // True when the Max Tripods setting is at or below how many are alive.
        private static bool AtTripodLimit()
        {
            // MaxActiveTripods 3 with 3 alive gives true. 0 always gives false, whatever the
            // count.
            return MaxActiveTripods > 0 && CountAliveTripods() >= MaxActiveTripods;
        }

        //--- Spawning ---------------------------------------------------------

        // useStorm = true: lightning strikes at the horizon point first, then the Tripod lands.
        // useStorm = false (debug "Spawn Tripod Now"): Tripod lands immediately.
        public static void SpawnTripodNearHorizon(bool useStorm)
        {
            if (BlockedByNuke()) return;
            if (NetSync.BlockClientAction()) return;
            if (!_typesRegistered)
            {
                MelonLogger.Error("[Main] Types are not registered; cannot spawn.");
                return;
            }
            if (AtTripodLimit())
            {
                MelonLogger.Msg("[Main] Already at the Tripod limit (" + MaxActiveTripods + "). Raise Max Tripods or clear some.");
                return;
            }

            Vector3 point;
            if (!TryFindFarGroundPoint(out point, SpawnMinDistance, SpawnMaxDistance))
            {
                MelonLogger.Warning("[Main] No ground found near the horizon. Try again from a more open spot.");
                return;
            }

            // Without a storm the Tripod lands at once, and nothing here starts the invasion
            // timer.
            if (!useStorm)
            {
                SpawnTripod(point);
                return;
            }

            // Set before StartAt so the periodic timer skips while the bolts run. It is cleared in
            // both the callback and the no-lightning branch.
            _stormPending = true;
            MovieFX.SetStorm(point, PeriodicSpawnBolts * BoltInterval + 4f);
            LightningStrikeSequence bolt = LightningStrikeSequence.StartAt(point, PeriodicSpawnBolts, BoltInterval, () =>
            {
                _stormPending = false;
                // The limit is checked again after the storm, because other Tripods may have been
                // spawned during the few seconds it took.
                if (!AtTripodLimit()) SpawnTripod(point);
            });
            if (bolt == null)
            {
                _stormPending = false;
                SpawnTripod(point);
            }
        }

        /// <summary>
        /// The single path that spawns and tracks a new local Tripod. It is used by the full
        /// sequence, periodic spawns and the menu, and it notifies NetSync of each Tripod added.
        /// </summary>
        public static TripodController SpawnTripod(Vector3 groundPos)
        {
            if (BlockedByNuke()) return null;
            if (NetSync.BlockClientAction()) return null;
            TripodController t = TripodBuilder.CreateTripod(groundPos, TripodHealth, ShieldEnabled);
            if (t == null)
            {
                MelonLogger.Error("[Main] TripodBuilder.CreateTripod returned null.");
                return null;
            }
            ActiveTripods.Add(t);
            MovieFX.DecorateTripod(t);
            NetSync.OnTripodSpawned(t);
            MelonLogger.Msg("[Main] Tripod spawned. Active: " + CountAliveTripods());
            return t;
        }

        // Picks a floor point in the distance. Starts far out, and shrinks the range in
        // steps if the map is too small.
        public static bool TryFindFarGroundPoint(out Vector3 point, float minDist, float maxDist)
        {
            // Vector3.zero is returned on failure and must not be used then.
            point = Vector3.zero;

            Vector3 playerPos;
            // Falls back to the main camera when there is no player head, and fails if there is no
            // camera either.
            if (!ExplosionVFX.TryGetPlayerHead(out playerPos))
            {
                Camera cam = Camera.main;
                if (cam == null) return false;
                playerPos = cam.transform.position;
            }

            // How high the ground is under the player, so a spot up a hill or behind a
            // tall wall above us is not chosen.
            float playerY = playerPos.y;
            RaycastHit under;
            // A 10 m ray down from the head finds the floor height, so spots are compared with
            // where the player stands rather than with head height. All layers are hit and
            // triggers are ignored.
            if (Physics.Raycast(playerPos, Vector3.down, out under, 10f, ~0,
                QueryTriggerInteraction.Ignore))
                playerY = under.point.y;

            // Try the full range first, then 60% of it.
            for (int r = 0; r < 36; r++)
            {
                float rangeScale = r < 18 ? 1f : 0.6f;

                float ang = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
                float d = UnityEngine.Random.Range(minDist, maxDist) * rangeScale;

                // Each ray starts 150 m above the player so it comes down onto the terrain from
                // above.
                Vector3 start = new Vector3(
                    playerPos.x + Mathf.Sin(ang) * d,
                    playerPos.y + 150f,
                    playerPos.z + Mathf.Cos(ang) * d);

                RaycastHit hit;
                if (Physics.Raycast(start, Vector3.down, out hit, 700f, ~0,
                    QueryTriggerInteraction.Ignore))
                {
                    // Slopes with a normal below 0.85, steeper than about 32°, are rejected.
                    if (hit.normal.y < 0.85f) continue;
                    // Ground more than 25 m above or below the player's floor is rejected.
                    if (Mathf.Abs(hit.point.y - playerY) > 25f) continue;
                    point = hit.point;
                    return true;
                }
            }

            // The map is too small for the wanted distance. Shrink it until we find
            // ground, so a small map still gets a full, staged sequence instead of
            // nothing at all.
            float[] scale = new float[] { 0.45f, 0.32f, 0.22f, 0.15f, 0.1f, 0.07f };
            for (int k = 0; k < scale.Length; k++)
            {
                // The last three scales relax the slope limit to 0.7, about 46°, since small maps
                // have less flat ground.
                float slopeMin = k < 3 ? 0.85f : 0.7f;
                // 16 angles per scale, 96 tries in all, before giving up.
                for (int a = 0; a < 16; a++)
                {
                    float ang = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
                    float d = UnityEngine.Random.Range(minDist, maxDist) * scale[k];
                    if (d < 25f) d = 25f;   // keep it clearly away from the player

                    float x = playerPos.x + Mathf.Sin(ang) * d;
                    float z = playerPos.z + Mathf.Cos(ang) * d;

                    Vector3 region;
                    if (FindFloorNearLevel(x, z, playerY, slopeMin, out region))
                    {
                        point = region;
                        MelonLogger.Msg("[Main] Small map: spawning " + d.ToString("F0") + " m away.");
                        return true;
                    }
                }
            }

            return false;
        }

        // Raycasts down repeatedly from above until it finds a floor within 25 m of
        // `playerGround`, stepping below roofs and high ledges instead of taking the
        // first hit at a given X,Z.
        private static bool FindFloorNearLevel(float x, float z, float playerGround,
                                               float slopeMin, out Vector3 found)
        {
            found = Vector3.zero;
            // The first ray starts 60 m above the player's floor and is 120 m long, reaching 60 m
            // below it. Each later ray keeps that lower limit.
            float scanFrom = playerGround + 60f;
            // At most six rays per column, so a stack of more than five high surfaces ends the
            // search at this X,Z.
            for (int i = 0; i < 6; i++)
            {
                RaycastHit hit;
                if (!Physics.Raycast(new Vector3(x, scanFrom, z), Vector3.down, out hit,
                    scanFrom - playerGround + 60f, ~0, QueryTriggerInteraction.Ignore))
                    return false;
                float diff = hit.point.y - playerGround;
                if (diff > 25f)
                {
                    // Restarting 0.5 m under the hit surface lets the next ray reach the floor
                    // beneath. Unity raycasts ignore a collider they start inside, so the roof
                    // itself is not hit again.
                    scanFrom = hit.point.y - 0.5f; // roof/higher ledge; keep looking lower
                    continue;
                }
                if (diff < -25f) return false; // deep valley / pit: a different spot looks better
                // The slope limit is tested only once a hit at an acceptable height is found.
                if (hit.normal.y < slopeMin) return false;
                found = hit.point;
                return true;
            }
            return false;
        }

        public static TripodController GetNearestActiveTripod()
        {
            Vector3 playerPos;
            // Without a player head the distances are measured from the world origin.
            if (!ExplosionVFX.TryGetPlayerHead(out playerPos)) playerPos = Vector3.zero;

            TripodController best = null;
            float bestSqr = float.MaxValue;
            for (int i = 0; i < ActiveTripods.Count; i++)
            {
                TripodController t = ActiveTripods[i];
                if (t == null || t.IsDead) continue;
                Vector3 g = t.GroundPosition;
                // Only horizontal distance counts. Squared values are compared, so no square root
                // is needed.
                float dx = g.x - playerPos.x, dz = g.z - playerPos.z;
                float sqr = dx * dx + dz * dz;
                if (sqr < bestSqr) { bestSqr = sqr; best = t; }
            }
            return best;
        }

        //--- Broadcast helpers -------------------------------------------------

        // Called by TripodHitbox when a Tripod is destroyed.
        public static void OnTripodKilled(TripodController t)
        {
            MelonLogger.Msg("[Main] Tripod destroyed. Remaining: " + CountAliveTripods());

            // Kills made while a strike is in progress or after the nuke are not counted toward
            // the next one.
            if (!NukeUsed && !NukeStrike.IsActive)
            {
                TripodKills++;
                MelonLogger.Msg("[Main] Tripods killed: " + TripodKills + "/" + KillsForNuke);

                if (TripodKills >= KillsForNuke && !_nukeMenuAdded)
                    UnlockNukeOption();
            }

            // A kill brings the next periodic spawn forward to at most 30 s away. A shorter
            // remaining wait is kept.
            if (InvasionActive && _spawnCheckTimer > 30f)
                _spawnCheckTimer = 30f;
        }

        // Adds the B-52 trigger to the menu and flashes an alert.
        private static void UnlockNukeOption()
        {
            // Set before the attempt, so a throw while adding the button is not retried on the
            // next kill.
            _nukeMenuAdded = true;
            try
            {
                if (_mainPage != null)
                    _mainPage.CreateFunction("B-52 NUCLEAR STRIKE", new Color(1f, 0.85f, 0.1f), () => { CallNuke(); });
                MelonLogger.Msg("[Main] *** B-52 NUCLEAR STRIKE UNLOCKED: open BoneMenu > Tripod Invasion. ***");
                PlayAlert();
            }
            catch (Exception e)
            {
                MelonLogger.Warning("[Main] Could not add the nuke option: " + e.Message);
            }
        }

        private static void PlayAlert()
        {
            AudioClip clip = AssetLoader.GetClip("siren");
            if (clip == null) return;
            GameObject go = new GameObject("NukeUnlockedAlert");
            AudioSource src = go.AddComponent<AudioSource>();
            // spatialBlend 0 makes the siren 2D, so it sounds the same wherever the player stands.
            src.spatialBlend = 0f;
            src.volume = 0.35f;
            src.pitch = 1.2f;
            src.clip = clip;
            src.Play();
            // The temporary object is destroyed after 2.5 s, whatever the length of the clip.
            UnityEngine.Object.Destroy(go, 2.5f);
        }

        private static void CallNuke()
        {
            if (NetSync.BlockClientAction()) return;
            if (NukeUsed)
            {
                MelonLogger.Msg("[Main] The nuke has already been used. Stop & Clear All, then start a new sequence.");
                return;
            }
            if (TripodKills < KillsForNuke)
            {
                MelonLogger.Msg("[Main] Kill " + (KillsForNuke - TripodKills) + " more Tripods to call in the B-52s.");
                return;
            }
            // Kills reset only if the strike actually started. A refused Begin keeps them, so the
            // button can be pressed again.
            if (NukeStrike.Begin())
                TripodKills = 0;
        }

        // Called by NukeStrike when the blast lands.
        public static void OnNukeDetonated()
        {
            // This ends the invasion and stops both the sequence and the periodic spawns. Tripods
            // still alive are not removed.
            NukeUsed = true;
            InvasionActive = false;
            _stage = SequenceStage.Idle;
            _stormPending = false;
            MelonLogger.Msg("[Main] The invasion has been ended by the nuke. Stop & Clear All, then start a new sequence to play again.");
        }

        //--- Multiplayer hooks ------------------------------------------------

        // Creates a local copy of a Tripod that exists on the host.
        public static TripodController SpawnNetPuppet(Vector3 groundPos, float health, bool shield)
        {
            // Unlike SpawnTripod, this skips the nuke and client guards and does not call
            // NetSync.OnTripodSpawned.
            TripodController t = TripodBuilder.CreateTripod(groundPos, health, shield);
            if (t == null) return null;
            ActiveTripods.Add(t);
            MovieFX.DecorateTripod(t);
            return t;
        }

        //--- Cleanup ---------------------------------------------------------

        // Blocks new Tripods once the nuke has been used.
        private static bool BlockedByNuke()
        {
            // Returns false when no nuke has been used, and otherwise logs why and returns true.
            if (!NukeUsed) return false;
            MelonLogger.Msg("[Main] No Tripods can come back after the nuke. Use Stop & Clear All, then start a new sequence.");
            return true;
        }

        private static int CountAliveTripods()
        {
            int count = 0;
            for (int i = 0; i < ActiveTripods.Count; i++)
            {
                TripodController t = ActiveTripods[i];
                if (t != null && !t.IsDead) count++;
            }
            return count;
        }

        public static void StopAndCleanAll()
        {
            // The state is reset first, so any callback fired while the systems below are
            // cancelled sees Idle and no pending storm.
            InvasionActive = false;
            _stage = SequenceStage.Idle;
            _fightBackTimer = 0f;
            _stormPending = false;
            _spawnCheckTimer = SpawnCheckInterval;

            // Each subsystem's cleanup is wrapped on its own, so one failure does not leave the
            // later ones uncleared.
            try { MilitaryCounterAttack.CancelAll(); }
            catch (Exception e) { MelonLogger.Warning("[Main] Military cleanup: " + e.Message); }

            try { LightningStrikeSequence.CancelAll(); }
            catch (Exception e) { MelonLogger.Warning("[Main] Lightning cleanup: " + e.Message); }

            // Unity destroys the GameObjects at the end of the frame, while the list is cleared
            // right away.
            for (int i = ActiveTripods.Count - 1; i >= 0; i--)
            {
                TripodController t = ActiveTripods[i];
                if (t != null && t.gameObject != null)
                {
                    try { UnityEngine.Object.Destroy(t.gameObject); }
                    catch (Exception e) { MelonLogger.Warning("[Main] Tripod cleanup: " + e.Message); }
                }
            }
            ActiveTripods.Clear();
            ActiveMilitary.Clear();
            ActiveLightning.Clear();

            try { ExplosionVFX.ClearAll(); }
            catch (Exception e) { MelonLogger.Warning("[Main] Explosion cleanup: " + e.Message); }

            try { MovieFX.ClearAll(); }
            catch (Exception e) { MelonLogger.Warning("[Main] Movie effects cleanup: " + e.Message); }

            try { NetSync.OnClearAll(); }
            catch (Exception e) { MelonLogger.Warning("[Main] Net clear: " + e.Message); }

            try { NukeStrike.ClearAll(); }
            catch (Exception e) { MelonLogger.Warning("[Main] Nuke cleanup: " + e.Message); }
            // Reset only after NukeStrike.ClearAll, so a fresh sequence can spawn Tripods and
            // count kills again.
            NukeUsed = false;
            TripodKills = 0;

            try { BattleFX.ClearAll(); }
            catch (Exception e) { MelonLogger.Warning("[Main] Battle effects cleanup: " + e.Message); }

            try { TripodController.ClearScorches(); }
            catch (Exception e) { MelonLogger.Warning("[Main] Scorch cleanup: " + e.Message); }

            // TripodHitbox's static collections are emptied so no stale bodies carry over into the
            // next invasion.
            TripodHitbox.All.Clear();
            TripodHitbox.IgnoredBodies.Clear();

            MelonLogger.Msg("[Main] Everything cleared.");
        }
    }
}
