/*
 * Drives the mod through the test host to check that start-up builds the "Tripod Invasion"
 * BoneMenu page with its five subpages and spawn button. It also checks that one spawn press gives
 * a single living tripod near the spawn ring, and that Stop & Clear All then empties the list.
 */
using System.Linq;
using BoneLib.BoneMenu;
using Tripod_invasion.Example;
using UnityEngine;
using Xunit;

namespace Tripod_invasion.Tests
{
    public class StartTests : HostTest
    {
        [Fact]
        public void Start_builds_the_menu_pages()
        {
            var main = Page.Root.SubPages.Single(p => p.Name == "Tripod Invasion");
            foreach (var name in new[] { "CALL RESCUE", "DAY / NIGHT", "Movie Effects", "Combat", "Settings" })
                Assert.Contains(main.SubPages, p => p.Name == name);
            Assert.NotNull(Host.Find("Tripod Invasion/Spawn Tripod Now"));
        }

        [Fact]
        public void Spawn_tripod_builds_one_on_the_horizon_that_keeps_running()
        {
            Assert.True(Host.Press("Tripod Invasion/Spawn Tripod Now"));
            Host.Run(120);
            var t = Assert.Single(Main.ActiveTripods);
            Vector3 g = t.GroundPosition;
            float d = new Vector2(g.x, g.z).magnitude;
            // Distance is measured on the ground plane with y dropped, and the band is widened by
            // 60 past each configured limit to allow for drift over the 120 frames.
            Assert.InRange(d, Main.SpawnMinDistance - 60f, Main.SpawnMaxDistance + 60f);
            Assert.False(t.IsDead);

            Assert.True(Host.Press("Tripod Invasion/Stop & Clear All"));
            Host.Run(2);
            Assert.Empty(Main.ActiveTripods);
        }
    }
}
