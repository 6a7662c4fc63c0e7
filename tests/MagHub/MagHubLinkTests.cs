using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using HubStandIn;
using MagHubClient;
using MagHubShared;
using MagHubShared.Messaging.Messages.MagnetoMessages;
using MagHubShared.Messaging.Messages.SentinelMessages;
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
            await Until(async () => (await Run(magneto, "engine GetSentinels []"))?.Any(s => (bool)s["IsOnline"]) == true);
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

        [Fact]
        public void ConfigUrlGivesModeAndHubAddressAndRefusesMalformedOnes()
        {
            Assert.True(MagHubConfigUrl.TryParse("maghub://127.0.0.1:7100/sentinel/s-1", out var sentinel));
            Assert.Equal(MagHubConfigMode.Sentinel, sentinel.Mode);
            Assert.Equal(("127.0.0.1", 7100, "s-1"), (sentinel.Host, sentinel.Port, sentinel.UniqueID));
            Assert.True(MagHubConfigUrl.TryParse("maghub://127.0.0.1:7100/Magneto/m-1", out var magneto));
            Assert.Equal(MagHubConfigMode.Magneto, magneto.Mode);
            foreach (var bad in new[] { null, "", "not a url", "http://127.0.0.1:7100/sentinel/s-1", "maghub://127.0.0.1:7100/other/s-1", "maghub://127.0.0.1:7100/sentinel", "maghub://127.0.0.1:7100/unknown/x" })
                Assert.False(MagHubConfigUrl.TryParse(bad, out _));
        }

        [Fact]
        public async Task HubRelaysCommandsToTheSentinelAndRepliesToTheMagneto()
        {
            var hub = new Hub();
            MagHubConfigUrl.TryParse($"maghub://127.0.0.1:{hub.Port}/sentinel/s-1", out var sentinelUrl);
            MagHubConfigUrl.TryParse($"maghub://127.0.0.1:{hub.Port}/magneto/m-1", out var magnetoUrl);
            using var sentinel = new SentinelClient(sentinelUrl);
            using var magneto = new MagnetoClient(magnetoUrl);
            await sentinel.ConnectAsync();
            await magneto.ConnectAsync();
            var started = new TaskCompletionSource<StartMessage>();
            sentinel.On<StartMessage>(m => started.TrySetResult(m));
            sentinel.On<LndRequestMessage>(m => sentinel.PostOutboundMessage(new LndRequestAcceptedMessage { MagnetoUniqueID = m.MagnetoUniqueID, RequestGuid = m.RequestGuid }));

            magneto.PostOutboundMessage(new StartMessage { SentinelID = sentinel.SentinelID, SessionID = 7 });
            Assert.Equal(7, (await started.Task.WaitAsync(TimeSpan.FromSeconds(5))).SessionID);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var request = new LndRequestMessage { SentinelID = sentinel.SentinelID, MagnetoUniqueID = magneto.MagnetoUniqueID, RequestGuid = "g1" };
            var accepted = await magneto.SendMessageWithExpectedResponse<LndRequestAcceptedMessage>(cts.Token, request, r => r.RequestGuid == "g1");
            Assert.Equal("g1", accepted.RequestGuid);
            Assert.Contains(await magneto.GetClusterSentinels(), s => s.UniqueID == "s-1" && s.IsOnline);
        }
    }
}
