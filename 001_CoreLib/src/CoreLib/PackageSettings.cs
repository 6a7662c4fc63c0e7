namespace CoreLib
{
    internal sealed class PackageSettings
    {
        internal static MethodHelper HideDevice(object value)
        {
            // Casts an object to MethodHelper; mismatched types throw InvalidCastException.
            return (MethodHelper)value;
        }
    }
}
