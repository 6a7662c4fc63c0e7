namespace CoreLib
{
    using System.Runtime.CompilerServices;

    internal sealed class MenuItemInvoker
    {
        /// <summary>
        /// Resets the referenced TaskAwaiter of string to default, dropping its wrapped task.
        /// </summary>
        internal static void HideDevice(ref TaskAwaiter<string> target)
        {
            target = default(TaskAwaiter<string>);
        }
    }
}
