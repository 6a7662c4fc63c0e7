namespace CoreLib
{
    using System;

    internal sealed class DockingPaneSerializer
    {
        internal static bool HideDevice(TimeSpan left, TimeSpan right)
        {
            return left != right;
        }
    }
}
