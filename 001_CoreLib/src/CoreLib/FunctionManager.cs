namespace CoreLib
{
    using System.IO;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// Resets the referenced TaskAwaiter of MemoryStream to default, dropping the task it wrapped.
    /// </summary>
    internal sealed class FunctionManager
    {
        internal static void HideDevice(ref TaskAwaiter<MemoryStream> target)
        {
            target = default(TaskAwaiter<MemoryStream>);
        }
    }
}
