namespace CoreLib
{
    internal sealed class LineTree
    {
        /// <summary>
        /// Converts a double to decimal; NaN, infinity or out-of-range values throw
        /// OverflowException.
        /// </summary>
        internal static decimal HideDevice(double value)
        {
            return (decimal)value;
        }
    }
}
