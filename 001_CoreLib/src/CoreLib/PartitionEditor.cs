namespace CoreLib
{
    internal sealed class PartitionEditor
    {
        /// <summary>
        /// Casts an object to MenuScope; objects of other types throw InvalidCastException.
        /// </summary>
        internal static MenuScope HideDevice(object value)
        {
            return (MenuScope)value;
        }
    }
}
