/*
 * Holds a list of IComment objects in an internal static field.
 */
namespace CoreLib
{
    using System.Collections.Generic;
    using Seldevel.Model;

    internal sealed class WindowToken
    {
        internal static List<IComment> Value;
    }
}
