using System.IO;
using System.Linq;
using Tripod_invasion.Example;
using UnityEngine;
using Xunit;

namespace Tripod_invasion.Tests
{
    public class MilitaryTests : HostTest
    {
        static int Live(string name) => Engine.LiveObjects.Count(g => g.name == name);

        TripodController SpawnTripod()
        {
            Assert.True(Host.Set("Tripod Invasion/Energy Shields", "off"));
            Assert.True(Host.Press("Tripod Invasion/Spawn Tripod Now"));
            Host.Run(30);
            return Assert.Single(Main.ActiveTripods);
        }

        [Fact]
        public void Fight_back_sends_the_forces_set_on_the_combat_page_and_damages_the_tripod()
        {
            Assert.True(Host.Set("Tripod Invasion/Combat/AH-60 Helicopters (missiles)", "1"));
            Assert.True(Host.Set("Tripod Invasion/Combat/UH-60 Black Hawks (miniguns)", "2"));
            Assert.True(Host.Set("Tripod Invasion/Combat/Javelin Teams", "3"));
            var t = SpawnTripod();
            float before = t.Health;

            Assert.True(Host.Press("Tripod Invasion/Fight Back (Military Assault)"));
            var m = Assert.Single(Main.ActiveMilitary);
            Assert.Same(t, m.LockedTripod);
            Host.Run(900);
            Assert.Equal(1, Live("Mil_AH60"));
            Assert.Equal(2, Live("Mil_UH60"));
            Assert.Equal(3, Live("MilJavelinTeam"));
            Assert.True(Live("MilTank") > 0);
            Assert.True(t.Health < before, "health " + t.Health + " / " + before);

            // A second press on the same tripod does not stack a second attack.
            Host.Press("Tripod Invasion/Fight Back (Military Assault)");
            Assert.Single(Main.ActiveMilitary);
        }
    }
}
