/*
 * Checks how the player's guns hurt a tripod and how a tripod hurts players. SpawnUnshielded turns
 * shields off, spawns one tripod and waits until its hood has risen into view. Hood finds that
 * hitbox in the static TripodHitbox.All list. GunAimedAtHood builds a gun whose muzzle faces the
 * hood's centre. The last test restarts the mod with LabFusion as session host and adds a second
 * player rig, so that two heads become targets.
 */
using System.Linq;
using Il2CppSLZ.Marrow;
using Tripod_invasion.Example;
using UnityEngine;
using Xunit;

namespace Tripod_invasion.Tests
{
    public class GunTests : HostTest
    {
        private TripodController SpawnUnshielded()
        {
            Host.Set("Tripod Invasion/Energy Shields", "off");
            Host.Press("Tripod Invasion/Spawn Tripod Now");
            TripodController t = Assert.Single(Main.ActiveTripods);
            // it rises out of the ground: wait until its hood is in sight
            for (int f = 0; f < 3000 && Hood(t).Col.bounds.center.y < 10f; f += 60) Host.Run(60);
            return t;
        }

        private static TripodHitbox Hood(TripodController t) =>
            TripodHitbox.All.First(h => h.Controller == t && h.Zone == HitZone.Hood);

        // The player's gun at the muzzle position given, aimed at the tripod's hood.
        private static Gun GunAimedAtHood(TripodController t, Vector3 muzzle)
        {
            var gun = new GameObject("Gun").AddComponent<Gun>();
            gun.firePointTransform = new GameObject("Muzzle").transform;
            gun.firePointTransform.position = muzzle;
            // LookAt turns the muzzle's forward axis toward the centre of the hood collider's
            // bounds.
            gun.firePointTransform.LookAt(Hood(t).Col.bounds.center);
            return gun;
        }

        [Fact]
        public void My_guns_hit_the_tripod_takes_bullet_damage_when_on_and_nothing_when_off()
        {
            // With bullet damage at 40, one hood hit must lower health by exactly 40, checked to 3
            // decimals.
            Host.Set("Tripod Invasion/Combat/Bullet Damage", "40");
            Assert.False(Host.Fire("Hood", out _, out _));   // no tripod yet
            TripodController t = SpawnUnshielded();
            Assert.False(Host.Fire("Nose", out _, out _));

            // the host's gun, in the player's right hand, aimed at the hood
            Assert.True(Host.Fire("Hood", out float before, out float after));
            Assert.Equal(before - 40f, after, 3);

            Host.Set("Tripod Invasion/Combat/My Guns Hit The Tripod", "off");
            Host.Run(2);
            Assert.True(Host.Fire("Hood", out _, out _));
            // The shot still registers, but health stays where the first hit left it.
            Assert.Equal(before - 40f, t.Health, 3);
        }

        [Fact]
        public void A_gun_far_from_the_players_head_does_not_hurt_the_tripod()
        {
            TripodController t = SpawnUnshielded();
            // The muzzle sits 10 m along x, which this test treats as far from the player's head.
            Gun gun = GunAimedAtHood(t, new Vector3(10f, 1.5f, 0f));
            float before = t.Health;
            gun.Fire();
            Assert.Equal(before, t.Health);
        }
    
        [Fact]
        public void The_heat_ray_hurts_the_player_the_tripod_targets()
        {
            RigManager rig = BoneLib.Player.RigManager;
            TripodController t = SpawnUnshielded();
            // the player stands 80 m ahead of it, in its sight
            rig.Teleport(t.GroundPosition + t.Forward * 80f, true);
            // Health is polled once a second for up to 100 s until the heat ray has taken any from
            // the player.
            for (int f = 0; f < 6000 && rig.health.curr_Health >= rig.health.max_Health; f += 60) Host.Run(60);
            Assert.True(rig.health.curr_Health < rig.health.max_Health);
        }

        [Fact]
        public void In_a_session_the_other_players_in_the_scene_are_targets_too()
        {
            Host.Mod.OnDeinitializeMelon();
            Host.Start(UserData, fusion: true);
            LabFusion.Network.NetworkInfo.StartSession(isHost: true);
            // A second rig at (50, 0, 0), built without a camera, plays the other player in the
            // scene.
            RigManager.Build(new Vector3(50f, 0f, 0f), withCamera: false);
            var heads = new System.Collections.Generic.List<Vector3>();
            try
            {
                // the other players are looked up once a second
                for (int f = 0; f < 20000 && PlayerTargets.Get(heads) < 2; f += 60) Host.Run(60);
                Assert.Equal(2, heads.Count);
                // The built rig's head is expected 1.7 m above its origin, within 0.1 m.
                Assert.Contains(heads, h => (h - new Vector3(50f, 1.7f, 0f)).sqrMagnitude < 0.01f);
            }
            finally { LabFusion.Network.NetworkInfo.EndSession(); }
        }
    }
}
