namespace CoreLib
{
    internal sealed class NodeFactory
    {
        /// <summary>
        /// Returns the byte array's length as nuint; a null array throws.
        /// </summary>
        internal static nuint HideDevice(byte[] items)
        {
            return (nuint)items.Length;
        }
    }
}
