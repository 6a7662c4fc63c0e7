using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using CoreLib;
using Seldevel.PacketGenerator;
using Xunit;

namespace Tests.CoreLib
{
    /// <summary>
    /// The trace scheduler with the ICMP generator (raw sockets: run as root), on 127.0.0.1.
    /// </summary>
    [Collection("ICMP")]
    public class SchedulerTests
    {
        [Fact]
        public void ATraceStartsAtItsTimeAndItsEchoReachesTheCollector()
        {
            if (!PluginInvoker.GeneratorInfos.Any(i => i.ID == MenuItemConverter.keywordsInitialized))
                PluginInvoker.GeneratorInfos.Insert(0, new PacketGenInfo { ID = MenuItemConverter.keywordsInitialized, CreateGenerator = i => new MenuItemConverter(), CreateSettings = i => new ToolboxType() });
            var invoker = new PluginInvoker(() => { }, null);
            try
            {
                var replies = new BlockingCollection<PacketInformation>();
                invoker.RegisterCollector("c1", new StoreFactory { PacketResponseCallback = replies.Add, EngineContextExceptionCallback = e => { } });
                var due = DateTime.Now.AddMilliseconds(700);
                var started = new BlockingCollection<DateTime>();
                invoker.ScheduleTrace(new ActivatorList
                {
                    CollectorID = "c1",
                    When = due.Ticks,
                    TraceInterval = TimeSpan.FromSeconds(1),
                    Callback = (minInterval, isStart, threshold) =>
                    {
                        started.Add(DateTime.Now);
                        invoker.QueuePackets(new PacketInformation("c1", DateTime.UtcNow, IPAddress.Loopback, MenuItemConverter.keywordsInitialized, 1, 64, TimeSpan.FromSeconds(2), TimeSpan.Zero, 0, null, true, null) { GeneratorSettings = new ToolboxType() });
                    }
                });
                Assert.True(started.TryTake(out var start, 5000));
                Assert.True(start >= due.AddMilliseconds(-20));
                Assert.True(replies.TryTake(out var reply, 5000));
                Assert.Equal(IPAddress.Loopback, reply.ReplyAddress);
            }
            finally
            {
                invoker.Dispose();
            }
        }

        [Fact]
        public void APacketOfAnUnknownGeneratorIsReportedAndLaterPacketsStillGoOut()
        {
            var id = "sched-" + Guid.NewGuid().ToString("N");
            var site = new SelectionSite();
            PluginInvoker.GeneratorInfos.Add(new PacketGenInfo { ID = id, CreateGenerator = i => site, CreateSettings = i => new ConditionSerializer() });
            var invoker = new PluginInvoker(() => { }, null);
            try
            {
                var errors = new BlockingCollection<Exception>();
                invoker.UnhandledException += errors.Add;
                invoker.QueuePackets(new PacketInformation("c1", DateTime.UtcNow, IPAddress.Loopback, "no-such-generator", 1, 64, TimeSpan.FromSeconds(2), TimeSpan.Zero, 0, null, true, null) { GeneratorSettings = new ConditionSerializer() });
                Assert.True(errors.TryTake(out _, 5000));
                invoker.QueuePackets(new PacketInformation("c1", DateTime.UtcNow, IPAddress.Loopback, id, 1, 64, TimeSpan.FromSeconds(2), TimeSpan.Zero, 0, null, true, null) { GeneratorSettings = new ConditionSerializer() });
                Assert.True(site.PacketSentSignal.WaitOne(5000));
            }
            finally
            {
                invoker.Dispose();
                PluginInvoker.GeneratorInfos.RemoveAll(i => i.ID == id);
            }
        }
    }
}
