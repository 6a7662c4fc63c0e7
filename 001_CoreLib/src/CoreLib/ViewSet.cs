/*
 * Keeps one enumerator of strings in an internal static field, which is null at first.
 */
namespace CoreLib
{
    using System.Collections.Generic;

    sealed class ViewSet
    {
        internal static IEnumerator<string> Value;
    }
}
