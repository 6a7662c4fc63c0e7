namespace CoreLib
{
    internal sealed class PageProvider
    {
        /// <summary>
        /// Returns a Registry.HopResult array's length as nuint; a null array throws.
        /// </summary>
        internal static nuint HideDevice(Registry.HopResult[] items)
        {
            return (nuint)items.Length;
        }
    }
}
