namespace CoreLib
{
    using System.Runtime.CompilerServices;
    using Seldevel.Licensing;

    internal sealed class OutlineToken
    {
        internal static void HideDevice(ref ConfiguredTaskAwaitable<ILicense>.ConfiguredTaskAwaiter target)
        {
            // Resets the referenced configured awaiter of an ILicense task to its default, so it
            // no longer holds the task or its context-capture setting.
            target = default(ConfiguredTaskAwaitable<ILicense>.ConfiguredTaskAwaiter);
        }
    }
}
