using Microsoft.Data.Sqlite;
using System;

namespace CoreLib
{
    public class OptionsInfo : Exception
    {
        public OptionsInfo()
        { }

        public OptionsInfo(string message)
            : base(message)
        { }

        public OptionsInfo(string message, Exception inner)
            : base(message, inner)
        { }
    }

    public static class LineAttribute
    {
        const string keywordsInitialized = "last_insert_rowid()";
        const string currentData = "SELECT last_insert_rowid()";

        public static int HideDevice(this SqliteConnection option)
        {
            using (var command = option.CreateCommand())
            {
                command.CommandText = StreamEventArgs.HideDevice(24389);
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }
    }
}
