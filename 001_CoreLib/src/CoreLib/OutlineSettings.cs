namespace CoreLib
{
    using System.Net.Http;
    using System.Runtime.CompilerServices;

    internal sealed class OutlineSettings
    {
        /// <summary>
        /// Resets the referenced awaiter of an HttpResponseMessage task to its default value, so it
        /// no longer refers to any task.
        /// </summary>
        internal static void HideDevice(ref TaskAwaiter<HttpResponseMessage> target)
        {
            target = default(TaskAwaiter<HttpResponseMessage>);
        }
    }
}
