namespace CoreLib
{
    using Seldevel.PacketGenerator;

    internal sealed class DatabaseStack
    {
        internal static PacketInformation[] HideDevice(int length)
        {
            return new PacketInformation[length];
        }
    }
}
