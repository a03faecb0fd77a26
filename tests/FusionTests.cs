/*
 * Checks the mod's multiplayer sync, with and without LabFusion loaded. Restart shuts the mod down
 * and starts it again, capturing what it logs. HostSpawns then opens a session as host and spawns
 * one unshielded tripod. Sent reads back every relayed message as TripodNetData and keeps those of
 * one kind. The client test records the host's messages during a tripod's life, holds back the
 * death messages, starts a client, and only then hands those messages to the handler.
 */
using System;
using System.IO;
using System.Linq;
using LabFusion.Network;
using LabFusion.SDK.Modules;
using Tripod_invasion.Example;
using UnityEngine;
using Xunit;

namespace Tripod_invasion.Tests
{
    public class FusionTests : HostTest
    {
        // Starts the mod again, with or without the LabFusion stand-in; returns what it logged.
        private string Restart(bool fusion)
        {
            // The running mod is shut down first so that Host.Start sets it up again from scratch
            // with the chosen fusion flag.
            Host.Mod.OnDeinitializeMelon();
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            // Only Start's output is captured; the finally block puts the previous writer back
            // even if Start throws.
            try { Host.Start(UserData, fusion); }
            finally { Console.SetOut(console); }
            return log.ToString();
        }

        /// <summary>
        /// Every entry in MessageRelay.Sent is decoded as TripodNetData, so the result keeps the
        /// order of sending; kind is compared against the NetSync.K constants.
        /// </summary>
        private static TripodNetData[] Sent(byte kind) =>
            MessageRelay.Sent.Select(m => m.ReadData<TripodNetData>()).Where(d => d.Kind == kind).ToArray();

        private static TripodController HostSpawns()
        {
            NetworkInfo.StartSession(isHost: true);
            Host.Set("Tripod Invasion/Energy Shields", "off");
            Host.Press("Tripod Invasion/Spawn Tripod Now");
            // The results of Host.Set and Host.Press are not checked here; Assert.Single fails the
            // test unless exactly one tripod is active.
            return Assert.Single(Main.ActiveTripods);
        }

        [Fact]
        public void Without_LabFusion_the_game_stays_single_player()
        {
            string log = Restart(fusion: false);
            Assert.DoesNotContain(ModuleManager.LoadedModules, m => m is TripodFusionModule);
            Assert.DoesNotContain("[TripodNet]", log);
            Assert.Contains("LabFusion not loaded: the invasion is single-player.", log);

            // even with a session running, nothing goes out and the tripod is the game's own
            TripodController t = HostSpawns();
            Host.Run(60);
            // The session from HostSpawns is running, yet NetSync reports no server, so the tripod
            // stays a local one.
            Assert.False(NetSync.InServer);
            Assert.False(t.IsPuppet);
            Assert.Empty(MessageRelay.Sent);
        }

        [Fact]
        public void With_LabFusion_the_module_registers_and_the_host_sends_spawn_states_and_death()
        {
            string log = Restart(fusion: true);
            Assert.Contains(ModuleManager.LoadedModules, m => m is TripodFusionModule);
            Assert.Contains("[TripodNet] LabFusion module registered", log);

            TripodController t = HostSpawns();
            Host.Run(60);
            TripodNetData spawn = Sent(NetSync.KSpawn).First();
            Assert.Equal(t.NetId, spawn.Id);
            // F[0] carries the ground x and F[4] the maximum health, each compared to 3 decimal
            // places.
            Assert.Equal(t.GroundPosition.x, spawn.F[0], 3);
            Assert.Equal(t.MaxHealth, spawn.F[4], 3);
            Assert.Contains(Sent(NetSync.KState), d => d.Id == t.NetId && d.Count == 31);

            t.TakeDamage(t.Health + 1f, true);
            Assert.True(t.IsDead);
            Assert.Equal(t.NetId, Assert.Single(Sent(NetSync.KDeath)).Id);
        }

        [Fact]
        public void A_client_builds_the_hosts_tripod_and_follows_it_frame_by_frame()
        {
            Restart(fusion: true);
            TripodController host = HostSpawns();
            Vector3 spawn = host.GroundPosition;
            // 1800 frames is 30 s at 60 frames a second, long enough for the tripod to walk more
            // than 5 m from its spawn.
            Host.Run(1800);
            host.TakeDamage(300f, true);
            Host.Run(30);
            int id = host.NetId;
            Vector3 at = host.GroundPosition;
            float health = host.Health;
            Assert.True((at - spawn).magnitude > 5f);
            int life = MessageRelay.Sent.Count;
            host.TakeDamage(host.Health + 1f, true);
            var death = MessageRelay.Sent.Skip(life).ToList();
            // The death messages are cut from Sent, so StartClient builds the copy only from what
            // was sent while the tripod lived.
            MessageRelay.Sent.RemoveRange(life, death.Count);

            Host.StartClient();
            TripodController copy = Assert.Single(Main.ActiveTripods);
            Assert.True(copy.IsPuppet);
            Assert.Equal(id, copy.NetId);
            Assert.True((copy.GroundPosition - at).magnitude < 1f);
            Assert.Equal(health, copy.Health, 3);

            // Replaying the held-back messages through the registered handler should kill the
            // puppet.
            death.ForEach(ModuleMessageManager.GetHandler<TripodNetMessage>().Handle);
            Assert.True(copy.IsDead);
        }
    }
}
