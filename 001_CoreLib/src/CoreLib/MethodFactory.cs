namespace CoreLib
{
    using System.Runtime.CompilerServices;
    using Seldevel.Controller;

    internal sealed class MethodFactory
    {
        /// <summary>
        /// Resets the referenced configured awaiter of an ICollector task to its default value, so
        /// it no longer holds the task or its context setting.
        /// </summary>
        internal static void HideDevice(ref ConfiguredTaskAwaitable<ICollector>.ConfiguredTaskAwaiter target)
        {
            target = default(ConfiguredTaskAwaitable<ICollector>.ConfiguredTaskAwaiter);
        }
    }
}
