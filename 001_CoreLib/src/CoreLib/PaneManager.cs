namespace CoreLib
{
    internal sealed class PaneManager
    {
        internal static ReferenceQueue HideDevice(object value)
        {
            // Casts an object to ReferenceQueue; mismatched types throw InvalidCastException.
            return (ReferenceQueue)value;
        }
    }
}
