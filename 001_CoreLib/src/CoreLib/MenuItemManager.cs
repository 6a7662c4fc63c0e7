namespace CoreLib
{
    using System.Runtime.CompilerServices;
    using Seldevel.Controller;

    internal sealed class MenuItemManager
    {
        /// <summary>
        /// Resets the referenced awaiter of a CollectorStatus task to default, so it holds no task
        /// afterwards.
        /// </summary>
        internal static void HideDevice(ref TaskAwaiter<CollectorStatus> target)
        {
            target = default(TaskAwaiter<CollectorStatus>);
        }
    }
}
