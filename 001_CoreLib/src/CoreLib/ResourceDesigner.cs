/*
 * Holds a canned reply and copies it onto a packet; ApplyTo reads only Latency and ReplyAddress.
 */
namespace CoreLib
{
    using System.Net;
    using Seldevel.PacketGenerator;

    public class ResourceDesigner
    {
        public IPAddress ReplyAddress;
        public int Number;
        public int Count;
        public int Index;
        public bool Flag;
        public int[] Values;
        public float Latency;

        public void ApplyTo(PacketInformation packet)
        {
            // A Latency of exactly -1 means a timeout, so neither latency nor address is set.
            if (Latency == -1)
            {
                packet.SetDidTimeout();
                return;
            }
            packet.SetLatency(Latency);
            packet.SetReplyAddress(this.ReplyAddress);
        }
    }
}
