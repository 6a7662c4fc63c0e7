/*
 * Holds one assembly-wide CommandList in an internal static field; it is null until something
 * assigns it.
 */
namespace CoreLib
{
    sealed class TemplateManager
    {
        internal static CommandList Value;
    }
}
