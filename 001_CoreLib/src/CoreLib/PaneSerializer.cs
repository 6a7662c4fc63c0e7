namespace CoreLib
{
    internal sealed class PaneSerializer
    {
        internal static IconList HideDevice(object value)
        {
            // Casts an object to IconList; mismatched types throw InvalidCastException.
            return (IconList)value;
        }
    }
}
