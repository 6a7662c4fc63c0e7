/*
 * Stores one ExpandoObject in an internal static field visible across the assembly.
 */
namespace CoreLib
{
    using System.Dynamic;

    sealed class TemplateSite
    {
        internal static ExpandoObject Value;
    }
}
