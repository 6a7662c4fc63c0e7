/*
 * Keeps one enumerator over OutlineSerializer objects in an internal static field.
 */
namespace CoreLib
{
    using System.Collections.Generic;

    sealed class WindowOptions
    {
        internal static IEnumerator<OutlineSerializer> Value;
    }
}
