namespace CoreLib
{
    internal sealed class PartitionTable
    {
        internal static string HideDevice(object value)
        {
            // Casts an object to string; null stays null, and non-strings throw
            // InvalidCastException.
            return (string)value;
        }
    }
}
