using System;
using System.Linq;
using System.Threading.Tasks;
using Seldevel.Controller;
using Xunit;

namespace Tests.Engine
{
    /// <summary>
    /// Summaries and squads of the engine as the start builds it (sessions in memory only).
    /// </summary>
    [Collection("ICMP")]
    public class SummaryTests : IDisposable
    {
        readonly Daemon.Engine engine = new Daemon.Engine(line => { });

        public void Dispose() => engine.Dispose();

        IPingServer Server => (IPingServer)engine.Find("engine");

        [Fact]
        public async Task AllTargetsSummaryHoldsTheLoadedTargets()
        {
            var id = await Server.CreateNewTraceAsync("127.0.0.1", System.Net.IPAddress.Loopback, null, null, TimeSpan.FromSeconds(1), null, false);
            using (var summary = Server.GetAllTargetsSummary())
            {
                Assert.True(summary.IsAllTargets);
                Assert.Equal(id, Assert.Single(summary.Hosts).CollectorID);
                using (var found = Server.FindSummaryByUniqueID(summary.UniqueID))
                    Assert.Equal(id, Assert.Single(found.Hosts).CollectorID);
            }
            Server.CloseCollector(id);
            using (var summary = Server.GetAllTargetsSummary())
                Assert.Empty(summary.Hosts);
        }
    }
}
