/*
 * Keeps a SQLite database of sessions, routers, samplings and host aliases. It builds or migrates
 * the schema, answers session queries, deletes sessions, and writes finished session work from a
 * background thread. AddStub must run first: it upgrades or creates the schema, builds three
 * storage helpers that share mConn, and starts a long-running loop. LoadPackage queues
 * completed-session tokens and signals queryEvent; the loop drains the queue, runs every token's
 * persist action inside one transaction, then raises events and disposes the session objects
 * outside it. Most query methods check CheckDirectory and then hand a SqliteConnection to a
 * delegate through mConn's HideDevice or JoinBookmark. Dispose cancels pendingTasks and sets
 * queryEvent so the loop wakes, makes one last pass and exits.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Linq;
using System.Threading;
using Microsoft.Data.Sqlite;
using SQLitePCL;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Data;
using System.Data.Common;

namespace CoreLib
{
	/// <summary>
	/// An instance made with the private parameterless constructor has a null mConn, so
	/// CheckDirectory is false. The guarded methods then throw through ReduceGroup instead of
	/// touching a database.
	/// </summary>
	public class PackageDesigner : BitmapHelper, IDisposable
	{
		/// <summary>
		/// Exceptions caught while mapping rows, running queued persist actions or inside the
		/// storage helpers are raised here, and processing goes on with the next item. With no
		/// subscriber they are dropped.
		/// </summary>
		public event Action<Exception> HideDevice;
		/// <summary>
		/// QuoteNode raises this with the public session id just before it deletes that session's
		/// rows.
		/// </summary>
		public event Menu EnableEditor;
		/// <summary>
		/// The background loop raises this once for each newly persisted session id. It does so
		/// only after the batch transaction has committed.
		/// </summary>
		public event Menu JoinBookmark;
		/// <summary>
		/// UpdateAction raises this with the public ids of the session it has just marked stopped,
		/// before QuoteNode deletes them.
		/// </summary>
		public event OptionsFactory UnregisterServer;
		/// <summary>
		/// When false, CleanMemory returns at once. This covers both the call after an upgrade and
		/// the call made on every pass of the background loop.
		/// </summary>
		public bool ManualWalCheckpointsEnabled { get; set; } = false;
		const int DbVersion = 16;
		/// <summary>
		/// UpdateAction writes this SessionState value and then selects rows that carry it.
		/// </summary>
		const int StoppedSessionState = 1;
		/// <summary>
		/// This connection holder is shared with the three storage helpers and with every
		/// FunctionResolver this class creates. Dispose replaces it.
		/// </summary>
		ServerEditor<SqliteConnection> mConn;
		internal bool CheckDirectory => mConn != null;
		/// <summary>
		/// This optional callback is invoked once on the background thread, before that thread
		/// starts waiting for work.
		/// </summary>
		Action mPendingConnCommit;
		void ConfigureDatabaseAsync(SqliteConnection conn)
		{
			using(var cmd = conn.CreateCommand())
			{
				//These pragmas are per-connection settings.
				cmd.CommandText = "PRAGMA synchronous = NORMAL; PRAGMA temp_store = MEMORY;";
				var res = cmd.ExecuteNonQuery();
			}
		}
		/// <summary>
		/// Runs the user_version read first and then sets foreign-key mode on the same connection.
		/// </summary>
		void VerifyDbSettings(SqliteConnection conn)
		{
			VerifyUserVersion(conn);
			SetForeignKeyMode(conn);
		}
		void VerifyUserVersion(SqliteConnection conn)
		{
			using(var cmd = conn.CreateCommand())
			{
				cmd.CommandText = "PRAGMA user_version;";
				var res = cmd.ExecuteNonQuery();
			}
		}
		/// <summary>
		/// Foreign-key enforcement is off by default in SQLite and is set per connection. A
		/// connection that misses this call will not enforce the ON DELETE RESTRICT/CASCADE clauses
		/// in the tables. A second stored statement then runs on the same command.
		/// </summary>
		void SetForeignKeyMode(SqliteConnection conn)
		{
			using(var cmd = conn.CreateCommand())
			{
				//These pragmas are per-connection settings.
				cmd.CommandText = $"PRAGMA foreign_keys = ON;";
				var res = cmd.ExecuteNonQuery();
				cmd.CommandText = StreamEventArgs.HideDevice(24611);
				var res2 = cmd.ExecuteNonQuery();
			}
		}
		void SetUserVersion(SqliteConnection conn, int version = DbVersion)
		{
			using(var cmd = conn.CreateCommand())
			{
				//These pragmas are per-connection settings.
				cmd.CommandText = $"PRAGMA user_version = {version};";
				var res = cmd.ExecuteNonQuery();
			}
		}
		/// <summary>
		/// For each table in IndexPictures, including the three entries merged in from
		/// UpgradePictures, this formats a stored statement template with the table name and the
		/// comma-joined column definitions. Everything runs in one transaction. If any statement
		/// throws, Commit is never reached and disposing the transaction rolls all of them back.
		/// </summary>
		void CreateTables(SqliteConnection conn)
		{
			using(var xact = conn.BeginTransaction())
			using(var cmd = conn.CreateCommand())
			{
				foreach(var entry in IndexPictures)
				{
					cmd.CommandText = string.Format(StreamEventArgs.HideDevice(24798), entry.Key, string.Join(", ", entry.Value));
					cmd.ExecuteNonQuery();
				}

				xact?.Commit();
			}
		}
		/// <summary>
		/// Walks UniquePictures, which after the static constructor also holds the
		/// NonUniquePictures entries. Example: table samplesets with columns sessionid and sampleid
		/// and Unique false gives "CREATE  INDEX IF NOT EXISTS DS_I_samplesets_sessionid_sampleid
		/// ON samplesets (sessionid, sampleid);". Because of IF NOT EXISTS, a rerun skips indices
		/// that already exist.
		/// </summary>
		void CreateIndices(SqliteConnection conn)
		{
			using(var xact = conn.BeginTransaction())
			using(var cmd = conn.CreateCommand())
			{
				foreach(var pic in UniquePictures)
				{
					var indexColumns = string.Join("_", pic.Columns);
					var escapedIndexName = $"DS_I_{pic.Table}_{indexColumns}";
					var columnList = string.Join(", ", pic.Columns);
					var unique = pic.Unique ? "UNIQUE" : "";
					cmd.CommandText = $"CREATE {unique} INDEX IF NOT EXISTS {escapedIndexName} ON {pic.Table} ({columnList});";
					var recordsAffected = cmd.ExecuteNonQuery();
				}

				xact?.Commit();
			}
		}
		/// <summary>
		/// None of these four entries sets Unique, so CreateIndices makes plain indices for them.
		/// The upgrade step to version 12 also removes duplicate rows over the same column groups.
		/// </summary>
		static readonly List<PcitureToken> UniquePictures = new List<PcitureToken>
		{
			new PcitureToken
			{
				Table = "sessions",
				Columns =
				{
					"sessionid"
				}
			},
			new PcitureToken
			{
				Table = "hosts",
				Columns =
				{
					"hostid"
				}
			},
			new PcitureToken
			{
				Table = "samplesets",
				Columns =
				{
					"sessionid",
					"sampleid"
				}
			},
			new PcitureToken
			{
				Table = "routers",
				Columns =
				{
					"sessionid",
					"routerid"
				}
			}
		};
		/// <summary>
		/// All three entries set Unique, so CreateIndices emits UNIQUE for them. The static
		/// constructor appends them to UniquePictures, so CreateIndices reaches them through that
		/// list. The version 12 step walks this list again on its own.
		/// </summary>
		static readonly List<PcitureToken> NonUniquePictures = new List<PcitureToken>
		{
			new PcitureToken
			{
				Table = "sampledata",
				Columns =
				{
					"clientid",
					"sampleid"
				},
				Unique = true
			},
			new PcitureToken
			{
				Table = "hostalias",
				Columns =
				{
					"hostid",
					"nameid"
				},
				Unique = true
			},
			new PcitureToken
			{
				Table = "routedata",
				Columns =
				{
					"routerid",
					"routeid"
				},
				Unique = true
			}
		};
		/// <summary>
		/// Maps a table name to its column definition strings, and CreateTables reads it. Several
		/// keys and every definition come from StreamEventArgs.HideDevice lookups. The table names
		/// must stay distinct from those in UpgradePictures, because the static constructor merges
		/// the two with Dictionary.Add.
		/// </summary>
		static readonly Dictionary<string, string[]> IndexPictures = new Dictionary<string, string[]>
		{
			{ StreamEventArgs.HideDevice(30329), new string[]
				{
					StreamEventArgs.HideDevice(30346),
					StreamEventArgs.HideDevice(30419),
					StreamEventArgs.HideDevice(30456),
					StreamEventArgs.HideDevice(30501),
					StreamEventArgs.HideDevice(30530),
					StreamEventArgs.HideDevice(30615),
					StreamEventArgs.HideDevice(30700),
					StreamEventArgs.HideDevice(30783),
					StreamEventArgs.HideDevice(30812),
					StreamEventArgs.HideDevice(30843),
					StreamEventArgs.HideDevice(30924),
					StreamEventArgs.HideDevice(30987),
					StreamEventArgs.HideDevice(31066)
				}
			},
			{ "samplesets", new string[]
				{
					StreamEventArgs.HideDevice(30346),
					StreamEventArgs.HideDevice(31119),
					StreamEventArgs.HideDevice(31150),
					StreamEventArgs.HideDevice(31187)
				}
			},
			{ "routers", new string[]
				{
					StreamEventArgs.HideDevice(30346),
					StreamEventArgs.HideDevice(31119),
					StreamEventArgs.HideDevice(31218),
					StreamEventArgs.HideDevice(31245),
					StreamEventArgs.HideDevice(31280)
				}
			},
			{ "hosts", new string[]
				{
					StreamEventArgs.HideDevice(31218),
					StreamEventArgs.HideDevice(31309),
					StreamEventArgs.HideDevice(31334)
				}
			},
			{ "sessions", new string[]
				{
					StreamEventArgs.HideDevice(30346),
					StreamEventArgs.HideDevice(31119),
					StreamEventArgs.HideDevice(31357),
					StreamEventArgs.HideDevice(31372),
					StreamEventArgs.HideDevice(31389),
					StreamEventArgs.HideDevice(31422),
					StreamEventArgs.HideDevice(31469)
				}
			},
			{ StreamEventArgs.HideDevice(31548), new string[]
				{
					StreamEventArgs.HideDevice(31565),
					StreamEventArgs.HideDevice(31638),
					StreamEventArgs.HideDevice(31691),
					StreamEventArgs.HideDevice(31736),
					StreamEventArgs.HideDevice(31763),
					StreamEventArgs.HideDevice(31804),
					StreamEventArgs.HideDevice(31839)
				}
			},
			{ StreamEventArgs.HideDevice(31870), new string[]
				{
					StreamEventArgs.HideDevice(31565),
					StreamEventArgs.HideDevice(31887),
					StreamEventArgs.HideDevice(31936),
					StreamEventArgs.HideDevice(31997),
					StreamEventArgs.HideDevice(32056),
					StreamEventArgs.HideDevice(32123),
					StreamEventArgs.HideDevice(31422),
					StreamEventArgs.HideDevice(32170),
					StreamEventArgs.HideDevice(32225),
					StreamEventArgs.HideDevice(32288)
				}
			},
			{ StreamEventArgs.HideDevice(32337), new string[]
				{
					StreamEventArgs.HideDevice(31565),
					StreamEventArgs.HideDevice(32362),
					StreamEventArgs.HideDevice(32399),
					StreamEventArgs.HideDevice(32456)
				}
			},
			{ StreamEventArgs.HideDevice(32503), new string[]
				{
					StreamEventArgs.HideDevice(31565),
					StreamEventArgs.HideDevice(32362),
					StreamEventArgs.HideDevice(32546),
					StreamEventArgs.HideDevice(32595)
				}
			},
			{ StreamEventArgs.HideDevice(32650), new string[]
				{
					StreamEventArgs.HideDevice(31565),
					StreamEventArgs.HideDevice(32362),
					StreamEventArgs.HideDevice(32546),
					StreamEventArgs.HideDevice(32687),
					StreamEventArgs.HideDevice(32736)
				}
			},
			{ StreamEventArgs.HideDevice(32795), new string[]
				{
					StreamEventArgs.HideDevice(31565),
					StreamEventArgs.HideDevice(31887),
					StreamEventArgs.HideDevice(32830)
				}
			},
			{ StreamEventArgs.HideDevice(32871), new string[]
				{
					StreamEventArgs.HideDevice(31565),
					StreamEventArgs.HideDevice(31887),
					StreamEventArgs.HideDevice(32123),
					StreamEventArgs.HideDevice(31422)
				}
			},
			{ StreamEventArgs.HideDevice(32906), new string[]
				{
					StreamEventArgs.HideDevice(31565),
					StreamEventArgs.HideDevice(32919),
					StreamEventArgs.HideDevice(32956),
					StreamEventArgs.HideDevice(33025)
				}
			},
			{ StreamEventArgs.HideDevice(33076), new string[]
				{
					StreamEventArgs.HideDevice(31565),
					StreamEventArgs.HideDevice(32123),
					StreamEventArgs.HideDevice(33103),
					StreamEventArgs.HideDevice(33152),
					StreamEventArgs.HideDevice(33197),
					StreamEventArgs.HideDevice(33258)
				}
			},
			{ StreamEventArgs.HideDevice(33317), new string[]
				{
					StreamEventArgs.HideDevice(31565),
					StreamEventArgs.HideDevice(32919),
					StreamEventArgs.HideDevice(33103),
					StreamEventArgs.HideDevice(33025),
					StreamEventArgs.HideDevice(33346)
				}
			},
			{ StreamEventArgs.HideDevice(33405), new string[]
				{
					StreamEventArgs.HideDevice(31565),
					StreamEventArgs.HideDevice(33444),
					StreamEventArgs.HideDevice(33103),
					StreamEventArgs.HideDevice(32123),
					StreamEventArgs.HideDevice(31422)
				}
			}
		};
		/// <summary>
		/// Three more table definitions. The static constructor copies them into IndexPictures, so
		/// a fresh database gets these tables as well.
		/// </summary>
		static readonly Dictionary<string, string[]> UpgradePictures = new Dictionary<string, string[]>
		{
			{ "sampledata", new string[]
				{
					StreamEventArgs.HideDevice(31565),
					StreamEventArgs.HideDevice(31638),
					StreamEventArgs.HideDevice(33497)
				}
			},
			{ "hostalias", new string[]
				{
					StreamEventArgs.HideDevice(31565),
					StreamEventArgs.HideDevice(33556),
					StreamEventArgs.HideDevice(33609)
				}
			},
			{ "routedata", new string[]
				{
					StreamEventArgs.HideDevice(31565),
					StreamEventArgs.HideDevice(33690),
					StreamEventArgs.HideDevice(33747),
					StreamEventArgs.HideDevice(33804),
					StreamEventArgs.HideDevice(33861),
					StreamEventArgs.HideDevice(33914),
					StreamEventArgs.HideDevice(33967),
					StreamEventArgs.HideDevice(34026),
					StreamEventArgs.HideDevice(34099),
					StreamEventArgs.HideDevice(34140),
					StreamEventArgs.HideDevice(34191)
				}
			}
		};
		/// <summary>
		/// Static field initializers run before this body, so every list and dictionary already
		/// exists here. A duplicate table key makes Add throw, and the type then fails with
		/// TypeInitializationException on first use.
		/// </summary>
		static PackageDesigner()
		{
			foreach(var entry in UpgradePictures)
				IndexPictures.Add(entry.Key, entry.Value);

			foreach(var pic in NonUniquePictures)
				UniquePictures.Add(pic);
		}
		/// <summary>
		/// The loop checks this only after it finishes a pass, so cancellation never interrupts a
		/// batch partway through.
		/// </summary>
		readonly CancellationTokenSource pendingTasks = new CancellationTokenSource();
		/// <summary>
		/// Any thread can enqueue through LoadPackage; the background loop is the only consumer.
		/// </summary>
		readonly ConcurrentQueue<SessionCompletedToken> pendingCompletedTokens = new ConcurrentQueue<SessionCompletedToken>();
		/// <summary>
		/// LoadPackage and Dispose set this; the loop waits on it and resets it. Reset happens
		/// before the queue is drained. A token queued after the drain sets the event again, and
		/// one queued before the drain is picked up in the same pass, so no token waits
		/// indefinitely.
		/// </summary>
		readonly ManualResetEventSlim queryEvent = new ManualResetEventSlim();
		/// <summary>
		/// Only stores the connection holder and the optional callback. No database work happens
		/// until AddStub.
		/// </summary>
		public PackageDesigner(ServerEditor<SqliteConnection> conn, Action orderCount = null)
		{
			mConn = conn;
			mPendingConnCommit = orderCount;
		}
		/// <summary>
		/// Leaves mConn null, so CheckDirectory reports false.
		/// </summary>
		PackageDesigner() {}
		/// <summary>
		/// Brings an existing database up to DbVersion, one version step at a time. The steps run
		/// only when a sessions table is already present; a fresh database gets its tables and indices instead. Returns true
		/// when the stored version was older, meaning a WAL checkpoint is wanted afterwards.
		/// </summary>
		bool UpgradeDatabase(SqliteConnection conn)
		{
			var fromVersion = -1;
			var buildCommand = true;
			var mustCheckpoint = false;
			//Migrate the DB to the latest
			using(var cmd = conn.CreateCommand())
			{
				cmd.CommandText = "PRAGMA user_version;";
				// ExecuteScalar returns the stored version as a long, which is converted to int
				// for the step comparisons.
				fromVersion = Convert.ToInt32(cmd.ExecuteScalar());
				
				cmd.CommandText = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = 'sessions' COLLATE NOCASE;";
				// count(*) here is 0 or 1 and converts to false or true. The match ignores case,
				// so the "Sessions" table created by the version 2 step counts as present.
				buildCommand = Convert.ToBoolean(cmd.ExecuteScalar());
			}

			if(buildCommand)
			{
				// Example: a file that reports 17 against DbVersion 16 throws before any step
				// runs, so the file is left untouched.
				if(fromVersion > PackageDesigner.DbVersion)
					throw new OptionsInfo($"fromVersion ({fromVersion}) is greater than the current version ({PackageDesigner.DbVersion}).");
				
				//Set this, if we should manually checkpoint the wal file
				mustCheckpoint = fromVersion < PackageDesigner.DbVersion;
				
				// Each step commits in its own transaction, then advances fromVersion and stores it
				// as user_version, so a run that fails partway starts again after the last
				// committed step next time.
				if(fromVersion < 2)
				{
					// Before version 2, the Sessions and HostAlias tables are dropped and
					// recreated empty, so their rows are lost.
					using(var xact = conn.BeginTransaction())
					using(var cmd = conn.CreateCommand())
					{
						//This will drop all content of the Sessions table and its dependents
						cmd.CommandText = @"DROP TABLE IF EXISTS Sessions";
						cmd.ExecuteNonQuery();

						cmd.CommandText = @"CREATE TABLE ""Sessions"" (""SessionID"" INTEGER CONSTRAINT ""DS_PK_Sessions"" PRIMARY KEY AUTOINCREMENT NOT NULL, ""UserState"" INTEGER NOT NULL, ""SessionState"" INTEGER NOT NULL, ""SessionPersistenceMode"" INTEGER NOT NULL DEFAULT 0, ""Note"" TEXT NOT NULL, ""SessionAddress"" TEXT NOT NULL, ""SessionPort"" INT NOT NULL, ""SessionStart"" INTEGER NULL, ""SessionEnd"" INTEGER NULL, ""IpConversation"" INT NOT NULL, ""PublicID"" TEXT NULL, ""SecretID"" TEXT NOT NULL, ""PackageData"" BLOB NULL)";
						cmd.ExecuteNonQuery();

						cmd.CommandText = @"DROP TABLE IF EXISTS HostAlias";
						cmd.ExecuteNonQuery();

						cmd.CommandText = @"CREATE TABLE ""HostAlias"" (""NameID"" INTEGER CONSTRAINT ""DS_PK_HostAlias"" PRIMARY KEY AUTOINCREMENT NOT NULL, ""HostID"" INTEGER NOT NULL, ""Name"" TEXT NOT NULL);";
						cmd.ExecuteNonQuery();

						xact?.Commit();
						fromVersion = 2;
						SetUserVersion(conn, fromVersion);
					}
				}

				if(fromVersion < 3)
				{
					using(var xact = conn.BeginTransaction())
					using(var cmd = conn.CreateCommand())
					{
						// Rebuilds SessionErrors with an autoincrement ErrorID by renaming,
						// creating, copying and dropping. This needs SessionErrors to exist and
						// the name SessionErrorsTemp to be free, or the step throws and does not
						// commit.
						cmd.CommandText = @"ALTER TABLE SessionErrors RENAME TO SessionErrorsTemp;";
						var res = cmd.ExecuteNonQuery();

						//Build the new table with the rowid
						cmd.CommandText = @"CREATE TABLE ""SessionErrors"" (""ErrorID"" INTEGER CONSTRAINT ""DS_PK_SessionErrors"" PRIMARY KEY AUTOINCREMENT NOT NULL, ""SessionID"" INTEGER NOT NULL, ""DayCode"" INTEGER NOT NULL, ""TimeOfDay"" INTEGER NOT NULL, ""MessageDetail"" TEXT NOT NULL, ""StackTrace"" TEXT NULL, CONSTRAINT ""DS_FK_SessionErrors_Sessions_SessionID"" FOREIGN KEY (""SessionID"") REFERENCES ""Sessions"" (""SessionID"") ON DELETE RESTRICT)";
						cmd.ExecuteNonQuery();

						//Stage the original error guids to a dictionary
						var originalGuids = new List<int>();
						// Collects every rowid first, so this reader is closed before the same
						// command is reused for the inserts.
						cmd.CommandText = "SELECT rowid FROM SessionErrorsTemp;";
						using(var reader = cmd.ExecuteReader())
						{
							while(reader.Read())
							{
								var rowId = reader.GetInt32(0);
								originalGuids.Add(rowId);
							}
						}
						
						//Copy all the content to the new table
						foreach(var guidId in originalGuids)
						{
							// Copies one row per recorded rowid, with ErrorID assigned anew.
							// Clearing the parameters after each insert stops the next pass from
							// adding a second @ID to the collection.
							cmd.CommandText = @"INSERT INTO SessionErrors(SessionID, DayCode, TimeOfDay, MessageDetail, StackTrace) SELECT SessionID, DayCode, TimeOfDay, MessageDetail, StackTrace FROM SessionErrorsTemp WHERE rowid = @ID;";
							cmd.Parameters.AddWithValue("@guid", Guid.NewGuid().ToString());
							cmd.Parameters.AddWithValue("@ID", guidId);
							var count = cmd.ExecuteNonQuery();
							cmd.Parameters.Clear();
						}

						// This index exists only until the version 5 step drops it again.
						cmd.CommandText = @"CREATE INDEX ""DS_I_SessionErrors_PerSessionDayErrors"" ON ""SessionErrors"" (""SessionID"", ""DayCode"");";
						cmd.ExecuteNonQuery();

						cmd.CommandText = @"DROP TABLE SessionErrorsTemp;";
						cmd.ExecuteNonQuery();

						xact?.Commit();
						fromVersion = 3;
						SetUserVersion(conn, fromVersion);
					}
				}

				if(fromVersion < 5)
				{
					using(var xact = conn.BeginTransaction())
					using(var cmd = conn.CreateCommand())
					{
						//This takes the samples out of the routers table and makes new tables for them
						cmd.CommandText = @"CREATE TABLE ""SampleSets"" (""SampleID"" INTEGER CONSTRAINT ""DS_PK_SampleSets"" PRIMARY KEY AUTOINCREMENT NOT NULL, ""RouterID"" INTEGER NOT NULL, ""SessionID"" INTEGER NOT NULL, ""DayCode"" INTEGER NOT NULL, ""TimeOfDay"" INTEGER NOT NULL, ""SampleSetState"" INTEGER NOT NULL, ""SampleData"" BLOB NULL, CONSTRAINT ""DS_FK_SampleSets_Sessions_SessionID"" FOREIGN KEY (""SessionID"") REFERENCES ""Sessions"" (""SessionID"") ON DELETE RESTRICT)";
						cmd.ExecuteNonQuery();

						cmd.CommandText = @"CREATE TABLE ""SampleData"" (""ClientID"" INTEGER NOT NULL, ""SampleID"" INTEGER NOT NULL, ""RouterID"" INTEGER NOT NULL, ""SurveyID"" INTEGER NOT NULL, ""SampleStatus"" INTEGER NOT NULL, ""Hops"" INTEGER NULL, ""TTL"" INTEGER NULL, ""ElapsedTime"" INTEGER NULL, ""CollectorStatus"" INTEGER NULL, CONSTRAINT ""DS_PK_SampleData"" PRIMARY KEY (""ClientID"", ""SampleID""), CONSTRAINT ""DS_FK_SampleData_SampleSets_SampleID"" FOREIGN KEY (""SampleID"") REFERENCES ""SampleSets"" (""SampleID"") ON DELETE CASCADE)";
						cmd.ExecuteNonQuery();

						//Indices will be created later
						cmd.CommandText = @"DROP INDEX IF EXISTS DS_I_SessionErrors_PerSessionDayErrors;";
						cmd.ExecuteNonQuery();

						cmd.CommandText = @"DROP INDEX IF EXISTS DS_I_Sessions_IpEndPointKeys;";
						cmd.ExecuteNonQuery();

						cmd.CommandText = @"DROP INDEX IF EXISTS DS_I_HostAlias_UniqueAliasPerHost;";
						cmd.ExecuteNonQuery();

						//Drop the RouteData FK constraint
						cmd.CommandText = @"ALTER TABLE RouteData RENAME TO RouteDataOld1;";
						cmd.ExecuteNonQuery();

						cmd.CommandText = @"CREATE TABLE ""RouteData"" (""RouteID"" INTEGER CONSTRAINT ""DS_PK_RouteData"" PRIMARY KEY AUTOINCREMENT NOT NULL, ""RouterID"" INTEGER NOT NULL, ""TimeOfDay"" INTEGER NOT NULL, ""RouteSample"" BLOB NULL);";
						cmd.ExecuteNonQuery();

						// This insert has no column list, so it relies on the new RouteData
						// columns appearing in the same order as the selected ones.
						cmd.CommandText = @"INSERT INTO RouteData SELECT RouteID, RouterID, TimeOfDay, RouteSample FROM RouteDataOld1;";
						cmd.ExecuteNonQuery();

						cmd.CommandText = @"DROP TABLE RouteDataOld1;";
						cmd.ExecuteNonQuery();

						//Drop the Routers FK constraint
						cmd.CommandText = @"ALTER TABLE Routers RENAME TO RoutersOld;";
						cmd.ExecuteNonQuery();

						cmd.CommandText = @"CREATE TABLE ""Routers"" (""RouterID"" INTEGER CONSTRAINT ""DS_PK_Routers"" PRIMARY KEY AUTOINCREMENT NOT NULL, ""SessionID"" INTEGER NOT NULL, ""RouterState"" INTEGER NOT NULL, ""EndPoint"" TEXT NOT NULL, ""IpVersion"" INTEGER NOT NULL, ""TraceDataDayCode"" INTEGER NOT NULL, ""TraceDataTimeOfDay"" INTEGER NOT NULL, ""ProtocolType"" TEXT NOT NULL, ""Port"" INTEGER NOT NULL, ""SoftwareType"" TEXT NOT NULL, ""PackageData"" BLOB NULL, CONSTRAINT ""DS_FK_RouteData_Routers_RouterID"" FOREIGN KEY (""SessionID"") REFERENCES ""Sessions"" (""SessionID"") ON DELETE RESTRICT);";
						cmd.ExecuteNonQuery();

						cmd.CommandText = @"INSERT INTO Routers(RouterID, SessionID, RouterState, EndPoint, IpVersion, TraceDataDayCode, TraceDataTimeOfDay, ProtocolType, Port, SoftwareType, PackageData) SELECT RouterID, SessionID, RouterState, EndPoint, IpVersion, TraceDataDayCode, TraceDataTimeOfDay, ProtocolType, Port, SoftwareType, PackageData FROM RoutersOld;";
						cmd.ExecuteNonQuery();


						cmd.CommandText = @"DROP TABLE RoutersOld;";
						cmd.ExecuteNonQuery();

						//Drop the Hosts FK constraint
						cmd.CommandText = @"ALTER TABLE HostAlias RENAME TO HostAliasOld1;";
						cmd.ExecuteNonQuery();

						cmd.CommandText = @"CREATE TABLE ""HostAlias"" (""NameID"" INTEGER CONSTRAINT ""DS_PK_HostAlias"" PRIMARY KEY AUTOINCREMENT NOT NULL, ""HostID"" INTEGER NOT NULL, ""Name"" TEXT NOT NULL);";
						cmd.ExecuteNonQuery();

						cmd.CommandText = @"INSERT INTO HostAlias(NameID, HostID, Name) SELECT NameID, HostID, Name FROM HostAliasOld1";
						cmd.ExecuteNonQuery();

						cmd.CommandText = @"DROP TABLE HostAliasOld1;";
						cmd.ExecuteNonQuery();

						xact?.Commit();
						fromVersion = 5;
						SetUserVersion(conn, fromVersion);
					}
				}

				if(fromVersion < 6)
				{
					using(var xact = conn.BeginTransaction())
					using(var cmd = conn.CreateCommand())
					{
						// Replaces the PackageData table with the schema from
						// PackageDescription.CreateScript.
						cmd.CommandText = @"DROP TABLE IF EXISTS PackageData;";
						cmd.ExecuteNonQuery();

						cmd.CommandText = PackageDescription.CreateScript;
						cmd.ExecuteNonQuery();

						xact?.Commit();
						fromVersion = 6;
						SetUserVersion(conn, fromVersion);
					}
				}

				//Fix up the SampleData to drop SessionID and add RouterID instead and make TTL nullable
				if(fromVersion < 7)
				{
					using(var xact = conn.BeginTransaction())
					using(var cmd = conn.CreateCommand())
					{
						// Recreates SampleData empty. The renamed table is dropped without its
						// rows being copied, so sample rows do not survive this step.
						cmd.CommandText = @"ALTER TABLE SampleData RENAME TO SampleDataOld;";
						cmd.ExecuteNonQuery();

						cmd.CommandText = @"CREATE TABLE ""SampleData"" (""ClientID"" INTEGER NOT NULL, ""SampleID"" INTEGER NOT NULL, ""RouterID"" INTEGER NOT NULL, ""SurveyID"" INTEGER NOT NULL, ""SampleStatus"" INTEGER NOT NULL, ""Hops"" INTEGER NULL, ""TTL"" INTEGER NULL, ""ElapsedTime"" INTEGER NULL, ""CollectorStatus"" INTEGER NULL, CONSTRAINT ""DS_PK_SampleData"" PRIMARY KEY (""ClientID"", ""SampleID""), CONSTRAINT ""DS_FK_SampleData_SampleSets_SampleID"" FOREIGN KEY (""SampleID"") REFERENCES ""SampleSets"" (""SampleID"") ON DELETE CASCADE)";
						cmd.ExecuteNonQuery();

						cmd.CommandText = @"DROP TABLE SampleDataOld;";
						cmd.ExecuteNonQuery();

						xact?.Commit();
						fromVersion = 7;
						SetUserVersion(conn, fromVersion);
					}
				}

				//Fix the string encodings
				if(fromVersion < 8)
				{
					using(var xact = conn.BeginTransaction())
					using(var cmd = conn.CreateCommand())
					{
						//Removes the Latin1 encodings
						cmd.CommandText = @"PRAGMA encoding = ""UTF-8"";";
						cmd.ExecuteNonQuery();

						xact?.Commit();
						//VACUUM cannot run inside a transaction: it runs after the commit
						cmd.Transaction = null;
						cmd.CommandText = @"VACUUM;";
						cmd.ExecuteNonQuery();

						fromVersion = 8;
						SetUserVersion(conn, fromVersion);
					}
				}

				if(fromVersion < 9)
				{
					using(var xact = conn.BeginTransaction())
					using(var cmd = conn.CreateCommand())
					{
						// Lists, for each table, the columns copied back when that table is
						// rebuilt. A column not named here is left out of the copy.
						var columnsToKeep = new Dictionary<string, string[]>
						{
							{ "HostAlias", new string[]
								{
									"HostID",
									"Name",
									"NameID"
								}
							},
							{ "PackageDescription", new string[]
								{
									"AccessDayCode",
									"AccessTimeOfDay",
									"Id",
									"InstallDayCode",
									"InstallTimeOfDay",
									"IsEnabled",
									"PackageCode",
									"PackageCodeType",
									"PackageLabel",
									"PackageName",
									"PackageType",
									"ProjectID",
									"ProjectName",
									"ProjectVersion"
								}
							},
							{ "RouteData", new string[]
								{
									"RouteID",
									"RouteSample",
									"RouterID",
									"TimeOfDay",
								}
							},
							{ "Routers", new string[]
								{
									"RouterID",
									"SessionID",
									"RouterState",
									"EndPoint",
									"IpVersion",
									"TraceDataDayCode",
									"TraceDataTimeOfDay",
									"ProtocolType",
									"Port",
									"SoftwareType",
									"PackageData"
								}
							},
							{ "SampleData", new string[]
								{
									"ClientID",
									"SampleID",
									"RouterID",
									"SurveyID",
									"SampleStatus",
									"Hops",
									"TTL",
									"ElapsedTime",
									"CollectorStatus",
								}
							},
							{ "SampleSets", new string[]
								{
									"SampleID",
									"RouterID",
									"SessionID",
									"DayCode",
									"TimeOfDay",
									"SampleSetState",
									"SampleData"
								}
							},
							{ "SessionErrors", new string[]
								{
									"ErrorID",
									"SessionID",
									"DayCode",
									"TimeOfDay",
									"MessageDetail",
									"StackTrace"
								}
							},
							{ "Sessions", new string[]
								{
									"SessionID",
									"UserState",
									"SessionState",
									"SessionPersistenceMode",
									"Note",
									"SessionAddress",
									"SessionPort",
									"SessionStart",
									"SessionEnd",
									"IpConversation",
									"PublicID",
									"SecretID",
									"PackageData"
								}
							}
						};
						//Remove anything we don't recognize.
						foreach(var entry in columnsToKeep)
						{
							// Reads the table's stored CREATE statement and strips line breaks
							// from it. The table name comes from the fixed list above. If several
							// rows match, the last one read wins.
							cmd.CommandText = $@"SELECT sql FROM sqlite_master WHERE tbl_name = '{entry.Key}' AND type = 'table';";
							string sql = null;
							using(var reader = cmd.ExecuteReader())
							{
								while(reader.Read())
								{
									sql = reader.GetString(0);
									//Remove the carriage returns
									sql = sql.Replace("\n", "");
									sql = sql.Replace("\r", "");
								}
							}
							// When the stored text differs from the key, the table is rebuilt:
							// rows are copied to a temporary table, the table is dropped,
							// recreated from its own stored CREATE text, and refilled from the
							// temporary copy. If the table is missing, sql stays null, the SELECT
							// * against it throws, and the step does not commit, so user_version
							// stays at 8.
							if(!string.Equals(sql, entry.Key))
							{
								cmd.CommandText = $"PRAGMA foreign_keys = OFF;";
								cmd.ExecuteNonQuery();

								cmd.CommandText = $@"CREATE TEMPORARY TABLE MigrateTable AS SELECT * FROM {entry.Key};";
								cmd.ExecuteNonQuery();

								cmd.CommandText = $@"DROP TABLE {entry.Key};";
								cmd.ExecuteNonQuery();

								cmd.CommandText = sql;
								cmd.ExecuteNonQuery();

								// Example: for HostAlias, stub is "HostID, Name, NameID", so the
								// insert lists and selects the same three columns.
								var stub = string.Join(", ", entry.Value);
								cmd.CommandText = $@"INSERT INTO {entry.Key}({stub}) SELECT {stub} FROM MigrateTable";
								cmd.ExecuteNonQuery();

								cmd.CommandText = @"DROP TABLE MigrateTable;";
								cmd.ExecuteNonQuery();

								cmd.CommandText = $"PRAGMA foreign_keys = ON;";
								cmd.ExecuteNonQuery();
							}
						}

						xact?.Commit();
						fromVersion = 9;
						SetUserVersion(conn, fromVersion);
					}
				}

				if(fromVersion < 10)
				{
					using(var xact = conn.BeginTransaction())
					using(var cmd = conn.CreateCommand())
					{
						xact?.Commit();
						//VACUUM cannot run inside a transaction: it runs after the commit
						cmd.Transaction = null;
						cmd.CommandText = @"VACUUM;";
						cmd.ExecuteNonQuery();

						fromVersion = 10;
						SetUserVersion(conn, fromVersion);
					}
				}

				if(fromVersion < 11)
				{
					using(var xact = conn.BeginTransaction())
					using(var cmd = conn.CreateCommand())
					{
						//Remove the now deleted SessionErrors and PackageDescription table and all its indices
						cmd.CommandText = @"DROP TABLE IF EXISTS SessionErrors;";
						cmd.ExecuteNonQuery();

						cmd.CommandText = @"DROP TABLE IF EXISTS PackageDescription;";
						cmd.ExecuteNonQuery();

						xact?.Commit();
						fromVersion = 11;
						SetUserVersion(conn, fromVersion);
					}
				}

				if(fromVersion < 12)
				{
					using(var xact = conn.BeginTransaction())
					using(var cmd = conn.CreateCommand())
					{
						// Keeps the row with the highest rowid for each key group. Example:
						// sessions rows with sessionid 5 at rowids 10, 11 and 14 lose rows 10 and
						// 11, and row 14 stays.
						foreach(var pic in UniquePictures)
						{
							var columnList = string.Join(",", pic.Columns);
							var excludeFilter = $"WHERE rowid NOT IN (SELECT MAX(rowid) FROM {pic.Table} GROUP BY {columnList});";
							cmd.CommandText = $@"DELETE FROM {pic.Table} {excludeFilter}";
							var unused = cmd.ExecuteNonQuery();
						}

						//Remove all duplicated NonUnique data
						foreach(var pic in NonUniquePictures)
						{
							var columnList = string.Join(",", pic.Columns);
							var excludeFilter = $"WHERE rowid NOT IN (SELECT MAX(rowid) FROM {pic.Table} GROUP BY {columnList});";
							cmd.CommandText = $@"DELETE FROM {pic.Table} {excludeFilter}";
							var unused = cmd.ExecuteNonQuery();
						}

						xact?.Commit();
						fromVersion = 12;
						SetUserVersion(conn, fromVersion);
					}
				}

				if(fromVersion < 13)
				{
					using(var xact = conn.BeginTransaction())
					using(var cmd = conn.CreateCommand())
					{
						//The index is actually invalid because of the restricted digit precision in the DateTime
						cmd.CommandText = @"DROP INDEX DS_I_SampleSets_TablePartitionedByDate;";
						cmd.ExecuteNonQuery();

						cmd.CommandText = @"CREATE INDEX DS_I_SampleSets_TablePartitionedByDate ON SampleSets (SessionID, SampleSetState, RouterID, DayCode);";
						var number = cmd.ExecuteNonQuery();
						
						xact?.Commit();
						fromVersion = 13;
						SetUserVersion(conn, fromVersion);
					}
				}

				if(fromVersion < 14)
				{
					using(var xact = conn.BeginTransaction())
					using(var cmd = conn.CreateCommand())
					{
						// SampleData and SampleSets are dropped and recreated empty with new
						// columns, so their existing rows are discarded.
						cmd.CommandText = @"DROP TABLE IF EXISTS SampleData;";
						cmd.ExecuteNonQuery();

						cmd.CommandText = @"CREATE TABLE ""SampleData"" (""ClientID"" INTEGER NOT NULL, ""SampleID"" INTEGER NOT NULL, ""RouterID"" INTEGER NOT NULL, ""SurveyID"" INTEGER NOT NULL, ""SampleFileLine"" INTEGER NOT NULL, ""SampleStatus"" INTEGER NOT NULL, ""Hops"" INTEGER NULL, ""TTL"" INTEGER NULL, ""ElapsedTime"" INTEGER NULL, CONSTRAINT ""DS_PK_SampleData"" PRIMARY KEY (""ClientID"", ""SampleID""), CONSTRAINT ""DS_FK_SampleData_SampleSets_SampleID"" FOREIGN KEY (""SampleID"") REFERENCES ""SampleSets"" (""SampleID"") ON DELETE CASCADE);";
						cmd.ExecuteNonQuery();

						cmd.CommandText = @"CREATE INDEX ""DS_I_SampleData_RouterID"" ON ""SampleData"" (RouterID);";
						cmd.ExecuteNonQuery();


						cmd.CommandText = @"DROP TABLE IF EXISTS SampleSets;";
						cmd.ExecuteNonQuery();

						cmd.CommandText = @"CREATE TABLE ""SampleSets"" (""SampleID"" INTEGER CONSTRAINT ""DS_PK_SampleSets"" PRIMARY KEY AUTOINCREMENT NOT NULL, ""RouterID"" INTEGER NOT NULL, ""SessionID"" INTEGER NOT NULL, ""DayCode"" INTEGER NOT NULL, ""TimeOfDay"" INTEGER NOT NULL, ""RawDaycode"" INTEGER NOT NULL, ""RawTimeOfDay"" INTEGER NOT NULL, ""SampleSetState"" INTEGER NOT NULL, ""SampleData"" BLOB NULL, CONSTRAINT ""DS_FK_SampleSets_Sessions_SessionID"" FOREIGN KEY (""SessionID"") REFERENCES ""Sessions"" (""SessionID"") ON DELETE CASCADE);";
						cmd.ExecuteNonQuery();

						xact?.Commit();
						fromVersion = 14;
						SetUserVersion(conn, fromVersion);
					}
				}

				if(fromVersion < 15)
				{
					using(var xact = conn.BeginTransaction())
					using(var cmd = conn.CreateCommand())
					{
						// RouteData is recreated, and a new RouteHops table is added, both empty.
						// RouteData is then refilled with one row per Routers row.
						cmd.CommandText = @"DROP TABLE IF EXISTS RouteData;";
						cmd.ExecuteNonQuery();

						cmd.CommandText = @"CREATE TABLE ""RouteData"" (""RouteID"" INTEGER CONSTRAINT ""DS_PK_RouteData"" PRIMARY KEY AUTOINCREMENT NOT NULL, ""RouterID"" INTEGER NOT NULL, ""HopCount"" INTEGER NOT NULL, ""SampleID"" INTEGER NOT NULL, ""FileLineIndex"" INTEGER NOT NULL DEFAULT 0)";
						cmd.ExecuteNonQuery();

						cmd.CommandText = @"CREATE TABLE ""RouteHops"" (""RouteHopID"" INTEGER NOT NULL, ""RouteID"" INTEGER NOT NULL, ""RouterID"" INTEGER NOT NULL, ""HopIndex"" INTEGER NOT NULL, ""HopAddress"" TEXT NOT NULL, CONSTRAINT ""DS_PK_RouteHops"" PRIMARY KEY (""RouteHopID""))";
						cmd.ExecuteNonQuery();

						cmd.CommandText = @"CREATE INDEX ""DS_I_RouteData_RouterID"" ON ""RouteData"" (RouterID);";
						cmd.ExecuteNonQuery();

						cmd.CommandText = @"CREATE INDEX ""DS_I_RouteHops_RouterID"" ON ""RouteHops"" (RouterID);";
						cmd.ExecuteNonQuery();

						cmd.CommandText = @"CREATE INDEX ""DS_I_RouteHops_RouterID_RouteID"" ON ""RouteHops"" (RouterID, RouteID);";
						cmd.ExecuteNonQuery();

						cmd.CommandText = @"SELECT RouterID, PackageData FROM Routers;";
						using(var dataReader = cmd.ExecuteReader())
						using(var fxCmd = conn.CreateCommand())
						{
							// The insert text is set once. Parameters are added and cleared for
							// each router row while the reader on the other command stays open on
							// the same connection.
							fxCmd.CommandText = @"INSERT INTO RouteData(RouterID, HopCount, SampleID) VALUES(@RouterID, @HopCount, 0);";
							while(dataReader.Read())
							{
								var routerID = dataReader.GetInt32(0);
								var hops = dataReader.IsDBNull(1) ? "" : dataReader.GetString(1);

								var hopCount = hops.Count() - hops.Replace(".", "").Count();

								fxCmd.Parameters.AddWithValue("@RouterID", routerID);
								fxCmd.Parameters.AddWithValue("@HopCount", hopCount);
								var res = fxCmd.ExecuteNonQuery();
								fxCmd.Parameters.Clear();
							}
						}

						//Drop the unnecessary index
						cmd.CommandText = @"DROP INDEX IF EXISTS DS_I_SampleSets_TablePartitionedByDate;";
						cmd.ExecuteNonQuery();

						xact?.Commit();
						fromVersion = 15;
						SetUserVersion(conn, fromVersion);
					}
				}

				//Remove the obsolete indices and replace them with new ones
				if(fromVersion < 16)
				{
					// First drops the older index names, with IF EXISTS so repeats and missing
					// names pass. Then it creates the new ones without IF NOT EXISTS, so an index
					// that already has one of these names makes the step throw.
					using(var xact = conn.BeginTransaction())
					using(var cmd = conn.CreateCommand())
					{
						cmd.CommandText = @"DROP INDEX IF EXISTS DS_I_SampleData_RouterID;";
						cmd.ExecuteNonQuery();

						cmd.CommandText = @"DROP INDEX IF EXISTS DS_I_HostAlias_UniqueAliasPerHost;";
						cmd.ExecuteNonQuery();

						cmd.CommandText = @"DROP INDEX IF EXISTS DS_I_RouteHops_RouterID;";
						cmd.ExecuteNonQuery();
						
						cmd.CommandText = @"DROP INDEX IF EXISTS DS_I_RouteHops_RouterID_RouteID;";
						cmd.ExecuteNonQuery();
						
						cmd.CommandText = @"DROP INDEX IF EXISTS DS_I_RouteData_RouterID;";
						cmd.ExecuteNonQuery();

						cmd.CommandText = @"DROP INDEX IF EXISTS DS_I_SampleSets_TablePartitionedByDate;";
						cmd.ExecuteNonQuery();
						
						cmd.CommandText = @"DROP INDEX IF EXISTS DS_I_SampleSets_TablePartitionedByDate;";
						cmd.ExecuteNonQuery();

						cmd.CommandText = @"DROP INDEX IF EXISTS DS_I_SampleSets_SamplingPeriodsSuper;";
						cmd.ExecuteNonQuery();

						//PublicID, SessionAddress, SessionPort, SessionState
						cmd.CommandText = @"CREATE INDEX DS_I_Sessions_IpEndPointKeysSuper ON Sessions (PublicID, SessionAddress, SessionPort, SessionState);";
						cmd.ExecuteNonQuery();

						cmd.CommandText = @"CREATE INDEX DS_I_HostAlias_UniqueAliasPerIP ON HostAlias (HostID, Name);";
						cmd.ExecuteNonQuery();

						//SampleSets are now Samplings and the SampleData items are SamplePeriods
						cmd.CommandText = @"CREATE INDEX DS_I_RouteHops_PerRouter ON RouteHops (RouterID, HopIndex);";
						cmd.ExecuteNonQuery();
						
						cmd.CommandText = @"CREATE INDEX DS_I_RouteData_PerRouter ON RouteData (RouterID, RouteID);";
						cmd.ExecuteNonQuery();

						cmd.CommandText = @"CREATE INDEX DS_I_Samplings_SamplingPeriods ON Samplings (SessionID, DayCode, RouterID, TimeOfDay);";
						cmd.ExecuteNonQuery();

						cmd.CommandText = @"CREATE INDEX DS_I_Samplings_SamplingQueryPattern ON Samplings (RouterID, SampleSetState, DayCode, TimeOfDay DESC, SampleID DESC);";
						cmd.ExecuteNonQuery();
						
						cmd.CommandText = @"CREATE INDEX DS_I_Samplings_SamplingPeriodsSuper ON Samplings (SessionID, SampleSetState, RouterID, DayCode, TimeOfDay, RawDayCode, RawTimeOfDay, SampleID);";
						cmd.ExecuteNonQuery();

						cmd.CommandText = @"CREATE INDEX DS_I_SamplePeriods_AllowPeriodQuery ON SamplePeriods (RouterID, SampleID, SampleStatus, FileLineIndex);";
						cmd.ExecuteNonQuery();

						cmd.CommandText = @"CREATE INDEX DS_I_SamplePeriods_PeriodsFromSampling ON SamplePeriods (RouterID, SampleID, SurveyID);";
						cmd.ExecuteNonQuery();

						// The final version is written inside this step's transaction, so the
						// schema changes and the version number commit together.
						cmd.CommandText = $"PRAGMA user_version = {PackageDesigner.DbVersion};";
						cmd.ExecuteNonQuery();

						xact?.Commit();
						fromVersion = 16;
					}
				}
			}
			else
			{
				// A database without a Sessions table gets all tables and indices in two separate
				// transactions. fromVersion still holds the value read earlier (0 on a new file),
				// so the check below then stores DbVersion.
				CreateTables(conn);
				CreateIndices(conn);
			}

			// After the version 16 step, fromVersion is 16 and nothing more is written. On the
			// fresh-database path the old value is still lower, so DbVersion is stored here.
			if(fromVersion < PackageDesigner.DbVersion)
				SetUserVersion(conn);

			// True only when an existing database was below DbVersion. A freshly built one returns
			// false.
			return mustCheckpoint;
		}
		void ReduceGroup()
		{
			// Every guard that finds CheckDirectory false calls this, so callers see a
			// NullReferenceException with this message.
			throw new NullReferenceException("The PackageDesigner is not connected to the database.");
		}
		/// <summary>
		/// Required start-up order: migrate or create the schema, subscribe to GroupList's
		/// exception event, build the three storage helpers on mConn, then start PostFlight as a
		/// long-running task. The task is not stored, and its end is driven through Dispose.
		/// Calling this a second time subscribes BootStream again and starts a second loop.
		/// </summary>
		public void AddStub()
		{
			//See if the database exists.
			ConfigureWalCheckpointHandler();

			_ = mConn;
			GroupList.JoinBookmark.HideDevice += BootStream;
			
			// Each helper shares mConn and gets its own handler, and each handler only forwards
			// exceptions to HideDevice.
			AlertConfigStorage = new ViewScope(mConn, Gzip);
			SquadStorage = new RegistryConverter(mConn, PushQuadrant);
			AggregateSampleRequests = new IconManager(mConn, SearchOriginalDevice);

			//Launch our background task.
			var task = Task.Factory.StartNew(
				() => PostFlight(),
				TaskCreationOptions.LongRunning);
		}
		/// <summary>
		/// The upgrade runs inside the connection callback and reports through the captured flag.
		/// CleanMemory is called only after that callback has returned.
		/// </summary>
		void ConfigureWalCheckpointHandler()
		{
			var mustCheckpoint = false;
			mConn.JoinBookmark(conn =>
			{
				mustCheckpoint = UpgradeDatabase(conn);
			});

			if(mustCheckpoint)
				CleanMemory();
		}
		public Form AlertConfigStorage { get; private set; }
		public ComponentCollection SquadStorage { get; private set; }
		public DiskAttribute AggregateSampleRequests { get; private set; }
		/// <summary>
		/// Can be called from any thread. The token only records the work, and the background loop
		/// runs the action later with a connection inside its batch transaction.
		/// </summary>
		public void LoadPackage(OptionsTree persistAction, FunctionResolver session, bool newlyPersisted)
		{
			pendingCompletedTokens.Enqueue(new SessionCompletedToken
			{
				PersistTraceAction = persistAction,
				SessionStorage = session,
				NewlyPersisted = newlyPersisted
			});
			queryEvent.Set();
		}
		/// <summary>
		/// Maps the current row of a session select into a PaneCollection. Every column is looked
		/// up by name, so column order does not matter. A missing column makes GetOrdinal throw.
		/// Callers that loop over rows catch that and report it through HideDevice.
		/// </summary>
		PaneCollection CopyBookmark(DbDataReader dataReader)
		{
			var sessionID = dataReader.GetInt64(dataReader.GetOrdinal("SessionID"));
			var sessionLabel = dataReader.GetString(dataReader.GetOrdinal(StreamEventArgs.HideDevice(25096)));
			var sessionNote = dataReader.GetString(dataReader.GetOrdinal(StreamEventArgs.HideDevice(25115)));
			var sessionAddress = dataReader.GetString(dataReader.GetOrdinal(StreamEventArgs.HideDevice(3344)));
			var collectorMode = (Seldevel.Controller.CollectorMode)(byte)dataReader.GetInt32(dataReader.GetOrdinal(StreamEventArgs.HideDevice(25150)));
			var publicID = EmulatorType.HideDevice(dataReader.GetValue(dataReader.GetOrdinal("PublicID")));
			var hubSentinelID = dataReader.GetInt64(dataReader.GetOrdinal("HubSentinelID"));
			var hubSessionID = dataReader.GetInt64(dataReader.GetOrdinal("HubSessionID"));
			var secretID = EmulatorType.HideDevice(dataReader.GetValue(dataReader.GetOrdinal(StreamEventArgs.HideDevice(25250))));
			var hostName = dataReader.GetString(dataReader.GetOrdinal(StreamEventArgs.HideDevice(25269)));
			var aliasName = EmulatorType.HideDevice(dataReader.GetValue(dataReader.GetOrdinal(StreamEventArgs.HideDevice(25276))));
			var dnsMode = (Seldevel.Controller.DynamicDnsMode)dataReader.GetInt32(dataReader.GetOrdinal(StreamEventArgs.HideDevice(25293)));

			// The display address prefers the alias name and falls back to the host name. When
			// both are empty it stays as the plain session address.
			var displayAddress = sessionAddress;
			if(!string.IsNullOrEmpty(aliasName))
				displayAddress = IconOptions.HideDevice(displayAddress, StreamEventArgs.HideDevice(1708), aliasName);
			else if(!string.IsNullOrEmpty(hostName))
				displayAddress = IconOptions.HideDevice(displayAddress, StreamEventArgs.HideDevice(1708), hostName);

			// A NULL persistence mode and a NULL port both become 0.
			var persistenceMode = (long?)NetworkLoader.HideDevice(dataReader.GetValue(dataReader.GetOrdinal(StreamEventArgs.HideDevice(25322)))) ?? 0L;
			var portOrdinal = dataReader.GetOrdinal(StreamEventArgs.HideDevice(25353));
			var sessionPort = dataReader.IsDBNull(portOrdinal) ? 0L : ((long?)NetworkLoader.HideDevice(dataReader.GetValue(portOrdinal)) ?? 0L);

			var startOrdinal = dataReader.GetOrdinal(StreamEventArgs.HideDevice(25384));
			var endOrdinal = dataReader.GetOrdinal(StreamEventArgs.HideDevice(25417));
			var countOrdinal = dataReader.GetOrdinal(StreamEventArgs.HideDevice(25446));
			// Both dates start at default and are passed by reference to StoreTable.HideDevice. A
			// non-null column below then overwrites them.
			DateTime sessionStart = default, sessionEnd = default;
			StoreTable.HideDevice(ref sessionStart);
			StoreTable.HideDevice(ref sessionEnd);
			var sampleCount = 0L;
			if(!dataReader.IsDBNull(countOrdinal))
				sampleCount = dataReader.GetInt64(countOrdinal);
			if(!dataReader.IsDBNull(startOrdinal))
				sessionStart = Utils.ProjectEventArgsStubResolver.ExtractEditor(dataReader.GetInt64(startOrdinal));
			if(!dataReader.IsDBNull(endOrdinal))
				sessionEnd = Utils.ProjectEventArgsStubResolver.ExtractEditor(dataReader.GetInt64(endOrdinal));

			var hasSamples = false;
			// HasSamples stays false when the count is 0 or NULL. Otherwise it comes from
			// comparing the start date with an empty date prepared the same way.
			if(sampleCount > 0L)
			{
				DateTime emptyDate = default;
				StoreTable.HideDevice(ref emptyDate);
				hasSamples = ContextInvoker.HideDevice(sessionStart, emptyDate);
			}

			// IPAddress.Parse throws FormatException when SessionAddress is not an IP literal. The
			// state passed in is Unknown whatever the stored SessionState holds.
			return new PaneCollection(sessionID, sessionLabel, sessionStart, sessionEnd, sessionNote, displayAddress, IPAddress.Parse(sessionAddress),
				(Seldevel.Persistence.SessionPersistenceMode)(int)persistenceMode, (int)sessionPort, (int)sampleCount, dnsMode, secretID, publicID,
				hubSentinelID, hubSessionID, collectorMode, Seldevel.Persistence.SessionState.Unknown)
			{
				HasSamples = hasSamples
			};
		}
		/// <summary>
		/// Only the first matching row is used. When no row matches, the callback throws
		/// ArgumentOutOfRangeException with a message built from the id.
		/// </summary>
		public PaneCollection ExtractEditor(string sessionId)
		{
			if(!CheckDirectory)
				ReduceGroup();

			return mConn.HideDevice<PaneCollection>(conn =>
			{
				using(var cmd = conn.CreateCommand())
				{
					cmd.CommandText = PackageDescription.ByIdSelectStatement;
					cmd.Parameters.AddWithValue("@ID", sessionId);
					using(var dataReader = cmd.ExecuteReader())
					{
						// Returning from inside the using blocks disposes the reader and the
						// command before the value leaves the callback.
						if(dataReader.Read())
							return CopyBookmark(dataReader);
					}
				}

				throw new ArgumentOutOfRangeException(BitmapSettings.HideDevice(StreamEventArgs.HideDevice(100766), sessionId));
			});
		}
		/// <summary>
		/// Returns the names of all tables in sqlite_master, including internal ones such as
		/// sqlite_sequence. There is no CheckDirectory guard, so a null mConn throws
		/// NullReferenceException at the call.
		/// </summary>
		public string[] OrderXmlFile()
		{
			return mConn.JoinBookmark<List<string>>(conn =>
			{
				var stmt = @"SELECT m.tbl_name FROM sqlite_master AS m WHERE m.type = 'table';";
				var foundColumns = new List<string>();
				using(var cmd = conn.CreateCommand())
				{
					cmd.CommandText = stmt;
					using(var dataReader = cmd.ExecuteReader())
					{
						while(dataReader.Read())
						{
							foundColumns.Add(dataReader.GetString(0));
						}
					}
				}

				return foundColumns;
			}).ToArray();
		}
		///<Exception cref="Exception">On failure</Exception>
		public string[] CheckAspect()
		{
			// Returns the public ids of sessions whose SessionState equals the Completed flag,
			// built by UncheckDevice.
			if(!CheckDirectory)
				ReduceGroup();

			return mConn.HideDevice<string[]>(UncheckDevice);
		}
		///<Exception cref="Exception">On failure</Exception>
		public Seldevel.Persistence.ISessionSnapshot[] CopyPage()
		{
			// Returns a snapshot for every row of PackageDescription.SelectStatement. Rows that
			// fail to map are reported and left out.
			if(!CheckDirectory)
				ReduceGroup();

			return mConn.HideDevice<Seldevel.Persistence.ISessionSnapshot[]>(DisconnectBuilder);
		}

		///<Exception cref="Exception">On failure</Exception>
		public bool HideProcess()
		{
			// True when Sessions holds at least one row; an empty table gives false.
			if(!CheckDirectory)
				ReduceGroup();

			return mConn.HideDevice<bool>(conn =>
			{
				using(var cmd = conn.CreateCommand())
				{
					cmd.CommandText = "SELECT count(*) FROM Sessions;";
					var res = Convert.ToInt32(cmd.ExecuteScalar());
					return res > 0;
				}
			});
		}

		///<Exception cref="Exception">On failure</Exception>
		public long OrderStub(string sessionId)
		{
			// Looks up the session's SessionID and ConnectionCount by public id. If either is NULL
			// it returns 0 at once. If no row matches, sessionID stays 0 and the sums below run
			// with that value.
			if(!CheckDirectory)
				ReduceGroup();

			return mConn.HideDevice<long>(conn =>
			{
				var filesize = 0L;
				using(var cmd = conn.CreateCommand())
				{
					cmd.CommandText = $"SELECT SessionID, ConnectionCount FROM Sessions WHERE PublicID = @PublicID;";
					var p1 = cmd.Parameters.AddWithValue("@PublicID", sessionId);
					var sessionID = 0;
					var shareCount = 0;
					using(var dataReader = cmd.ExecuteReader())
					{
						if(dataReader.Read())
						{
							if(dataReader.IsDBNull(0) || dataReader.IsDBNull(1))
							{
								return 0;
							}

							sessionID = dataReader.GetInt32(0);
							shareCount = dataReader.GetInt32(1);
						}
						dataReader.Close();
					}

					//Sum the File Sizes and return the file size
					//These values are estimates. The connection database can actually be quite a bit larger or smaller
					//based on how many samples are in a table
					cmd.CommandText = $"SELECT sum(pageindex.[pgsize]) AS 'PageSize' FROM (SELECT name, type, ptr, rootpage, pgno, pageno, pagetype, ncell, payload, unused, mx_payload, pgoffset, pgsize FROM dbstat) AS pageindex JOIN (SELECT RouterID, SessionID FROM Routers) AS rs ON pageindex.pgno = rs.RouterID WHERE rs.SessionID = @SessionID GROUP BY rs.SessionID;";
					cmd.Parameters.Clear();
					cmd.Parameters.AddWithValue("@SessionID", sessionID);
					cmd.Parameters.AddWithValue(StreamEventArgs.HideDevice(102189), shareCount);
					var lastRowID = 0L;
					using(var dataReader = cmd.ExecuteReader())
					{
						if(dataReader.Read())
						{
							if(!dataReader.IsDBNull(0))
								filesize += dataReader.GetInt64(0);
						}
						dataReader.Close();
					}
					cmd.CommandText = $"SELECT sum(pageindex.[pgsize]) AS 'PageSize' FROM (SELECT name, type, ptr, rootpage, pgno, pageno, pagetype, ncell, payload, unused, mx_payload, pgoffset, pgsize FROM dbstat) AS pageindex JOIN (SELECT SampleID, SessionID FROM SampleSets) AS ss ON pageindex.pgno = ss.SampleID WHERE ss.SessionID = @SessionID GROUP BY ss.SessionID;";
					cmd.Parameters.Clear();
					cmd.Parameters.AddWithValue("@SessionID", sessionID);
					cmd.Parameters.AddWithValue(StreamEventArgs.HideDevice(103236), lastRowID);
					using(var dataReader = cmd.ExecuteReader())
					{
						if(dataReader.Read())
						{
							filesize += dataReader.GetInt64(0);
						}
						dataReader.Close();
					}
					cmd.Connection = WindowResolver.Value;
				}
				
				return filesize;
			});
		}

		///<Exception cref="Exception">On failure</Exception>
		public Seldevel.Persistence.ISessionSnapshot[] DeployConfig(string sessionId)
		{
			// Unlike ExtractEditor, this collects every row matching the id and returns an empty
			// array when none match. A row that fails to map is reported and skipped.
			if(!CheckDirectory)
				ReduceGroup();

			return mConn.HideDevice<Seldevel.Persistence.ISessionSnapshot[]>(conn =>
			{
				var sessionSnapshots = new List<Seldevel.Persistence.ISessionSnapshot>();
				using(var cmd = conn.CreateCommand())
				{
					cmd.CommandText = PackageDescription.ByIdSelectStatement;
					var parameter1 = cmd.Parameters.AddWithValue("@ID", sessionId);
					using(var dataReader = cmd.ExecuteReader())
					{
						while(dataReader.Read())
						{
							try
							{
								var session = CopyBookmark(dataReader);
								sessionSnapshots.Add(session);
							}
							catch(Exception ex)
							{
								if(HideDevice != null)
								{
									HideDevice(ex);
								}
							}
						}
					}

				}

				return sessionSnapshots.ToArray();
			});
		}
		///<Exception cref="Exception">On failure</Exception>
		public Seldevel.Persistence.ISessionSyncState[] SearchStore(string guid)
		{
			// Builds one sync state per session whose PublicID matches. Rows that fail are
			// reported and skipped.
			if(!CheckDirectory)
				ReduceGroup();

			return mConn.HideDevice<Seldevel.Persistence.ISessionSyncState[]>(conn =>
			{
				var sessionSnapshots = new List<Seldevel.Persistence.ISessionSyncState>();
				using(var cmd = conn.CreateCommand())
				{
					//Get all the Packages
					cmd.CommandText = @"SELECT sessions.SessionID, sessions.PublicID, sessions.SecretID, sessions.IpConversation, hoststate.HubSessionID, hoststate.HubSentinelID, hoststate.LastHostUpdateID, commentstate.LastCommentUpdateID, laststate.LastRouteID, laststate.LastSampleSetID FROM Sessions AS sessions LEFT JOIN (SELECT 1 AS FauxID, HotHostUpdates AS LastHostUpdateID, WatchHostID AS HubSessionID, WatchWorkUnitID AS HubSentinelID FROM HostUpdates ORDER BY 'FauxID' DESC, HotHostUpdates DESC LIMIT 1) AS hoststate ON 1 = 1 LEFT JOIN (SELECT 1 AS FauxID, HotCommentID AS LastCommentUpdateID FROM CommentStates ORDER BY 'FauxID' DESC, HotCommentID DESC LIMIT 1) AS commentstate ON 1 = 1 LEFT JOIN (SELECT 1 AS FauxID, HotRouteID AS LastRouteID, HotSampleID AS LastSampleSetID FROM LastStates ORDER BY 'FauxID' DESC, HotSampleID DESC LIMIT 1) AS laststate ON 1 = 1 WHERE PublicID = @ID;";
					var parameter1 = cmd.Parameters.AddWithValue("@ID", guid);
					using(var dataReader = cmd.ExecuteReader())
					{
						while(dataReader.Read())
						{
							try
							{
								var sessionState = new TemplateService();
								long? tableValue = (long?)NetworkLoader.HideDevice(dataReader.GetValue(dataReader.GetOrdinal("SessionID"))); if(tableValue.HasValue) { long valueadd = tableValue.GetValueOrDefault(); }
								sessionState.SessionUniqueID = EmulatorType.HideDevice(dataReader.GetValue(dataReader.GetOrdinal("PublicID")));
								sessionState.HubSessionID = (long)((long?)NetworkLoader.HideDevice(dataReader.GetValue(dataReader.GetOrdinal("HubSessionID"))) ?? 0L);
								sessionState.HubSentinelID = (long)((long?)NetworkLoader.HideDevice(dataReader.GetValue(dataReader.GetOrdinal("HubSentinelID"))) ?? 0L);
								sessionState.LastHostUpdateID = (long)((long?)NetworkLoader.HideDevice(dataReader.GetValue(dataReader.GetOrdinal("LastHostUpdateID"))) ?? 0L);
								sessionState.LastCommentUpdateID = (long)((long?)NetworkLoader.HideDevice(dataReader.GetValue(dataReader.GetOrdinal("LastCommentUpdateID"))) ?? 0L);
								sessionState.LastRouteID = (long)((long?)NetworkLoader.HideDevice(dataReader.GetValue(dataReader.GetOrdinal("LastRouteID"))) ?? 0L);
								sessionState.LastSampleSetID = (long)((long?)NetworkLoader.HideDevice(dataReader.GetValue(dataReader.GetOrdinal("LastSampleSetID"))) ?? 0L);

								sessionSnapshots.Add(sessionState);
							}
							catch(Exception ex)
							{
								if(HideDevice != null)
								{
									HideDevice(ex);
								}
							}
						}
					}

				}

				return sessionSnapshots.ToArray();
			});
		}

		///<Exception cref="Exception">On failure</Exception>
		public void InsertBuilder(int sessionId)
		{
			// Deletes everything for one internal session id in a single transaction. Routers rows
			// go before the Sessions row, because Routers references Sessions with ON DELETE
			// RESTRICT. The id is an int interpolated into the text. The two stored statements are
			// formatted with the same id.
			mConn.JoinBookmark(conn =>
			{
				using(var xact = conn.BeginTransaction())
				using(var cmd = conn.CreateCommand())
				{
					cmd.CommandText = $@"DELETE FROM Routers WHERE SessionID = {sessionId};";
					var count = cmd.ExecuteNonQuery();
					cmd.CommandText = $@"DELETE FROM Samplings WHERE SessionID = {sessionId};";
					cmd.ExecuteNonQuery();	//This will actually delete the child rows Samplings
					cmd.CommandText = $@"DELETE FROM Sessions WHERE SessionID = {sessionId};";
					cmd.ExecuteNonQuery();
					cmd.CommandText = string.Format(StreamEventArgs.HideDevice(107980), sessionId);
					cmd.ExecuteNonQuery();
					cmd.CommandText = string.Format(StreamEventArgs.HideDevice(108065), sessionId);
					cmd.ExecuteNonQuery();
					xact?.Commit();
				}
			});
		}

		///<Exception cref="Exception">On failure</Exception>
		public void CleanMemory()
		{
			// Returns without touching the database unless ManualWalCheckpointsEnabled is set.
			// Otherwise it reads one row of PackageDescription with Id = 1. When no such row
			// exists, all three counts stay 0 and nothing is thrown.
			var foundConnectionCount = 0;
			var walFrameCount = 0;
			var walBackFilledCount = 0;

			if(!ManualWalCheckpointsEnabled) return;
			mConn.JoinBookmark(conn =>
			{
				using(var cmd = conn.CreateCommand())
				{
					cmd.CommandText = $"SELECT ConnectionCount, SupportsWalCheckpoint, WalCheckpointFrames, WalCheckpointBackfilled FROM PackageDescription WHERE Id = 1;";
					using(var dataReader = cmd.ExecuteReader())
					{
						if(dataReader.Read())
						{
							foundConnectionCount = dataReader.GetInt32(0);
							walFrameCount = dataReader.GetInt32(1);
							walBackFilledCount = dataReader.GetInt32(2);
						}
					}
				}
			});

			// Only a value of -1 in the second selected column throws. Any other value returns
			// normally.
			if(walFrameCount == -1)
				throw new Exception($"ConnectionCount returned -1 aka unsupported mode");
		}

		/// <summary>
		/// Maps a public id to the internal SessionID, raises EnableEditor, and then deletes the
		/// session through InsertBuilder. The return is null when no row matches and the given id
		/// otherwise.
		/// </summary>
		public string QuoteNode(string slotSessionId)
		{
			var counter = mConn.HideDevice<int>(conn =>
			{
				using(var cmd = conn.CreateCommand())
				{
					cmd.CommandText = $@"SELECT SessionID FROM Sessions WHERE PublicID = @PublicID;";
					var p1 = cmd.Parameters.AddWithValue("@PublicID", slotSessionId);
					using(var dataReader = cmd.ExecuteReader())
					{
						if(dataReader.Read())
						{
							return dataReader.GetInt32(0);
						}
					}
				}

				// -1 is the not-found marker returned from the callback. SQLite's autoincrement
				// ids start at 1, so a stored SessionID cannot collide with it.
				return -1;
			});

			if(counter == -1)
			{
				//This really shouldn't happen as long as we're cleaning up deleted sessions, but we should be safe.
				return null;
			}

			//Callbacks
			EnableEditor?.Invoke(slotSessionId);

			// Deletion runs in a separate connection callback after the lookup callback has
			// returned.
			InsertBuilder(counter);
			return slotSessionId;
		}
		public ToolboxQueue ExtractMethod(string sessionId, string secretId, string osInfo = "", string osVersion = "",
			long secretIdValue = 0L, long sessionIdValue = 0L,
			Seldevel.Controller.CollectorMode mode = Seldevel.Controller.CollectorMode.Local)
		{
			// Only builds the object, with no database access. The arguments map onto properties
			// with different names: osVersion goes to SentinelID, osInfo to MagnetoID,
			// secretIdValue to HubSentinelID and sessionIdValue to HubSessionID.
			return new FunctionResolver(this, mConn, 0, HideDevice)
			{
				SessionID = sessionId,
				OriginalTarget = secretId,
				SentinelID = osVersion,
				HubSentinelID = secretIdValue,
				MagnetoID = osInfo,
				CollectorMode = mode,
				HubSessionID = sessionIdValue
			};
		}
		/// <summary>
		/// Gets a connection from mConn and passes it to the overload below.
		/// </summary>
		public ToolboxQueue ReduceFunction(string sessionId, bool isLocal)
		{
			return mConn.HideDevice<ToolboxQueue>(conn => ReduceFunction(sessionId, conn, isLocal));
		}
		/// <summary>
		/// Returns the new resolver when its CopyBookmark call with this id returns true, and null
		/// otherwise. The flag passed to it is the inverse of isLocal.
		/// </summary>
		public ToolboxQueue ReduceFunction(string sessionId, SqliteConnection conn, bool isLocal)
		{
			var file = new FunctionResolver(this, mConn, 0, HideDevice);
			return file.CopyBookmark(sessionId, conn, !isLocal) ? file : null;
		}
		public void Dispose()
		{
			// Closes the connection inside the holder's callback, so the holder is still the
			// object that hands it out.
			mConn?.JoinBookmark(conn =>
			{
				//I really don't want to do this, but I don't know how to disable pooling with the usings
				conn?.Close();
			});

			// After this assignment, calls into the holder go to
			// StoreConverter.keywordsInitialized, not the original connection holder.
			mConn = StoreConverter.keywordsInitialized;

			// Cancelling alone would leave the loop blocked in queryEvent.Wait. Setting the event
			// wakes it for one final pass, after which it sees the cancellation and breaks.
			pendingTasks.Cancel();
			queryEvent.Set();
		}
		public void UpdateAction(int sessionId)
		{
			//Close the session using the sessionId to lookup the session. 
			var urls = mConn.JoinBookmark<List<string>>(conn =>
			{
				var list = new List<string>();
				using(var cmd = conn.CreateCommand())
				{
					//First, update the session state so the client knows we stopped
					cmd.CommandText = string.Format(StreamEventArgs.HideDevice(108296), StoppedSessionState);
					cmd.ExecuteNonQuery();

					cmd.CommandText = $@"SELECT PublicID FROM Sessions WHERE SessionState = {StoppedSessionState} AND SessionID = {sessionId};";
					using(var dataReader = cmd.ExecuteReader())
					{
						while(dataReader.Read())
						{
							list.Add(dataReader.GetString(0));
						}
					}
				}

				return list; 
			});
			// Subscribers get the public ids while the rows still exist. The loop below then
			// deletes each session through QuoteNode.
			UnregisterServer?.Invoke(urls);
			foreach(var url in urls)
			{
				var magName = QuoteNode(url);
			}
		}
		/// <summary>
		/// The event is copied to a local before the null check, so an unsubscribe on another
		/// thread between the check and the call cannot leave a null delegate to invoke.
		/// </summary>
		void BootStream(Exception ex)
		{
			var evt = HideDevice;
			if(evt == null)
				return;
			evt(ex);
		}
		/// <summary>
		/// Forwards exceptions from the ViewScope helper to HideDevice.
		/// </summary>
		void Gzip(Exception ex)
		{
			HideDevice?.Invoke(ex);
		}
		/// <summary>
		/// Forwards exceptions from the RegistryConverter helper to HideDevice.
		/// </summary>
		void PushQuadrant(Exception ex)
		{
			HideDevice?.Invoke(ex);
		}
		/// <summary>
		/// Forwards exceptions from the IconManager helper to HideDevice.
		/// </summary>
		void SearchOriginalDevice(Exception ex)
		{
			HideDevice?.Invoke(ex);
		}
		/// <summary>
		/// Describes one index for CreateIndices and for the duplicate cleanup in the version 12
		/// step. Columns are listed in priority order, and the index name is built from the table
		/// name and the columns.
		/// </summary>
		class PcitureToken
		{
			///<summary>The name of the target table.</summary>
			public string Table { get; set; }
			///<summary>The list of column names that will compose the index in priority order.</summary>
			public List<string> Columns { get; } = new List<string>();
			///<summary>Set to create a unique index.</summary>
			public bool Unique { get; set; } = false;
		}
		/// <summary>
		/// One unit of queued work: the action that writes to the database, the session object
		/// disposed afterwards, and whether the session id is announced through JoinBookmark after
		/// commit.
		/// </summary>
		class SessionCompletedToken
		{
			public OptionsTree PersistTraceAction { get; set; }
			public FunctionResolver SessionStorage { get; set; }
			public bool NewlyPersisted { get; set; }
		}
		/// <summary>
		/// Body of the task started by AddStub. The thread-name call and mPendingConnCommit run
		/// outside the loop's own catch, so an exception from either ends the task here unreported.
		/// </summary>
		void PostFlight()
		{
			try
			{
				ProcessCompletedTokens();
			}
			catch(OperationCanceledException)
			{
				//Do not log this. It's normal
			}
		}
		void ProcessCompletedTokens()
		{
			Utils.SetCurrentThreadName.Set(StreamEventArgs.HideDevice(24994));
			mPendingConnCommit?.Invoke();

			var batches = new List<SessionCompletedToken>();
			// Nothing ever signals this event, so each wait below lasts the full 350 ms between
			// passes.
			var sleepEvent = new AutoResetEvent(false);
			while(true)
			{
				try
				{
					queryEvent.Wait();
					// Wait takes no cancellation token. Shutdown therefore depends on Dispose
					// setting this event.
					queryEvent.Reset();

					//Now work the queue dry
					while(pendingCompletedTokens.TryDequeue(out var popped))
						batches.Add(popped);

					var persisted = new List<string>();
					// All tokens in the batch share one transaction. A throwing persist action is
					// reported, and the rest still commit. If mConn is null, nothing is written,
					// but the batch is still disposed and cleared below.
					mConn?.JoinBookmark(conn =>
					{
						using(var xact = conn.BeginTransaction())
						{
							foreach(var batch in batches)
							{
								try
								{
									batch.PersistTraceAction(conn);
								}
								catch(Exception ex)
								{
									HideDevice?.Invoke(ex);
								}
							}

							xact?.Commit();

							// Ids are gathered only after Commit returns, so the JoinBookmark
							// event fires only for committed work.
							foreach(var batch in batches)
							{
								if(batch.NewlyPersisted)
									persisted.Add(batch.SessionStorage.SessionID);
							}
						}
					});

					//Don't call these while we're blocking the database
					foreach(var num in persisted)
					{
						try
						{
							// Each id is raised in its own try, so one failing subscriber does not
							// stop the ids after it.
							JoinBookmark(num);
						}
						catch(Exception ex)
						{
							HideDevice?.Invoke(ex);
						}
					}

					// Grouping by SessionStorage disposes each session object once, even when it
					// queued several tokens. Example: three tokens, two for session A and one for
					// B, give two DisposeLine calls.
					foreach(var session in batches.GroupBy(batch => batch.SessionStorage).Select(group => group.Key))
					{
						try
						{
							session.DisposeLine();
						}
						catch(Exception ex)
						{
							HideDevice?.Invoke(ex);
						}
					}

					// The batch is cleared before the cancellation check, so the final pass after
					// Dispose leaves nothing behind.
					batches.Clear();
					if(pendingTasks.IsCancellationRequested)
						break;

					// Any exception thrown here reaches the catch below. The loop reports it and
					// keeps running.
					CleanMemory();

					//Sleep a little so we don't slam the database
					sleepEvent.WaitOne(TimeSpan.FromMilliseconds(350));
				}
				catch(Exception ex)
				{
					// If an exception arrives here before batches.Clear has run, the same tokens
					// stay in the list. They are run again on the next pass along with any newly
					// queued ones.
					HideDevice?.Invoke(ex);
				}
			}
		}
		/// <summary>
		/// Collects the PublicID of every session in the Completed state. A NULL PublicID makes
		/// GetString throw, which is reported, and that row is skipped.
		/// </summary>
		string[] UncheckDevice(SqliteConnection conn)
		{
			var list = new List<string>();
			using(var cmd = conn.CreateCommand())
			{
				cmd.CommandText = $"SELECT PublicID FROM Sessions WHERE SessionState == @SessionState;";
				var p1 = cmd.Parameters.AddWithValue("@SessionState", (int)Seldevel.Controller.StateFlag.Completed);
				using(var dataReader = cmd.ExecuteReader())
				{
					while(dataReader.Read())
					{
						try
						{
							var str = dataReader.GetString(0);
							list.Add(str);
						}
						catch(Exception ex)
						{
							if(HideDevice != null)
							{
								HideDevice(ex);
							}
						}
					}
				}
			}

			return list.ToArray();
		}
		/// <summary>
		/// Maps every row of PackageDescription.SelectStatement through CopyBookmark. A failing row
		/// is reported through HideDevice and left out of the returned array.
		/// </summary>
		Seldevel.Persistence.ISessionSnapshot[] DisconnectBuilder(SqliteConnection conn)
		{
			var list = new List<Seldevel.Persistence.ISessionSnapshot>();
			using(var cmd = conn.CreateCommand())
			{
				//SessionPackage
				cmd.CommandText = PackageDescription.SelectStatement;
				using(var dataReader = cmd.ExecuteReader())
				{
					while(dataReader.Read())
					{
						try
						{
							var session = CopyBookmark(dataReader);
							list.Add(session);
						}
						catch(Exception ex)
						{
							if(HideDevice != null)
							{
								HideDevice(ex);
							}
						}
					}
				}
			}
			return list.ToArray();
		}
	}
}
