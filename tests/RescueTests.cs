/*
 * Exercises rescue missions, Uberpod cages, deck riding, the ferry scene and FluidLab detection
 * through the host's menu and frames, checking status strings and console notices. The constructor
 * points Console.Out at _log, so the MelonLogger lines can be asserted. The explicit Dispose
 * restores the console before HostTest's own cleanup. Models are plain OBJ boxes written into a
 * WithModels folder before the mod is restarted on it. Private statics of RescueMission and
 * FluidLabBridge are reached by reflection to find door and ladder points, or to reset water
 * detection.
 */
using System;
using System.IO;
using System.Reflection;
using Tripod_invasion.Example;
using UnityEngine;
using Xunit;

namespace Tripod_invasion.Tests
{
    /// <summary>
    /// Because the class re-implements IDisposable explicitly, disposing through the interface runs
    /// this class's method. That method restores the console and then calls HostTest.Dispose.
    /// </summary>
    public class RescueTests : HostTest, IDisposable
    {
        // The mod's notices go to the log (MelonLogger writes to the console): capture it.
        private readonly StringWriter _log = new StringWriter();
        /// <summary>
        /// Field initializers run before the base constructor starts the host, so this holds the
        /// console as it was before any capture.
        /// </summary>
        private readonly TextWriter _oldOut = Console.Out;

        public RescueTests() { Console.SetOut(_log); }

        void IDisposable.Dispose() { Console.SetOut(_oldOut); Dispose(); }

        /// <summary>Restarts the mod on a UserData folder holding these models (2 x 2 x 2 m boxes).</summary>
        private void RestartWithModels(params string[] names)
        {
            // Models go to WithModels/TripodInvasion, and Start is given WithModels.
            string userData = Path.Combine(UserData, "WithModels");
            string dir = Path.Combine(userData, "TripodInvasion");
            Directory.CreateDirectory(dir);
            foreach (string name in names)
                File.WriteAllText(Path.Combine(dir, name), Box);
            Host.Mod.OnDeinitializeMelon();
            Host.Start(userData);
        }

        /// <summary>
        /// An OBJ mesh with 8 vertices and 6 quad faces, whose face indices are 1-based. It spans
        /// -1 to 1 in x and z and 0 to 2 in y, so it sits on its base.
        /// </summary>
        private const string Box =
                "v -1 0 -1\nv 1 0 -1\nv 1 0 1\nv -1 0 1\nv -1 2 -1\nv 1 2 -1\nv 1 2 1\nv -1 2 1\n" +
                "f 1 2 3 4\nf 5 8 7 6\nf 1 5 6 2\nf 2 6 7 3\nf 3 7 8 4\nf 4 8 5 1\n";

        /// <summary>
        /// Checks before each frame, so a condition that already holds returns without running any
        /// frame. After maxFrames frames it checks one last time.
        /// </summary>
        private bool RunUntil(Func<bool> done, int maxFrames)
        {
            for (int i = 0; i < maxFrames; i++) { if (done()) return true; Host.Frame(); }
            return done();
        }

        /// <summary>
        /// The physics rig's feet position stands for the player's position throughout these tests.
        /// </summary>
        private static Vector3 Feet => BoneLib.Player.RigManager.physicsRig.rbFeet.position;

        [Fact]
        public void Rescue_helicopter_lands_by_the_player_takes_them_aboard_and_flies_them_away()
        {
            RestartWithModels("JayhawkBody.obj", "JayhawkRotor.obj", "JayhawkTail.obj");
            Assert.True(Host.Press("Tripod Invasion/CALL RESCUE/Rescue Helicopter"));
            // The status reads HeliInbound straight after the press.
            Assert.Contains("HeliInbound", RescueMission.Status());
            Assert.True(RunUntil(() => RescueMission.Status().Contains("HeliWaitBoard"), 60 * 90), RescueMission.Status());

            // The player walks to the door on its right side.
            var t = typeof(RescueMission);
            // _ht is the helicopter's transform and _lDoor is the door's local point on it.
            var ht = (Transform)t.GetField("_ht", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var door = (Vector3)t.GetField("_lDoor", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // The helicopter lands 5 to 30 m horizontally from the world origin.
            Assert.InRange(new Vector2(ht.position.x, ht.position.z).magnitude, 5f, 30f);
            BoneLib.Player.RigManager.Teleport(ht.TransformPoint(door), true);
            Host.Run(2);
            Assert.True(RescueMission.HoldingPlayer, RescueMission.Status());

            // Taken off and flown away from the pickup, then set down and let go.
            Assert.True(RunUntil(() => !RescueMission.HoldingPlayer, 60 * 240), RescueMission.Status());
            // Once released, the player must be more than 150 m horizontally from the origin.
            Assert.True(new Vector2(Feet.x, Feet.z).magnitude > 150f, "dropped at " + Feet);
            // The mission then has to end on its own.
            Assert.True(RunUntil(() => !RescueMission.Active, 60 * 60), RescueMission.Status());
        }

        [Fact]
        public void Uberpod_cages_the_player_and_the_cage_rescue_frees_them()
        {
            RestartWithModels("TripodHood.obj", "UberpodCageA.obj", "UberpodCageB.obj");
            Assert.True(Host.Set("Tripod Invasion/Combat/Uberpods Grab You Into Cages", "on"));
            float chance = Main.UberpodChance;
            Main.UberpodChance = 1f;   // the second walker is an Uberpod
            try
            {
                // The first tripod is spawned 300 m out on both x and z.
                Main.SpawnTripod(new Vector3(300f, 0f, 300f));
                TripodController pod = Main.SpawnTripod(new Vector3(25f, 0f, 0f));
                // The walker must be an Uberpod and carry cages.
                Assert.True(pod.IsUberpod && pod.HasCages);
                Assert.True(RunUntil(() => UberpodCage.IsCaged, 60 * 60), "held by " + UberpodCage.HeldBy);
            }
            finally { Main.UberpodChance = chance; }
            // The walker holding the player is the second one spawned.
            Assert.Same(UberpodCage.HeldBy, Main.ActiveTripods[1]);
            Host.Run(30);
            // After 30 frames the cage has a centre, and a point half a metre above the feet lies
            // inside a cage.
            Assert.True(UberpodCage.TryGetCageCentre(out Vector3 centre));
            Assert.True(UberpodCage.InAnyCage(Feet + Vector3.up * 0.5f), "feet " + Feet + ", cage " + centre);

            Assert.True(Host.Press("Tripod Invasion/GET OUT OF UBERPOD CAGE"));
            Assert.True(CageRescue.Active);
            // Up to 3600 frames are allowed for the player to be released.
            Assert.True(RunUntil(() => !UberpodCage.IsHeld, 60 * 60), "still caged");
            Assert.Contains("[UberpodCage] Released: the Black Hawk shot the cage open", _log.ToString());
            // The release opens the cage without killing the Uberpod.
            Assert.False(Main.ActiveTripods[1].IsDead);
        }

        [Fact]
        public void Rescue_boat_is_refused_on_a_map_without_water()
        {
            Assert.True(Host.Press("Tripod Invasion/CALL RESCUE/Rescue Boat (maps with water)"));
            Assert.Contains("There's no water on this map for the rescue boat.", _log.ToString());
            // The refusal leaves no mission running.
            Assert.Equal("Rescue: None", RescueMission.Status());
        }

        [Fact]
        public void Rescue_boat_comes_over_the_lake_and_takes_the_player_away_from_its_ladder()
        {
            // The bridge's detection is once per process: let it find the water mod on the first frame.
            void Bridge(int tries)
            {
                // Sets Present to false and resets the detection fields. With tries at 0,
                // detection starts again from scratch.
                typeof(FluidLabBridge).GetProperty("Present").SetValue(null, false);
                foreach (var (name, value) in new (string, object)[] { ("_detected", false), ("_detectTries", tries), ("_detectTimer", 0f) })
                    typeof(FluidLabBridge).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
            }
            // A hull the size of the boat's layout (16 x 6 m, deck 1.28 m up), so its deck is under the player.
            string dir = Path.Combine(UserData, "WithModels", "TripodInvasion");
            Directory.CreateDirectory(dir);
            // The eight box vertices are swapped for the hull's, and Box's face lines are reused
            // from its first "f ".
            File.WriteAllText(Path.Combine(dir, "CGBoat.obj"), "v -8 0 -3\nv 8 0 -3\nv 8 0 3\nv -8 0 3\n" +
                "v -8 1.28 -3\nv 8 1.28 -3\nv 8 1.28 3\nv -8 1.28 3\n" + Box.Substring(Box.IndexOf("f ")));
            // No extra names are given, so the only model added is the boat hull.
            RestartWithModels();
            Bridge(0);
            try
            {
                Host.AddWater(new Vector3(0f, -1f, 130f), new Vector3(280f, 2f, 200f));   // a lake from 30 m ahead
                // 120 frames give water detection time to run before the boat is called.
                Host.Run(120);
                Assert.True(Host.Press("Tripod Invasion/CALL RESCUE/Rescue Boat (maps with water)"));
                // BoatWait means the boat has arrived and is waiting for the player.
                Assert.True(RunUntil(() => RescueMission.Status() == "Rescue: BoatWait", 60 * 60), RescueMission.Status());

                // The player walks to the foot of its port ladder and is helped up it onto the deck.
                var t = typeof(RescueMission);
                // _bt is the boat's transform and _lLadBotP is the ladder foot's local point on
                // it.
                var bt = (Transform)t.GetField("_bt", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                var ladder = (Vector3)t.GetField("_lLadBotP", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                Host.Move(bt.TransformPoint(ladder));
                Host.Run(2);
                Assert.True(RescueMission.HoldingPlayer, RescueMission.Status());
                // Up to 600 frames are allowed for the boat to set off with the player.
                Assert.True(RunUntil(() => RescueMission.Status() == "Rescue: BoatAway", 60 * 10), RescueMission.Status());

                // The deck carries them off across the lake.
                Vector3 aboard = Feet;
                // After 1200 frames the player must still be riding the boat's deck and have moved
                // more than 80 m.
                Host.Run(60 * 20);
                Assert.Equal("the rescue boat", DeckRide.CurrentDeckName);
                Assert.True((Feet - aboard).magnitude > 80f, "carried from " + aboard + " to " + Feet);
            }
            finally { Bridge(6); }   // as if six tries found nothing: later tests see no FluidLab, though it stays loaded
        }

        [Fact]
        public void Take_me_to_a_ship_says_there_are_no_ships_yet()
        {
            Assert.True(Host.Press("Tripod Invasion/TAKE ME TO A SHIP"));
            Assert.Contains("[NO SHIPS] No ships here yet.", _log.ToString());
            Assert.Equal("Rescue: None", RescueMission.Status());
        }

        [Fact]
        public void Crash_rescue_on_dry_land_sends_the_helicopter_and_the_toggle_turns_it_off()
        {
            RestartWithModels("JayhawkBody.obj", "JayhawkRotor.obj", "JayhawkTail.obj");
            // The boat is asked for, but the player is not in the water: the helicopter comes.
            Assert.True(Host.Set("Tripod Invasion/Combat/Water Rescue After A Crash", "Boat"));
            RescueMission.RequestDelayed(1f, "the Chinook went down");   // as SupportHeli's crash does
            // 70 frames run past the 1-second delay before the status is read.
            Host.Run(70);
            Assert.Contains("HeliInbound", RescueMission.Status());

            // Clear All ends the first mission before the toggle is tested.
            Host.Press("Tripod Invasion/Stop & Clear All");
            Assert.True(Host.Set("Tripod Invasion/Combat/Rescue When You Go Down", "off"));
            RescueMission.RequestDelayed(1f, "the Chinook went down");
            Host.Run(70);
            // With the toggle off, the same request starts nothing.
            Assert.Equal("Rescue: None", RescueMission.Status());
            Host.Set("Tripod Invasion/Combat/Rescue When You Go Down", "on");   // the setting outlives the test
        }

        [Fact]
        public void Battleships_do_not_come_without_FluidLab()
        {
            // All three battleship toggles are switched on, so only the missing FluidLab can stop
            // them.
            foreach (var name in new[] { "Battleships (FluidLab water)", "Destroyer With The Battleships", "Destroyer Rams Tripods In The Water" })
                Assert.True(Host.Set("Tripod Invasion/Combat/" + name, "on"));
            Host.Press("Tripod Invasion/Spawn Tripod Now");
            Host.Run(5);
            // Deploy is called on the newly spawned tripod.
            Battleships.Deploy(Main.ActiveTripods[0], false);   // as the counterattack does
            Host.Run(60);
            Assert.Contains("Battleships need FluidLab (open water) - not installed", _log.ToString());
            Assert.Equal("Battleships: none", Battleships.Status());
        }

        [Fact]
        public void DeckRide_carries_the_player_standing_on_a_moving_deck()
        {
            var deck = new GameObject("TestDeck");
            deck.transform.position = new Vector3(0f, -0.5f, 0f);
            // The box is 1 m tall and centred at y -0.5, so its top is at ground level.
            deck.AddComponent<BoxCollider>().size = new Vector3(10f, 1f, 10f);
            Rigidbody body = DeckRide.MakeDeckBody(deck);
            DeckRide.Register(body, "Test deck");
            Vector3 pos = deck.transform.position;
            // 60 steps of 0.05 m move the deck 3 m along x. The feet are expected to end between
            // 2.5 and 3.5 m.
            for (int i = 0; i < 60; i++)
            {
                pos += new Vector3(0.05f, 0f, 0f);   // 3 m/s
                DeckRide.Move(body, pos, Quaternion.identity);
                Host.Frame();
            }
            Assert.Equal("Test deck", DeckRide.CurrentDeckName);
            Assert.InRange(Feet.x, 2.5f, 3.5f);

            // The deck stops: the player stands still on it.
            float stopped = Feet.x;
            Host.Run(60);
            // After 60 frames with no moves, the feet are still at the same x to two decimal
            // places.
            Assert.Equal(stopped, Feet.x, 2);
        }

        [Fact]
        public void Ferry_scene_needs_the_ferry_map_and_runs_its_phases_there()
        {
            Assert.True(Host.Press("Tripod Invasion/FERRY SCENE MOVIE"));
            // Without the map, the press only logs the notice and the scene stays stopped.
            Assert.Contains("Map invalid. Load the Ferry Landing map", _log.ToString());
            Assert.False(FerryScene.Running);

            // The Ferry Landing map, reduced to what the scene looks up: the ferry and its markers
            // (no train: the gates go back up without one).
            var map = new GameObject("FerryMap");
            // The ferry root sits 90 m along z and carries a 12 by 30 m collider.
            var ferry = new GameObject("FerryBoat_Root");
            ferry.transform.SetParent(map.transform, false);
            ferry.transform.position = new Vector3(0f, 0f, 90f);
            ferry.AddComponent<BoxCollider>().size = new Vector3(12f, 1f, 30f);
            void Marker(string name, float x, float z)
            {
                // Each marker is an empty object named with the MK_ prefix, placed on the ground.
                var m = new GameObject("MK_" + name);
                m.transform.SetParent(map.transform, false);
                m.transform.position = new Vector3(x, 0f, z);
            }
            Marker("PlayerSpawn", 0f, 0f); Marker("CrowdArea", 0f, 30f); Marker("FerryBoardPoint", 0f, 75f);
            Marker("FerryCapsize", 0f, 250f); Marker("SwimShore", 60f, 40f); Marker("TripodWater_2", -60f, 200f);
            Marker("TripodHill_1", 150f, -150f); Marker("TripodHill_2", -150f, -150f); Marker("TripodHill_3", 0f, -200f);
            // 150 frames give the scene time to find the map objects.
            Host.Run(150);
            Assert.True(FerryScene.OnFerryMap);

            Assert.True(Host.Press("Tripod Invasion/Restart Ferry Scene"));
            Assert.True(FerryScene.Running);
            // Up to 12000 frames are allowed for each phase line: first the ferry leaving, then
            // the capsize.
            Assert.True(RunUntil(() => _log.ToString().Contains("[FERRY] The ferry left without you."), 60 * 200), "ferry never left");
            Assert.True(RunUntil(() => _log.ToString().Contains("[FERRY] Swim for the shore!"), 60 * 200), "ferry never capsized");
        }

        [Fact]
        public void FluidLab_toggle_reports_that_the_water_mod_is_not_installed()
        {
            Host.Run(60 * 61);   // every detection try (six, ten seconds apart) finds nothing
            // Turning the toggle off logs that FluidLab is not installed.
            Assert.True(Host.Set("Tripod Invasion/Settings/FluidLab Water (if installed)", "off"));
            Assert.Contains("FluidLab: not installed", _log.ToString());
            Assert.False(FluidLabBridge.Present);
            // Both Present and HasLiquids stay false.
            Assert.False(FluidLabBridge.HasLiquids);
        }
    }
}
