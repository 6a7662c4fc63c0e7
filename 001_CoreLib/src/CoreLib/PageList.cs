namespace CoreLib
{
    internal sealed class PageList
    {
        /// <summary>
        /// Casts an object to PaneEventArgs; mismatched types throw InvalidCastException.
        /// </summary>
        internal static PaneEventArgs HideDevice(object value)
        {
            return (PaneEventArgs)value;
        }
    }
}
