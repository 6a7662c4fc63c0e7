using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using CoreLib;
using Seldevel.Controller;
using Seldevel.Model;
using Xunit;

namespace Tests.TraceFiles
{
    /// <summary>
    /// Trace files and CSV through the writer and reader classes, on collectors of the engine as
    /// 003_Daemon builds it, filled with samples in memory (no packets are sent).
    /// </summary>
    public class TraceFileTests : IDisposable
    {
        static readonly DateTime T0 = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc);
        readonly Daemon.Engine engine = new Daemon.Engine(line => { });
        readonly PluginInvoker tracers = new PluginInvoker(() => { }, () => { });

        public void Dispose()
        {
            tracers.Dispose();
            engine.Dispose();
        }

        ToolboxScope Scope => (ToolboxScope)engine.Find("engine");

        DirectorySet Collector() => new DirectorySet(Scope, tracers, Scope.Transport, CollectorMode.Local);

        /// <summary>
        /// A trace to 10.0.0.2 over 10.0.0.1: one route, samples a second apart, whole-millisecond
        /// latencies (the file keeps whole milliseconds), a comment on the second sample.
        /// </summary>
        DirectorySet Trace(int samples)
        {
            var c = Collector();
            var hop1 = new ActionTable(2, "gw", IPAddress.Parse("10.0.0.1"));
            var target = new ActionTable(1, "target", IPAddress.Parse("10.0.0.2"));
            c.Hosts.AddHostWithKnownID(hop1);
            c.Hosts.SetTargetHost(target);
            var route = new ImageInfo(new[] { hop1, target });
            c.Entities.Routes.AddNewRoute(route);
            for (int i = 0; i < samples; i++)
            {
                var s = new OutlineSerializer(i == 0, T0.AddSeconds(i), TimeSpan.FromSeconds(1), route) { IsComplete = true };
                s.HostLatencies.SetLatency(1, 3 + i);
                s.HostLatencies.SetLatency(2, 20 + i);
                c.Entities.SampleSets.AddTrace(s);
            }
            c.Entities.Comments.OrderStub(T0.AddSeconds(1), "note");
            return c;
        }

        static async Task<byte[]> Write(DirectorySet c, string logID = null)
        {
            using (var output = new System.IO.MemoryStream())
            {
                await StoreDictionary.HideDevice(c, output, logID, default(ViewAttribute), "os", "build", -1);
                return output.ToArray();
            }
        }

        Task Read(DirectorySet into, byte[] file, ProgressInfo progress = null, string key = null)
        {
            return global::CoreLib.MemoryStream.CopyPage(into, new System.IO.MemoryStream(file), progress ?? new ProgressInfo(Scope.Transport), key);
        }

        static void AssertSameTrace(DirectorySet c)
        {
            Assert.Equal(IPAddress.Parse("10.0.0.2"), c.Hosts.TargetHost.IPAddress);
            var samples = c.Entities.SampleSets.CleanMemory.ToList();
            Assert.Equal(Enumerable.Range(0, 3).Select(i => T0.AddSeconds(i)), samples.Select(s => s.TraceDatime));
            Assert.True(samples[0].IsStartTrace);
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal(new[] { "10.0.0.1", "10.0.0.2" }, samples[i].HideDevice.Hosts.Select(h => h.Value.IPAddress.ToString()));
                Assert.Equal(new float[] { 3 + i, 20 + i }, samples[i].HostLatencies.Values);
            }
            Assert.Equal("note", c.Entities.Comments.OrderXmlFile(n => !n.Deleted).Single().Contents);
        }

        [Fact]
        public async Task SavesATraceAndLoadsItBackWithTheSameHopsAndSamples()
        {
            var loaded = Collector();
            await Read(loaded, await Trace(3).GenerateProLiteData(default(DateTime), default(DateTime), -1, false));
            AssertSameTrace(loaded);
        }

        [Fact]
        public void AReResolvedTargetsCommentNamesTheNewAddressThenTheOld()
        {
            var c = Collector();
            c.Hosts.SetTargetHost(new ActionTable(1, "target", IPAddress.Parse("10.0.0.2")));
            c.NavigateRegistry(IPAddress.Parse("10.0.0.3"), EditorAttribute.ExtractEditor("target"));
            Assert.Equal(IPAddress.Parse("10.0.0.3"), c.Hosts.TargetHost.IPAddress);
            Assert.Contains(c.GetComments(), x => x.Contents.EndsWith("resolved to 10.0.0.3 from 10.0.0.2."));
        }

        [Fact]
        public void RoutesCutOrReorderedAfterTheirHashWasTakenEqualTheSameRoute()
        {
            var a = new ActionTable(3, "a", IPAddress.Parse("192.0.2.1"));
            var b = new ActionTable(4, "b", IPAddress.Parse("192.0.2.2"));
            var longer = new RouteHosts(new[] { a, b, new ActionTable(5, "c", IPAddress.Parse("192.0.2.3")) });
            Assert.Equal(3, longer.AssignedHopsCount);
            longer.GetHashCode();
            longer.ShortenToHop(2);
            Assert.True(longer.HasSameHosts(new RouteHosts(new[] { a, b })));
            Assert.Equal(2, longer.AssignedHopsCount);

            var first = new ActionTable(7, "dup", IPAddress.Parse("192.0.2.9"));
            var second = new ActionTable(6, "dup", IPAddress.Parse("192.0.2.9"));
            var route = new RouteHosts(new[] { first, second });
            route.GetHashCode();
            route.FixDuplicateOrdering();
            Assert.True(route.HasSameHosts(new RouteHosts(new[] { second, first })));
        }

        [Fact]
        public void ExportsATraceToCsv()
        {
            var lines = Trace(3).GetCsvString(false, "u", DateTime.MinValue.Ticks, 0).Split(Environment.NewLine);
            // Hop legend rows, a blank row, then one row per sample with its time.
            Assert.Contains(lines, l => l.EndsWith(",1,gw,10.0.0.1"));
            Assert.Contains(lines, l => l.EndsWith(",2,target,10.0.0.2"));
            Assert.Contains("", lines);
            for (int i = 0; i < 3; i++)
                Assert.Single(lines, l => l.StartsWith(",," + T0.AddSeconds(i).ToString("u") + ","));
        }

        [Fact]
        public async Task AnImportReportsProgressAndStopsWhenCancelled()
        {
            var file = await Write(Trace(200));
            var progress = new ProgressInfo(Scope.Transport);
            float last = 0;
            progress.ProgressChanged += e => { last = e.ProgressPercent; if (last >= 50) progress.Cancel(); };
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Read(Collector(), file, progress));
            Assert.InRange(last, 50, 99);
        }

        [Fact]
        public async Task ADamagedFileGivesTheReadersErrors()
        {
            var file = await Write(Trace(3));
            await Assert.ThrowsAsync<EndOfStreamException>(() => Read(Collector(), file.Take(file.Length / 2).ToArray()));
            file[0] = 1;
            await Assert.ThrowsAsync<InvalidDataException>(() => Read(Collector(), file));
        }

        [Fact]
        public async Task ALimitedTrialFileOpensOnlyWithTheProductKey()
        {
            var stamped = await Trace(3).GenerateProLiteData(default(DateTime), default(DateTime), -1, true);
            Assert.True((await Assert.ThrowsAsync<Seldevel.ImportExport.CrcValidationFailedException>(() => Read(Collector(), stamped, key: "another key"))).HasCrc);
            await Read(Collector(), stamped, key: EmulatorSite.ProductInfo.EnableEditor);
            await Read(Collector(), await Trace(3).GenerateProLiteData(default(DateTime), default(DateTime), -1, false), key: "another key");
        }
    }
}
