using System;
using System.IO;
using Tripod_invasion.Example;
using Xunit;

// The mod keeps its state in statics, like the game does: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tripod_invasion.Tests
{
    /// <summary>Starts the mod through the example host on an empty UserData folder of its own.</summary>
    public abstract class HostTest : IDisposable
    {
        protected readonly Host Host = new Host();
        protected readonly string UserData = Path.Combine(Path.GetTempPath(), "tripod-test-" + Guid.NewGuid().ToString("N"));

        protected HostTest()
        {
            Directory.CreateDirectory(UserData);
            Host.Start(UserData);
        }

        public void Dispose()
        {
            Host.Mod.OnDeinitializeMelon();
            // The mod offers the nuke button once per process; the next test's fresh menu must be able to get it again.
            typeof(Main).GetField("_nukeMenuAdded", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
            try { Directory.Delete(UserData, true); } catch (IOException) { }
        }
    }
}
