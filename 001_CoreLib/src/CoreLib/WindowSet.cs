/*
 * Stores one OutlineSerializer instance in an internal static field shared across the assembly.
 */
namespace CoreLib
{
    sealed class WindowSet
    {
        internal static OutlineSerializer Value;
    }
}
