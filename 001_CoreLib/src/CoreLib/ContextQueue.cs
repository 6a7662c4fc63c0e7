using System.Data;
using Microsoft.Data.Sqlite;

namespace CoreLib
{
    /// <summary>
    /// Some operations executed within SQLite may throw a "Connection is busy" exception if they
    /// are executed on the same connection concurrently. This wrapper class adds a mutex to the
    /// several standard methods that can be executed concurrently.
    /// </summary>
    class ContextQueue : SqliteConnection
    {
        /// <summary>
        /// Every override below takes this lock, so creating commands, beginning transactions and
        /// closing never overlap on the one connection.
        /// </summary>
        private object syncRoot = new object();

        public ContextQueue(string connectionString) : base(connectionString)
        {
        }

        public override SqliteCommand CreateCommand()
        {
            lock (syncRoot)
                return base.CreateCommand();
        }

        public override SqliteTransaction BeginTransaction(IsolationLevel isolationLevel)
        {
            // When a transaction is already open, no second one is begun; the stored value from
            // ActionFactory is returned instead.
            lock (syncRoot)
                return Transaction == null ? base.BeginTransaction(isolationLevel) : ActionFactory.keywordsInitialized;
        }

        public override void Close()
        {
            lock (syncRoot)
                base.Close();
        }
    }
}
