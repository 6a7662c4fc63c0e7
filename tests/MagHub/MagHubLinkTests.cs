using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HubStandIn;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.MagHub
{
    public class MagHubLinkTests
    {
        static async Task<JToken> Run(Daemon.Engine engine, string command)
        {
            var answer = JObject.Parse(await Daemon.Program.Call(engine, command));
            Assert.Null(answer["error"]);
            return answer["result"];
        }

        static async Task Until(Func<Task<bool>> condition)
        {
            for (int i = 0; i < 100 && !await condition(); i++)
                await Task.Delay(100);
            Assert.True(await condition());
        }

        /// <summary>
        /// Two engines as the start builds them, linked through the hub stand-in: the Magneto
        /// creates a trace on the Sentinel, pauses, starts and closes it.
        /// </summary>
        [Fact]
        public async Task AMagnetoCreatesPausesStartsAndClosesATraceOnTheSentinel()
        {
            var hub = new Hub();
            var samples = new List<JObject>();
            using var sentinel = new Daemon.Engine(line => { if (line.Contains("engine.ExtractMethod")) lock (samples) samples.Add(JObject.Parse(line)); });
            using var magneto = new Daemon.Engine(line => { });
            await Run(sentinel, $"engine UseMagHubConfigUrl [\"maghub://127.0.0.1:{hub.Port}/sentinel/s-1\", false]");
            await Run(magneto, $"engine UseMagHubConfigUrl [\"maghub://127.0.0.1:{hub.Port}/magneto/m-1\", false]");
            // The links connect in the background: until then the call gives the link's error.
            await Until(async () => JObject.Parse(await Daemon.Program.Call(magneto, "engine GetSentinels []"))["result"] is JArray sentinels && sentinels.Any(s => (bool)s["IsOnline"]));
            int Samples() { lock (samples) return samples.Count; }

            var id = (string)await Run(magneto, "engine CreateNewTraceOnSentinel [\"127.0.0.1\", null, \"00:00:01\", 1, false]");
            await Until(() => Task.FromResult(Samples() >= 2));
            await Run(magneto, id + " Pause []");
            await Task.Delay(1500);
            int paused = Samples();
            await Task.Delay(2500);
            Assert.Equal(paused, Samples());
            await Run(magneto, id + " Start []");
            await Until(() => Task.FromResult(Samples() > paused));
            await Run(magneto, $"engine CloseCollector [\"{id}\"]");
            await Until(async () => !(await Run(sentinel, "engine ShowConfig []")).Any());

            Assert.Equal("Exception", (string)JObject.Parse(await Daemon.Program.Call(magneto, "engine CreateNewTraceOnSentinel [\"127.0.0.1\", null, \"00:00:01\", 5, false]"))["error"]["type"]);
        }
    }
}
