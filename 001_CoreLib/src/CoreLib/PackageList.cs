namespace CoreLib
{
    internal sealed class PackageList
    {
        internal static Menu HideDevice(object value)
        {
            // Casts an object to Menu; objects of other types throw InvalidCastException.
            return (Menu)value;
        }
    }
}
