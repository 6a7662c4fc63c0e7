namespace CoreLib
{
    internal sealed class IconInvoker
    {
        /// <summary>
        /// Casts an object to FunctionDictionary; other types throw InvalidCastException.
        /// </summary>
        internal static FunctionDictionary HideDevice(object value)
        {
            return (FunctionDictionary)value;
        }
    }
}
