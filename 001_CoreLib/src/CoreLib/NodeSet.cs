namespace CoreLib
{
    internal sealed class NodeSet
    {
        /// <summary>
        /// Returns the object as DatabaseTable, or null when the type differs.
        /// </summary>
        internal static DatabaseTable HideDevice(object value)
        {
            return value as DatabaseTable;
        }
    }
}
