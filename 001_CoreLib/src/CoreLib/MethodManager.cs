namespace CoreLib
{
    using System.Runtime.CompilerServices;
    using System.Net;

    internal sealed class MethodManager
    {
        /// <summary>
        /// Resets the referenced TaskAwaiter of IPAddress to default, dropping any task reference.
        /// </summary>
        internal static void HideDevice(ref TaskAwaiter<IPAddress> target)
        {
            target = default(TaskAwaiter<IPAddress>);
        }
    }
}
