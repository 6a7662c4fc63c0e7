namespace CoreLib
{
    internal sealed class NetworkInvoker
    {
        /// <summary>
        /// Casts an object to TextFileInvoker; mismatched types throw InvalidCastException.
        /// </summary>
        internal static TextFileInvoker HideDevice(object value)
        {
            return (TextFileInvoker)value;
        }
    }
}
