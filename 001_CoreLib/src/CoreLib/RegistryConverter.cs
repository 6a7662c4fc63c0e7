/*
 * Stores squads, their sessions, summaries and summary entries in SQLite tables, and reads them
 * back as ISquad, ISquadSession and ISquadSummary objects. Each public method hands its SQL to the
 * injected ServerEditor as a lambda that receives the connection: writes go through JoinBookmark,
 * and reads go through HideDevice. Rows are linked by rowid. SquadSummary, SquadSession and
 * SquadWidgetSummaryEntry carry the squad's rowid in SquadRowID, and entries also carry their
 * summary's rowid in SummaryRowID. EnableEditor, HideProcess and DeployConfig insert when DbID is
 * 0 and write the new id back into the object, so a parent must be saved before children that
 * reference its id.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;
using Utils;
using Seldevel.Persistence;

namespace CoreLib
{
   internal class RegistryConverter : ComponentCollection
   {
      /// <summary>
      /// Every query and write in this class runs through this editor; the class never opens a
      /// connection itself.
      /// </summary>
      ServerEditor<SqliteConnection> database;
      /// <summary>
      /// Receives the exception for any row that fails to read in the list loaders; that row is
      /// then skipped and loading continues.
      /// </summary>
      Action<Exception> onError;


      public RegistryConverter(ServerEditor<SqliteConnection> database, Action<Exception> onError)
      {
         this.database = database;
         this.onError = onError;
      }

      public ISquad[] HideDevice()
      {
         // QuoteNode runs as the read callback and returns every Squad row, minus any rows that
         // failed to parse.
         List<ISquad> squads  = database.HideDevice(QuoteNode);
         // The comparator turns a TimeSpan into whole seconds with an int cast, which drops the
         // fraction. Two squads created less than a second apart therefore compare as equal and
         // keep no defined order between them.
         squads.Sort((left, right)=>(int)ImageSet.HideDevice(right.CreatedTimestamp, left.CreatedTimestamp).TotalSeconds);
         return squads.ToArray();
      }

      /// <summary>
      /// Removes a squad together with its summaries, summary entries and sessions. The rows are
      /// matched by the squad's rowid.
      /// </summary>
      public void JoinBookmark(int squadId)
      {
         database.JoinBookmark((connection) =>
         {
            using (SqliteCommand command = connection.CreateCommand())
            {
               // The parameter is bound once and never cleared, so all four DELETE statements
               // below reuse the same $hInstance value.
               command.Parameters.AddWithValue("hInstance"          ,  squadId      );

               command.CommandText = "DELETE FROM Squad WHERE rowid = $hInstance";
               command.ExecuteNonQuery();

               command.CommandText = "DELETE FROM SquadSummary WHERE SquadRowID = $hInstance";
               command.ExecuteNonQuery();

               command.CommandText = "DELETE FROM SquadWidgetSummaryEntry WHERE SquadRowID = $hInstance";
               command.ExecuteNonQuery();

               command.CommandText = "DELETE FROM SquadSession WHERE SquadRowID = $hInstance";
               command.ExecuteNonQuery();
            }
         });
      }

      /// <summary>
      /// Saves a squad. A DbID of 0 means it has never been stored, so it is inserted; any other
      /// value updates the row with that rowid.
      /// </summary>
      public void EnableEditor(ISquad squad)
      {
         database.JoinBookmark((connection) =>
         {
            using (SqliteCommand command = connection.CreateCommand())
            {
               command.Parameters.AddWithValue("Guid"              ,  squad.Guid.ToString()   );
               // The timestamp is stored in the form ProjectEventArgsStubResolver.LoadPackage
               // produces. The readers take it back with GetInt64 and
               // ProjectEventArgsStubResolver.ExtractEditor, so both conversions must stay paired.
               command.Parameters.AddWithValue("CreatedTimestamp"  ,  ProjectEventArgsStubResolver.LoadPackage(squad.CreatedTimestamp));
               command.Parameters.AddWithValue("Description"         ,  squad.Description   );

               if (squad.DbID == 0)
               {
                  command.CommandText = "INSERT INTO Squad( Guid, CreatedTimestamp, Description )" +
                                             "             VALUES( $Guid, $CreatedTimestamp, $Description )";
                  command.ExecuteNonQuery();
                  command.Parameters.Clear();
                  // The value written back here becomes the squad's DbID. A second call with the
                  // same object then takes the UPDATE branch instead of inserting a duplicate.
                  squad.DbID = LineAttribute.HideDevice(connection);
               }
               else
               {
                  // The rowid is bound only on this branch, because the INSERT statement has no
                  // $hInstance placeholder.
                  command.Parameters.AddWithValue("hInstance"          ,  squad.DbID  );
                  command.CommandText = "UPDATE Squad SET Guid=$Guid, CreatedTimestamp=$CreatedTimestamp, Description=$Description WHERE rowid=$hInstance;";
                  command.ExecuteNonQuery();
                  command.Parameters.Clear();
               }
            }
         });
      }
      #region Session

      /// <summary>
      /// Returns every session stored under the given squad rowid. If the squad has none, the array
      /// is empty.
      /// </summary>
      public ISquadSession[] UnregisterServer(int squadId)
      {
         return database.HideDevice((connection) =>
         {
            List<ISquadSession> sessions = new List<ISquadSession>();
            using (SqliteCommand command = connection.CreateCommand())
            {
               //Squad DbID = squadId である全てのセッションを返す
               command.CommandText = "SELECT SquadSession.rowid, SessionID, ConfigID, TraceInterval, RunningState FROM SquadSession "+
                                          "WHERE SquadSession.SquadRowID = $hInstance";
               command.Parameters.AddWithValue("hInstance"      , squadId                   );
               using (SqliteDataReader reader = command.ExecuteReader())
               {
                  while (reader.Read())
                  {
                     try
                     {
                        // The squad id is copied from the argument rather than read from the row;
                        // the WHERE clause guarantees the two are equal.
                        var                 session      = new SquadSession()
                        {
                           DbID              = reader.GetInt32(reader.GetOrdinal("rowid"       )),
                           SessionID         = reader.GetString(reader.GetOrdinal("SessionID"     )),
                           ConfigID          = reader.GetString(reader.GetOrdinal("ConfigID"      )),
                           TraceInterval     = reader.GetInt32(reader.GetOrdinal("TraceInterval" )),
                           RunningState      = reader.GetInt32(reader.GetOrdinal("RunningState"  )),
                           SquadDbID         = squadId,
                        };
                        sessions.Add(session);
                     }
                     catch (Exception exception)
                     {
                        // A row that throws while its columns are read goes to onError and is left
                        // out of the result. The remaining rows are still returned.
                        onError(exception);
                     }
                  }
               }
            }
            return sessions;
         }).ToArray();
      }

      /// <summary>
      /// Saves a session, keyed by its SessionID and squad rather than by DbID. The DbID of the
      /// session is neither used nor updated here.
      /// </summary>
      public void LoadPackage(ISquadSession session)
      {
         database.JoinBookmark((connection) =>
         {
            using (SqliteCommand command = connection.CreateCommand())
            {
               // SET rewrites SessionID and SquadRowID with the same values the WHERE clause
               // matched on. In effect, only ConfigID, TraceInterval and RunningState change on an
               // existing row.
               command.CommandText =  "UPDATE SquadSession SET "+
                                                      "ConfigID       = $Guid,"+
                                                      "TraceInterval  = $TraceInterval,"+
                                                      "SessionID      = $SessionID,"+
                                                      "SquadRowID     = $hInstance," +
                                                      "RunningState   = $RunningState " +
                                           "WHERE SessionID = $SessionID AND SquadRowID = $hInstance;";
               // ConfigID is bound under the name $Guid, which both the UPDATE and the INSERT use
               // for the ConfigID column.
               command.Parameters.AddWithValue("Guid"                 ,  session.ConfigID          );
               command.Parameters.AddWithValue("TraceInterval"     ,  session.TraceInterval     );
               command.Parameters.AddWithValue("SessionID"          ,  session.SessionID         );
               command.Parameters.AddWithValue("hInstance"           ,  session.SquadDbID          );
               command.Parameters.AddWithValue("RunningState"        ,  session.RunningState      );
               
               // This works as an upsert keyed on SessionID and squad. When the UPDATE matches no row, the
               // same bound parameters feed the INSERT, so they are cleared only after both
               // statements. Two rows sharing a SessionID and squad would both be rewritten.
               if (command.ExecuteNonQuery() == 0)
               {
                  command.CommandText =   "INSERT INTO SquadSession(ConfigID, TraceInterval, SessionID, SquadRowID, RunningState )" +
                                                "            VALUES($Guid, $TraceInterval, $SessionID, $hInstance, $RunningState  )";
                  command.ExecuteNonQuery();
               }
               command.Parameters.Clear();
            }
         });
      }
      #endregion

      /// <summary>
      /// Looks up one squad by its Guid text. The match is against the string that EnableEditor
      /// stored via Guid.ToString().
      /// </summary>
      public ISquad ExtractEditor(string guid)
      {
         return database.HideDevice<Squad>((connection) =>
         {
            using (SqliteCommand command = connection.CreateCommand())
            {
               command.CommandText = "SELECT rowid, * FROM Squad " +
                                        "WHERE   Guid = $Guid";
               command.Parameters.AddWithValue("Guid", guid);
               using (SqliteDataReader reader = command.ExecuteReader())
               {
                  // When no row matches, the method returns ServerQueue.keywordsInitialized
                  // instead of a squad.
                  if ( ! reader.Read()) return ServerQueue.keywordsInitialized;
                  return new Squad() 
                  {
                     Guid                 = Guid.Parse(guid)                                                ,
                     DbID                 = reader.GetInt32(reader.GetOrdinal("rowid"))          ,
                     Description          = reader.GetString(reader.GetOrdinal("Description"))   ,
                     CreatedTimestamp     = ProjectEventArgsStubResolver.ExtractEditor(reader.GetInt64(reader.GetOrdinal("CreatedTimestamp"))),
                  };
               }
            }
         });
      }

      /// <summary>
      /// Deletes only the Section row with this rowid; no other table is touched.
      /// </summary>
      public void OrderXmlFile(int sectionId)
      {
         database.JoinBookmark(connection =>
         {
            using (var command = connection.CreateCommand())
            {
               command.CommandText = "DELETE FROM Section WHERE rowid = $hInstance";
               command.Parameters.AddWithValue("hInstance", sectionId);
               command.ExecuteNonQuery();
            }
         });
      }

      /// <summary>
      /// Removes one session from a squad, along with every summary entry assigned to that session
      /// in the same squad.
      /// </summary>
      public void OrderXmlFile(string sessionId, int squadId)
      {
         database.JoinBookmark((connection) =>
         {
            using (SqliteCommand command = connection.CreateCommand())
            {
               command.CommandText = "DELETE FROM SquadSession WHERE SessionID = $SessionID AND SquadRowID = $hInstance";
               command.Parameters.AddWithValue("SessionID", sessionId);
               command.Parameters.AddWithValue("hInstance", squadId);
               command.ExecuteNonQuery();
               command.Parameters.Clear();

               //セッションに割り当てられているサマリを全て解除
               command.CommandText = "DELETE FROM SquadWidgetSummaryEntry WHERE SquadRowID = $hInstance AND SessionID = $SessionID";
               // These parameters are rebound after the Clear above, with the same values as the
               // first statement.
               command.Parameters.AddWithValue("SessionID", sessionId);
               command.Parameters.AddWithValue("hInstance", squadId);
               command.ExecuteNonQuery();
               command.Parameters.Clear();

            }
         });
      }


      /// <summary>
      /// Saves a summary. It inserts when DbID is 0 and otherwise updates by rowid. SquadDbID must
      /// already hold a saved squad's rowid for CopyPage to find the summary.
      /// </summary>
      public void HideProcess(ISquadSummary summary)
      {
         database.JoinBookmark((connection) =>
         {
            using (SqliteCommand command = connection.CreateCommand())
            {
               command.Parameters.AddWithValue("Guid"              ,  summary.Guid.ToString()   );
               command.Parameters.AddWithValue("Description"         ,  summary.Description       );
               command.Parameters.AddWithValue("hInstance"           ,  summary.SquadDbID          );
               // The bool is stored as 1 or 0. CopyPage turns it back with ==1, so any other
               // stored value reads as false.
               command.Parameters.AddWithValue("IsAllTargets"       ,  summary.IsAllTargets ? 1 : 0   );

               if (summary.DbID == 0)
               {
                  command.CommandText = "INSERT INTO SquadSummary( Guid, Description, SquadRowID, IsAllTargets )" +
                                             "          VALUES( $Guid, $Description, $hInstance, $IsAllTargets )";
                  command.ExecuteNonQuery();
                  command.Parameters.Clear();
                  // Writing the new rowid back is what lets DeployConfig accept entries for this
                  // summary, because it rejects a SummaryDbID of 0.
                  summary.DbID= LineAttribute.HideDevice(connection);

               }
               else
               {
                  command.Parameters.AddWithValue("rowid", summary.DbID);
                  command.CommandText = "UPDATE SquadSummary SET "+
                                                         "Guid           = $Guid,"+ 
                                                         "Description    = $Description,"+ 
                                                         "SquadRowID     = $hInstance," +
                                                         "IsAllTargets   = $IsAllTargets " +
                                              "WHERE rowid = $rowid;";
                  command.ExecuteNonQuery();
                  command.Parameters.Clear();
               }
            }
         });
      }

      /// <summary>
      /// Loads a squad's summaries, then loads all of that squad's entries and attaches each one to
      /// its summary. Both queries run on the same command.
      /// </summary>
      public ISquadSummary[] CopyPage(int squadId)
      {
         return database.HideDevice((connection) =>
         {
            List<ISquadSummary> summaries = new List<ISquadSummary>();
            using (SqliteCommand command = connection.CreateCommand())
            {
               command.CommandText = "SELECT rowid, Guid, Description, SquadRowID, IsAllTargets FROM SquadSummary WHERE SquadRowID = $hInstance";
               // This parameter is not cleared, so the second SELECT below reuses $hInstance. The
               // first reader is disposed before that second SELECT runs.
               command.Parameters.AddWithValue("hInstance", squadId);
               using (SqliteDataReader reader = command.ExecuteReader())
               {
                  while (reader.Read())
                  {
                     try
                     {
                        var                 summary      = new SquadSummary()
                        {
                           DbID              = reader.GetInt32(reader.GetOrdinal("rowid"))        ,
                           Guid              = Guid.Parse(reader.GetString(reader.GetOrdinal("Guid")))       ,
                           SquadDbID          = reader.GetInt32(reader.GetOrdinal("SquadRowID"))    ,
                           Description       = reader.GetString(reader.GetOrdinal("Description"))    ,
                           IsAllTargets      = reader.GetInt32(reader.GetOrdinal("IsAllTargets"))==1   ,
                        };
                        summaries.Add(summary);
                     }
                     catch (Exception exception)
                     {
                        onError(exception);
                     }
                  }
               }


               // Entries are matched to their summaries by SummaryRowID after all summaries are
               // loaded. The lookup scans the whole list for each entry.
               command.CommandText = "SELECT rowid, SummaryRowID, SquadRowID, SessionID, HostID  "+
                                    "FROM SquadWidgetSummaryEntry WHERE SquadRowID = $hInstance";
               using (SqliteDataReader reader = command.ExecuteReader())
               {
                  while (reader.Read())
                  {
                     try
                     {
                        var                 entry      = new SquadSummaryEntry()
                        {
                           DbID              = reader.GetInt32(reader.GetOrdinal("rowid"))        ,
                           SummaryDbID         = reader.GetInt32(reader.GetOrdinal("SummaryRowID")) ,
                           SquadDbID          = reader.GetInt32(reader.GetOrdinal("SquadRowID"))    ,
                           SessionID         = reader.GetString(reader.GetOrdinal("SessionID"))      ,
                           HostID           = reader.GetInt32(reader.GetOrdinal("HostID"))        ,
                        };

                        // An entry whose SummaryRowID matches no loaded summary is not returned.
                        // That covers an entry whose summary row failed to parse, or one whose
                        // summary belongs to another squad.
                        var                  owner = summaries.FirstOrDefault((summary)=> summary.DbID == entry.SummaryDbID);
                        if (owner != null) owner.Entries.Add(entry);
                     }
                     catch (Exception exception)
                     {
                        onError(exception);
                     }
                  }
               }
            }
            return summaries;
         }).ToArray();
      }

      /// <summary>
      /// Deletes a summary by rowid and then the entries that point to it through SummaryRowID. The
      /// try/finally disposes the command just as a using block would.
      /// </summary>
      public void OrderStub(int summaryId)
      {
         database.JoinBookmark((connection) =>
         {
            SqliteCommand       command      = connection.CreateCommand();
            try
            {
               command.Parameters.AddWithValue("hInstance", summaryId);

               //純粋なサマリ削除
               command.CommandText = "DELETE FROM SquadSummary WHERE rowid = $hInstance";
               command.ExecuteNonQuery();
               command.Parameters.Clear();

               //サマリ削除時にそれに関連付けられているサマリエントリも削除しなければならない
               command.CommandText = "DELETE FROM SquadWidgetSummaryEntry WHERE SummaryRowID = $hInstance";
               command.Parameters.AddWithValue("hInstance", summaryId);
               command.ExecuteNonQuery();
               command.Parameters.Clear();
            }
            finally
            {
               if (command != null) command.Dispose();
            }

         });
      }

      /// <summary>
      /// Saves one summary entry. It inserts when DbID is 0, writes the new rowid back, and
      /// otherwise updates the row with that rowid.
      /// </summary>
      public void DeployConfig(ISquadSummaryEntry entry)
      {
         database.JoinBookmark((connection) =>
         {
            // Thrown before any statement runs. An entry must reference a summary that has already
            // been inserted, and a summary's DbID stays 0 until HideProcess stores it.
            if (entry.SummaryDbID == 0)
               throw new Exception("invalid id at ApplicationDock::DeployConfig in SquadSummaryEntry.");
            
            using (SqliteCommand command = connection.CreateCommand())
            {
               if (entry.DbID == 0)
               {
                  command.CommandText = "INSERT INTO SquadWidgetSummaryEntry( SummaryRowID, SquadRowID, SessionID, HostID )" +
                                             "          VALUES( $SummaryRowID, $hInstance, $SessionID, $HostID )";
                  command.Parameters.AddWithValue("SummaryRowID"  ,  entry.SummaryDbID   );
                  command.Parameters.AddWithValue("hInstance"     ,  entry.SquadDbID          );
                  command.Parameters.AddWithValue("SessionID"     ,  entry.SessionID         );
                  command.Parameters.AddWithValue("HostID"   ,  entry.HostID       );
                  command.ExecuteNonQuery();
                  command.Parameters.Clear();
                  entry.DbID = LineAttribute.HideDevice(connection);
               }
               else
               {
                  // Every column is rewritten from the object. An entry can therefore be moved to
                  // another summary, squad, session or host just by changing its fields.
                  command.CommandText = "UPDATE SquadWidgetSummaryEntry SET SummaryRowID=$SummaryRowID, SquadRowID=$hInstance, SessionID=$SessionID, HostID=$HostID "+
                                       "WHERE rowid=$rowid; ";
                  command.Parameters.AddWithValue("rowid"        ,  entry.DbID          );
                  command.Parameters.AddWithValue("SummaryRowID"  ,  entry.SummaryDbID   );
                  command.Parameters.AddWithValue("hInstance"     ,  entry.SquadDbID          );
                  command.Parameters.AddWithValue("SessionID"     ,  entry.SessionID         );
                  command.Parameters.AddWithValue("HostID"   ,  entry.HostID       );
                  command.ExecuteNonQuery();
                  command.Parameters.Clear();
               }
            }
         });
      }

      /// <summary>
      /// Deletes every summary entry of the squad, across all of its summaries and sessions. The
      /// summaries themselves remain.
      /// </summary>
      public void SearchStore(int squadId)
      {
         database.JoinBookmark((connection) =>
         {
            SqliteCommand       command      = connection.CreateCommand();
            try
            {
               command.Parameters.AddWithValue("hInstance", squadId);

               command.CommandText = "DELETE FROM SquadWidgetSummaryEntry WHERE SquadRowID = $hInstance";
               command.ExecuteNonQuery();
               command.Parameters.Clear();
            }
            finally
            {
               if (command != null) command.Dispose();
            }

         });
      }
      /// <summary>
      /// Reassigns the session and host of a summary's entries. summaryId is bound twice: once to
      /// find the owning squad through SquadSummary, and once as the SummaryRowID to match.
      /// </summary>
      public void SearchStore(int summaryId, string sessionId, int hostId)
      {
         database.JoinBookmark((connection) =>
         {
            using (SqliteCommand command = connection.CreateCommand())
            {
               command.CommandText = "UPDATE SquadWidgetSummaryEntry SET SessionID = $SessionID, HostID = $HostID "+
                                    "WHERE SquadRowID = (SELECT SquadRowID FROM SquadSummary WHERE rowid = $hInstance)" +
                                    "  AND SummaryRowID = $SummaryRowID";
               command.Parameters.AddWithValue("hInstance"         ,  summaryId                              );
               command.Parameters.AddWithValue("SessionID"        ,  sessionId);
               command.Parameters.AddWithValue("HostID"      ,  hostId    );
               command.Parameters.AddWithValue("SummaryRowID"    ,  summaryId                              );
               command.ExecuteNonQuery();
               command.Parameters.Clear();
            }
         });
      }

      /// <summary>
      /// Used by HideDevice as its read callback. Squads are returned in the order SQLite yields
      /// them, before HideDevice sorts them by CreatedTimestamp.
      /// </summary>
      List<ISquad> QuoteNode(SqliteConnection connection)
      {
         var                 squads = new List<ISquad>();

         using (SqliteCommand command = connection.CreateCommand())
         {
            command.CommandText =    "SELECT rowid, Guid, Description, CreatedTimestamp " +
                                          "FROM Squad";
            using (SqliteDataReader reader = command.ExecuteReader())
            {
               while (reader.Read())
               {
                  try
                  {
                     var                  squad      = new Squad()
                     {
                        DbID           = reader.GetInt32(reader.GetOrdinal("rowid"))               ,
                        Guid           = Guid.Parse(reader.GetString(reader.GetOrdinal("Guid")))   ,
                        Description    = reader.GetString(reader.GetOrdinal("Description"))        ,
                        CreatedTimestamp = ProjectEventArgsStubResolver.ExtractEditor(reader.GetInt64(reader.GetOrdinal("CreatedTimestamp"))),
                     };
                     squads.Add(squad);
                  }
                  catch (Exception exception)
                  {
                     // A row with an unparsable Guid or an unreadable column is reported here and
                     // left out. The rest of the squads are still returned.
                     onError(exception);
                  }
               }
            }
         }
         return squads;
      }
   }

}
