using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Daemon;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.Engine
{
    /// <summary>
    /// The jobs of the start: typed commands run through the engine as 003_Daemon builds it, and
    /// the events it prints. Only 127.0.0.1 is traced (raw ICMP sockets: run as root).
    /// </summary>
    [Collection("ICMP")]
    public class EngineTests : IDisposable
    {
        readonly List<JObject> printed = new List<JObject>();
        readonly Daemon.Engine engine;

        public EngineTests() => engine = new Daemon.Engine(line => { lock (printed) printed.Add(JObject.Parse(line)); });

        public void Dispose() => engine.Dispose();

        Task<JObject> Answer(string command) => Program.Call(engine, command).ContinueWith(t => JObject.Parse(t.Result));

        async Task<JToken> Run(string command)
        {
            var answer = await Answer(command);
            Assert.Null(answer["error"]);
            return answer["result"];
        }

        async Task<string> Trace(string interval) => (string)await Run($"engine CreateNewTrace [\"127.0.0.1\", \"127.0.0.1\", null, null, \"{interval}\", null, true]");

        /// <summary>
        /// Trace-hop events the engine printed for the collector.
        /// </summary>
        List<JToken> Hops(string id)
        {
            lock (printed)
                return printed.Where(e => (string)e["event"] == "engine.ExtractMethod" && (string)e["args"][0]["CollectorID"] == id).Select(e => e["args"][0]).ToList();
        }

        List<DateTime> Traces(string id) => Hops(id).Select(h => (DateTime)h["TraceDate"]).Distinct().OrderBy(d => d).ToList();

        static async Task Until(Func<bool> condition, int seconds = 20)
        {
            for (int i = 0; i < seconds * 10 && !condition(); i++)
                await Task.Delay(100);
            Assert.True(condition());
        }

        [Fact]
        public async Task TracesOfLoopbackAndLocalhostGiveHopSamples()
        {
            var id = await Trace("00:00:01");
            var address = (string)(await Run("dns JoinBookmark [\"localhost\", \"InterNetwork\"]"))[0];
            Assert.Equal("127.0.0.1", address);
            Assert.NotEmpty(await Run("dns HideDevice [\"127.0.0.1\", true]"));
            var local = (string)await Run($"engine CreateNewTrace [\"localhost\", \"{address}\", null, null, \"00:00:01\", null, true]");
            await Until(() => new[] { id, local }.All(c => Hops(c).Any(h => (int)h["HopNumber"] == 1 && (float)h["Latency"] >= 0)));
        }

        [Fact]
        public async Task TraceStatisticsCoverTheTarget()
        {
            var id = await Trace("00:00:01");
            await Until(() => Traces(id).Count >= 3);
            var defs = string.Join(",", (await Run("engine GetAllHostStatDefs []")).Select(d => (int)d["StatDefID"]));
            var stats = await Run($"{id} GetTraceStats [\"2000-01-01T00:00:00Z\", \"2100-01-01T00:00:00Z\", [{defs}]]");
            Assert.NotEmpty(stats["Stats"]);
        }

        [Fact]
        public async Task PausedTraceStopsAndResumes()
        {
            var id = await Trace("00:00:01");
            await Until(() => Traces(id).Count >= 1);
            await Run(id + " Pause []");
            await Task.Delay(1500);
            int count = Traces(id).Count;
            await Task.Delay(2500);
            Assert.Equal(count, Traces(id).Count);
            await Run(id + " Start []");
            await Until(() => Traces(id).Count > count);
        }

        [Fact]
        public async Task TraceIntervalSetsThePace()
        {
            var id = await Trace("00:00:01");
            await Run(id + " SetTraceInterval [\"00:00:03\"]");
            int before = Traces(id).Count;
            await Until(() => Traces(id).Count >= before + 3);
            var times = Traces(id).Skip(before + 1).ToList();
            Assert.All(times.Zip(times.Skip(1), (a, b) => b - a), gap => Assert.True(gap.TotalSeconds > 2.5));
        }

        [Fact]
        public async Task ClosedCollectorIsGone()
        {
            var id = await Trace("00:00:01");
            await Run($"engine CloseCollector [\"{id}\"]");
            Assert.False((bool)await Run($"engine ContainsCollectorKey [\"{id}\"]"));
            Assert.NotNull((await Answer(id + " GetStatus []"))["error"]);
        }

        [Fact]
        public async Task TraceIsExportedToCsvAndSavedToAFileThatLoadsBack()
        {
            var id = await Trace("00:00:01");
            await Until(() => Traces(id).Count >= 2);
            var csv = System.IO.Path.GetTempFileName();
            await Run($"engine SaveCsv [\"{id}\", \"{csv}\"]");
            Assert.Contains(",127.0.0.1,127.0.0.1", System.IO.File.ReadAllText(csv));
            System.IO.File.Delete(csv);
            var file = (string)await Run($"engine SavePP2 [\"{id}\", \"2000-01-01\", \"2100-01-01\", 1000, \"license\"]");
            var loaded = (string)await Run($"engine LoadPP2 [\"{file}\", null, -1, false, null, \"loaded\"]");
            var hops = await Run($"views HopTable [\"{loaded}\", \"2100-01-01\", \"1000.00:00:00\"]");
            Assert.Equal("127.0.0.1", (string)hops.Single()["Host"]["IPAddress"]);
            Assert.Equal("InvalidDataException", (string)(await Answer("engine LoadPP2 [\"AAAA\", null, -1, false, null, \"bad\"]"))["error"]["type"]);
        }

        [Fact]
        public async Task SettingsSavedFromTheStartHoldInTheNextStartOnTheSameDataFolder()
        {
            Environment.SetEnvironmentVariable("DAEMON_DATA", System.IO.Path.Combine(System.IO.Path.GetTempPath(), "daemon-" + Guid.NewGuid().ToString("N")));
            try
            {
                using (var first = new Daemon.Engine(line => { }))
                {
                    var tree = (string)JObject.Parse(await Program.Call(first, "engine GetSettingMetaUI [null]"))["result"]["Settings"];
                    tree = tree.Replace("\"Name\":\"TraceInterval\",\"Value\":\"00:00:02.5000000\"", "\"Name\":\"TraceInterval\",\"Value\":\"00:00:07\"");
                    Assert.Null(JObject.Parse(await Program.Call(first, "engine SaveMetaSettings [" + tree + "]"))["error"]);
                }
                using var next = new Daemon.Engine(line => { });
                Assert.Equal("00:00:07", (string)JObject.Parse(await Program.Call(next, "engine DefaultTraceInterval"))["result"]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("DAEMON_DATA", null);
            }
        }

        [Fact]
        public async Task BadTargetGivesTheEngineErrorAndTheStartGoesOn()
        {
            var answer = await Answer("engine CreateNewTrace [\"bad\\\\host\", null, null, null, \"00:00:01\", null, true]");
            Assert.Equal("PackageSite", (string)answer["error"]["type"]);
            await Trace("00:00:01");
        }
    }
}
