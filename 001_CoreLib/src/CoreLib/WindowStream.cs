/*
 * Delegate type for handlers that receive one PacketInformation value.
 */
namespace CoreLib
{
    using Seldevel.PacketGenerator;

    public delegate void WindowStream(PacketInformation packet);
}
