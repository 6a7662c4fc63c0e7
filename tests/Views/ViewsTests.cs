using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using CoreLib;
using Seldevel.Common;
using Seldevel.Controller;
using Seldevel.Licensing;
using Seldevel.Model;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.Views
{
    /// <summary>
    /// An interface answered by a table of member names; other members return defaults.
    /// </summary>
    public class Fake : DispatchProxy
    {
        Dictionary<string, Func<object[], object>> answers;

        public static T Of<T>(Dictionary<string, Func<object[], object>> answers = null)
        {
            var fake = Create<T, Fake>();
            ((Fake)(object)fake).answers = answers ?? new Dictionary<string, Func<object[], object>>();
            return fake;
        }

        protected override object Invoke(MethodInfo method, object[] args)
        {
            var type = method.ReturnType;
            object value = answers.TryGetValue(method.Name, out var answer) ? answer(args) : null;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
                return typeof(Task).GetMethod("FromResult").MakeGenericMethod(type.GetGenericArguments()[0]).Invoke(null, new[] { value });
            if (type == typeof(Task))
                return Task.CompletedTask;
            return value ?? (type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null);
        }
    }

    /// <summary>
    /// The view jobs through TraceViews (what the start calls) over engine stand-ins: collectors
    /// with three hops whose average latency is 10 ms times the hop, and a summary of two targets.
    /// </summary>
    public class ViewsTests
    {
        static readonly DateTime End = new DateTime(2026, 12, 13, 12, 0, 0, DateTimeKind.Utc);
        static readonly TimeSpan Hour = TimeSpan.FromHours(1);
        readonly Dictionary<string, ICollector> collectors = new Dictionary<string, ICollector>();
        readonly TraceViews views;

        public ViewsTests()
        {
            Collector("c1", "10.0.0.");
            Collector("c2", "10.0.1.");
            var summary = Fake.Of<ISummary>(new Dictionary<string, Func<object[], object>>
            {
                ["get_Hosts"] = a => collectors.Values.Select(c => Fake.Of<ISummaryItem>(new Dictionary<string, Func<object[], object>> { ["get_CollectorID"] = b => c.CollectorID, ["get_HostID"] = b => c.TargetHost.HostID })).ToList(),
            });
            var engine = Fake.Of<IPingServer>(new Dictionary<string, Func<object[], object>>
            {
                ["GetCollectorByID"] = a => collectors[(string)a[0]],
                ["GetCollectorByIDAsync"] = a => collectors[(string)a[0]],
                ["GetAllHostStatDefs"] = a => new StoreSite(true).UnregisterServer(),
                ["FindSummaryByUniqueID"] = a => summary,
            });
            var license = Fake.Of<ILicense>(new Dictionary<string, Func<object[], object>> { ["get_EffectiveMode"] = a => LicenseStatusMode.Professional });
            views = new TraceViews(engine, Fake.Of<ILicenseService>(new Dictionary<string, Func<object[], object>> { ["GetCurrent"] = a => license }));
        }

        void Collector(string id, string net)
        {
            var hosts = Enumerable.Range(1, 3).Select(i => new ActionTable(i, "hop" + i, IPAddress.Parse(net + i))).ToArray();
            var defs = new StoreSite(true);
            Func<int[], IRouteHostStats> stats = ids => new GroupOptions
            {
                Stats = ids.Select(i =>
                {
                    var stat = new ViewList(i, WindowTable.None, defs);
                    stat.SetValue(defs.Average, 10f * i);
                    stat.SetValue(defs.Minimum, 10f * i - 2);
                    stat.SetValue(defs.Maximum, 10f * i + 2);
                    stat.SetValue(defs.TotalPacketCount, 100);
                    stat.SetValue(defs.LostPacketCount, i);
                    stat.SetValue(defs.HostHopNumber, (ushort)i);
                    return (IRouteHostStat)stat;
                }).ToArray()
            };
            collectors[id] = Fake.Of<ICollector>(new Dictionary<string, Func<object[], object>>
            {
                ["get_CollectorID"] = a => id,
                ["get_SessionID"] = a => id,
                ["get_TargetHost"] = a => hosts[2],
                ["GetStatus"] = a => CollectorStatus.Running,
                ["GetDataTemporals"] = a => new DateTimeRange(End - Hour, End),
                ["GetHost"] = a => hosts.FirstOrDefault(h => h.HostID == (int)a[0]),
                ["GetHosts"] = a => ((int[])a[0]).Select(i => hosts[i - 1]).ToArray(),
                ["GetTraceStats"] = a => { var s = stats(new[] { 1, 2, 3 }); s.RouteHosts = new[] { 1, 2, 3 }; return s; },
                ["GetTraceStatsByHostIDs"] = a => stats((int[])a[0]),
                ["GetHostEvents"] = a => Fake.Of<IHostEvents>(),
                ["GetComments"] = a => new List<IComment>(),
                // One bucket a point: the latency is the point's minute of the hour, so it
                // depends on the time window.
                ["GetDataPointBuckets"] = a =>
                {
                    DateTime from = (DateTime)a[1], to = (DateTime)a[2];
                    long ticks = (long)a[3];
                    return new PartitionFactory(Enumerable.Range(0, (int)((to - from).Ticks / ticks)).Select(n => (IDataPointBucket)new DatabaseSerializer
                    {
                        UnitNumber = n, Period = ticks, LatencyCount = 1,
                        AverageLatency = (to - TimeSpan.FromTicks(ticks * n)).Minute, LatencyMinimum = 1, LatencyMaximum = 60, FirstLatency = 1,
                    }).ToList());
                },
            });
        }

        [Fact]
        public void TimeGraphBucketsFollowTheWindow()
        {
            var first = views.TimeGraph("c1", 3, End, TimeSpan.FromMinutes(6), 6).Where(b => b.HasData).Select(b => b.AverageLatency).ToList();
            var second = views.TimeGraph("c1", 3, End.AddMinutes(-30), TimeSpan.FromMinutes(6), 6).Where(b => b.HasData).Select(b => b.AverageLatency).ToList();
            Assert.Contains(59f, first);
            Assert.DoesNotContain(59f, second);
            Assert.Contains(29f, second);
        }

        [Fact]
        public void SummaryListsTargetsWithStatistics()
        {
            var rows = views.Summary("s", End, Hour);
            Assert.Equal(new[] { "c1", "c2" }, rows.Select(r => r.CollectorID).OrderBy(c => c));
            Assert.All(rows, r => Assert.Equal(30f, r.CurrentData.Average));
            Assert.All(rows, r => Assert.Equal(3, r.CurrentData.Hop));
        }
    }

    /// <summary>
    /// The hop table, a time graph and the all-targets summary through the engine as the start builds it: a loopback trace at 1 s (raw ICMP
    /// sockets: run as root).
    /// </summary>
    public class ViewsEngineTests : IDisposable
    {
        readonly Daemon.Engine engine = new Daemon.Engine(line => { });

        public void Dispose() => engine.Dispose();

        [Fact]
        public async Task HopTableTimeGraphAndSummaryOfALoopbackTrace()
        {
            var id = (string)JObject.Parse(await Daemon.Program.Call(engine, "engine CreateNewTrace [\"127.0.0.1\", \"127.0.0.1\", null, null, \"00:00:01\", null, true]"))["result"];
            var views = new TraceViews((IPingServer)engine.Find("engine"), (ILicenseService)engine.Find("license"));
            List<StreamList> hops = null;
            for (int i = 0; i < 100 && (hops == null || hops.Count == 0 || hops.Last().TotalPacketCount < 2); i++)
            {
                await Task.Delay(200);
                hops = views.HopTable(id, DateTime.UtcNow, TimeSpan.FromMinutes(1));
            }
            Assert.Equal("127.0.0.1", hops.Last().IPString);
            Assert.True(hops.Last().TotalPacketCount >= 2 && hops.Last().Average >= 0);
            // The start answers with the buckets and the summary's rows, not their view models.
            var graph = await Daemon.Program.Call(engine, $"views TimeGraph [\"{id}\", {hops.Last().Host.HostID}, \"{DateTime.UtcNow:o}\", \"00:01:00\", 60]");
            Assert.True(graph.Length < 100000);
            Assert.Contains(JObject.Parse(graph)["result"], b => (bool)b["HasData"] && (float)b["AverageLatency"] >= 0);
            var summary = await Daemon.Program.Call(engine, $"views Summary [\"{Guid.Empty}\", \"{DateTime.UtcNow:o}\", \"00:01:00\"]");
            Assert.True(summary.Length < 100000);
            Assert.True((int)JObject.Parse(summary)["result"].Single()["CurrentData"]["TotalPacketCount"] >= 2);
        }
    }
}
