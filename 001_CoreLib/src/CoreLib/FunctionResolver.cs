/*
 * Persists a monitoring session to SQLite and loads it back. The data covers the session row,
 * hosts, links with their hop rows, sample sets whose hop latencies are stored as a byte blob, and
 * comments. Database work runs through connectionPool: HideDevice for callbacks that return a
 * value, JoinBookmark for callbacks that do not. Each callback receives a SqliteConnection. DbID
 * is the shared session key: it is zero until CopyBookmark reads an existing row or HideProcess
 * inserts one, and statements bind it as the session filter. Writers first call HideProcess so the
 * row exists, then write through ExtractMethod or through persister.LoadPackage callbacks. Loaders
 * resolve links from the in-memory Routes before the database. Links that cannot be resolved are
 * repaired in the background by AllocateFile, which reports through the HideDevice event.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Utils;
using Seldevel;
using Seldevel.Controller;
using Seldevel.Model;
using Seldevel.Persistence;
using Microsoft.Data.Sqlite;

namespace CoreLib
{
    public partial class FunctionResolver : ToolboxQueue
    {
        /// <summary>
        /// Raised by AllocateFile with the link ids it tried to repair, the sample ids that
        /// referenced them, the number of hop rows inserted and any exceptions collected. It is
        /// raised only when rows were inserted or something failed.
        /// </summary>
        public event ComponentInvoker HideDevice;
        /// <summary>
        /// Raised only by DisposeLine; nothing else in this class invokes it.
        /// </summary>
        public event Action JoinBookmark;
        /// <summary>
        /// Raised by ReduceControl after a sample's link, hosts and the sample itself have been
        /// written. It is also raised when the sample already had a DbID and nothing new was
        /// inserted.
        /// </summary>
        public event Action<OutlineSerializer> EnableEditor;

        /// <summary>
        /// The null-conditional call makes this a no-op when no handler is attached.
        /// </summary>
        public void DisposeLine()
        {
            JoinBookmark?.Invoke();
        }

        /// <summary>
        /// Key of this session's row in the Session table. Zero means no row is known yet, and
        /// UnregisterServer reports persistence from it.
        /// </summary>
        int dbID;

        /// <summary>
        /// The setter is private. In this class DbID is changed only by the constructor,
        /// CopyBookmark, HideProcess and CheckDirectory.
        /// </summary>
        public int DbID
        {
            get { return dbID; }
            private set { dbID = value; }
        }

        /// <summary>
        /// External session identifier stored in the Session.SessionID column. CopyBookmark also
        /// uses it, with a prefix, as the name of the session semaphore.
        /// </summary>
        string sessionID;

        public string SessionID
        {
            get { return sessionID; }
            set { sessionID = value; }
        }

        /// <summary>
        /// Written to the Session row only when it is nonzero. On load a NULL column becomes 0, so
        /// 0 and NULL are treated the same.
        /// </summary>
        long hubSessionID;

        public long HubSessionID
        {
            get { return hubSessionID; }
            set { hubSessionID = value; }
        }

        /// <summary>
        /// Backing field of SentinelID. It is written only when non-empty and is read back as null
        /// when the column is NULL.
        /// </summary>
        string currentData;

        public string SentinelID
        {
            get { return currentData; }
            set { currentData = value; }
        }

        /// <summary>
        /// Same pattern as hubSessionID: written only when nonzero, loaded as 0 from NULL.
        /// </summary>
        long hubSentinelID;

        public long HubSentinelID
        {
            get { return hubSentinelID; }
            set { hubSentinelID = value; }
        }

        /// <summary>
        /// Backing field of MagnetoID. It is written to the session row only when non-empty and
        /// loaded as null from NULL.
        /// </summary>
        string logID;

        public string MagnetoID
        {
            get { return logID; }
            set { logID = value; }
        }

        /// <summary>
        /// Stored as its byte value widened to int, on both the write and read paths. CopyPage
        /// skips loading the queue id when this is CollectorMode.Magneto.
        /// </summary>
        CollectorMode collectorMode;

        public CollectorMode CollectorMode
        {
            get { return collectorMode; }
            set { collectorMode = value; }
        }

        /// <summary>
        /// Read from the Persistence column as a nullable long, with NULL mapping to mode 0.
        /// ReduceGroup changes it and, when the session is persisted, writes it back through
        /// FormatDeployment.
        /// </summary>
        SessionPersistenceMode persistenceMode;

        public SessionPersistenceMode PersistenceMode
        {
            get { return persistenceMode; }
            private set { persistenceMode = value; }
        }

        int adHocLoadCycles;

        public int AdHocLoadCycles
        {
            get { return adHocLoadCycles; }
            private set { adHocLoadCycles = value; }
        }

        /// <summary>
        /// True once the session has a positive database key. The comment, host and time-bound
        /// methods check it and either return quietly or throw SessionHasNotBeenPersistedException
        /// when it is false.
        /// </summary>
        public bool UnregisterServer
        {
            get { return DbID > 0; }
        }

        /// <summary>
        /// Backing field of OriginalTarget. It is written in the UPDATE run by HideProcess and read
        /// with GetString in CopyBookmark.
        /// </summary>
        string queryHeader;

        public string OriginalTarget
        {
            get { return queryHeader; }
            set { queryHeader = value; }
        }

        /// <summary>
        /// Changed by AddStub, which also writes it through RemoveForm when the session is
        /// persisted.
        /// </summary>
        DynamicDnsMode dynamicDnsMode;

        public DynamicDnsMode DynamicDnsMode
        {
            get { return dynamicDnsMode; }
            set { dynamicDnsMode = value; }
        }

        /// <summary>
        /// Handle that CopyBookmark claims per session name. ExtractEditor and the claim step swap
        /// it to null with Interlocked.Exchange before calling EnableEditor on the old value, so
        /// concurrent releases act on a given handle at most once.
        /// </summary>
        public NodeHelper sessionSemaphore;

        List<OptionsTable> loadQueries = new List<OptionsTable>();
        /// <summary>
        /// Link ids currently being repaired by AllocateFile. TryAdd lets only one background task
        /// work on an id at a time, and the id is removed in a finally block whether the repair
        /// succeeds or fails.
        /// </summary>
        ConcurrentDictionary<int, object> linksInRepair = new ConcurrentDictionary<int, object>();
        /// <summary>
        /// Receives the wrapped exception when SearchTemplate fails to import comments. It may be
        /// null, in which case the failure is dropped.
        /// </summary>
        readonly Action<Exception> errorHandler;
        bool noEntitiesInserted;
        PackageDesigner persister;
        /// <summary>
        /// Last sample written by DeployMethod, including synthetic start samples. A new start
        /// marker is placed against it so markers stay after samples already written.
        /// </summary>
        OutlineSerializer lastPersistedSample;
        ServerEditor<SqliteConnection> connectionPool;

        /// <summary>
        /// The parameter names do not match their roles. keywordsInitialized becomes the persister
        /// and currentData the connection pool. logID is the initial DbID, where 0 means no session
        /// row yet. queryHeader is the error handler used by SearchTemplate.
        /// </summary>
        public FunctionResolver(PackageDesigner keywordsInitialized, ServerEditor<SqliteConnection> currentData, int logID, Action<Exception> queryHeader)
        {
            DbID = logID;
            persister = keywordsInitialized;
            connectionPool = currentData;
            errorHandler = queryHeader;
        }

        /// <summary>Persistence is active while the database store is connected.</summary>
        bool CheckSymbol => persister.CheckDirectory;

        /// <summary>
        /// Reads the stored samples of [start, end] with the given number of extra samples before
        /// the start, at most maxSamples (-1 = all).
        /// </summary>
        List<OutlineSerializer> PrintPartition(DatabaseManager manager, Seldevel.Model.Hosts hosts, DateTime start, DateTime end, int extraBefore, int maxSamples, SqliteConnection handle)
        {
            // Binds the session key, the two time bounds (converted with
            // ProjectEventArgsStubResolver.LoadPackage, the same converter used for every stored
            // date here), the extra-before count and the sample limit. The resulting reader is
            // then turned into samples by UpdateServer.
            using (var query = new OptionsTable(handle))
            {
                query.SessionParam.Value = DbID;
                query.StartTimeParam.Value = ProjectEventArgsStubResolver.LoadPackage(start);
                query.EndTimeParam.Value = ProjectEventArgsStubResolver.LoadPackage(end);
                query.ExtraSamplesBeforeParam.Value = extraBefore;
                query.MaxSamplesToLoad.Value = maxSamples;
                // The reader stays open while UpdateServer runs. UpdateServer can issue further
                // commands on the same handle through DeleteWindow to load links that are not yet
                // in memory.
                using (var reader = query.LoadPackage())
                    return UpdateServer(handle, reader, manager, hosts);
            }
        }

        /// <summary>
        /// Merges freshly loaded samples into the manager's sample sets through AddMissing.
        /// QuoteNode calls it after a database load.
        /// </summary>
        void CheckAspect(DatabaseManager manager, List<OutlineSerializer> samples)
        {
            manager.SampleSets.AddMissing(samples);
        }

        /// <summary>
        /// Set to true by OrderXmlFile and reset to false at the start of ExtractMethod. No other
        /// method in this class reads it.
        /// </summary>
        public bool NoEntitiesInserted
        {
            get { return noEntitiesInserted; }
            set { noEntitiesInserted = value; }
        }

        /// <summary>
        /// True when either of the manager's two time bounds fails its PluginConverter.HideDevice
        /// check: HideDevice is checked against DateTime.MaxValue and JoinBookmark against
        /// DateTime.MinValue. QuoteNode uses the result both to clamp its range and to decide
        /// whether it must load.
        /// </summary>
        bool BatchBuildImage(DatabaseManager keywordsInitialized)
        {
            return !PluginConverter.HideDevice(keywordsInitialized.HideDevice, DateTime.MaxValue) || !PluginConverter.HideDevice(keywordsInitialized.JoinBookmark, DateTime.MinValue);
        }

        /// <summary>
        /// The default implementation only releases the session semaphore. Overrides can extend it.
        /// </summary>
        public virtual void LoadPackage()
        {
            this.ExtractEditor();
        }

        public void ExtractEditor()
        {
            // Exchange reads and clears the field in one step. A second concurrent caller
            // therefore gets null and does nothing.
            Interlocked.Exchange(ref sessionSemaphore, null)?.EnableEditor();
        }

        /// <summary>
        /// Runs the connection-taking overload on a pooled connection and returns its result.
        /// currentData defaults to true, which claims the session semaphore before reading.
        /// </summary>
        public bool CopyBookmark(string keywordsInitialized, bool currentData = true)
        {
            return connectionPool.HideDevice((logID) => this.CopyBookmark(keywordsInitialized, logID, currentData));
        }

        /// <summary>
        /// Optionally claims exclusive use of the session, then loads the session's stored
        /// properties. It returns true only when a row with a positive ID exists for this
        /// SessionID.
        /// </summary>
        public bool CopyBookmark(string keywordsInitialized, SqliteConnection currentData, bool logID = true)
        {
            if (logID)
            {
                // Any semaphore held for a previously opened session is released first, so
                // switching sessions does not keep the old one claimed.
                Interlocked.Exchange(ref this.sessionSemaphore, null)?.EnableEditor();

                // An existing NodeHelper with the prefixed session name is reused when
                // JoinBookmark finds one. Otherwise a new one is created with arguments 1 and 1
                // under the same name.
                if (!NodeHelper.JoinBookmark(string.Concat("Ctx10", keywordsInitialized), out this.sessionSemaphore))
                {
                    this.sessionSemaphore = new NodeHelper(1, 1, string.Concat("Ctx10", keywordsInitialized));
                }

                // The claim waits through HideDevice(50). On failure the field is cleared so
                // ExtractEditor will not act on it, and the caller gets
                // SessionAlreadyInUseException.
                if (!this.sessionSemaphore.HideDevice(50))
                {
                    this.sessionSemaphore = null;
                    throw new SessionAlreadyInUseException("Session already in use!");
                }
            }

            // SessionID is set even if no row is found below. A later HideProcess can then insert
            // a new row under this identifier.
            this.SessionID = keywordsInitialized;

            var flag = false;

            using (var command = currentData.CreateCommand())
            {
                // Load major session data
                command.CommandText = "SELECT ID, Persistence, OriginalTarget, DynamicDnsMode, MagnetoID, CollectorMode, SentinelID, HubSentinelID, HubSessionID FROM Session WHERE SessionID = @sessionID";
                var sessionParam = command.Parameters.AddWithValue("@sessionID", this.SessionID.ToString());
                using (var reader = command.ExecuteReader())
                {
                    // When no row matches, DbID and every other property keep their previous
                    // values and the method returns false.
                    if (reader.Read())
                    {
                        this.DbID = reader.GetInt32(0);
                        // GetValue returns the column as an object. The "as long?" cast yields
                        // null for NULL or for any non-integer value, and that null becomes mode
                        // 0.
                        var persistenceModeVal = reader.GetValue(1) as long?;
                        this.PersistenceMode = (SessionPersistenceMode)(int)(persistenceModeVal ?? 0);
                        this.OriginalTarget = reader.GetString(2);
                        this.DynamicDnsMode = (DynamicDnsMode)reader.GetInt32(3);
                        this.MagnetoID = reader.IsDBNull(4) ? null : reader.GetString(4);
                        this.SentinelID = reader.IsDBNull(6) ? null : reader.GetString(6);
                        this.HubSentinelID = reader.IsDBNull(7) ? 0 : reader.GetInt64(7);
                        // The byte cast keeps only the low 8 bits, matching the (int)(byte)
                        // conversion used when the mode is written. For example, a stored 257
                        // would load as 1.
                        this.CollectorMode = (CollectorMode)((byte)reader.GetInt32(5));
                        this.HubSessionID = reader.IsDBNull(8) ? 0 : reader.GetInt64(8);
                        // Only a positive key counts as found, matching UnregisterServer.
                        flag = this.DbID > 0;
                    }
                }
            }
            return flag;
        }

        /// <summary>
        /// Its only effect is to set NoEntitiesInserted.
        /// </summary>
        public void OrderXmlFile()
        {
            this.NoEntitiesInserted = true;
        }

        /// <summary>
        /// Creates the session row and writes everything in memory, but only when no row is known
        /// yet and persistence is active. Otherwise it returns false at once. This is why
        /// PrintIcon, ReplaceDisk and NavigateTreeNode can call it on every save and pass along
        /// whether a row was just created.
        /// </summary>
        public bool HideProcess(DatabaseManager keywordsInitialized, Seldevel.Model.Hosts currentData)
        {
            if (this.DbID != 0 || !CheckSymbol)
                return false;

            connectionPool.JoinBookmark((logID) =>
            {
                using (var transaction = logID.BeginTransaction())
                {
                    using (var command = logID.CreateCommand())
                    {
                        // Clear out old data..
                        command.CommandText = "DELETE FROM MagNetoCollectionHop WHERE HostXRefID IN (SELECT HostXRef.ID FROM HostXRef WHERE SessionID IN (SELECT ID FROM Session WHERE SessionID = @oldSessionID));";
                        command.Parameters.AddWithValue("@oldSessionID", this.SessionID);
                        var delParam = command.ExecuteNonQuery();
                        command.Parameters.Clear();

                        // The session row is inserted first. From here on DbID is its key, and
                        // every following statement filters on it. It must be set before the
                        // UPDATE that binds @id.
                        command.CommandText = "INSERT INTO Session (SessionID) VALUES (@sessionID);";
                        command.Parameters.AddWithValue("@sessionID", this.SessionID.ToString());
                        command.ExecuteNonQuery();
                        command.Parameters.Clear();
                        // LineAttribute.HideDevice is called on the same connection right after
                        // the INSERT. Its result is taken as the new row's key.
                        this.DbID = LineAttribute.HideDevice(logID);

                        // The modes are written as ints, and OriginalTarget is written in the same
                        // statement. The row is addressed by the key obtained above rather than by
                        // SessionID.
                        command.CommandText = "UPDATE Session SET SessionID = @sessionID, CollectorMode = @CollectorMode, Persistence = @persistenceMode, DynamicDnsMode = @dynamicDnsMode, OriginalTarget = @orignalTarget WHERE ID = @id;";

                        var collectorParam = command.Parameters.AddWithValue("@CollectorMode", (int)(byte)this.CollectorMode);
                        var persistenceModeParam = command.Parameters.AddWithValue("@persistenceMode", (int)this.PersistenceMode);
                        var dynamicDnsModeParam = command.Parameters.AddWithValue("@dynamicDnsMode", (int)this.DynamicDnsMode);
                        var oldSessionParam = command.Parameters.AddWithValue("@sessionID", this.SessionID.ToString());
                        var originalTargetParam = command.Parameters.AddWithValue("@orignalTarget", this.OriginalTarget);
                        var idParam = command.Parameters.AddWithValue("@id", this.DbID);
                        var insertRowCount = command.ExecuteNonQuery();

                        command.Parameters.Clear();

                        // Each optional column is written only when it has a value, so unset
                        // strings and zero ids stay NULL. CopyBookmark maps those NULLs back to
                        // null or 0.
                        if (!string.IsNullOrEmpty(this.MagnetoID))
                        {
                            command.CommandText = "UPDATE Session SET MagnetoID = @magnetoID WHERE ID = @id;";
                            var magnetoIDParam = command.Parameters.AddWithValue("@magnetoID", this.MagnetoID);
                            var idparam2 = command.Parameters.AddWithValue("@id", this.DbID);
                            command.ExecuteNonQuery();
                            command.Parameters.Clear();
                        }

                        if (!string.IsNullOrEmpty(this.SentinelID))
                        {
                            command.CommandText = "UPDATE Session SET SentinelID = @sentinelID WHERE ID = @id;";
                            var magnetoIDParam = command.Parameters.AddWithValue("@sentinelID", this.SentinelID);
                            var idparam2 = command.Parameters.AddWithValue("@id", this.DbID);
                            command.ExecuteNonQuery();
                            command.Parameters.Clear();
                        }

                        if (this.HubSentinelID != 0)
                        {
                            command.CommandText = "UPDATE Session SET HubSentinelID = @hubSentinelID WHERE ID = @id;";
                            var hubSentinelIDParam = command.Parameters.AddWithValue("@hubSentinelID", this.HubSentinelID);
                            var idparam2 = command.Parameters.AddWithValue("@id", this.DbID);
                            var tmp1 = command.ExecuteNonQuery();
                            command.Parameters.Clear();
                        }

                        if (this.HubSessionID != 0 )
                        {
                            command.CommandText = "UPDATE Session SET HubSessionID = @hubSessionID WHERE ID = @id;";
                            var hubSessionIDParam = command.Parameters.AddWithValue("@hubSessionID", this.HubSessionID);
                            var idparam2 = command.Parameters.AddWithValue("@id", this.DbID);
                            var tmp1 = command.ExecuteNonQuery();
                            command.Parameters.Clear();
                        }

                        // A new session needs a target host that has not been written. The
                        // inserted host row's key becomes the host's DbID and the session's
                        // TargetID inside the same transaction.
                        if (currentData.TargetHost.DbID == 0)
                        {
                            command.CommandText = "INSERT INTO host ([SessionID], [IP], [DNSName], [Description], [HostID], [UpdateNumber])" +
                                " SELECT @sessionId, @ip, @dns, @description, @hostId, upd_update;";
                            command.Parameters.AddWithValue("@sessionId", this.DbID);
                            var ipParam = command.Parameters.AddWithValue("@ip", currentData.TargetHost.IPAddress.ToString());
                            var dnsParam = command.Parameters.AddWithValue("@dns", currentData.TargetHost.HostName);
                            var descParam = command.Parameters.AddWithValue("@description", currentData.TargetHost.AliasName);
                            var hostIDParam = command.Parameters.AddWithValue("@hostId", currentData.TargetHost.HostID);
                            var addRow = command.ExecuteNonQuery();
                            command.Parameters.Clear();

                            var lastId = LineAttribute.HideDevice(logID);
                            currentData.TargetHost.DbID = lastId;

                            command.CommandText = "UPDATE Session SET TargetID = @targetID WHERE ID = @id";
                            command.Parameters.AddWithValue("@targetID", lastId);
                            command.Parameters.AddWithValue("@id", this.DbID);
                            command.ExecuteNonQuery();
                            command.Parameters.Clear();

                            currentData.TargetHost.DbID = lastId;
                        }
                        else
                        {
                            // The throw leaves the using block without Commit. Disposing the
                            // SqliteTransaction then rolls back the session row inserted above.
                            throw new Exception("Trying to write a Host TargetHost with a preexisting ID (DbID != 0).");
                        }

                        transaction?.Commit();
                    }
                }

                // Still inside the connection callback, the whole model is written next.
                // ExtractMethod calls HideProcess again, but that call returns false at once
                // because DbID is now nonzero, so the recursion stops after one level.
                this.ExtractMethod(keywordsInitialized, currentData, null);
            });

            // Runs after the session row and the model have been written. The true result tells
            // callers that a new row was created.
            persister.CleanMemory();

            return true;
        }


        /// <summary>
        /// Throws when the hosts have no target. CopyPage calls it last, so a session loaded
        /// without a target fails only after hosts, queue id and comments have been loaded.
        /// </summary>
        void InsertBuilder(Seldevel.Model.Hosts currentData)
        {
            if (currentData.TargetHost == null)
                throw new ArgumentOutOfRangeException("View this error message");
        }

        /// <summary>
        /// The start and end values are held in locals because a lambda cannot assign out
        /// parameters directly. The UtcNow initial values only satisfy definite assignment and are
        /// always overwritten by the inner call.
        /// </summary>
        public void CopyPage(DatabaseManager keywordsInitialized, Seldevel.Model.Hosts currentData, out DateTime logID, out DateTime queryHeader)
        {
            var startTime = DateTime.UtcNow;
            var endTime = DateTime.UtcNow;

            connectionPool.JoinBookmark(handlerHandle =>
            {
                this.CopyPage(keywordsInitialized, currentData, out startTime, out endTime, handlerHandle);
            });

            logID = startTime;
            queryHeader = endTime;
        }

        /// <summary>
        /// Loads the persisted session into the manager and hosts. Time bounds come first, then
        /// hosts, because later link loads resolve hops by host DbID. The queue id follows unless
        /// the mode is Magneto, then comments. The target check runs last.
        /// </summary>
        public void CopyPage(DatabaseManager keywordsInitialized, Seldevel.Model.Hosts currentData, out DateTime logID, out DateTime queryHeader,
            SqliteConnection handlerHandle)
        {
            this.ReplaceDockingPane(out logID, out queryHeader, handlerHandle);
            FreeEmulator(keywordsInitialized, currentData, handlerHandle);

            if (CollectorMode != CollectorMode.Magneto)
                UncheckDevice(keywordsInitialized, currentData, handlerHandle);

            this.SearchTemplate(keywordsInitialized, handlerHandle);
            this.InsertBuilder(currentData);
        }

        /// <summary>
        /// Earliest StartTime of this session's sample sets, through SearchClient.
        /// </summary>
        void CleanMemory(out DateTime keywordsInitialized, SqliteConnection currentData)
        {
            var cols = "MIN(StartTime)";
            this.SearchClient(out keywordsInitialized, currentData, cols);
        }

        /// <summary>
        /// Latest EndTime of this session's sample sets, through SearchClient.
        /// </summary>
        void SplitResource(out DateTime keywordsInitialized, SqliteConnection currentData)
        {
            var cols = "MAX(EndTime)";
            this.SearchClient(out keywordsInitialized, currentData, cols);
        }

        /// <summary>
        /// logID is an SQL expression spliced into the SELECT. The callers in this class pass only
        /// the two fixed aggregates. The method throws unless persistence is active and the session
        /// already has a row.
        /// </summary>
        void SearchClient(out DateTime keywordsInitialized, SqliteConnection currentData, string logID)
        {
            if (!CheckSymbol)
                throw new PersistenceNotInitializedException("Not in persistence mode");

            if (!this.UnregisterServer)
                throw new SessionHasNotBeenPersistedException("Not in persistence mode");

            using (var command = currentData.CreateCommand())
            {
                command.CommandText = "SELECT " + logID + @" FROM SAMPLESET
							WHERE SessionID = @sessionID";
                var sessionParm = command.Parameters.AddWithValue("@sessionID", this.DbID);

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var boxed = reader.GetValue(0);
                        // An aggregate over zero matching rows still returns one row, holding
                        // NULL. That case maps to the current UTC time rather than failing.
                        if (boxed == DBNull.Value)
                            keywordsInitialized = DateTime.UtcNow;
                        else
                            keywordsInitialized = ProjectEventArgsStubResolver.ExtractEditor((long)boxed);

                        // An aggregate yields at most one row, so the first row decides the
                        // result.
                        return;
                    }
                }
            }

            // Reached only when the reader produced no row at all. The out value must be assigned
            // on every path.
            keywordsInitialized = DateTime.UtcNow;
        }

        /// <summary>
        /// Both bounds are read on the one connection passed in: the earliest start, then the
        /// latest end.
        /// </summary>
        public void ReplaceDockingPane(out DateTime keywordsInitialized, out DateTime currentData, SqliteConnection logID)
        {
            CleanMemory(out keywordsInitialized, logID);
            SplitResource(out currentData, logID);
        }

        /// <summary>
        /// Loads the links stored for one sample set id (logID) and fills in their hops. Links
        /// already in Routes.Queue are reused by DbID. Others are built as incomplete links and
        /// registered with the route manager. Only incomplete links get their hops read, so already
        /// complete links are returned unchanged.
        /// </summary>
        public List<ImageInfo> OrderStub(DatabaseManager keywordsInitialized, Seldevel.Model.Hosts currentData, int logID)
        {
            return connectionPool.HideDevice((handle) =>
            {
                var newLinkList = new List<ImageInfo>();
                using (var command = handle.CreateCommand())
                {
                    // Both values are integers formatted straight into the SQL text: this.DbID and
                    // the sample set id.
                    command.CommandText =
                        string.Format("SELECT ID, HopIPCount, MagNetoViewID FROM LINK WHERE SessionID = {0} AND SampleSetID = {1}"
                                    , this.DbID, logID);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var linkID = reader.GetInt64(0);
                            // try to find the existing link
                            var currentLink = QueueTable.keywordsInitialized;
                            // A linear scan of the queue for every row, so the cost grows with
                            // rows times queue length.
                            foreach (var link in keywordsInitialized.Routes.Queue)
                                if (link.DbID == linkID)
                                {
                                    currentLink = link;
                                    break;
                                }

                            // any link not found must be built here
                            if (currentLink == null)
                            {
                                var hopCount = reader.GetInt32(1);
                                currentLink = new ImageInfo
                                {
                                    IsComplete = false,
                                    DbID = linkID,
                                    Popularity = hopCount,
                                };

                                // A stored route id lets the link be registered directly with
                                // AddRoute.
                                if (!reader.IsDBNull(2))
                                {
                                    currentLink.RouteID = reader.GetInt64(2);
                                    keywordsInitialized.Routes.AddRoute(currentLink);
                                }
                                else
                                {
                                    // Links stored without a route id are registered through
                                    // AddNewRoute. The id the manager gives them is then written
                                    // back by DisconnectIcon.
                                    keywordsInitialized.Routes.AddNewRoute(currentLink);
                                    this.DisconnectIcon(handle, currentLink);
                                }
                            }

                            // Reused links are added too, so the returned list holds every link
                            // row of the sample set in reader order.
                            newLinkList.Add(currentLink);
                        }
                    }

                    // build the hosts for the links
                    foreach (var incompleteLink in newLinkList)
                    {
                        // The first reader is disposed before this loop, which lets the same
                        // command be re-executed for each incomplete link's hop query.
                        if (!incompleteLink.IsComplete)
                        {
                            command.CommandText = string.Format(@"SELECT HostID, HopIndex
								FROM HOp
								WHERE LinkID = {0}", incompleteLink.DbID);
                            using (var reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    this.ReduceStub(reader, currentData, incompleteLink);
                                }
                            }
                            // Marking the link complete after its hops are placed keeps later
                            // calls from reading the same hops again.
                            incompleteLink.IsComplete = true;
                        }
                    }
                }

                return newLinkList;
            });
        }

        /// <summary>
        /// Loads every host row of the session into the hosts collection and marks as target the
        /// one whose DbID equals Session.TargetID. Hosts with a positive HostID are added as known.
        /// Hosts without one are unknown, and only one unknown host may exist per session.
        /// </summary>
        void FreeEmulator(DatabaseManager keywordsInitialized, Seldevel.Model.Hosts currentData, SqliteConnection logID)
        {
            // Stays 0 when the Session row is missing, in which case the TargetID match below
            // relies on host keys alone.
            var hostID = 0;
            using (var command = logID.CreateCommand())
            {
                command.CommandText =
                    $"SELECT TargetID FROM Session WHERE ID = {this.DbID};";
                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                        hostID = reader.GetInt32(0);
                }

                command.CommandText =
                    $"SELECT ID, IP, DNSName, Description, HostID, UPD_Update FROM Host WHERE SessionID={this.DbID}";

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // DisableProject expects the column order of the SELECT above: ID, IP,
                        // DNSName, Description, HostID, UPD_Update.
                        var host = DisableProject(reader);

                        if (host.HostID > 0)
                        {
                            currentData.AddHostWithKnownID(host);
                        }
                        else
                        {
                            // Host is first Unknown Host in table.. 
                            // Only one allowed, check for it..
                            if (currentData.EmptyHost.DbID == 0)
                            {
                                // The first unknown host, add it to the dictionary with special 
                                // Instructions..
                                currentData.ReplaceEmptyHost(host);
                            }
                            else
                            {
                                // The second unknown host found, can't add it unless we replace  it with 
                                // the original..(Unknown's have to be unique..)
                                using (var command2 = logID.CreateCommand())
                                {
                                    // Link rows pointing at the duplicate unknown host are
                                    // redirected to the kept one, and then the duplicate's
                                    // HostXRef row is deleted. For example, with kept host 5 and
                                    // duplicate 9, every HopIPXRefID of 9 becomes 5.
                                    command2.CommandText =
                                        string.Format(@"UPDATE Link	SET HopIPXRefID = {0}
													WHERE HopIPXRefID = {1}"
                                            , currentData.EmptyHost.DbID, host.DbID);
                                    command2.ExecuteNonQuery();

                                    command2.CommandText =
                                        $"DELETE FROM HostXRef WHERE HostXRefID={host.DbID}";

                                    var rowsAffectedIP = command2.ExecuteNonQuery();
                                }

                                // From here on the kept unknown host stands in for the duplicate,
                                // including in the target check.
                                host = currentData.EmptyHost;
                            }
                        }

                        // (2) This is the target
                        if (host.DbID == hostID)
                            currentData.SetTargetHost(host);
                    }
                }
            }
        }

        /// <summary>
        /// Loads the session's comments into the Comments manager. Comments without a CommentID are
        /// first registered with the manager, which assigns a CommentID and UpdateNumber that are
        /// written back to their rows. All rows are read into a list before any write, so the
        /// reader is closed before the update transaction starts.
        /// </summary>
        void SearchTemplate(DatabaseManager keywordsInitialized, SqliteConnection currentData)
        {
            using (var command = currentData.CreateCommand())
            {
                command.CommandText = $"SELECT ID, [Date], Number, CommentID, UpdateNumber, Deleted FROM Comment WHERE SessionID = {this.DbID}";
                var comments = new List<BuilderOptions>();

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var comment = new BuilderOptions();
                        comment.DbID = reader.GetInt32(0);
                        comment.Date = ProjectEventArgsStubResolver.ExtractEditor(reader.GetInt64(1));
                        comment.Contents = reader.GetString(2);

                        // Only a stored 1 marks a comment deleted; NULL or any other value leaves
                        // it not deleted.
                        if (!reader.IsDBNull(5))
                        {
                            if (reader.GetInt32(5) == 1)
                                comment.Deleted = true;
                        }

                        // Both branches add the comment. CommentID is set only from a non-NULL
                        // column, and UpdateNumber only when CommentID is present, so a comment
                        // without an id keeps CommentID 0.
                        if (!reader.IsDBNull(3))
                        {
                            comment.CommentID = reader.GetInt64(3);
                            if (!reader.IsDBNull(4))
                                comment.UpdateNumber = reader.GetInt64(4);

                            comments.Add(comment);
                        }
                        else
                            comments.Add(comment);
                    }
                }

                ProjectList persistComment = null;
                SqliteTransaction transaction = null;

                try
                {
                    foreach (var comment in comments)
                    {
                        // The transaction and the ProjectList command are opened lazily on the
                        // first comment that needs an id. When every comment already has one, no
                        // transaction is started.
                        if (comment.CommentID == 0)
                        {
                            var alteredComment = keywordsInitialized.Comments.DeployConfig(comment.Date, comment.Contents);
                            if (persistComment == null)
                            {
                                transaction = currentData.BeginTransaction();
                                persistComment = new ProjectList(currentData);
                            }

                            persistComment.IDParam.Value = comment.DbID;
                            // The chained assignments store the manager's CommentID and
                            // UpdateNumber both in the command parameters and on the in-memory
                            // comment.
                            persistComment.CommentIDParam.Value = comment.CommentID = alteredComment.CommentID;
                            persistComment.UpdateNumberParam.Value = comment.UpdateNumber = alteredComment.UpdateNumber;
                            persistComment.ContentsParam.Value = comment.Contents;
                            persistComment.DeletedParam.Value = comment.Deleted ? 1 : 0;
                            persistComment.UnregisterServer();
                        }

                        // Every comment, with or without a new id, is handed to the manager's
                        // CopyPage.
                        keywordsInitialized.Comments.CopyPage(comment);
                    }

                    transaction?.Commit();
                }
                catch (Exception ex)
                {
                    this.errorHandler?.Invoke(new Exception("Importing comments failed with MagPie update..", ex));
                }
                finally
                {
                    // Both are null when no comment needed an id. The null-conditional calls cover
                    // that case.
                    transaction?.Dispose();
                    persistComment?.Dispose();
                }
            }
        }

        /// <summary>
        /// Reads Session.MagnetoViewID and passes it to Routes.SetQueueID. ExecuteScalar gives null
        /// when no row exists and DBNull when the column is NULL. Only an actual value is converted
        /// and applied.
        /// </summary>
        void UncheckDevice(DatabaseManager keywordsInitialized, Seldevel.Model.Hosts currentData, SqliteConnection logID)
        {
            using (var command = logID.CreateCommand())
            {
                command.CommandText = $"SELECT MagnetoViewID FROM Session WHERE ID = {this.DbID}";
                var magnetoView = command.ExecuteScalar();
                if (magnetoView != null)
                {
                    if (!(magnetoView is DBNull))
                    {
                        var id = Convert.ToInt64(magnetoView);
                        keywordsInitialized.Routes.SetQueueID(id);
                    }
                }
            }
        }

        [Obsolete("Sometimes with oscillating routes, loading all can exhaust memory. Lazy load routes as needed with LoadRoute(..)")]
        void DisconnectBuilder(DatabaseManager keywordsInitialized, Seldevel.Model.Hosts currentData, SqliteConnection logID)
        {
            using (var command = logID.CreateCommand())
            {
                command.CommandText = string.Format(@"SELECT ID, HopIPCount, MagNetoViewID
					FROM Link
					WHERE SessionID = {0}", this.DbID);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var link = new ImageInfo
                        {
                            IsComplete = true,
                            DbID = reader.GetInt64(0),
                            Popularity = reader.GetInt32(1)
                        };

                        if (!reader.IsDBNull(2))
                        {
                            link.RouteID = reader.GetInt64(2);
                            keywordsInitialized.Routes.AddRoute(link);
                        }
                        else
                        {
                            keywordsInitialized.Routes.AddNewRoute(link);
                            this.DisconnectIcon(logID, link);
                        }
                    }
                }

                foreach (var link in keywordsInitialized.Routes.Queue)
                {
                    command.CommandText = string.Format(@"SELECT HostID, HopIndex
							FROM HOp
							WHERE LinkID = {0}", link.DbID);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            this.ReduceStub(reader, currentData, link);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Places one hop from a hop-query row, with HostID in column 0 and HopIndex in column 1,
        /// into the link's hosts. The index is narrowed to ushort before the check, so 0 throws,
        /// and a stored 65536 also becomes 0 and throws. The host is looked up by its DbID in the
        /// hosts collection.
        /// </summary>
        void ReduceStub(SqliteDataReader keywordsInitialized, Seldevel.Model.Hosts currentData, ImageInfo logID)
        {
            var hostID = keywordsInitialized.GetInt32(0);
            var hopID = keywordsInitialized.GetInt32(1);
            var hopIndex = (ushort)hopID;

            if (hopIndex < 1)
                throw new Exception($"Failure on hop ID, got {hopID}.");

            logID.Hosts.Set(hopIndex, currentData.GetByDbID(hostID));
        }

        /// <summary>
        /// Builds a link from its stored hop rows and registers it with the route manager. The link
        /// object is created on the first hop row, so a link with no hop rows is neither created
        /// nor registered and the initial QueueTable.keywordsInitialized value is returned.
        /// </summary>
        ImageInfo DeleteWindow(DatabaseManager keywordsInitialized, Seldevel.Model.Hosts currentData, long logID, SqliteConnection queryHeader)
        {
            using (var command = queryHeader.CreateCommand())
            {
                var link = QueueTable.keywordsInitialized;
                command.CommandText = string.Format(@"SELECT HostID, HopIndex
								FROM HOp
								WHERE LinkID = {0}", logID);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (link == null)
                            link = new ImageInfo
                            {
                                DbID = logID,
                                IsComplete = true
                            };

                        this.ReduceStub(reader, currentData, link);
                    }
                }


                // Popularity and route id are read only once the link exists. The route id stays
                // unchanged when MagNetoViewID is NULL.
                if (link != null)
                {
                    command.CommandText = string.Format(@"SELECT HopIPCount, MagNetoViewID
						FROM Link
						WHERE ID = {0}", logID);

                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            link.Popularity = reader.GetInt32(0);
                            if (!reader.IsDBNull(1))
                                link.RouteID = reader.GetInt64(1);
                        }
                    }

                    // A RouteID of -1 after the read goes through AddNewRoute, and the id the
                    // manager assigns is written back by DisconnectIcon. Any other id is
                    // registered directly with AddRoute.
                    if (link.RouteID == -1)
                    {
                        keywordsInitialized.Routes.AddNewRoute(link);
                        this.DisconnectIcon(queryHeader, link);
                    }
                    else
                        keywordsInitialized.Routes.AddRoute(link);
                }

                return link;
            }
        }

        /// <summary>
        /// Finds the stored link of this session whose MagNetoViewID equals the route id logID,
        /// reads its hops and registers it with AddRoute. When no such link exists,
        /// QueueTable.keywordsInitialized is returned and nothing is registered.
        /// </summary>
        public ImageInfo DeployConfig(DatabaseManager keywordsInitialized, Seldevel.Model.Hosts currentData, long logID)
        {
            return connectionPool.HideDevice((queryHeader) =>
            {
                using (var command = queryHeader.CreateCommand())
                {
                    var linkInfo = new ImageInfo
                    {
                        RouteID = logID,
                        IsComplete = true
                    };
                    command.CommandText = string.Format(@"SELECT HopIPCount, ID
								FROM Link
								WHERE SessionID = {0} AND MagNetoViewID = {1}", DbID, logID);
                    using (var reader = command.ExecuteReader())
                    {
                        if (!reader.Read())
                            return QueueTable.keywordsInitialized;

                        linkInfo.Popularity = reader.GetInt32(0);
                        linkInfo.DbID = reader.GetInt64(1);
                    }
                    command.CommandText = $"SELECT HostID, HopIndex FROM Hop WHERE LinkID = {linkInfo.DbID}";
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            this.ReduceStub(reader, currentData, linkInfo);
                        }
                    }

                    keywordsInitialized.Routes.AddRoute(linkInfo);
                    return linkInfo;
                }
            });
        }
        #region LoadPing 

        /// <summary>
        /// Returns the samples whose DbIDs lie in [logID, queryHeader], sorted by DbID without
        /// duplicates. Samples already in memory are used where possible, and only the parts of the
        /// range outside the loaded DbID span are read from the database. handlerHandle is the
        /// per-interval row limit passed to TextFileEditor.
        /// </summary>
        public OutlineSerializer[] SearchStore(DatabaseManager keywordsInitialized, Seldevel.Model.Hosts currentData, long logID, long queryHeader, int handlerHandle)
        {
            var samples = new List<OutlineSerializer>();
            var intervals = new List<Tuple<long, long>>();

            // A memory sample qualifies only when it is complete, has been persisted (positive
            // DbID) and lies inside the requested DbID range.
            bool IsWithinBatch(OutlineSerializer level) => level.IsComplete && level.DbID > 0 && level.DbID >= logID && level.DbID <= queryHeader;

            // Runs one TextFileEditor query per interval on the same connection and converts each
            // reader through UpdateServer.
            void JoinBookmark(SqliteConnection handle)
            {
                foreach (var interval in intervals)
                {
                    using (var command = new TextFileEditor(handle))
                    {
                        command.SessionParam.Value = DbID;
                        command.StartDbIDParam.Value = interval.Item1;
                        command.EndDbIDParam.Value = interval.Item2;
                        command.LimitParam.Value = handlerHandle;

                        using (var reader = command.LoadPackage())
                        {
                            samples.AddRange(this.UpdateServer(handle, reader, keywordsInitialized, currentData));
                        }
                    }
                }
            }

            // setup Intervals
            if (!keywordsInitialized.SampleSets.Any())
            {
                intervals.Add(Tuple.Create(logID, queryHeader));
            }
            else
            {
                // change start ranges that preceed loaded ranges to span the region that alreadys exists..
                var minExisting = keywordsInitialized.SampleSets.CleanMemory.Where(cv => cv.DbID > 0).Select(cv => cv.DbID).DefaultIfEmpty(0).Min();
                if (minExisting > logID)
                {
                    intervals.Add(Tuple.Create(logID, minExisting - 1L));
                }

                // change end ranges that follow loaded to span the region that already exists...
                var maxExisting = keywordsInitialized.SampleSets.CleanMemory.Max(cv => cv.DbID);
                if (queryHeader > maxExisting)
                {
                    intervals.Add(Tuple.Create(maxExisting + 1L, queryHeader));
                }
            }

            samples.AddRange(keywordsInitialized.SampleSets.CleanMemory.Where(IsWithinBatch));

            // The database is opened only when at least one interval is outside memory.
            if (intervals.Any())
                connectionPool.HideDevice(JoinBookmark);

            var tmp = samples.OrderBy(cv => cv.DbID).ToList();

            // The list is sorted, so duplicates are adjacent. Walking backward keeps RemoveAt from
            // shifting entries not yet checked. For DbIDs 5, 5, 6 only index 1 is removed.
            for (var i = tmp.Count - 1; i > 0; i--)
            {
                if (tmp[i].DbID == tmp[i - 1].DbID)
                {
                    tmp.RemoveAt(i);
                }
            }

            return tmp.ToArray();
        }

        /// <summary>
        /// Loads the samples of a time range with two extra samples before the start and no sample
        /// limit. It then trims the array to the segment from the first sample passing the
        /// ProcessResolver check against the start, through the last sample passing the DiskInfo
        /// check against the end.
        /// </summary>
        public ArraySegment<OutlineSerializer> SearchStore(DatabaseManager keywordsInitialized, Seldevel.Model.Hosts currentData, DateTime logID, DateTime queryHeader)
        {
            return connectionPool.HideDevice((handle) =>
            {
                var sampleSets = this.PrintPartition(keywordsInitialized, currentData, logID, queryHeader, 2, -1, handle).ToArray();

                // reverse cascade start to last contiguous sample
                // reverse cascade end to last contiguous sample
                int si = -1;
                for (int i = 0; i < sampleSets.Length; i++)
                    if (ProcessResolver.HideDevice(sampleSets[i].TraceDatime, logID))
                    {
                        si = i;
                        break;
                    }

                int ei = -1;
                for (int i = sampleSets.Length - 1; i >= 0; i--)
                {
                    if (DiskInfo.HideDevice(sampleSets[i].TraceDatime, queryHeader))
                    {
                        ei = i;
                        break;
                    }
                }

                // If either end finds no sample, an empty segment over MethodInvoker.HideDevice(0)
                // is returned instead of an invalid range.
                if (si == -1 || ei == -1)
                    return new ArraySegment<OutlineSerializer>(MethodInvoker.HideDevice(0));

                // The count includes both ends. For example, si 2 and ei 5 give 4 samples.
                return new ArraySegment<OutlineSerializer>(sampleSets, si, (ei - si) + 1);
            });
        }

        /// <summary>
        /// Always called within a transaction, caller still owns disposal 
        /// </summary>        
        public List<OutlineSerializer> UpdateServer(SqliteConnection keywordsInitialized, SqliteDataReader currentData, DatabaseManager logID, Seldevel.Model.Hosts queryHeader)
        {
            // Converts sample-set rows into samples: column 0 is the sample id, 1 the link id, 2
            // the stored time and 3 the latency blob. Links are resolved from existingLinks, then
            // the route manager, then the database through DeleteWindow. Rows whose link cannot be
            // found are skipped, and their ids are queued for background repair.
            var samples = new List<OutlineSerializer>();
            List<int> missingLinks = null;
            List<int> missingSamples = null;

            bool toTheEnd = false;
            var lastTraceDateTime = DateTime.MinValue;

            var existingLinks = new Dictionary<long, ImageInfo>();

            while (currentData.Read())
            {
                var sampleId = currentData.GetInt32(0);
                var linkId = currentData.GetInt32(1);

                var traceDateTime = ProjectEventArgsStubResolver.ExtractEditor(currentData.GetInt64(2));

                ImageInfo link;
                if (!existingLinks.TryGetValue(linkId, out link))
                {
                    link = logID.Routes.FindRouteByDbID(linkId);

                    if (link == null)
                        link = this.DeleteWindow(logID, queryHeader, linkId, keywordsInitialized);

                    // The cache is keyed by the link's own DbID. The lookup above uses the row's
                    // link id, and for links found by that id the two keys match.
                    if (link != null)
                        existingLinks.Add(link.DbID, link);

                    if (link == null)
                    {
                        (missingLinks ?? (missingLinks = new List<int>())).Add(linkId);
                        (missingSamples ?? (missingSamples = new List<int>())).Add(sampleId);
                        continue;
                    }
                }

                // IsStartTrace takes toTheEnd as left by the previous row, so it is true only for
                // the sample right after a start marker. TraceInterval is computed from this row's
                // time and the previous row's time.
                var currentSample = new OutlineSerializer(link)
                {
                    TraceDatime = traceDateTime,
                    DbID = sampleId,
                    IsStartTrace = toTheEnd,
                    TraceInterval = ImageSet.HideDevice(traceDateTime, lastTraceDateTime),
                    IsComplete = true
                };
                // Computed before lastTraceDateTime is overwritten, so it compares the previous
                // row's time against DateTime.MinValue.
                bool differentTrace = PluginConverter.HideDevice(lastTraceDateTime, DateTime.MinValue);
                lastTraceDateTime = traceDateTime;

                float[] latencies;
                // One float per hop up to the link's last hop number. The blob is copied into it
                // as raw 4-byte floats.
                latencies = new float[link.Hosts.LastHopNumber];

                var barray = ClientType.HideDevice((int)OutlineType.HideDevice(latencies) * 4);
                barray = ActivityLoader.HideDevice(currentData.GetValue(3));

                Buffer.BlockCopy(barray, 0, latencies, 0, (int)NodeFactory.HideDevice(barray));

                // Check to see if we started a new trace
                if (latencies[0] == DialogHelper.queryHeader)
                    toTheEnd = true;
                else if (differentTrace)
                    toTheEnd = false;
                else
                {
                    toTheEnd = false;

                    try
                    {
                        // The sample is added before its latencies are filled. If an
                        // ArgumentException is swallowed below, the partly filled sample stays in
                        // the list.
                        samples.Add(currentSample);
                        var count = 0;

                        currentSample.HostLatencies.Capacity = (int)currentSample.HideDevice.Hosts.LastHopNumber;

                        // Latencies are assigned in the order the link's hosts enumerate: the i-th
                        // host gets latencies[i].
                        foreach (var ind in currentSample.HideDevice.Hosts)
                        {
                            currentSample.HostLatencies[ind.Key] = latencies[count];
                            count++;
                        }
                    }
                    catch (ArgumentException)
                    {
                        // swallow  (already added..)
                    }
                }
            }

            // The repair runs on a separate task and is not awaited, so this method returns its
            // samples at once. Duplicate ids are removed first, and results arrive later through
            // the HideDevice event.
            if (missingLinks != null)
                Task.Run(() => this.AllocateFile(missingLinks.Distinct().ToArray(), missingSamples.Distinct().ToArray()));

            return samples;
        }

        /// <summary>
        /// keywordsInitialized holds the link ids to repair; currentData holds the sample ids,
        /// which are only passed on to the event. Each id not already under repair gets one INSERT
        /// ... SELECT on its own pooled connection. A failure on one id is collected and does not
        /// stop the others.
        /// </summary>
        void AllocateFile(int[] keywordsInitialized, int[] currentData)
        {
            var count = 0;
            var exceptions = new List<Exception>();

            try
            {
                foreach (var sampleSetID in keywordsInitialized)
                {
                    // TryAdd fails when another task is already repairing this id. That id is then
                    // skipped, not retried.
                    if (linksInRepair.TryAdd(sampleSetID, null))
                    {
                        try
                        {
                            connectionPool.JoinBookmark((handle) =>
                            {
                                using (var command = handle.CreateCommand())
                                {
                                    command.CommandText = @"INSERT INTO hop ([SessionID], [ltHostXRefID], [targetLinkXRefID], [HopIndex], [SampleSetID])
                                        SELECT @sessionId, 
		                                    (Select HostXRef.ID FROM HostXRef 
			                                    Inner Join Link ON Link.HopIPXRefID = HostXRef.HostXRefID 
			                                    WHERE Link.ID = @linkId AND HostXRef.SessionID = @sessionId 
			                                    AND HostXRef.HopIndex = @hopIndex AND Link.SessionId = @sessionId ) , 
		                                    targetLinkXRefID, HopIndex, SampleSetID
	                                        FROM hop 
                                        INNER JOIN link ON hop.targetLinkXRefID = Link.HopIPXRefId
                                        WHERE LinkID = @linkId AND SampleSetID = @sampleId;";

                                    command.Parameters.AddWithValue("@sessionId", this.DbID);
                                    command.Parameters.AddWithValue("@linkId", sampleSetID);

                                    var rowsAffected = command.ExecuteNonQuery();
                                    // rowsAffected accumulates across all ids. It feeds the
                                    // event's inserted count.
                                    count += rowsAffected;

                                    command.Parameters.Clear();
                                }
                            });
                        }
                        catch (Exception ex)
                        {
                            exceptions.Add(ex);
                        }
                        finally
                        {
                            object tmp;
                            var rval = linksInRepair.TryRemove(sampleSetID, out tmp);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                exceptions.Add(ex);
            }

            // When every id was skipped or inserted nothing without error, no event is raised. For
            // example, three ids already under repair give count 0, no exceptions and no event.
            if (count > 0 || exceptions.Count > 0)
                this.HideDevice?.Invoke(keywordsInitialized, currentData, count, exceptions.ToArray());
        }
        #endregion

        /// <summary>
        /// Makes sure the manager holds the samples of [logID, queryHeader] with at least
        /// handlerHandle samples at or before the end, loading from the database when needed.
        /// currentAddress is passed to PrintPartition as the maximum sample count. The lock on the
        /// manager serializes concurrent loads into the same sample sets.
        /// </summary>
        public void QuoteNode(DatabaseManager keywordsInitialized, Seldevel.Model.Hosts currentData, DateTime logID, DateTime queryHeader, int handlerHandle, int currentAddress)
        {
            if (!CheckSymbol)
                return;

            lock (keywordsInitialized)
            {
                var startTime = logID;
                var endTime = queryHeader;

                // When the manager's bounds pass BatchBuildImage, the requested start and end are
                // clamped to those bounds by the DiskInfo and LineLoader checks. This happens
                // before the range is compared for loading.
                if (BatchBuildImage(keywordsInitialized))
                {
                    if (DiskInfo.HideDevice(endTime, keywordsInitialized.HideDevice))
                        endTime = keywordsInitialized.HideDevice;

                    if (LineLoader.HideDevice(startTime, keywordsInitialized.JoinBookmark))
                        startTime = keywordsInitialized.JoinBookmark;
                }

                // A load is needed when the bounds fail BatchBuildImage or when the clamped range
                // passes the DiskInfo or LineLoader checks against the loaded bounds.
                var mustLoad = !BatchBuildImage(keywordsInitialized)
                    || DiskInfo.HideDevice(startTime, keywordsInitialized.HideDevice)
                    || LineLoader.HideDevice(endTime, keywordsInitialized.JoinBookmark);

                if (!mustLoad)
                {
                    // The binary search uses the original end time. A negative result is turned
                    // into the index of the last sample before it, so index + 1 counts the samples
                    // up to the end. For example, an insertion point of 3 gives -4, then index 2
                    // and three samples. With handlerHandle 5, a load is forced.
                    var index = keywordsInitialized.SampleSets.BinarySearch(queryHeader);
                    if (index < 0)
                        index = ~index - 1;

                    if (index + 1 < handlerHandle)
                        mustLoad = true;
                }

                if (mustLoad)
                {
                    // Before loading, the end may be adjusted again toward the manager's
                    // HideDevice bound when the ContextInvoker and LineLoader checks pass.
                    if (ContextInvoker.HideDevice(keywordsInitialized.HideDevice, DateTime.MaxValue))
                    {
                        if (LineLoader.HideDevice(endTime, keywordsInitialized.HideDevice))
                            endTime = keywordsInitialized.HideDevice;
                    }

                    // handlerHandle becomes PrintPartition's extra-before count and currentAddress
                    // its sample limit.
                    List<OutlineSerializer> samples = connectionPool.HideDevice((handle) =>
                        this.PrintPartition(keywordsInitialized, currentData, startTime, endTime, handlerHandle, currentAddress, handle));
                    CheckAspect(keywordsInitialized, samples);
                }
            }
        }

        /// <summary>
        /// Builds a host from a row in FreeEmulator's column order. Description may be NULL, which
        /// "as string" turns into null. UpdateNumber is set only when column 5 is not NULL.
        /// </summary>
        ActionTable DisableProject(SqliteDataReader keywordsInitialized)
        {
            var dbID = keywordsInitialized.GetInt32(0);
            var ipAddress = keywordsInitialized.GetString(1);
            var dnsName = keywordsInitialized.GetString(2);
            var description = keywordsInitialized.GetValue(3) as string;
            var hostID = keywordsInitialized.GetInt32(4);

            var host = new ActionTable(dnsName, ipAddress, description);
            if (!keywordsInitialized.IsDBNull(5))
                host.UpdateNumber = keywordsInitialized.GetInt64(5);

            host.DbID = dbID;
            host.HostID = hostID;
            return host;
        }

        /// <summary>
        /// Writes one host row for this session. The value OrderXmlFile returns becomes the host's
        /// DbID, which later save passes use to skip hosts with a nonzero DbID.
        /// </summary>
        void ConnectEmulator(HostInsert keywordsInitialized, ActionTable currentData)
        {
            keywordsInitialized.SessionParam.Value = DbID;
            keywordsInitialized.IPParam.Value = currentData.IPAddress.ToString();
            keywordsInitialized.DNSParam.Value = currentData.HostName;
            keywordsInitialized.DescriptionParam.Value = currentData.AliasName;
            keywordsInitialized.HostIDParam.Value = currentData.HostID;
            keywordsInitialized.UpdateNumber.Value = currentData.UpdateNumber;
            currentData.DbID = keywordsInitialized.OrderXmlFile();
        }

        /// <summary>
        /// Writes the link row first so its DbID is known, then one WindowEventArgs row per hop
        /// binding that DbID, the host's DbID and the hop index. The hop loop depends on the hosts
        /// already having DbIDs, which is why hosts are saved before links.
        /// </summary>
        void NavigateRegistry(RouteInsert keywordsInitialized, WindowEventArgs currentData, ImageInfo logID)
        {
            keywordsInitialized.SessionParam.Value = DbID;
            keywordsInitialized.PopularityParam.Value = logID.Popularity;
            keywordsInitialized.RouteIDParam.Value = logID.RouteID;
            logID.DbID = keywordsInitialized.OrderXmlFile();

            foreach (var hop in logID.Hosts)
            {
                currentData.RouteParam.Value = logID.DbID;
                currentData.HostParam.Value = hop.Value.DbID;
                currentData.HopParam.Value = (int)hop.Key;
                currentData.UnregisterServer();
            }
        }

        /// <summary>
        /// Rewrites only the popularity of an existing link row. It then clears PopularityUpdated
        /// so later saves skip it until it changes again.
        /// </summary>
        void LoadBuilder(NetworkDesigner keywordsInitialized, ImageInfo currentData)
        {
            keywordsInitialized.IDParam.Value = currentData.DbID;
            keywordsInitialized.PopularityParam.Value = currentData.Popularity;
            keywordsInitialized.UnregisterServer();
            currentData.PopularityUpdated = false;
        }

        /// <summary>
        /// Stores the link's current RouteID on its row by DbID. OrderStub, DisconnectBuilder and
        /// DeleteWindow call it after AddNewRoute.
        /// </summary>
        void DisconnectIcon(SqliteConnection keywordsInitialized, ImageInfo currentData)
        {
            using (var routeParam = new ResourceFactory(keywordsInitialized))
            {
                routeParam.IDParam.Value = currentData.DbID;
                routeParam.RouteIDParam.Value = currentData.RouteID;
                routeParam.UnregisterServer();
            }
        }

        /// <summary>
        /// Inserts one sample set row and returns its new DbID. A sample flagged IsStartTrace is
        /// first preceded by a synthetic marker sample whose every hop holds
        /// DialogHelper.queryHeader, placed one TraceInterval earlier. For a sample at T with a 5 s
        /// interval, the marker goes at T minus 5 s.
        /// </summary>
        long DeployMethod(DatabaseManager keywordsInitialized, SampleSetInsert currentData, SqliteCommand logID, OutlineSerializer queryHeader)
        {
            if (queryHeader.IsStartTrace)
            {
                // an empty sample marks the start of the trace
                var startSample = new OutlineSerializer(queryHeader.HideDevice)
                {
                    TraceDatime = queryHeader.TraceDatime.Subtract(queryHeader.TraceInterval),
                    TraceInterval = queryHeader.TraceInterval,
                    IsComplete = true
                };

                // When both checks against the last written sample pass, the marker is moved to 1
                // ms after that sample's time instead.
                if (lastPersistedSample != null
                    && DockingPaneTable.HideDevice(startSample.TraceDatime, lastPersistedSample.TraceDatime)
                    && DiskInfo.HideDevice(lastPersistedSample.TraceDatime, queryHeader.TraceDatime))
                {
                    startSample.TraceDatime = lastPersistedSample.TraceDatime.AddMilliseconds(1d);
                }

                // Every hop gets the marker value. UpdateServer recognizes it from the first
                // latency.
                foreach (var hop in startSample.HideDevice.Hosts)
                    startSample.HostLatencies[hop.Key] = DialogHelper.queryHeader;

                this.DeployMethod(keywordsInitialized, currentData, logID, startSample);
            }

            currentData.SessionParam.Value = DbID;
            // Throws when the sample's link has no DbID. ExtractMethod and ReduceControl therefore
            // write links before samples.
            this.DetachToolbox(queryHeader.HideDevice, "saving sample set");
            currentData.RouteParam.Value = queryHeader.HideDevice.DbID;
            currentData.DateTimeParam.Value = ProjectEventArgsStubResolver.LoadPackage(queryHeader.TraceDatime);

            // Latencies are stored as raw 4-byte values in HostLatencies.Values order, so three
            // hops give a 12-byte blob.
            var latencyCount = queryHeader.HostLatencies.Count;
            var latencyBytes = new byte[latencyCount * 4];
            Buffer.BlockCopy(queryHeader.HostLatencies.Values.ToArray(), 0, latencyBytes, 0, latencyCount * 4);
            currentData.LatenciesParam.Value = latencyBytes;

            queryHeader.DbID = currentData.OrderXmlFile();
            // Also set by the recursive marker write. After a start sample, the sample itself, not
            // its marker, is the last one written.
            lastPersistedSample = queryHeader;
            return queryHeader.DbID;
        }

        /// <summary>
        /// Throws with the caller's context text unless the link has been written, meaning its DbID
        /// is nonzero.
        /// </summary>
        void DetachToolbox(ImageInfo keywordsInitialized, string currentData)
        {
            if (keywordsInitialized.DbID == 0)
                throw new Exception(string.Format("Route has not been persisted ({0}), IsComplete = {1}, RouteID = {2}", currentData, keywordsInitialized.IsComplete, keywordsInitialized.RouteID));
        }

        /// <summary>
        /// Writes every unsaved entity in one transaction, in the order hosts, links, complete
        /// samples, comments. Each step depends on the keys the previous one assigned. logID may be
        /// null; it then supplies neither progress reports nor cancellation.
        /// </summary>
        public void ExtractMethod(DatabaseManager keywordsInitialized, Seldevel.Model.Hosts currentData, ProgressInfo logID)
        {
            NoEntitiesInserted = false;
            // Ensures a session row exists. When ExtractMethod is reached from HideProcess itself,
            // DbID is already set and this returns false at once.
            HideProcess(keywordsInitialized, currentData);

            var cancelToken = logID == null ? CancellationToken.None : logID.CancelTokenSource.Token;

            // One progress step per host, queued link, sample set and comment counted here. When
            // the total is 0, no loop body runs, so the division in StepCancelled is never
            // reached.
            var total = 0f;
            total += currentData.Count;
            total += keywordsInitialized.Routes.Queue.Count;
            total += keywordsInitialized.SampleSets.Count;
            total += keywordsInitialized.Comments.ExtractMethod;
            var done = 0f;
            var reported = 0f;

            connectionPool.JoinBookmark((handle) =>
            {
                using (var transaction = handle.BeginTransaction())
                {
                    // commits what is saved so far when cancelled, otherwise advances the progress
                    bool StepCancelled()
                    {
                        if (cancelToken.IsCancellationRequested)
                        {
                            try
                            {
                                transaction?.Commit();
                            }
                            catch
                            {
                                // ignored
                            }

                            return true;
                        }

                        done++;
                        // Progress is reported only after it has grown by at least one percent.
                        // With 250 items that is every third item: 3/250 = 1.2 %, then 2.4 %.
                        if (done / total - reported >= .01f)
                        {
                            reported = done / total;
                            logID?.UpdateProgress(reported * 100, null);
                        }

                        return false;
                    }

                    using (var hostParam = new HostInsert(handle))
                    {
                        // A copy of the hosts is iterated, so hosts added elsewhere during the
                        // save are not written in this pass.
                        var loadedHosts = currentData.GetHostsCopy();
                        for (var i = 0; i < loadedHosts.Length; i++)
                        {
                            var z = loadedHosts[i];
                            if (z.DbID == 0)
                                this.ConnectEmulator(hostParam, z);

                            if (StepCancelled())
                                return;
                        }
                    }

                    using (var routeParam = new RouteInsert(handle))
                    using (var collectionParam = new WindowEventArgs(handle))
                    {
                        foreach (var z in keywordsInitialized.Routes.Queue)
                        {
                            if (z.DbID == 0)
                                this.NavigateRegistry(routeParam, collectionParam, z);

                            if (StepCancelled())
                                return;
                        }
                    }

                    using (var command = handle.CreateCommand())
                    using (var sampleSetParam = new SampleSetInsert(handle))
                    {
                        foreach (var sample in keywordsInitialized.SampleSets.CleanMemory)
                        {
                            // Incomplete samples and samples that already have a key are skipped
                            // but still count as progress steps.
                            if (sample.IsComplete && sample.DbID == 0)
                                this.DeployMethod(keywordsInitialized, sampleSetParam, command, sample);

                            if (StepCancelled())
                                return;
                        }
                    }

                    using (var commentParam = new CommentInsert(handle))
                    {
                        var comments = keywordsInitialized.Comments.LoadPackage();
                        for (var i = 0; i < comments.Length; i++)
                        {
                            var comment = comments[i];
                            if (comment.DbID == 0)
                            {
                                commentParam.DateParam.Value = ProjectEventArgsStubResolver.LoadPackage(comment.Date);
                                commentParam.SessionIDParam.Value = this.DbID;
                                commentParam.ContentsParam.Value = comment.Contents;
                                commentParam.UpdateNumberParam.Value = comment.UpdateNumber;
                                commentParam.CommentIDParam.Value = comment.CommentID;
                                comment.DbID = commentParam.OrderXmlFile();
                            }

                            if (StepCancelled())
                                return;
                        }
                    }

                    transaction?.Commit(); // all or nothing
                }
            });

            persister.CleanMemory();
        }

        /// <summary>
        /// Saves one comment: an existing row (DbID above 0) is updated through ProjectList, and
        /// otherwise a row is inserted and its key stored on the comment. Unlike UpdateAction, it
        /// returns quietly when the session has no row.
        /// </summary>
        public void ReduceFunction(BuilderOptions keywordsInitialized)
        {
            if (!CheckSymbol)
                return;

            if (!this.UnregisterServer)
                return;

            this.connectionPool.JoinBookmark((handle) =>
            {
                if (keywordsInitialized.DbID > 0)
                {
                    using (var commentParam = new ProjectList(handle))
                    {
                        commentParam.IDParam.Value = keywordsInitialized.DbID;
                        commentParam.ContentsParam.Value = keywordsInitialized.Contents;
                        commentParam.CommentIDParam.Value = keywordsInitialized.CommentID;
                        commentParam.UpdateNumberParam.Value = keywordsInitialized.UpdateNumber;
                        commentParam.DeletedParam.Value = keywordsInitialized.Deleted ? 1 : 0;
                        commentParam.UnregisterServer();
                    }
                }
                else
                {
                    using (var commentParam = new CommentInsert(handle))
                    {
                        commentParam.DateParam.Value = ProjectEventArgsStubResolver.LoadPackage(keywordsInitialized.Date);
                        commentParam.SessionIDParam.Value = DbID;
                        commentParam.ContentsParam.Value = keywordsInitialized.Contents;
                        commentParam.CommentIDParam.Value = keywordsInitialized.CommentID;
                        commentParam.UpdateNumberParam.Value = keywordsInitialized.UpdateNumber;
                        keywordsInitialized.DbID = commentParam.OrderXmlFile();
                    }
                }
            });
        }

        /// <summary>
        /// Deletes the comment row with the given key. It returns quietly without persistence but
        /// throws when the session has no row.
        /// </summary>
        public void UpdateAction(int keywordsInitialized)
        {
            if (!CheckSymbol)
                return;

            if (!this.UnregisterServer)
                throw new SessionHasNotBeenPersistedException("Not in persistence mode");

            connectionPool.JoinBookmark((logID) =>
            {
                using (var command = logID.CreateCommand())
                {
                    command.CommandText = "DELETE FROM COMMENT WHERE ID = @id";
                    var idParam = command.Parameters.AddWithValue("@id", keywordsInitialized);

                    var rowsAffected = command.ExecuteNonQuery();
                    command.Parameters.Clear();
                }
            });
        }

        /// <summary>
        /// Removes the hop rows at HOPINDEX_MAX for this session's samples between the two times.
        /// When any were removed, it looks for the sample stored at exactly queryHeader. Unless
        /// that sample is itself a start marker, a new marker sample is inserted for its link at
        /// the time PartitionStream.HideDevice derives from the sample time and 2.5 s.
        /// </summary>
        public void ConnectOutline(DatabaseManager keywordsInitialized, Seldevel.Model.Hosts currentData, DateTime logID, DateTime queryHeader)
        {
            if (!CheckSymbol)
                return;

            if (!this.UnregisterServer)
                throw new SessionHasNotBeenPersistedException("Not in persistence mode");

            connectionPool.JoinBookmark((handle) =>
            {
                var rowsAffected = 0;

                using (var command = handle.CreateCommand())
                {
                    command.CommandText =
                        @"DELETE FROM hop WHERE SessionID = @session AND HopIndex = constant.HOPINDEX_MAX AND SampleSetID IN 
	                (SELECT(ID) FROM SampleSet WHERE SessionID = @session AND DATE >= @date1 AND date <= @date2);";
                    command.Parameters.AddWithValue("@session", this.DbID);
                    command.Parameters.AddWithValue("date1", ProjectEventArgsStubResolver.LoadPackage(logID));
                    command.Parameters.AddWithValue("@date2", ProjectEventArgsStubResolver.LoadPackage(queryHeader));

                    rowsAffected = command.ExecuteNonQuery();
                    command.Parameters.Clear();
                }

                // Restore original recorded trace..
                if (rowsAffected > 0)
                {
                    ImageInfo prunedLink = QueueTable.keywordsInitialized;
                    DateTime prunedDateTime;

                    using (var command = handle.CreateCommand())
                    {
                        command.CommandText =
                            @"SELECT ID, DATE, Latencies, LinkID FROM SampleSet WHERE SessionID = @session AND Date = @date";
                        command.Parameters.AddWithValue("@session", this.DbID);
                        command.Parameters.AddWithValue("@date", ProjectEventArgsStubResolver.LoadPackage(queryHeader));

                        using (var reader = command.ExecuteReader())
                        {
                            // Without a sample at exactly the end time there is nothing to mark,
                            // and the callback ends after the delete.
                            if (!reader.Read())
                                return;

                            prunedDateTime = ProjectEventArgsStubResolver.ExtractEditor(reader.GetInt64(1));

                            var linkID = reader.GetInt64(3);
                            // The link is taken from memory when present. Otherwise it is loaded
                            // through DeleteWindow, and a missing link throws.
                            var prunedLink2 = keywordsInitialized.Routes.FindRouteByDbID(linkID);
                            if (prunedLink2 != null)
                            {
                                prunedLink = prunedLink2;
                                this.DetachToolbox(prunedLink, "Updating pruned Link (loaded by store)");
                            }
                            else
                            {
                                var link = this.DeleteWindow(keywordsInitialized, currentData, linkID, handle);
                                if (link == null)
                                    throw new Exception(string.Format("Failure updating oscillating Link @pruned '{0}' not added..", linkID));

                                this.DetachToolbox(link, "update phase of ad-hoc mode");
                                prunedLink = link;
                            }

                            // A link with no hops cannot size the latency array, so the update
                            // stops with an exception.
                            if (prunedLink == null || prunedLink.Hosts.LastHopNumber == 0)
                                throw new Exception("ID of pruned sample already removed");

                            this.DetachToolbox(prunedLink, "update prunedLink");
                            var latencies = new float[prunedLink.Hosts.LastHopNumber];
                            var tempArray = ClientType.HideDevice((int)OutlineType.HideDevice(latencies) * 4);
                            tempArray = ActivityLoader.HideDevice(reader.GetValue(2));

                            Buffer.BlockCopy(tempArray, 0, latencies, 0, (int)NodeFactory.HideDevice(tempArray));

                            if (latencies[0] == DialogHelper.queryHeader)
                                return; // skip prefix samples..
                        }
                    }

                    var newLink = PartitionStream.HideDevice(prunedDateTime, TimeSpan.FromSeconds(2.5));
                    var currentSample = new OutlineSerializer(prunedLink)
                    {
                        TraceDatime = newLink
                    };

                    // Every hop gets the marker value, exactly like the markers DeployMethod
                    // writes.
                    foreach (var ind in currentSample.HideDevice.Hosts)
                        currentSample.HostLatencies[ind.Key] = DialogHelper.queryHeader;

                    using (var sampleSetParam = new SampleSetInsert(handle))
                    {
                        sampleSetParam.SessionParam.Value = this.DbID;

                        this.DetachToolbox(prunedLink, "prunedLink == -1");
                        sampleSetParam.RouteParam.Value = prunedLink.DbID;
                        sampleSetParam.DateTimeParam.Value = ProjectEventArgsStubResolver.LoadPackage(newLink);

                        var latencyCount = currentSample.HostLatencies.Count;
                        var latencyBytes = new byte[latencyCount * 4];
                        Buffer.BlockCopy(currentSample.HostLatencies.Values.ToArray(), 0, latencyBytes, 0, latencyCount * 4);
                        sampleSetParam.LatenciesParam.Value = latencyBytes;
                        currentSample.DbID = sampleSetParam.OrderXmlFile();
                    }
                }
            });
        }

        /// <summary>
        /// Saves one link with any unsaved hosts through persister.LoadPackage rather than
        /// directly. QueueCache is the callback handed over. replaced tells the persister whether
        /// HideProcess just created the session row.
        /// </summary>
        public void PrintIcon(ImageInfo keywordsInitialized, DatabaseManager currentData, Seldevel.Model.Hosts logID)
        {
            void QueueCache(SqliteConnection handle)
            {
                using (var command = handle.CreateCommand())
                {
                    using (var hostParam = new HostInsert(handle))
                    {
                        foreach (var z in keywordsInitialized.Hosts)
                            if (z.Value.DbID == 0)
                            {
                                this.ConnectEmulator(hostParam, z.Value);
                            }
                    }

                    // A new link is inserted with its hop rows. An existing link is rewritten only
                    // when its popularity changed.
                    if (keywordsInitialized.DbID == 0)
                    {
                        using (var routeParam = new RouteInsert(handle))
                        {
                            using (var magenetoCollectionParam = new WindowEventArgs(handle))
                            {
                                this.NavigateRegistry(routeParam, magenetoCollectionParam, keywordsInitialized);
                            }
                        }
                    }
                    else if (keywordsInitialized.PopularityUpdated)
                    {
                        using (var linkPopParam = new NetworkDesigner(handle))
                        {
                            this.LoadBuilder(linkPopParam, keywordsInitialized);
                        }
                    }
                }
            }

            // The local function above is only a declaration. Nothing is queued when persistence
            // is inactive.
            if (!CheckSymbol)
                return;

            bool replaced = this.HideProcess(currentData, logID);
            persister.LoadPackage(new OptionsTree(QueueCache), this, replaced);
        }

        /// <summary>
        /// Writes a sample's unsaved hosts, then its link (inserted, or popularity updated), then
        /// the sample itself if it has no key, in that order because each needs the previous keys.
        /// EnableEditor is raised afterward in every case.
        /// </summary>
        void ReduceControl(SqliteConnection keywordsInitialized, OutlineSerializer currentData, DatabaseManager logID, Seldevel.Model.Hosts queryHeader)
        {
            using (var command = keywordsInitialized.CreateCommand())
            {
                using (var hostParam = new HostInsert(keywordsInitialized))
                {
                    foreach (var z in currentData.HideDevice.Hosts)
                        if (z.Value.DbID == 0)
                        {
                            this.ConnectEmulator(hostParam, z.Value);
                        }
                }

                if (currentData.HideDevice.DbID == 0)
                {
                    using (var routeParam = new RouteInsert(keywordsInitialized))
                    {
                        using (var magenetoCollectionParam = new WindowEventArgs(keywordsInitialized))
                        {
                            this.NavigateRegistry(routeParam, magenetoCollectionParam, currentData.HideDevice);
                        }
                    }
                }
                else if (currentData.HideDevice.PopularityUpdated)
                {
                    using (var param = new NetworkDesigner(keywordsInitialized))
                    {
                        this.LoadBuilder(param, currentData.HideDevice);
                    }
                }


                if (currentData.DbID == 0)
                {
                    using (var sampleSetParam = new SampleSetInsert(keywordsInitialized))
                    {
                        var lastId = this.DeployMethod(logID, sampleSetParam, command, currentData);
                    }
                }

                this.EnableEditor?.Invoke(currentData);
            }
        }

        /// <summary>
        /// Queues the same write as NavigateTreeNode. In the same callback it records queryHeader
        /// as the session's last hub sample set id through ContextType, keyed by this DbID.
        /// </summary>
        public void ReplaceDisk(OutlineSerializer keywordsInitialized, DatabaseManager currentData, Seldevel.Model.Hosts logID, long queryHeader)
        {
            if (!CheckSymbol)
                return;

            bool replaced = this.HideProcess(currentData, logID);
            persister.LoadPackage(new OptionsTree(handle =>
            {
                this.ReduceControl(handle, keywordsInitialized, currentData, logID);

                // Save last hub sample set ID
                using (var collectorParam = new ContextType(handle))
                {
                    collectorParam.IDParam.Value = this.DbID;
                    collectorParam.LastHubSampleSetIDParam.Value = queryHeader;
                    collectorParam.UnregisterServer();
                }
            }), this, replaced);
        }

        /// <summary>
        /// Ensures the session row exists, then queues ReduceControl for the sample through the
        /// persister.
        /// </summary>
        public void NavigateTreeNode(OutlineSerializer keywordsInitialized, DatabaseManager currentData, Seldevel.Model.Hosts logID)
        {
            if (!CheckSymbol)
                return;

            bool replaced = this.HideProcess(currentData, logID);
            persister.LoadPackage(new OptionsTree(handle => this.ReduceControl(handle, keywordsInitialized, currentData, logID)), this, replaced);
        }

        /// <summary>
        /// Updates the stored row of an already written host by its DbID. It throws when the
        /// session has no row.
        /// </summary>
        public void RebuildDockingPane(ActionTable keywordsInitialized)
        {
            if (!CheckSymbol)
                return;

            if (!this.UnregisterServer)
                throw new SessionHasNotBeenPersistedException("Not in persistence mode");

            connectionPool.JoinBookmark((handle) =>
            {
                using (var hostParam = new AssemblyLayout(handle))
                {
                    hostParam.IDParam.Value = keywordsInitialized.DbID;
                    hostParam.IPParam.Value = keywordsInitialized.IPAddress.ToString();
                    hostParam.DNSParam.Value = keywordsInitialized.HostName;
                    hostParam.DescriptionParam.Value = keywordsInitialized.AliasName;
                    hostParam.HostIDParam.Value = keywordsInitialized.HostID;
                    hostParam.UpdateNumber.Value = keywordsInitialized.UpdateNumber;
                    hostParam.UnregisterServer();
                }
            });
        }

        /// <summary>
        /// The current key is handed to persister.InsertBuilder before being cleared. Once cleared,
        /// UnregisterServer is false and the next HideProcess creates a new row.
        /// </summary>
        public void CheckDirectory()
        {
            persister.InsertBuilder(DbID);
            DbID = 0;
        }

        /// <summary>
        /// The in-memory mode always changes. The database copy is written only when persistence is
        /// active and the session has a row.
        /// </summary>
        public void ReduceGroup(SessionPersistenceMode keywordsInitialized)
        {
            PersistenceMode = keywordsInitialized;

            if (!CheckSymbol)
                return;

            if (!this.UnregisterServer)
                return;

            connectionPool.JoinBookmark(FormatDeployment);
        }

        /// <summary>
        /// Same pattern as ReduceGroup for the dynamic DNS mode, written through RemoveForm.
        /// </summary>
        public void AddStub(DynamicDnsMode keywordsInitialized)
        {
            DynamicDnsMode = keywordsInitialized;

            if (!CheckSymbol)
                return;

            if (!this.UnregisterServer)
                return;

            connectionPool.JoinBookmark(RemoveForm);
        }

        /// <summary>
        /// Writes the target host first if it has no key, then points Session.TargetID at its DbID.
        /// </summary>
        public void ViewConfig(Seldevel.Model.Hosts keywordsInitialized)
        {
            if (!CheckSymbol)
                return;

            if (!this.UnregisterServer)
                return;

            connectionPool.JoinBookmark((handle) =>
            {
                if (keywordsInitialized.TargetHost.DbID == 0)
                {
                    using (var hostParam = new HostInsert(handle))
                    {
                        this.ConnectEmulator(hostParam, keywordsInitialized.TargetHost);
                    }
                }

                using (var command = handle.CreateCommand())
                {
                    command.CommandText = "UPDATE Session SET TargetID = @targetID WHERE ID = @id";
                    command.Parameters.AddWithValue("@targetID", keywordsInitialized.TargetHost.DbID);
                    command.Parameters.AddWithValue("@id", this.DbID);
                    command.ExecuteNonQuery();
                    command.Parameters.Clear();
                }
            });
        }

        /// <summary>
        /// Finds the link stored for this session at the given time through VectorOptions. A null
        /// result returns null. Otherwise the link comes from memory or is loaded and registered
        /// through DeleteWindow.
        /// </summary>
        public ImageInfo ShowConfig(DatabaseManager keywordsInitialized, Seldevel.Model.Hosts currentData, DateTime logID)
        {
            if (!CheckSymbol)
                return null;

            return connectionPool.HideDevice<ImageInfo>((handle) =>
            {
                using (var routeQuery = new VectorOptions(handle))
                {
                    routeQuery.SessionParam.Value = this.DbID;
                    routeQuery.Timestamp.Value = ProjectEventArgsStubResolver.LoadPackage(logID);

                    var value = routeQuery.ExtractEditor();
                    if (value == null)
                        return null;

                    var linkID = Convert.ToInt32(value);
                    var link = keywordsInitialized.Routes.FindRouteByDbID(linkID);
                    if (link != null)
                        return link;

                    return this.DeleteWindow(keywordsInitialized, currentData, linkID, handle);
                }
            });
        }

        /// <summary>
        /// Writes only the Persistence column of this session's row, using the current in-memory
        /// mode.
        /// </summary>
        void FormatDeployment(SqliteConnection keywordsInitialized)
        {
            using (var command = keywordsInitialized.CreateCommand())
            {
                command.CommandText = "UPDATE Session SET Persistence = @persistenceMode WHERE ID = @id";
                command.Parameters.AddWithValue("@persistenceMode", (int)this.PersistenceMode);
                command.Parameters.AddWithValue("@id", this.DbID);
                command.ExecuteNonQuery();
                command.Parameters.Clear();
            }
        }

        /// <summary>
        /// Writes only the DynamicDnsMode column of this session's row.
        /// </summary>
        void RemoveForm(SqliteConnection keywordsInitialized)
        {
            using (var command = keywordsInitialized.CreateCommand())
            {
                command.CommandText = "UPDATE Session SET DynamicDnsMode = @dynamicDnsMode WHERE ID = @id";
                command.Parameters.AddWithValue("@dynamicDnsMode", (int)this.DynamicDnsMode);
                command.Parameters.AddWithValue("@id", this.DbID);
                var rowsAffected = command.ExecuteNonQuery();
                command.Parameters.Clear();
            }
        }
    }
}
