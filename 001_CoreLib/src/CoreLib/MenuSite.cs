namespace CoreLib
{
    using System;

    internal sealed class MenuSite
    {
        /// <summary>
        /// Returns the DateTime array's length as nuint; a null array throws.
        /// </summary>
        internal static nuint HideDevice(DateTime[] items)
        {
            return (nuint)items.Length;
        }
    }
}
