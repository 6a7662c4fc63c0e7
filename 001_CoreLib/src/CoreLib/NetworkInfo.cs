namespace CoreLib
{
    using System.Collections.Generic;

    internal sealed class NetworkInfo
    {
        /// <summary>
        /// Returns the object as a string-keyed object dictionary, or null when it does not
        /// implement one.
        /// </summary>
        internal static IDictionary<string, object> HideDevice(object value)
        {
            return value as IDictionary<string, object>;
        }
    }
}
