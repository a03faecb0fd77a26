/*
 * Drives the mod's military features through the example host's menu paths and frames, then checks
 * the results by counting live objects by name, reading the mod's statics and watching captured
 * console output. Every test runs on HostTest's fresh mod and UserData folder. Tests that need a
 * soldier model or radio lines write those files into the folder first and restart the mod on it.
 * Waits are loops over Host.Frame with a frame cap, so a feature that stalls fails its assertion
 * instead of hanging the run. Private static fields are read or cleared by reflection to reach
 * positions and state that are kept between tests.
 */
using System;
using System.IO;
using BoneLib.BoneMenu;
using System.Linq;
using Tripod_invasion.Example;
using UnityEngine;
using Xunit;

namespace Tripod_invasion.Tests
{
    public class MilitaryTests : HostTest
    {
        /// <summary>
        /// Matches names exactly, so it counts spawned units and short-lived effects such as cargo
        /// chutes alike.
        /// </summary>
        static int Live(string name) => Engine.LiveObjects.Count(g => g.name == name);

        /// <summary>
        /// Shields are switched off first so that any hit shows as lost health. Assert.Single
        /// requires this to be the only active tripod. The tripod is then run for up to 2000 frames
        /// until it leaves the Emerging state.
        /// </summary>
        TripodController SpawnTripod()
        {
            Assert.True(Host.Set("Tripod Invasion/Energy Shields", "off"));
            Assert.True(Host.Press("Tripod Invasion/Spawn Tripod Now"));
            var t = Assert.Single(Main.ActiveTripods);
            for (int f = 0; t.State == AIState.Emerging && f < 2000; f++) Host.Frame();
            return t;
        }

        [Fact]
        public void Fight_back_sends_the_forces_set_on_the_combat_page_and_damages_the_tripod()
        {
            // These three counts are what the live-unit checks below expect: 1 AH-60, 2 UH-60 and
            // 3 Javelin teams. Tanks are not set here and are only required to be present.
            Assert.True(Host.Set("Tripod Invasion/Combat/AH-60 Helicopters (missiles)", "1"));
            Assert.True(Host.Set("Tripod Invasion/Combat/UH-60 Black Hawks (miniguns)", "2"));
            Assert.True(Host.Set("Tripod Invasion/Combat/Javelin Teams", "3"));
            var t = SpawnTripod();
            float before = t.Health;

            Assert.True(Host.Press("Tripod Invasion/Fight Back (Military Assault)"));
            // The whole assault is one military group, locked onto the tripod that was just
            // spawned.
            var m = Assert.Single(Main.ActiveMilitary);
            Assert.Same(t, m.LockedTripod);
            Host.Run(120);   // before the tripod's first shot back
            Assert.Equal(1, Live("Mil_AH60"));
            Assert.Equal(2, Live("Mil_UH60"));
            Assert.Equal(3, Live("MilJavelinTeam"));
            Assert.True(Live("MilTank") > 0);
            // 780 more frames, 900 in all since the press, give the forces time to land hits.
            Host.Run(780);
            Assert.True(t.Health < before, "health " + t.Health + " / " + before);

            // A second press on the same tripod does not stack a second attack.
            Host.Press("Tripod Invasion/Fight Back (Military Assault)");
            // The press is not asserted; the check is only that there is still one group.
            Assert.Single(Main.ActiveMilitary);
        }
        [Fact]
        public void Movie_counterattack_B2_impact_leaves_the_tripod_standing()
        {
            // MovieLoss keeps the tripod's damage floor: the B-2 sent at 100 s cripples it, no more.
            var t = SpawnTripod();
            // The B-2 impact can only be seen as a log line, so the console is redirected to a
            // StringWriter. The finally block puts it back even when an assertion throws.
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                Assert.True(Host.Press("Tripod Invasion/Movie Counterattack (Humanity Loses)"));
                // Up to 9000 frames are allowed for the impact line to appear.
                int f = 0;
                while (!log.ToString().Contains("B-2 bomb impact") && f++ < 9000) Host.Frame();
                Assert.Contains("[Military] B-2 bomb impact.", log.ToString());
                // After the impact, 300 more frames let the damage play out. The loop stops early
                // if the tripod dies, which then fails the assertion below.
                for (int i = 0; i < 300 && !t.IsDead; i++) Host.Frame();
            }
            finally { Console.SetOut(console); }
            Assert.False(t.IsDead, "health " + t.Health);
            // The B-2 strike must also leave the kill count at zero.
            Assert.Equal(0, Main.TripodKills);
        }

        [Fact]
        public void Call_support_lands_by_the_player_flies_them_and_puts_them_down_then_leaves()
        {
            // Up to 3000 frames are allowed for the helicopter to report "Waiting".
            Assert.True(Host.Press("Tripod Invasion/CALL SUPPORT"));
            int f = 0;
            while (!SupportHeli.Status().Contains("Waiting") && f++ < 3000) Host.Frame();
            Assert.Contains("Waiting", SupportHeli.Status());
            Transform heli = Engine.LiveObjects.Single(g => g.name == "Support_UH60").transform;
            // This is the landing spot's horizontal distance from the world origin, which must be
            // within 40 m.
            Assert.InRange(new Vector2(heli.position.x, heli.position.z).magnitude, 0f, 40f);

            // The player walks up to the door.
            var door = (Vector3)typeof(SupportHeli).GetField("_boardLocal", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            // The door's local offset is turned into a world point on the helicopter. The player
            // is then teleported to ground height under it.
            Vector3 at = heli.TransformPoint(door);
            BoneLib.Player.RigManager.Teleport(new Vector3(at.x, 0f, at.z), true);
            Host.Run(5);
            Assert.True(SupportHeli.PlayerAboard);
            // 900 frames of flight. Feet above 20 m show that the player was carried up with the
            // helicopter and not left behind.
            Host.Run(900);
            Assert.Contains("Orbit", SupportHeli.Status());
            Assert.True(BoneLib.Player.RigManager.physicsRig.rbFeet.position.y > 20f);

            // Calling again takes the player back down.
            Assert.True(Host.Press("Tripod Invasion/CALL SUPPORT"));
            // The second press starts the drop-off; up to 6000 frames are allowed for the player
            // to be let go.
            f = 0;
            while (SupportHeli.PlayerAboard && f++ < 6000) Host.Frame();
            Assert.False(SupportHeli.PlayerAboard);
            // The feet must end near the ground, between -1 and 3 m.
            Assert.InRange(BoneLib.Player.RigManager.physicsRig.rbFeet.position.y, -1f, 3f);
            f = 0;
            while (SupportHeli.Active && f++ < 3000) Host.Frame();
            Assert.False(SupportHeli.Active);
            Assert.Equal(0, Live("Support_UH60"));
        }

        [Fact]
        public void Last_resort_unlocks_after_the_kills_nukes_the_tripods_and_blocks_spawns_until_clear()
        {
            const string nuke = "Tripod Invasion/THE LAST RESORT (B-52 Nuke)";
            // KillsForNuke is a static shared by every test. It is lowered to 1 to keep this test
            // short, and the finally block restores it.
            int kills = Main.KillsForNuke;
            Main.KillsForNuke = 1;
            try { LastResort(nuke); } finally { Main.KillsForNuke = kills; }
        }

        /// <summary>
        /// For each required kill, the nuke button must still be missing. A new tripod then takes
        /// ten times its max health, and frames run until TripodKills passes k. With KillsForNuke
        /// at 1 this is a single pass: TripodKills goes from 0 to 1 and the button appears.
        /// </summary>
        void LastResort(string nuke)
        {
            for (int k = 0; k < Main.KillsForNuke; k++)
            {
                Assert.Null(Host.Find(nuke));
                var t = SpawnTripodAlongside();
                t.TakeDamage(t.MaxHealth * 10f, true);
                for (int i = 0; Main.TripodKills <= k && i < 2000; i++) Host.Frame();
            }
            Assert.NotNull(Host.Find(nuke));
            // Two more tripods become the nuke's targets. The filter leaves out the one already
            // killed, even though it may still be listed in ActiveTripods.
            SpawnTripodAlongside(); SpawnTripodAlongside();
            var alive = Main.ActiveTripods.Where(t => !t.IsDead).ToList();
            Assert.Equal(2, alive.Count);

            // Pressing the button starts the strike and sets TripodKills back to zero.
            Assert.True(Host.Press(nuke));
            Assert.True(NukeStrike.IsActive);
            Assert.Equal(0, Main.TripodKills);
            int f = 0;
            while (!Main.NukeUsed && f++ < 3000) Host.Frame();
            Assert.True(Main.NukeUsed);
            for (int i = 0; alive.Any(t => !t.IsDead) && i < 900; i++) Host.Frame();
            Assert.All(alive, t => Assert.True(t.IsDead));

            // While NukeUsed is set, pressing spawn adds no tripod.
            int before = Main.ActiveTripods.Count;
            Host.Press("Tripod Invasion/Spawn Tripod Now");
            Assert.Equal(before, Main.ActiveTripods.Count);

            // Clear All resets NukeUsed within two frames.
            Assert.True(Host.Press("Tripod Invasion/Stop & Clear All"));
            Host.Run(2);
            Assert.False(Main.NukeUsed);
            SpawnTripodAlongside();
            // The button stays, but the kill count starts over: the call is refused.
            Assert.True(Host.Press(nuke));
            Assert.False(NukeStrike.IsActive);
        }

        /// <summary>
        /// Unlike SpawnTripod, this keeps the current shield setting and allows other tripods to
        /// exist. After 30 frames the count must have grown by exactly one, and the list's last
        /// entry is returned as the new tripod.
        /// </summary>
        TripodController SpawnTripodAlongside()
        {
            int n = Main.ActiveTripods.Count;
            Assert.True(Host.Press("Tripod Invasion/Spawn Tripod Now"));
            Host.Run(30);
            Assert.Equal(n + 1, Main.ActiveTripods.Count);
            return Main.ActiveTripods[^1];
        }

        [Fact]
        public void Radio_chatter_plays_lines_on_events_and_clears_when_turned_off()
        {
            // The radio lines are files the player installs before the game starts.
            string dir = Path.Combine(UserData, "radio", "TripodInvasion");
            // The wav must be in place before the restart. After OnDeinitializeMelon, Start gets
            // the "radio" folder, whose TripodInvasion subfolder holds the line.
            Directory.CreateDirectory(dir);
            WriteWav(Path.Combine(dir, "radio_air_inbound.wav"), 20f);
            Host.Mod.OnDeinitializeMelon();
            Host.Start(Path.Combine(UserData, "radio"));
            // Lines said in an earlier test are still throttled by time; this is a new game.
            ((System.Collections.IDictionary)typeof(Radio).GetField("_last", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Clear();
            SpawnTripod();
            // The log is cleared so that only plays after the Fight Back press count.
            AudioSource.PlayLog.Clear();
            Assert.True(Host.Press("Tripod Invasion/Fight Back (Military Assault)"));
            Host.Run(60);
            Assert.Contains(AudioSource.PlayLog, n => n.Contains("radio_air_inbound"));
            // The line has to be playing on the object named TripodRadio.
            var radio = Engine.LiveObjects.Single(g => g.name == "TripodRadio").GetComponent<AudioSource>();
            Assert.True(radio.isPlaying);

            // Turning the toggle off must stop the current clip and clear Radio.Enabled.
            Assert.True(Host.Set("Tripod Invasion/Combat/Radio Chatter", "off"));
            Assert.False(radio.isPlaying);
            Assert.False(Radio.Enabled);
            // Radio.Enabled is static, so it is switched back on for later tests.
            Radio.Enabled = true;
        }

        /// <summary>
        /// Writes a standard PCM WAV: mono, 16-bit, 8000 Hz, with a sine tone of amplitude 3000.
        /// For 20 s this gives n = 160000 samples and 320000 data bytes. The RIFF size is 36 +
        /// 320000, the byte rate is rate * 2, and the block align is 2.
        /// </summary>
        static void WriteWav(string path, float seconds)
        {
            int rate = 8000, n = (int)(rate * seconds);
            using var w = new BinaryWriter(File.Create(path));
            w.Write("RIFF".ToCharArray()); w.Write(36 + n * 2); w.Write("WAVE".ToCharArray());
            w.Write("fmt ".ToCharArray()); w.Write(16); w.Write((short)1); w.Write((short)1);
            w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write("data".ToCharArray()); w.Write(n * 2);
            for (int i = 0; i < n; i++) w.Write((short)(3000 * System.Math.Sin(i * 0.1)));
        }

        [Theory]
        [InlineData("F-22 Raptor (missiles)")]
        [InlineData("A-10 Warthog (gun run)")]
        [InlineData("F/A-18 Super Hornets (bombs)")]
        [InlineData("MQ-9 Reaper (Hellfire)")]
        [InlineData("MOAB (C-130 drop)")]
        [InlineData("B-2 Spirit (heavy bomb)")]
        [InlineData("HIMARS Rocket Barrage")]
        [InlineData("Apache Hellfire Run")]
        [InlineData("AC-130 Gunship (orbits and fires)")]
        public void Called_airstrike_hits_its_tripod(string strike)
        {
            // Runs once for each strike listed on the CALL AIRSTRIKE page.
            var t = SpawnTripod();
            float before = t.Health;
            // Pressed through the page itself: "F/A-18" holds the path separator.
            var page = Page.Root.SubPages.Single(p => p.Name == "Tripod Invasion").SubPages.Single(p => p.Name == "CALL AIRSTRIKE");
            ((FunctionElement)page.Elements.Single(e => e.Name == strike)).Press();
            // Up to 2400 frames are allowed for any drop in health.
            int f = 0;
            while (t.Health >= before && f++ < 2400) Host.Frame();
            Assert.True(t.Health < before, strike + " did no damage");
        }

        [Fact]
        public void C17_airdrop_lands_its_vehicles_and_troopers_under_chutes()
        {
            // The airdrop's troopers need a soldier model to be loaded.
            RestartWithSoldier();
            SpawnTripod();
            // The private trooper list is read by reflection so that every soldier can be checked
            // each frame.
            var troopers = (System.Collections.Generic.List<Soldier>)typeof(Soldiers).GetField("_all", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            Assert.True(Host.Press("Tripod Invasion/MORE MILITARY/C-17 Airdrop (Tanks + Humvees)"));
            int f = 0;
            while (Live("CargoChute") == 0 && f++ < 3000) Host.Frame();
            Assert.True(Live("CargoChute") > 0);
            Host.Run(5);
            // Five frames later, a tank must be more than 50 m up, which shows it is dropped from
            // the air.
            Assert.Contains(Engine.LiveObjects, g => g.name == "MilTank" && g.transform.position.y > 50f);
            bool highUnderChute = false;
            // f carries on from the chute wait, so both waits share one cap of 8000 frames. The
            // loop ends when the last chute is gone.
            while (Live("CargoChute") > 0 && f++ < 8000)
            {
                Host.Frame();
                // A trooper leaves his chute only on the ground, not on his own canopy.
                foreach (var s in troopers)
                {
                    Assert.True(s.State == SoldierState.Parachute || s.Pos.y < 3f, s.State + " at y " + s.Pos.y);
                    // Set once any trooper is seen under his chute above 100 m, which shows the
                    // troopers drop from height too.
                    highUnderChute |= s.State == SoldierState.Parachute && s.Pos.y > 100f;
                }
            }
            Assert.True(highUnderChute);
            Assert.Equal(0, Live("CargoChute"));
            // Once all chutes are gone, at least one tank must be on the ground.
            Assert.Contains(Engine.LiveObjects, g => g.name == "MilTank" && g.transform.position.y < 3f);
        }
        [Fact]
        public void Infantry_squad_moves_up_and_fires_on_the_tripod()
        {
            RestartWithSoldier();
            var t = SpawnTripod();
            float before = t.Health;
            Assert.True(Host.Press("Tripod Invasion/MORE MILITARY/Infantry Squad"));
            // The squad has between 1 and 8 living soldiers as soon as the button is pressed.
            Assert.InRange(Soldiers.AliveCount, 1, 8);
            // Up to 3000 frames are allowed for the squad to do any damage.
            int f = 0;
            while (t.Health >= before && f++ < 3000) Host.Frame();
            Assert.True(t.Health < before);
        }

        [Fact]
        public void A_tripods_foot_crushes_the_soldier_it_lands_on()
        {
            RestartWithSoldier();
            var t = SpawnTripod();
            Transform foot = t.Parts.Feet[0];
            // One civilian is placed at the foot and another 60 m away along x.
            var under = Soldiers.SpawnCivilian(foot.position, foot.position, 1f, Color.white);
            var far = Soldiers.SpawnCivilian(foot.position + new Vector3(60f, 0f, 0f), foot.position, 0f, Color.white);
            for (int f = 0; under.State != SoldierState.Dead && f < 1200; f++)
            {
                // Each frame the civilian's x and z are pinned under the moving foot while its
                // height is kept, so the foot comes down on it wherever it walks.
                under.Pos = new Vector3(foot.position.x, under.Pos.y, foot.position.z);
                Host.Frame();
            }
            Assert.Equal(SoldierState.Dead, under.State);
            // The civilian 60 m away must survive.
            Assert.NotEqual(SoldierState.Dead, far.State);
        }

        [Fact]
        public void A_blast_kills_every_figure_in_range_when_the_bodies_are_at_their_cap()
        {
            RestartWithSoldier();
            var first = new Vector3(40f, 0f, 40f);
            var second = new Vector3(-40f, 0f, -40f);
            // MaxBodies civilians are spawned at the first point and then killed by a blast, which
            // brings the body count to its cap.
            for (int i = 0; i < Soldiers.MaxBodies; i++) Soldiers.SpawnCivilian(first, first, 0f, Color.white);
            Soldiers.OnExplosion(first, 5f);
            // Four more civilians stand at the second point, about 113 m away, far outside the 5 m
            // blast. They must all die even though the body count is already at its cap.
            var near = Enumerable.Range(0, 4).Select(_ => Soldiers.SpawnCivilian(second, second, 0f, Color.white)).ToList();
            Soldiers.OnExplosion(second, 5f);
            Assert.All(near, s => Assert.Equal(SoldierState.Dead, s.State));
        }

        // Starts the mod again on a UserData folder holding a soldier model.
        void RestartWithSoldier()
        {
            // Start is given the "soldier" folder, which is the parent of TripodInvasion holding
            // Soldier.vanim. The mod is stopped first so that it starts again on this folder.
            string dir = Path.Combine(UserData, "soldier", "TripodInvasion");
            Directory.CreateDirectory(dir);
            WriteSoldier(Path.Combine(dir, "Soldier.vanim"));
            Host.Mod.OnDeinitializeMelon();
            Host.Start(Path.GetDirectoryName(dir));
        }

        // One triangle, one material slot and the five clips the soldiers need, one frame each.
        static void WriteSoldier(string path)
        {
            using var w = new BinaryWriter(File.Create(path));
            // Each string is written as an Int32 length followed by UTF-8 bytes. The length counts
            // chars, which matches the byte count for the ASCII names used here.
            void Str(string v) { w.Write(v.Length); w.Write(System.Text.Encoding.UTF8.GetBytes(v)); }
            w.Write("VANM".ToCharArray()); w.Write(1);
            w.Write(3); for (int i = 0; i < 6; i++) w.Write(0f);
            w.Write(1); Str("soldier"); w.Write(0.3f); w.Write(0.3f); w.Write(0.2f); w.Write(3); w.Write(0); w.Write(1); w.Write(2);
            // These clip names are written in this order, each with a single frame.
            var clips = new[] { "run", "fire", "death_back", "death_burn", "grabbed" };
            w.Write(clips.Length);
            foreach (var c in clips)
            {
                Str(c); w.Write(10f); w.Write((byte)1); w.Write(1);
                foreach (var v in new[] { 0f, 0f, 0f, 0.5f, 0f, 0f, 0f, 1.8f, 0f }) w.Write(v);
            }
        }
    }
}
