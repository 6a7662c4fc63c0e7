/*
 * Stores one AngleSharp DOM Event in an internal static field for use anywhere in the assembly.
 */
namespace CoreLib
{
    using AngleSharp.Dom.Events;

    sealed class ToolboxInfo
    {
        internal static Event Value;
    }
}
