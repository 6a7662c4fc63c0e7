namespace CoreLib
{
    internal sealed class IconProvider
    {
        /// <summary>
        /// Casts an object to MemorySettings, throwing InvalidCastException on a mismatched type.
        /// </summary>
        internal static MemorySettings HideDevice(object value)
        {
            return (MemorySettings)value;
        }
    }
}
