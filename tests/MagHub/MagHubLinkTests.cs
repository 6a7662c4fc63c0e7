using System;
using System.Threading;
using System.Threading.Tasks;
using HubStandIn;
using MagHubClient;
using MagHubShared;
using MagHubShared.Messaging.Messages.MagnetoMessages;
using MagHubShared.Messaging.Messages.SentinelMessages;
using Xunit;

namespace Tests.MagHub
{
    public class MagHubLinkTests
    {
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
