namespace CoreLib
{
    internal sealed class PackageEventArgs
    {
        internal static PluginSite HideDevice(object value)
        {
            // Casts an object to PluginSite; other types throw InvalidCastException.
            return (PluginSite)value;
        }
    }
}
