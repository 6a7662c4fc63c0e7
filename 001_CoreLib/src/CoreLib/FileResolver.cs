namespace CoreLib
{
    using System.Runtime.CompilerServices;
    using Seldevel.Controller;

    /// <summary>
    /// Resets the referenced awaiter of an ICollector task to its default, so it no longer holds
    /// any task.
    /// </summary>
    internal sealed class FileResolver
    {
        internal static void HideDevice(ref TaskAwaiter<ICollector> target)
        {
            target = default(TaskAwaiter<ICollector>);
        }
    }
}
