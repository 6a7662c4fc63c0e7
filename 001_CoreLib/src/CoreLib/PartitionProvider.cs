namespace CoreLib
{
    using System.Runtime.CompilerServices;

    internal sealed class PartitionProvider
    {
        /// <summary>
        /// Resets the referenced non-generic TaskAwaiter to default, dropping its task.
        /// </summary>
        internal static void HideDevice(ref TaskAwaiter target)
        {
            target = default(TaskAwaiter);
        }
    }
}
