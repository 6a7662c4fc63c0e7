namespace CoreLib
{
    using System.Runtime.CompilerServices;
    using MagHubShared;

    internal sealed class MenuItemFactory
    {
        /// <summary>
        /// Resets the referenced awaiter of a task yielding two ints and a SentinelInfo to its
        /// default value.
        /// </summary>
        internal static void HideDevice(ref TaskAwaiter<(int, int, SentinelInfo)> target)
        {
            target = default(TaskAwaiter<(int, int, SentinelInfo)>);
        }
    }
}
