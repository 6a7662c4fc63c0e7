namespace CoreLib
{
    using System;

    internal sealed class OutlineSite
    {
        /// <summary>
        /// Adds a TimeSpan to a DateTime; results outside the DateTime range throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        internal static DateTime HideDevice(DateTime time, TimeSpan offset)
        {
            return time + offset;
        }
    }
}
