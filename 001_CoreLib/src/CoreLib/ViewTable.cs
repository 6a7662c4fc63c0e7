/*
 * Holds a sequence of ActionTable objects in an internal static field.
 */
namespace CoreLib
{
    using System.Collections.Generic;

    sealed class ViewTable
    {
        internal static IEnumerable<ActionTable> Value;
    }
}
