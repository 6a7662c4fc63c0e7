namespace CoreLib
{
    using System;

    internal sealed class BookmarkEventArgs
    {
        internal static TimeSpan HideDevice(TimeSpan left, TimeSpan right)
        {
            return left - right;
        }
    }
}
