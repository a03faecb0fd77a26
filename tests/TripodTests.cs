/*
 * Scenario tests for the invasion, run frame by frame through the test host and its menu paths.
 * Each test changes static tunables on Main and TripodBuilder, so the constructor captures them
 * into fields and Dispose writes them back before the inherited Dispose runs. SpawnNow, RunUntil
 * and Slider are shared helpers. SpawnNow reports a refused spawn as null, RunUntil turns
 * "eventually" into a bounded frame loop, and Slider reaches entries whose names hold a '/'.
 */
using System;
using System.Linq;
using BoneLib.BoneMenu;
using Tripod_invasion.Example;
using UnityEngine;
using Xunit;

namespace Tripod_invasion.Tests
{
    public class TripodTests : HostTest, IDisposable
    {
        // The tunables are statics: the tests put back what they change.
        private readonly float _interval = Main.SpawnCheckInterval, _fightBack = Main.FightBackDelay,
            _min = Main.SpawnMinDistance, _max = Main.SpawnMaxDistance, _uber = Main.UberpodChance, _fog = TripodBuilder.FogClarity;
        private readonly bool _hoodLights = TripodBuilder.HoodLightsEnabled, _black = TripodBuilder.BlackHull;

        /// <summary>
        /// Besides the captured values, this resets MaxActiveTripods to 0, turns shields on and
        /// sets Difficulty to Movie. That preset moves the sliders back, as the difficulty test
        /// shows with health 3500 and heat ray 42.
        /// </summary>
        void IDisposable.Dispose()
        {
            Main.SpawnCheckInterval = _interval; Main.FightBackDelay = _fightBack;
            Main.SpawnMinDistance = _min; Main.SpawnMaxDistance = _max; Main.UberpodChance = _uber;
            Main.MaxActiveTripods = 0; Main.ShieldEnabled = true;
            Host.Set("Tripod Invasion/Difficulty", "Movie");
            TripodBuilder.FogClarity = _fog; TripodBuilder.HoodLightsEnabled = _hoodLights; TripodBuilder.BlackHull = _black;
            Dispose();
        }

        // Host.Find splits paths on '/', so entries named with a '/' are looked up on their page.
        private static IntElement Slider(string page, string name) =>
            (IntElement)Page.Root.SubPages.Single(p => p.Name == "Tripod Invasion").SubPages.Single(p => p.Name == page).Elements.Single(e => e.Name == name);

        /// <summary>
        /// done is checked before each frame, so a condition already true costs no frames. The
        /// final assert fails the test if maxFrames pass without it. done runs once per frame, so
        /// any side effect inside it repeats, as the nuke test relies on.
        /// </summary>
        private void RunUntil(Func<bool> done, int maxFrames)
        {
            for (int i = 0; i < maxFrames && !done(); i++) Host.Frame();
            Assert.True(done());
        }

        /// <summary>
        /// The new tripod is taken as the last list entry. Null means the count did not grow, as
        /// when Max Tripods refuses the spawn, yet the press itself must still succeed.
        /// </summary>
        private static TripodController SpawnNow()
        {
            int n = Main.ActiveTripods.Count;
            Assert.True(Host.Press("Tripod Invasion/Spawn Tripod Now"));
            return Main.ActiveTripods.Count > n ? Main.ActiveTripods[^1] : null;
        }

        [Fact]
        public void Full_sequence_storms_raises_a_tripod_then_the_military_and_more_tripods_come()
        {
            // Short delays bring the military and the second tripod inside the frame budgets run
            // below.
            Main.FightBackDelay = 2f;
            Main.SpawnCheckInterval = 12f;
            Assert.True(Host.Press("Tripod Invasion/Start Full Sequence"));
            Assert.True(Main.InvasionActive);
            Host.Run(60);
            Assert.NotEmpty(Main.ActiveLightning);
            Assert.Empty(Main.ActiveTripods);

            RunUntil(() => Main.ActiveTripods.Count > 0, 60 * 10);   // it rises after the last bolt
            // Each bolt of the full sequence leaves one object named BoltScorch, so their count
            // equals FullSequenceBolts.
            Assert.Equal(Main.FullSequenceBolts, UnityEngine.Object.FindObjectsOfType<Transform>().Count(t => t.gameObject.name == "BoltScorch"));
            var first = Assert.Single(Main.ActiveTripods);
            Assert.Empty(Main.ActiveMilitary);
            Host.Run(60 * 3);                               // the countdown
            Assert.Contains(Main.ActiveMilitary, m => m != null && m.LockedTripod == first);

            Host.Run(60 * 20);                              // periodic check + its 6.7 s storm
            // The periodic check has added at least one more living tripod.
            Assert.True(Main.CountAliveTripods() >= 2);

            // Started again far off the map, it finds no ground; the running invasion goes on.
            Host.Move(new Vector3(20000f, 0f, 20000f));
            Assert.True(Host.Press("Tripod Invasion/Start Full Sequence"));
            Assert.True(Main.InvasionActive);
        }

        [Fact]
        public void Spawned_tripod_walks_hunts_and_burns_the_player()
        {
            // A narrow ring from 90 to 110. The lower bound of 90 × 0.95 − 1 = 84.5 lets a spawn
            // land up to 5% inside the minimum.
            Main.SpawnMinDistance = 90f; Main.SpawnMaxDistance = 110f;
            // High damage makes the player's health drop soon after the first attack.
            Slider("Settings", "Heat Ray Damage / sec").SetValue(150);
            var t = SpawnNow();
            Assert.NotNull(t);
            Vector3 start = t.GroundPosition;
            float d = new Vector2(start.x, start.z).magnitude;
            Assert.InRange(d, 90f * 0.95f - 1f, 110f + 1f);

            var health = BoneLib.Player.RigManager.health;
            bool attacked = false, walked = false;
            // The cap is 7200 frames. walked and attacked latch once seen in any frame, and the
            // loop ends early only when an attack has been seen and health has dropped.
            for (int i = 0; i < 60 * 120 && !(attacked && health.curr_Health < health.max_Health); i++)
            {
                Host.Frame();
                walked |= t.State == AIState.Walking;
                attacked |= t.State == AIState.Attacking;
            }
            Assert.True(walked);
            // The tripod must have left its spawn point by more than 5 units.
            Assert.True(Vector3.Distance(start, t.GroundPosition) > 5f);
            Assert.True(attacked);
            Assert.True(health.curr_Health < health.max_Health);
        }

        [Fact]
        public void Uberpod_is_rolled_only_when_another_tripod_is_alive()
        {
            // With chance 1 every roll succeeds. a spawns with no tripod alive, so no roll happens
            // and it stays a Tripod; b rolls and becomes an Uberpod.
            Main.UberpodChance = 1f;
            var a = SpawnNow();
            var b = SpawnNow();
            Assert.Equal(PodKind.Tripod, a.Parts.Kind);
            Assert.Equal(PodKind.Uberpod, b.Parts.Kind);
            Host.Run(60);
            Assert.All(Main.ActiveTripods, t => Assert.False(t.IsDead));
        }

        [Fact]
        public void Shields_toggle_on_every_living_tripod_and_max_tripods_refuses_spawns()
        {
            // With a limit of 2, the third press is refused and SpawnNow returns null.
            Assert.True(Host.Set("Tripod Invasion/Max Tripods (0 = no limit)", "2"));
            SpawnNow(); SpawnNow();
            Assert.Null(SpawnNow());
            Assert.Equal(2, Main.ActiveTripods.Count);

            // Turning shields off is checked on ShieldEnabledNow, and turning them on again is
            // checked on ShieldActive, for every tripod in the list.
            Assert.True(Host.Set("Tripod Invasion/Energy Shields", "off"));
            Assert.All(Main.ActiveTripods, t => Assert.False(t.ShieldEnabledNow));
            Assert.True(Host.Set("Tripod Invasion/Energy Shields", "on"));
            Assert.All(Main.ActiveTripods, t => Assert.True(t.ShieldActive));

            Main.ActiveTripods[0].TakeDamage(1e6f, true);   // a dead tripod no longer counts
            Assert.NotNull(SpawnNow());
        }

        [Fact]
        public void Difficulty_presets_move_the_sliders_and_sliders_tune_new_tripods()
        {
            // Nightmare sets health 6000, heat ray 90 and shield strength 2400, both in Main and
            // on the sliders.
            Assert.True(Host.Set("Tripod Invasion/Difficulty", "Nightmare"));
            Assert.Equal(6000f, Main.TripodHealth);
            Assert.Equal(6000, ((IntElement)Host.Find("Tripod Invasion/Settings/Tripod Health")).Value);
            Assert.Equal(90, Slider("Settings", "Heat Ray Damage / sec").Value);
            Assert.Equal(2400, ((IntElement)Host.Find("Tripod Invasion/Combat/Shield Strength")).Value);
            var old = SpawnNow();

            Assert.True(Host.Set("Tripod Invasion/Settings/Tripod Health", "1500"));
            Assert.True(Host.Set("Tripod Invasion/Combat/Shield Strength", "800"));
            var fresh = SpawnNow();
            // Health is fixed at spawn, so old keeps 6000 and fresh gets 1500. ShieldCapacity is a
            // static on TripodController, so the 800 applies to all tripods.
            Assert.Equal(6000f, old.MaxHealth);
            Assert.Equal(1500f, fresh.MaxHealth);
            Assert.Equal(800f, TripodController.ShieldCapacity);

            Assert.True(Host.Set("Tripod Invasion/Difficulty", "Movie"));
            Assert.Equal(3500f, Main.TripodHealth);
            Assert.Equal(42f, Main.HeatRayDamagePerSec);
        }

        [Fact]
        public void Killing_tripods_counts_and_unlocks_the_nuke_button()
        {
            // One kill per pass up to KillsForNuke, and the nuke button must stay hidden before
            // each one.
            for (int i = 0; i < Main.KillsForNuke; i++)
            {
                Assert.Null(Host.Find("Tripod Invasion/THE LAST RESORT (B-52 Nuke)"));
                var t = SpawnNow();
                // The eye hitbox is looked up only after two frames have run.
                Host.Run(2);
                var eye = TripodHitbox.All.Single(h => h.Controller == t && h.Zone == HitZone.Eye);
                // A light 500 round on the eye returns 0 while the shield is up.
                Assert.Equal(0f, TripodHitbox.HitCollider(eye.Col, 500f, eye.transform.position, Vector3.up, heavy: false));
                Assert.Equal(t.MaxHealth, t.Health);            // the shield takes a light round
                // Heavy 1000 rounds are fired once per frame inside done until the tripod dies,
                // within 10 frames.
                RunUntil(() => { TripodHitbox.HitCollider(eye.Col, 1000f, eye.transform.position, Vector3.up, heavy: true); return t.IsDead; }, 10);
                RunUntil(() => Main.TripodKills == i + 1, 60 * 20);   // counted when the wreck hits the ground
            }
            Assert.Equal(Main.KillsForNuke, Main.TripodKills);
            Assert.Equal(0, Main.CountAliveTripods());
            Assert.NotNull(Host.Find("Tripod Invasion/THE LAST RESORT (B-52 Nuke)"));
        }

        [Fact]
        public void Stop_scene_load_and_shutdown_clear_every_tripod_and_effect()
        {
            // Fills every registry: an active storm with lightning, a tripod with hitboxes, and at
            // least one scorch mark.
            void Fill()
            {
                Assert.True(Host.Press("Tripod Invasion/Start Full Sequence"));
                SpawnNow();
                Host.Run(60);                               // the first bolt strikes at 0.7 s
                Assert.NotEmpty(Main.ActiveLightning);
                Assert.NotEmpty(TripodHitbox.All);
                Assert.Contains(UnityEngine.Object.FindObjectsOfType<Transform>(), t => t.name == "BoltScorch");
            }
            // After two frames no tripods, lightning, military, hitboxes, controllers, Bolt*
            // objects or storm object may remain, and the invasion flag must be off.
            void AssertClear()
            {
                Host.Run(2);
                Assert.Empty(Main.ActiveTripods); Assert.Empty(Main.ActiveLightning); Assert.Empty(Main.ActiveMilitary);
                Assert.Empty(TripodHitbox.All);
                Assert.False(Main.InvasionActive);
                Assert.Empty(UnityEngine.Object.FindObjectsOfType<TripodController>());
                Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<Transform>(), t => t.name.StartsWith("Bolt") || t.name == "TripodLightningStorm");
            }
            // The same fill is cleared three ways: the stop button, a scene load and mod shutdown.
            // Each fill starts from the previous clear state.
            Fill(); Assert.True(Host.Press("Tripod Invasion/Stop & Clear All")); AssertClear();
            Fill(); Host.LoadScene("Other", 2); AssertClear();
            Fill(); Host.Mod.OnDeinitializeMelon(); AssertClear();
        }

        [Fact]
        public void Movie_effects_hood_lights_fog_clarity_and_black_hull()
        {
            // The hood-light option affects only new tripods, so each setting is checked on a
            // fresh spawn.
            Assert.True(Host.Set("Tripod Invasion/Movie Effects/Extra Hood Lights (new Tripods)", "off"));
            Assert.Empty(SpawnNow().Parts.HoodLights);
            Assert.True(Host.Set("Tripod Invasion/Movie Effects/Extra Hood Lights (new Tripods)", "on"));
            var lit = SpawnNow();
            Assert.NotEmpty(lit.Parts.HoodLights);
            // The lights sit on the hood's surface.
            Bounds hood = lit.Parts.MainHood.GetComponentInChildren<MeshRenderer>().bounds;
            // One unit of slack lets light centres sitting on the surface still count as inside.
            hood.Expand(1f);
            Assert.All(lit.Parts.HoodLights, l => Assert.True(hood.Contains(l.R.bounds.center), l.R.bounds + " off " + hood));

            // Inactive renderers are included through the true argument.
            var clear = lit.GetComponentsInChildren<Renderer>(true).Where(r => r.gameObject.name == "FogClear").ToList();
            Assert.NotEmpty(clear);
            Assert.True(Host.Set("Tripod Invasion/Movie Effects/Tripod Clear In Fog", "0.2"));
            // The clarity is applied at once to an existing tripod, as alpha 0.2 to three
            // decimals.
            Assert.All(clear, r => Assert.Equal(0.2f, r.sharedMaterial.color.a, 3));

            // The first hood renderer that is not FogClear gives the hull material. Its colour is
            // read after each toggle.
            var hull = lit.Parts.MainHood.GetComponentsInChildren<Renderer>(true).First(r => r.gameObject.name != "FogClear").sharedMaterial;
            Assert.True(Host.Set("Tripod Invasion/Movie Effects/Black Tripod", "off"));
            Color normal = hull.color;
            Assert.True(Host.Set("Tripod Invasion/Movie Effects/Black Tripod", "on"));
            // Black hull scales the normal red channel by BlackHullShade.
            Assert.Equal(normal.r * TripodBuilder.BlackHullShade, hull.color.r, 3);
        }
    }
}
