namespace CoreLib
{
    using System;

    internal sealed class ProcessResolver
    {
        internal static bool HideDevice(DateTime left, DateTime right)
        {
            return left >= right;
        }
    }
}
