namespace CoreLib
{
    using System;

    internal sealed class PartitionStream
    {
        /// <summary>
        /// Subtracts a TimeSpan from a DateTime; out-of-range results throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        internal static DateTime HideDevice(DateTime time, TimeSpan offset)
        {
            return time - offset;
        }
    }
}
