/*
 * Shares one enumerator of IP addresses through an internal static field, which starts null.
 */
namespace CoreLib
{
    using System.Collections.Generic;
    using System.Net;

    sealed class TextFileInfo
    {
        internal static IEnumerator<IPAddress> Value;
    }
}
