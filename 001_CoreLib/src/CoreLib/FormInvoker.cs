namespace CoreLib
{
    using System.Runtime.CompilerServices;

    /// <summary>
    /// Resets the referenced TaskAwaiter of PluginLoader to default, releasing its task reference.
    /// </summary>
    internal sealed class FormInvoker
    {
        internal static void HideDevice(ref TaskAwaiter<PluginLoader> target)
        {
            target = default(TaskAwaiter<PluginLoader>);
        }
    }
}
