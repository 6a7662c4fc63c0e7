using System;
using System.Collections.Concurrent;
using System.Net;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CoreLib;
using Daemon;
using Newtonsoft.Json.Linq;
using Seldevel.PacketGenerator;
using Seldevel.Settings;
using Xunit;

namespace Tests.Screens
{
    public class JavascriptPacketGenTests
    {
        const string Script = @"
function launch() { }
function PerformDetection(p) {
    if (p.Hop == 3) throw new Error('no route');
    p.SetReplyAddress(p.TargetAddress);
    p.SetLatency(p.Hop * 1.5);
    OnPacketResponse(p);
}";

        static PacketInformation Probe(ushort hop) =>
            new PacketInformation("c1", DateTime.UtcNow, IPAddress.Loopback, "js", hop, 64, TimeSpan.FromSeconds(1), TimeSpan.Zero, 0, new byte[0], false, "");

        [Fact]
        public void ATraceThroughTheScriptGivesSamplesAndAFailedProbeIsReported()
        {
            var generator = new JavascriptPacketGen { GetEngineJavascriptCode = () => Script, ThreadPrioritySetter = () => { } };
            var samples = new BlockingCollection<PacketInformation>();
            string failedCollector = null;
            generator.OnPacketResponse += (s, p) => samples.Add(p);
            generator.ContextException += (e, collector) => failedCollector = collector + ": " + e.Message;
            var starter = new Thread(generator.Start);
            starter.Start();
            starter.Join();

            generator.SendPackets(Probe(1), Probe(2), Probe(3));

            var got = new PacketInformation[3];
            for (int i = 0; i < 3; i++)
                Assert.True(samples.TryTake(out got[i], 5000));
            Assert.Equal(new[] { 1.5f, 3f }, new[] { got[0].Latency, got[1].Latency });
            Assert.Equal(IPAddress.Loopback, got[1].ReplyAddress);
            Assert.True(got[2].IsNotParticipating);
            SpinWait.SpinUntil(() => failedCollector != null, 5000);
            Assert.StartsWith("c1: ", failedCollector);
            generator.Stop();
        }

        [Fact]
        public async Task ATraceThroughTheEngineWithTheScriptGivesHopSamples()
        {
            var info = new PacketGenInfo { ID = "js-test", Name = "JavaScript", CreateGenerator = i => new JavascriptPacketGen(i) { GetEngineJavascriptCode = () => Script }, CreateSettings = i => new JavascriptPacketGenSettings() };
            PluginInvoker.GeneratorInfos.Add(info);
            var printed = new ConcurrentQueue<JObject>();
            using var engine = new Daemon.Engine(line => printed.Enqueue(JObject.Parse(line)));
            var settings = (SettingStorage)engine.Find("settings");
            var config = settings.CreateServerConfiguration();
            config.Engine.PingTypeID = "js-test";
            settings.GetServerSettings().Configurations.Add(config);

            var id = (string)JObject.Parse(await Program.Call(engine, $"engine CreateNewTrace [\"127.0.0.1\", \"127.0.0.1\", null, \"{config.ID}\", \"00:00:01\", null, true]"))["result"];

            // The target probe goes out as hop 255, so the script answers it with 382.5 ms.
            Func<bool> sampled = () => printed.Any(e => e["args"]?[0] is JObject hop && (string)hop["CollectorID"] == id && (float?)hop["Latency"] == 382.5f);
            for (int i = 0; i < 100 && !sampled(); i++)
                await Task.Delay(100);
            PluginInvoker.GeneratorInfos.Remove(info);
            Assert.True(sampled());
        }
    }
}
