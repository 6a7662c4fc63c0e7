namespace CoreLib
{
    using System;

    internal sealed class ContextInvoker
    {
        internal static bool HideDevice(DateTime left, DateTime right)
        {
            return left != right;
        }
    }
}
