namespace CoreLib
{
    internal sealed class MemoryTree
    {
        /// <summary>
        /// Casts an object to Directory; objects of other types throw InvalidCastException.
        /// </summary>
        internal static Directory HideDevice(object value)
        {
            return (Directory)value;
        }
    }
}
