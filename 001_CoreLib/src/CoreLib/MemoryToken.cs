namespace CoreLib
{
    using AngleSharp.Dom;

    internal sealed class MemoryToken
    {
        /// <summary>
        /// Returns the IMutationRecord array's length as nuint; a null array throws.
        /// </summary>
        internal static nuint HideDevice(IMutationRecord[] items)
        {
            return (nuint)items.Length;
        }
    }
}
