/*
 * Holds one ICollector in an internal static field shared across the assembly.
 */
namespace CoreLib
{
    using Seldevel.Controller;

    sealed class TreeNodeInfo
    {
        internal static ICollector Value;
    }
}
