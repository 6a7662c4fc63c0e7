/*
 * Keeps one PacketGenInfo in an internal static field, null until something assigns it.
 */
namespace CoreLib
{
    using Seldevel.PacketGenerator;

    sealed class TreeNodeSettings
    {
        internal static PacketGenInfo Value;
    }
}
