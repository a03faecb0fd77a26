using System;
using System.IO;
using System.Linq;
using BoneLib.BoneMenu;
using Tripod_invasion.Example;
using UnityEngine;
using Xunit;

namespace Tripod_invasion.Tests
{
    public class AtmosphereTests : HostTest
    {
        // The host's Engine.Reset destroys the effect roots a game keeps for its whole session
        // (DontDestroyOnLoad); the mod's statics still say "built", so they are built again here.
        public AtmosphereTests()
        {
            foreach (Type t in new[] { typeof(MovieFX), typeof(BattleFX) })
                t.GetField("_built", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
        }

        // "DAY / NIGHT" holds a slash, so its entries are looked up by page, not by path.
        static Element Entry(string page, string name) =>
            Page.Root.SubPages.Single(p => p.Name == "Tripod Invasion").SubPages.Single(p => p.Name == page).Elements.Single(e => e.Name == name);
        static void Press(string page, string name) => ((FunctionElement)Entry(page, name)).Press();
        static void Set(string page, string name, object v)
        {
            switch (Entry(page, name))
            {
                case BoolElement b: b.SetValue((bool)v); break;
                case IntElement n: n.SetValue((int)v); break;
                case FloatElement f: f.SetValue((float)v); break;
            }
        }
        static GameObject Live(string name) => Engine.LiveObjects.FirstOrDefault(g => g.name == name);
        static int Particles(string name) => Live(name)?.GetComponent<ParticleSystem>()?.particleCount ?? -1;

        [Fact]
        public void Day_night_buttons_tint_the_view_by_the_hour()
        {
            Press("DAY / NIGHT", "Night");
            Host.Run(2);
            Assert.Equal(23f, DayNight.Hour);
            Assert.True(DayNight.IsNight);
            GameObject shell = Live("TripodInvasion_DayNight");
            Assert.True(shell.activeSelf);
            Assert.Same(Camera.main.transform, shell.transform.parent);
            Color night = shell.GetComponent<MeshRenderer>().sharedMaterial.color;
            Assert.True(night.b > night.r);

            Set("DAY / NIGHT", "Night Darkness", 0.3f);
            Host.Run(1);
            Assert.True(shell.GetComponent<MeshRenderer>().sharedMaterial.color.a < night.a);

            Press("DAY / NIGHT", "Dusk");
            Host.Run(1);
            Color dusk = shell.GetComponent<MeshRenderer>().sharedMaterial.color;
            Assert.True(dusk.r > dusk.b);

            Press("DAY / NIGHT", "Morning");
            Host.Run(1);
            Assert.False(DayNight.IsNight);
            Press("DAY / NIGHT", "Midday (map as it is)");
            Host.Run(1);
            Assert.False(shell.activeSelf);
            Set("DAY / NIGHT", "Night Darkness", 0.82f);
        }

        [Fact]
        public void Day_night_cycle_runs_a_day_in_the_set_minutes()
        {
            Press("DAY / NIGHT", "Midday (map as it is)");
            Set("DAY / NIGHT", "Minutes Per Day", 5f);
            Set("DAY / NIGHT", "Day/Night Cycle Runs", true);
            Host.Run(600); // 10 s of a 300 s day: 0.8 h
            Assert.InRange(DayNight.Hour, 12.75f, 12.85f);
            Set("DAY / NIGHT", "Day/Night Cycle Runs", false);
            Host.Run(60);
            Assert.InRange(DayNight.Hour, 12.75f, 12.85f);
        }
            // Each toggle, off and then on, through a running full sequence (the tripod walks after
        // its ~28 s emergence): the effect's particles or objects are absent off, present on.
        [Theory]
        [InlineData("Storm Cloud")]
        [InlineData("Wind Toward The Storm")]
        [InlineData("Smoke On The Horizon")]
        [InlineData("Ground Bursts")]
        [InlineData("Visible Light Beams")]
        [InlineData("Birds When Shield Is Down")]
        [InlineData("EMP Kills Nearby Lights")]
        [InlineData("Silent Lightning (like the movie)")]
        public void Movie_effect_toggles_switch_their_effect_in_a_running_invasion(string toggle)
        {
            var lamp = new GameObject("StreetLamp").AddComponent<Light>();
            lamp.transform.position = new Vector3(5f, 3f, 0f);
            lamp.intensity = 2f;
            Set("Movie Effects", "Searchlights: 0 Auto 1 On 2 Off", 1);
            Assert.True(Host.Set("Tripod Invasion/Energy Shields", "off"));
            Func<float> effect = toggle switch
            {
                "Storm Cloud" => () => Particles("BattleFX_StormCloud"),
                "Wind Toward The Storm" => () => Particles("MovieFX_StormWind"),
                "Smoke On The Horizon" => () => Particles("MovieFX_HorizonSmoke"),
                "Ground Bursts" => () => Particles("MovieFX_Debris"),
                "Visible Light Beams" => () => Engine.LiveObjects.Count(g => g.name == "SearchlightCone" && g.activeInHierarchy),
                "Birds When Shield Is Down" => () => Engine.LiveObjects.Count(g => g.name == "TripodBird" && g.activeInHierarchy),
                "EMP Kills Nearby Lights" => () => 2f - lamp.intensity,
                // the storm's thunder, heard before the tripod (whose rise thunders too) is up
                _ => () => Main.ActiveTripods.Count > 0 ? 0 : AudioSource.PlayLog.Count(c => c.Contains("thunder")),
            };
            float Run(bool on)
            {
                Set("Movie Effects", toggle, on);
                AudioSource.PlayLog.Clear();
                Assert.True(Host.Press("Tripod Invasion/Start Full Sequence"));
                float most = 0f;
                for (int s = 0; s < 36; s++) { Host.Run(60); most = Math.Max(most, effect()); }
                Assert.True(Host.Press("Tripod Invasion/Stop & Clear All"));
                Host.Run(1);
                return most;
            }
            float off = Run(false), on = Run(true);
            Set("Movie Effects", "Searchlights: 0 Auto 1 On 2 Off", 0);
            Assert.True(Host.Set("Tripod Invasion/Energy Shields", "on"));
            Set("Movie Effects", toggle, toggle.StartsWith("Silent") ? false : true);
            if (toggle.StartsWith("Silent")) (off, on) = (on, off); // on silences the thunder
            Assert.Equal(0f, off);
            Assert.True(on > 0f);
        }
            // Auto turns the tripod's searchlights on when the map is dark: no sun up and a dim
        // ambient light (RenderSettings); On and Off ignore the map.
        [Fact]
        public void Searchlights_auto_follow_the_maps_light_and_on_off_override_it()
        {
            Assert.True(Host.Press("Tripod Invasion/Spawn Tripod Now"));
            // A light check runs every 2 s and the cones fade over 1.5 s, so each look waits 4 s.
            int Cones() { Host.Run(240); return Engine.LiveObjects.Count(g => g.name == "SearchlightCone" && g.activeInHierarchy); }
            Color ambient = RenderSettings.ambientLight;
            try
            {
                Assert.Equal(0, Cones());                       // Auto, grey ambient 0.2: bright
                RenderSettings.ambientLight = new Color(0.05f, 0.05f, 0.08f);
                Assert.True(Cones() > 0);                       // Auto, dim: dark
                var sun = new GameObject("Sun").AddComponent<Light>();
                sun.type = LightType.Directional;
                sun.transform.rotation = Quaternion.Euler(50f, 0f, 0f);
                RenderSettings.sun = sun;
                Assert.Equal(0, Cones());                       // a sun up is day whatever the ambient
                sun.transform.rotation = Quaternion.Euler(-30f, 0f, 0f);
                Assert.True(Cones() > 0);                       // sun below the horizon
                Set("Movie Effects", "Searchlights: 0 Auto 1 On 2 Off", 2);
                Assert.Equal(0, Cones());
                RenderSettings.ambientLight = ambient;
                Set("Movie Effects", "Searchlights: 0 Auto 1 On 2 Off", 1);
                Assert.True(Cones() > 0);
            }
            finally
            {
                RenderSettings.ambientLight = ambient;
                RenderSettings.sun = null;
                Set("Movie Effects", "Searchlights: 0 Auto 1 On 2 Off", 0);
            }
        }

        // Each scene schedules the GPU warm-up (it runs once a session, some seconds later), and
        // a busy minute prints the performance line with the heaviest SpikeTrace sections.
        [Fact]
        public void Gpu_warm_up_runs_after_a_scene_and_a_busy_minute_logs_the_perf_line()
        {
            typeof(Main).Assembly.GetType("Tripod_invasion.GpuWarmup").GetField("_done", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
            var log = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(log);
            try
            {
                Host.LoadScene("Second", 2);
                Host.Run(60);
                Assert.Null(Live("TripodGpuWarmup"));          // not in the scene's first seconds
                Host.Run(200);
                Assert.Contains("[Perf] GPU warm-up: drew", log.ToString());
                Host.Run(5);
                Assert.Null(Live("TripodGpuWarmup"));          // drawn for a few frames, then gone

                Assert.True(Host.Press("Tripod Invasion/Spawn Tripod Now"));
                Host.Run(3600);
            }
            finally { Console.SetOut(console); }
            string perf = log.ToString().Split('\n').Single(l => l.StartsWith("[Perf] last minute"));
            Assert.Contains("Tripods 1", perf);
            string top = perf.Substring(perf.IndexOf("heaviest parts per frame: "));
            Assert.Equal(6, System.Text.RegularExpressions.Regex.Matches(top, @"\d+\.\d\d ms").Count);
        }
            // One storm with the settings as they start, one with flashing reduced, effects at the
        // lowest quality, haptics off and verbose logging on.
        [Fact]
        public void Settings_change_the_storms_flashes_particles_haptics_and_log()
        {
            (float flash, int wind, int pulses, string log) Storm()
            {
                UnityEngine.XR.InputDevices.Impulses.Clear();
                var log = new StringWriter();
                TextWriter console = Console.Out;
                Console.SetOut(log);
                float flash = 0f;
                try
                {
                    Assert.True(Host.Press("Tripod Invasion/Start Full Sequence"));
                    for (int i = 0; i < 180; i++)
                    {
                        Host.Frame();
                        flash = Math.Max(flash, Live("StormSkyLight")?.GetComponent<Light>().intensity ?? 0f);
                    }
                }
                finally { Console.SetOut(console); }
                int wind = Particles("MovieFX_StormWind");
                Assert.True(Host.Press("Tripod Invasion/Stop & Clear All"));
                Host.Run(1);
                return (flash, wind, UnityEngine.XR.InputDevices.Impulses.Count, log.ToString());
            }
            // the map's marker brings the first storm close enough for the bolts to shake the hands
            var marker = new GameObject("MK_FirstTripod");
            marker.transform.SetParent(new GameObject("BayonneMap").transform, false);
            marker.transform.position = new Vector3(0f, 0f, 120f);
            var normal = Storm();
            Set("Settings", "Reduce Lightning Flashing", true);
            Set("Settings", "Effects Quality", 0.25f);
            Set("Settings", "Controller Haptics", false);
            Set("Settings", "Verbose Logging", true);
            var changed = Storm();
            Set("Settings", "Reduce Lightning Flashing", false);
            Set("Settings", "Effects Quality", 1f);
            Set("Settings", "Controller Haptics", true);
            Set("Settings", "Verbose Logging", false);

            Assert.True(changed.flash < normal.flash * 0.6f);
            Assert.True(changed.wind < normal.wind / 2);
            Assert.True(normal.pulses > 0);
            Assert.Equal(0, changed.pulses);
            Assert.DoesNotContain("[Lightning] storm at", normal.log);
            Assert.Contains("[Lightning] storm at", changed.log);
        }

        [Fact]
        public void Cinematic_cam_films_the_tripod_on_the_monitor_until_turned_off()
        {
            Assert.True(Host.Press("Tripod Invasion/Spawn Tripod Now"));
            Set("Settings", "Cinematic Spectator Cam (monitor only)", true);
            Host.Run(120);
            Camera cam = Live("TripodInvasion_CinematicCam").GetComponent<Camera>();
            Assert.Equal(StereoTargetEyeMask.None, cam.stereoTargetEye);
            Vector3 toTripod = Main.ActiveTripods[0].GroundPosition - cam.transform.position;
            Assert.True(Vector3.Dot(cam.transform.forward, toTripod.normalized) > 0.5f);
            Set("Settings", "Cinematic Spectator Cam (monitor only)", false);
            Host.Run(1);
            Assert.Null(Live("TripodInvasion_CinematicCam"));
        }
            // A map's "MK_FirstTripod" marker places the sequence's tripod; once it walks, a player
        // hiding in a building near it gets a probe sent in through the gap in the roof.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Probe_searches_the_building_the_player_hides_in(bool enabled)
        {
            void Box(Vector3 centre, Vector3 size) { var b = new GameObject("Wall").AddComponent<BoxCollider>(); b.transform.position = centre; b.size = size; }
            Box(new Vector3(10f, 2.5f, 0f), new Vector3(0.5f, 5f, 20f));
            Box(new Vector3(-10f, 2.5f, 0f), new Vector3(0.5f, 5f, 20f));
            Box(new Vector3(0f, 2.5f, 10f), new Vector3(20f, 5f, 0.5f));
            Box(new Vector3(0f, 2.5f, -10f), new Vector3(20f, 5f, 0.5f));
            Box(new Vector3(-2f, 5.25f, 0f), new Vector3(16f, 0.5f, 20f));   // roof, open over x 6..8
            Box(new Vector3(9f, 5.25f, 0f), new Vector3(2f, 0.5f, 20f));
            var marker = new GameObject("MK_FirstTripod");
            marker.transform.SetParent(new GameObject("BayonneMap").transform, false);
            marker.transform.position = new Vector3(35f, 0f, -25f);
            UnityEngine.Random.InitState(7);
            Probe.Chance = 1f;                                               // every check may start one
            Set("Movie Effects", "Probe Searches Buildings You Hide In", enabled);
            Assert.True(Host.Press("Tripod Invasion/Start Full Sequence"));
            Host.Run(360);
            Vector3 g = Main.ActiveTripods.Single().GroundPosition;
            Assert.InRange(new Vector2(g.x - 35f, g.z + 25f).magnitude, 0f, 5f);
            bool probed = false;
            for (int s = 0; s < 90 && !probed; s++) { Host.Run(60); probed = Live("TripodProbe") != null; }
            Set("Movie Effects", "Probe Searches Buildings You Hide In", true);
            Probe.Chance = 0.45f;
            Assert.Equal(enabled, probed);
        }
            // The B-2's bomb throws the loose props near its blast, unless the setting is off (the
        // first 20 s: later the heat ray's own push, which this setting leaves alone, joins in).
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Blasts_push_props_only_while_the_setting_is_on(bool push)
        {
            var marker = new GameObject("MK_FirstTripod");
            marker.transform.SetParent(new GameObject("BayonneMap").transform, false);
            marker.transform.position = new Vector3(0f, 0f, 150f);
            Set("Settings", "Props Pushed By Blasts", push);
            Assert.True(Host.Press("Tripod Invasion/Start Full Sequence"));
            Host.Run(360);
            var crates = Enumerable.Range(1, 25).Select(i =>
            {
                var c = new GameObject("Crate").AddComponent<BoxCollider>();
                c.transform.position = new Vector3(3f, 0.5f, i * 6f);   // a row from the player to the tripod
                var r = c.gameObject.AddComponent<Rigidbody>(); r.useGravity = false; return r;
            }).ToList();
            Assert.True(Host.Press("Tripod Invasion/CALL AIRSTRIKE/B-2 Spirit (heavy bomb)"));
            float fastest = 0f;
            for (int s = 0; s < 20; s++) { Host.Run(60); fastest = Math.Max(fastest, crates.Max(r => new Vector2(r.velocity.x, r.velocity.z).magnitude)); }
            Set("Settings", "Props Pushed By Blasts", true);
            Assert.Equal(push, fastest > 1f);
        }

        // A heat ray sweeping the ground in a running invasion (its hit points fed to the mod's
        // own impact hook, as the tripod's beam does each frame): lasting fires with ash and
        // embers, and now and then red weed that grows; each absent while its toggle is off.
        [Theory]
        [InlineData("Red Weed")]
        [InlineData("Ash, Embers & Fires")]
        public void Heat_ray_hits_leave_red_weed_and_fires_only_while_their_toggle_is_on(string toggle)
        {
            float Run(bool on)
            {
                Set("Movie Effects", toggle, on);
                Assert.True(Host.Press("Tripod Invasion/Spawn Tripod Now"));
                Host.Run(30);
                UnityEngine.Random.InitState(11);
                for (int patch = 0; patch < 16; patch++)                    // a new 8 m patch every 10 frames
                    for (int f = 0; f < 10; f++)
                    {
                        MovieFX.OnHeatRayImpact(new Vector3(patch * 8f - 60f, 0f, 40f), Vector3.up, 1f, 1f / 60f);
                        Host.Frame();
                    }
                Host.Run(120);                                              // the beam's own bursts have died down
                float seen = toggle == "Red Weed"
                    ? Engine.LiveObjects.Where(g => g.name == "RedWeed").Sum(g => g.transform.localScale.x - 0.05f)   // grown past the seed
                    : Particles("MovieFX_Flame") + Particles("MovieFX_Ash");  // flames only come from the fires
                Assert.True(Host.Press("Tripod Invasion/Stop & Clear All"));
                Host.Run(1);
                return seen;
            }
            float off = Run(false), on = Run(true);
            Set("Movie Effects", toggle, true);
            Assert.Equal(0f, off);
            Assert.True(on > 0f);
        }
    }
}
