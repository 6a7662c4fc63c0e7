namespace CoreLib
{
    using System.Collections.Generic;

    internal sealed class LineManager
    {
        /// <summary>
        /// Casts an object to a sequence of string-keyed object pairs; objects that do not
        /// implement it throw InvalidCastException.
        /// </summary>
        internal static IEnumerable<KeyValuePair<string, object>> HideDevice(object value)
        {
            return (IEnumerable<KeyValuePair<string, object>>)value;
        }
    }
}
