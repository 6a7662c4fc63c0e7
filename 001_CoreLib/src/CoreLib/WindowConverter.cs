/*
 * Stores a list of tasks, each yielding an EditorAttribute, in an internal static field.
 */
namespace CoreLib
{
    using System.Collections.Generic;
    using System.Threading.Tasks;

    sealed class WindowConverter
    {
        internal static List<Task<EditorAttribute>> Value;
    }
}
