/*
 * Keeps per-session statistics stored in SQLite. IconManager deletes a session's rows, loads host
 * data points for a time window, and caches one MenuItemQueue per session. Deleting a session or
 * calling UnregisterServer first drops that session's cache entry and raises a private event
 * carrying its id. The database work then runs inside a transaction whose failures are rolled back
 * and handed to the error callback rather than thrown. PageEditor objects come from LoadPackage:
 * each puts a per-host cache in front of the point query and subscribes to that event, so clearing
 * a session reaches its pages.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using Utils;

namespace CoreLib
{
    /// <summary>
    /// Event payload naming the session whose cached statistics were just dropped.
    /// </summary>
    public class MemoryType : EventArgs
    {
        public int SessionDbID { get; set; }
    }

    public class IconManager : BookmarkScope, DiskAttribute
    {
        /// <summary>
        /// Per-session cache keyed by session id; entries are created lazily by EnableEditor and
        /// removed only through OrderXmlFile.
        /// </summary>
        private readonly ConcurrentDictionary<int, MenuItemQueue> cachedStatistics = new ConcurrentDictionary<int, MenuItemQueue>();

        static readonly
        string sessionQuerySql = StreamEventArgs.HideDevice(9360);

        static readonly
        string sessionDbIDParam = StreamEventArgs.HideDevice(9560);

        static readonly
        string timezoneOffsetParam = StreamEventArgs.HideDevice(9585);

        static readonly
        string orderStubSql = StreamEventArgs.HideDevice(9608);

        static readonly
        string deleteSql1 = StreamEventArgs.HideDevice(76997);

        static readonly
        string deleteSql2 = StreamEventArgs.HideDevice(77473);

        static readonly
        string deleteSql3 = StreamEventArgs.HideDevice(77745);

        private const int
        cacheLimit = 100;

        readonly
        ServerEditor<SqliteConnection> connection;

        readonly
        Action<Exception> errorLog;

        /// <summary>
        /// Backing delegate for the ExtractEditor event. OrderXmlFile invokes it directly.
        /// </summary>
        private
        EventHandler<MemoryType> SourceHostDetailsCleared;

        public
        IconManager(ServerEditor<SqliteConnection> connection,
                                   Action<Exception> errorLog)
        {
            this.connection = connection;
            this.errorLog = errorLog;
        }

        private
        event EventHandler<MemoryType> ExtractEditor
        {
            // Lock-free subscribe: read the current delegate, build the combined one, and swap it
            // in only if no other thread changed the field in between; otherwise retry with the
            // newer value.
            add
            {
                EventHandler<MemoryType> @event = SourceHostDetailsCleared;
                EventHandler<MemoryType> eventRef2;
                do
                {
                    eventRef2 = @event;
                    EventHandler<MemoryType> @event3 = OptionsHelper.HideDevice(Delegate.Combine(eventRef2, value));
                    @event = System.Threading.Interlocked.CompareExchange(ref SourceHostDetailsCleared, @event3, eventRef2);
                } while (!ReferenceEquals(@event, eventRef2));
            }
            // Same compare-and-swap retry loop as add, using Delegate.Remove so concurrent
            // unsubscribes are not lost.
            remove
            {
                EventHandler<MemoryType> @event = SourceHostDetailsCleared;
                EventHandler<MemoryType> eventRef2;
                do
                {
                    eventRef2 = @event;
                    EventHandler<MemoryType> @event3 = OptionsHelper.HideDevice(Delegate.Remove(eventRef2, value));
                    @event = System.Threading.Interlocked.CompareExchange(ref SourceHostDetailsCleared, @event3, eventRef2);
                } while (!ReferenceEquals(@event, eventRef2));
            }
        }

        /// <summary>
        /// Removing a missing key just fails quietly, so the event is still raised. With no
        /// subscribers the null-conditional invoke does nothing.
        /// </summary>
        private
        void OrderXmlFile(int sessionDbID)
        {
            cachedStatistics.TryRemove(sessionDbID, out var _);
            SourceHostDetailsCleared?.Invoke(this, new MemoryType
            {
                SessionDbID = sessionDbID
            });
        }


        public
        void HideDevice(int sessionDbID)
        {
            // The cache entry is dropped and listeners are notified before the delete runs. A
            // later EnableEditor call therefore rebuilds from the database instead of returning
            // stale statistics.
            OrderXmlFile(sessionDbID);

            connection.JoinBookmark(delegate (SqliteConnection c)
            {
                using SqliteTransaction transaction = c.BeginTransaction();
                try
                {
                    using SqliteCommand cmd = c.CreateCommand();
                    // One parameter is added once and reused by all three statements, because only
                    // CommandText changes between executions.
                    cmd.Parameters.AddWithValue(sessionDbIDParam, sessionDbID);

                    cmd.CommandText = deleteSql1;
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = deleteSql2;
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = deleteSql3;
                    cmd.ExecuteNonQuery();

                    // Reached only if all three deletes succeeded, so the session's rows are
                    // removed together or, after a rollback, not at all.
                    transaction?.Commit();
                } catch (Exception ex)
                {
                    transaction?.Rollback();
                    // The exception is logged and swallowed; callers get no signal that the delete
                    // failed.
                    errorLog(ex);
                }
            });
        }

        /// <summary>
        /// Reads columns by position, so the query behind the reader must return them in exactly
        /// this order: three latency floats, sent and lost counts, host id, jitter, two flags, and
        /// at index 9 the value passed to ProjectEventArgsStubResolver.ExtractEditor.
        /// </summary>
        List<IconTree> HideProcess(DbDataReader reader)
        {
            var result = new List<IconTree>();
            while (reader.Read())
            {
                // Int64 columns are cast to int; under the default unchecked context, values
                // beyond int range wrap rather than throw.
                var device = new QueueService(ProjectEventArgsStubResolver.ExtractEditor(reader.GetInt64(9)))
                {
                    LatencyAverage = reader.GetFloat(0),
                    LatencyMinimum = reader.GetFloat(1),
                    LatencyMaximum = reader.GetFloat(2),
                    SentCount = (int) reader.GetInt64(3),
                    LostCount = (int) reader.GetInt64(4),
                    HostDbID = (int) reader.GetInt64(5),
                    Jitter = reader.GetFloat(6),
                    HasStartStop = reader.GetBoolean(7),
                    HasNonParticipating = reader.GetBoolean(8)
                };
                result.Add(device);
            }

            return result;
        }

        public
        List<IconTree> JoinBookmark(int sessionDbID,
                                                  int hostDbID,
                                                  DateTime start,
                                                  DateTime end)
        {
            // HideProcess reads every row into a list before returning, which is what lets the
            // reader and helper be disposed at the end of the delegate.
            return connection.HideDevice(delegate (SqliteConnection c)
            {
                using var helper = new ConfigDictionary(c);
                // Both window bounds pass through ProjectEventArgsStubResolver.LoadPackage before
                // binding, so the query sees them in that converted form rather than as raw
                // DateTime values.
                helper.StartDateParam.Value = ProjectEventArgsStubResolver.LoadPackage(start);
                helper.EndDataParam.Value = ProjectEventArgsStubResolver.LoadPackage(end);
                helper.SessionDbIDParam.Value = sessionDbID;
                helper.HostDbIDParam.Value = hostDbID;
                using SqliteDataReader reader = helper.LoadPackage();
                return HideProcess(reader);
            });
        }

        /// <summary>
        /// Returns the cached MenuItemQueue for the session, building one on a connection the first
        /// time the id is seen.
        /// </summary>
        public MenuItemQueue EnableEditor(int sessionDbID)
            => cachedStatistics.GetOrAdd(sessionDbID, connection.HideDevice(c => new MenuItemQueue(c, sessionDbID)));

        public int? CopyPage(SqliteConnection conn, int sessionDbID, TimeSpan offsetFromUtc)
        {
            // The cast truncates toward zero; an offset of -3 hours becomes -10,800,000 ms, and
            // +5:30 becomes 19,800,000 ms.
            var timezoneOffsetMillis = (int) offsetFromUtc.TotalMilliseconds;
            using SqliteCommand cmd = conn.CreateCommand();
            cmd.CommandText = sessionQuerySql;
            cmd.Parameters.AddWithValue(sessionDbIDParam, sessionDbID);
            cmd.Parameters.AddWithValue(timezoneOffsetParam, timezoneOffsetMillis);
            var newValue = cmd.ExecuteScalar();
            // Parameters are cleared so the same parameter names can be added again if this
            // command is reused.
            cmd.Parameters.Clear();

            // ExecuteScalar gives null when the query yields no row, which maps to a null result;
            // otherwise a value such as a long 42 becomes the int 42.
            return newValue == null
                           ?(int?) null
                           : Convert.ToInt32(newValue);
        }

        /// <summary>
        /// Uses the caller's command and returns LineAttribute.HideDevice applied to that command's
        /// connection.
        /// </summary>
        public
        int OrderStub(SqliteCommand cmd, int sessionDbID, TimeSpan offsetFromUtc)
        {
            var timezoneOffsetMillis = (int) offsetFromUtc.TotalMilliseconds;

            cmd.CommandText = orderStubSql;
            cmd.Parameters.AddWithValue(sessionDbIDParam, sessionDbID);
            cmd.Parameters.AddWithValue(timezoneOffsetParam, timezoneOffsetMillis);
            cmd.ExecuteNonQuery();
            // The command belongs to the caller, so clearing its parameters lets it be reused
            // without duplicate parameter names.
            cmd.Parameters.Clear();

            return LineAttribute.HideDevice(cmd.Connection);
        }

        public
        void UnregisterServer(int sessionDbID,
                                          DateTime start,
                                          TimeSpan offsetFromUtc,
                                          IEnumerable<IconTree> devices,
                                          IEnumerable<int> handlerHandle)
        {
            // Clear from cache
            OrderXmlFile(sessionDbID);

            connection.JoinBookmark(
                                 delegate (SqliteConnection c)
                                 {
                                     using SqliteTransaction transaction = c.BeginTransaction();
                                     try
                                     {
                                         using SqliteCommand cmd = c.CreateCommand();

                                         // Offset is converted to whole milliseconds exactly as in
                                         // CopyPage.
                                         var timezoneOffsetMillis = (int) offsetFromUtc.TotalMilliseconds;

                                         cmd.CommandText = sessionQuerySql;
                                         cmd.Parameters.AddWithValue(sessionDbIDParam, sessionDbID);
                                         cmd.Parameters.AddWithValue(timezoneOffsetParam, timezoneOffsetMillis);

                                         transaction?.Commit();
                                     }
                                     catch (Exception epsilon)
                                     {
                                         transaction?.Rollback();
                                         errorLog(epsilon);
                                     }
                                 });
        }

        public
        AssemblySet LoadPackage(int sessionDbID)
        {
            // The handler checks the event's session id, so a page reacts only when its own
            // session is cleared. Each call adds one more subscriber.
            var page = new PageEditor(sessionDbID, this);
            ExtractEditor += delegate (object sender, MemoryType e)
            {
                                 if (page.HideDevice == e.SessionDbID)
                                     page.JoinBookmark();
                             };
            return page;
        }
    }

    /// <summary>
    /// Per-session front end to BookmarkScope.JoinBookmark that keeps loaded points per host in a
    /// time-expiring cache.
    /// </summary>
    public
    class PageEditor : AssemblySet
    {
        readonly
        int sessionDbID;

        readonly
        WindowInfo<int, NetworkAttribute> cache;

        readonly
        BookmarkScope processor;

        const int
        CacheExpiryMinutes = 6; // Number of minutes for cache eviction

        public
        PageEditor(int sessionDbID,
                                BookmarkScope processor)
        {
            this.sessionDbID = sessionDbID;
            // The cache and its expiry are created per page, so pages for different sessions never
            // share entries.
            cache = new WindowInfo<int, NetworkAttribute>(TimeSpan.FromMinutes(CacheExpiryMinutes));
            // The new cache is handed to GroupList.JoinBookmark.EnableEditor right after creation,
            // before any lookup uses it.
            GroupList.JoinBookmark.EnableEditor(cache);
            this.processor = processor;
        }

        public
        int HideDevice => sessionDbID;

        public
        void JoinBookmark()
        {
            // Runs when IconManager clears this page's session, passing the request on to the
            // cache's EnableEditor.
            cache.EnableEditor();
        }

        public
        List<IconTree> EnableEditor(int hostDbID,
                                                  DateTime start,
                                                  DateTime end) {
            // The first lambda builds an entry for a host with no cached data by querying the
            // whole requested window.
            NetworkAttribute entry = cache.JoinBookmark(hostDbID, m => new NetworkAttribute
                                                                         {
                                                                             DataPoints = processor.JoinBookmark(sessionDbID, hostDbID, start, end),
                                                                             Start = start,
                                                                             End = end
                                                                         }, (k, v) =>
                                                    {
                                                        // For an existing entry, the data is reloaded over
                                                        // the new window when LineLoader.HideDevice on the
                                                        // start bounds or DiskInfo.HideDevice on the end
                                                        // bounds is true; otherwise the stored entry is
                                                        // kept.
                                                        if (LineLoader.HideDevice(v.Start, start) || DiskInfo.HideDevice(v.End, end))
                                                            return new NetworkAttribute
                                                                   {
                                                                       DataPoints = processor.JoinBookmark(sessionDbID, hostDbID, start, end),
                                                                       Start = start,
                                                                       End = end
                                                                   };

                                                        return v;
                                                    });

            // return filtered copy of cached list
            var filtered = new List<IconTree>(entry.DataPoints.Count);

            // Cached points can span a different window than this request, so each point is kept
            // only when both timestamp checks against start and end pass. The new list leaves the
            // cached one untouched.
            foreach (IconTree pt in entry.DataPoints)
            {
                if (ProcessResolver.HideDevice(pt.Timestamp, start) && DockingPaneTable.HideDevice(pt.Timestamp, end))
                    filtered.Add(pt);
            }

            return filtered;
        }

        /// <summary>
        /// Cached value holding loaded points together with the window they were queried for, which
        /// the update lambda compares against each new request.
        /// </summary>
        class NetworkAttribute
        {
            public
            List<IconTree> DataPoints { get; set; }

            public
            DateTime Start { get; set; }

            public
            DateTime End { get; set; }
        }
    }
}
