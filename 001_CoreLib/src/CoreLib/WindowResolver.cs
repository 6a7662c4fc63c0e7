/*
 * Holds a single Microsoft.Data.Sqlite connection in an internal static field for the whole
 * assembly.
 */
namespace CoreLib
{
    using Microsoft.Data.Sqlite;

    sealed class WindowResolver
    {
        internal static SqliteConnection Value;
    }
}
