namespace CoreLib
{
    using System;

    internal sealed class ImageSet
    {
        /// <summary>
        /// Subtracts the second DateTime from the first; the result is negative when the first is
        /// earlier.
        /// </summary>
        internal static TimeSpan HideDevice(DateTime left, DateTime right)
        {
            return left - right;
        }
    }
}
