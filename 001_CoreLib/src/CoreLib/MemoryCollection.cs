namespace CoreLib
{
    internal sealed class MemoryCollection
    {
        /// <summary>
        /// Returns the OutlineSerializer array's length as nuint; a null array throws.
        /// </summary>
        internal static nuint HideDevice(OutlineSerializer[] items)
        {
            return (nuint)items.Length;
        }
    }
}
