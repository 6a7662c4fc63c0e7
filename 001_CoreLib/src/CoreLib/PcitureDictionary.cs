namespace CoreLib
{
    using System.Runtime.CompilerServices;

    internal sealed class PcitureDictionary
    {
        /// <summary>
        /// Resets the referenced TaskAwaiter of a bool array to default, dropping its task.
        /// </summary>
        internal static void HideDevice(ref TaskAwaiter<bool[]> target)
        {
            target = default(TaskAwaiter<bool[]>);
        }
    }
}
