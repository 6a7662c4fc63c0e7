namespace Seldevel.PacketGenerator
{
    using System;
    using CoreLib;

    /// <summary>
    /// What the scheduler needs of every packet generator.
    /// </summary>
    public interface IPacketGenerator
    {
        decimal PacketsSent { get; set; }
        Action ThreadPrioritySetter { get; set; }
        bool IsOverScheduled { get; }

        event EventHandler<PacketInformation> OnPacketResponse;
        event BookmarkSite ContextException;

        void Start();
        void EnsureStarted();
        void Stop();
        void SendPackets(params PacketInformation[] packetRequests);
    }
}
