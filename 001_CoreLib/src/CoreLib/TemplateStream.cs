/*
 * Holds an array of string-keyed object pairs in one internal static field.
 */
namespace CoreLib
{
    using System.Collections.Generic;

    sealed class TemplateStream
    {
        internal static KeyValuePair<string, object>[] Value;
    }
}
