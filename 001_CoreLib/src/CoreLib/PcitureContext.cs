namespace CoreLib
{
    using System;

    internal sealed class PcitureContext
    {
        /// <summary>
        /// Returns the String array's length as nuint; a null array throws.
        /// </summary>
        internal static nuint HideDevice(String[] items)
        {
            return (nuint)items.Length;
        }
    }
}
