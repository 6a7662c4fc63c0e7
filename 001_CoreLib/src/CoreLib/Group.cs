namespace CoreLib
{
    using System.Net.NetworkInformation;

    internal sealed class Group
    {
        /// <summary>
        /// Returns the length of a UnicastIPAddressInformation array as nuint; a null array throws.
        /// </summary>
        internal static nuint HideDevice(UnicastIPAddressInformation[] items)
        {
            return (nuint)items.Length;
        }
    }
}
