namespace CoreLib
{
    using Microsoft.Data.Sqlite;

    internal sealed class ActionFactory
    {
        internal static SqliteTransaction keywordsInitialized;
    }
}
