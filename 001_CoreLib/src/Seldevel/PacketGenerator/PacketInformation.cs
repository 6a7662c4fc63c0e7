/*
 * Holds one probe packet: what to send (target, type, hop, size, ToS, cargo, fragmentation,
 * interface, pacing delay) and, once sent, its outcome. Outcome setters record send and reply
 * times in DateTime ticks and derive Latency in milliseconds. Latency doubles as status: -1 means
 * timeout, -2 not participating, -3 ignored, and non-negative values are measured latency. Hop
 * equal to MaxTTL marks a target probe.
 */
using System;
using System.Net;

namespace Seldevel.PacketGenerator
{
    public class PacketInformation
    {
        public PacketInformation(
            string collectorID,
            DateTime traceDateTime,
            IPAddress targetAddress,
            string packetTypeID,
            ushort hop,
            int packetSize,
            TimeSpan timeout,
            TimeSpan timeToSend,
            byte tos,
            byte[] cargo,
            bool allowFragmentation,
            string networkInterface
        )
        {
            CollectorID = collectorID;
            TargetAddress = targetAddress;
            TraceDateTime = traceDateTime;
            PacketTypeID = packetTypeID;
            Hop = hop;
            PacketSize = packetSize;
            Timeout = timeout;
            TimeToSend = timeToSend;
            ToS = tos;
            Cargo = cargo;
            AllowFragmentation = allowFragmentation;
            NetworkInterface = networkInterface;
        }

        /// <summary>
        /// A Hop equal to this value marks a target probe, which DropProbesBeyondHop never removes.
        /// </summary>
        public static ushort MaxTTL = 255;

        /// <summary>
        /// The unique ID of the collector
        /// </summary>
        public string CollectorID { get; private set; }

        /// <summary>
        /// The date and time when the tracing started
        /// </summary>
        public DateTime TraceDateTime { get; private set; }

        /// <summary>
        /// The target adress of the packet
        /// </summary>
        public IPAddress TargetAddress { get; private set; }
        /// <summary>
        /// Null until a setter runs, so IsTargetIP throws if it is read before a reply, timeout,
        /// refusal or ignore has been recorded.
        /// </summary>
        public IPAddress ReplyAddress { get; private set; }

        public string PacketTypeID { get; private set; }
        public ushort Hop { get; private set; }
        public int PacketSize { get; private set; }
        public byte ToS { get; private set; }
        public byte[] Cargo { get; private set; }
        public bool AllowFragmentation { get; private set; }

        /// <summary>
        /// TimeSpan after which the packet times out
        /// </summary>
        public TimeSpan Timeout { get; private set; }

        /// <summary>
        /// Time to wait before sending the next packet. Used for real-time PPS control
        /// </summary>
        public TimeSpan TimeToSend { get; private set; }

        /// <summary>
        /// Stays 0 until set, which reads as a zero-millisecond reply rather than as any status.
        /// </summary>
        public float Latency { get; private set; }

        public bool IsTimeout => Latency == -1;
        public bool IsNotParticipating => Latency == -2;
        /// <summary>
        /// Also true for ignored packets, because -3 is negative too.
        /// </summary>
        public bool IsTimeoutOrNotParticipating => Latency < 0;
        public bool IsIgnore => Latency == -3;

        public string RefusedMessage { get; private set; }

        public string NetworkInterface { get; private set; }
        public long TimeSent { get; private set; }

        /// <summary>
        /// Must be non-null before the send loop takes the packet, or it is dropped with an error.
        /// </summary>
        public IPacketGeneratorSettings GeneratorSettings { get; set; }

        public long TimeoutTimestamp { get; private set; }

        public bool IsIPv4 => TargetAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork;

        public bool IsIPv6 => TargetAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6;

        public void SetDidTimeout()
        {
            ReplyAddress = IPAddress.None;
            Latency = -1;
        }

        public void SetDidTimeout(string msg)
        {
            ReplyAddress = IPAddress.None;
            Latency = -1;
            RefusedMessage = msg;
        }

        public void SetReplyAddress(IPAddress address)
        {
            ReplyAddress = address;
        }

        /// <summary>
        /// Example: a Timeout of 2 s sets TimeoutTimestamp to TimeSent + 20,000,000 ticks.
        /// </summary>
        public void SetSentNow()
        {
            TimeSent = DateTime.Now.Ticks;
            TimeoutTimestamp = TimeSent + Timeout.Ticks;
        }

        /// <summary>
        /// TimeSent comes from dt, but TimeoutTimestamp counts from stopwatchNowTimestamp plus
        /// Timeout ticks, so it must only be compared against values from that same clock.
        /// </summary>
        public void SetSentAtDate(DateTime dt, long stopwatchNowTimestamp)
        {
            TimeSent = dt.Ticks;
            TimeoutTimestamp = stopwatchNowTimestamp + Timeout.Ticks;
        }

        /// <summary>
        /// Example: a reply 15,000 ticks after TimeSent gives a Latency of 1.5 ms.
        /// </summary>
        public void SetDidReplyNow()
        {
            Latency = (float)TimeSpan.FromTicks(DateTime.Now.Ticks - TimeSent).TotalMilliseconds;
        }

        public void SetDidReplyAtDate(DateTime dt)
        {
            Latency = (float)TimeSpan.FromTicks(dt.Ticks - TimeSent).TotalMilliseconds;
        }

        /// <summary>
        /// timeReceived must be in the same tick units and clock as TimeSent for the difference to
        /// be meaningful.
        /// </summary>
        public void SetDidReplyAtTimestamp(long timeReceived)
        {
            Latency = (float)TimeSpan.FromTicks(timeReceived - TimeSent).TotalMilliseconds;
        }

        public void SetLatency(float latency)
        {
            Latency = latency;
        }

        /// <summary>
        /// Marks the packet as a target probe by raising Hop to MaxTTL, which also makes
        /// IsTargetProbe true.
        /// </summary>
        public void MakeTargetProbe()
        {
            Hop = MaxTTL;
        }

        public bool IsTargetProbe => Hop == MaxTTL;

        public bool IsTargetIP => ReplyAddress.Equals(TargetAddress);

        public void SetNotParticipating(string message = null)
        {
            ReplyAddress = IPAddress.None;
            Latency = -2;
            RefusedMessage = message;
        }

        public void SetIgnored()
        {
            ReplyAddress = IPAddress.None;
            Latency = -3;
        }
    }
}
