using System;
using System.Collections.Concurrent;
using System.Net;
using CoreLib;
using Seldevel.PacketGenerator;
using Xunit;

namespace Tests.CoreLib
{
    /// <summary>
    /// The ICMP generator on raw sockets (run as root), probing this machine only.
    /// </summary>
    [Collection("ICMP")]
    public class IcmpGeneratorTests
    {
        static PacketInformation Probe(IPAddress target, int size) =>
            new PacketInformation("c1", DateTime.UtcNow, target, MenuItemConverter.keywordsInitialized, 1, size, TimeSpan.FromSeconds(2), TimeSpan.Zero, 0, null, true, null);

        [Fact]
        public void EchoFromLoopbackCarriesItsLatencyAndATooSmallProbeIsRefused()
        {
            var generator = new MenuItemConverter { ThreadPrioritySetter = () => { } };
            var replies = new BlockingCollection<PacketInformation>();
            var errors = new BlockingCollection<string>();
            generator.OnPacketResponse += (s, p) => replies.Add(p);
            generator.ContextException += (e, collector) => errors.Add(collector);
            generator.EnsureStarted();
            try
            {
                generator.SendPackets(Probe(IPAddress.Loopback, 64), Probe(IPAddress.Loopback, 20));
                Assert.True(errors.TryTake(out var refused, 5000));
                Assert.Equal("c1", refused);
                Assert.True(replies.TryTake(out var reply, 5000));
                Assert.Equal(IPAddress.Loopback, reply.ReplyAddress);
                Assert.InRange(reply.Latency, 0f, 1000f);
            }
            finally
            {
                generator.Stop();
            }
        }
    }
}
