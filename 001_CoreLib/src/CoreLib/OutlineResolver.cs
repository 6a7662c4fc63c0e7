namespace CoreLib
{
    using System.Runtime.CompilerServices;

    internal sealed class OutlineResolver
    {
        /// <summary>
        /// Resets the referenced TaskAwaiter of DiskDesigner to default, clearing the task it
        /// wrapped.
        /// </summary>
        internal static void HideDevice(ref TaskAwaiter<DiskDesigner> target)
        {
            target = default(TaskAwaiter<DiskDesigner>);
        }
    }
}
