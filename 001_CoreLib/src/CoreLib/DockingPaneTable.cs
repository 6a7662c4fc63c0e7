namespace CoreLib
{
    using System;

    internal sealed class DockingPaneTable
    {
        internal static bool HideDevice(DateTime left, DateTime right)
        {
            return left <= right;
        }
    }
}
