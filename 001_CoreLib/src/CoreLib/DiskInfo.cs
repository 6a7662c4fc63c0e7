namespace CoreLib
{
    using System;

    internal sealed class DiskInfo
    {
        internal static bool HideDevice(DateTime left, DateTime right)
        {
            // Strict comparison on ticks only; DateTime.Kind is not taken into account.
            return left < right;
        }
    }
}
