/*
 * Appends one sample set row, holding a session, route, date and binary latency blob, through
 * PathHelper's checked execute.
 */
using System.Data;

using CoreLib;

using Microsoft.Data.Sqlite;

namespace Seldevel.Persistence
{
  
  public class SampleSetInsert: PathHelper
  {
    private SqliteParameter sessionParam;
    private SqliteParameter routeParam;
    private SqliteParameter dateTimeParam;
    private SqliteParameter latenciesParam;
    
    public SampleSetInsert(SqliteConnection connection)
      : base(connection)
    {
    }  

    public SqliteParameter SessionParam
    {
      get { return sessionParam; }
      set { sessionParam = value; }
    }

    public SqliteParameter RouteParam
    {
      get { return routeParam; }
      set { routeParam = value; }
    }

    public SqliteParameter DateTimeParam
    {
      get { return dateTimeParam; }
      set { dateTimeParam = value; }
    }

    public SqliteParameter LatenciesParam
    {
      get { return latenciesParam; }
      set { latenciesParam = value; }
    }

    protected override  string SqlCommandText
    {
      // This is a plain insert, unlike the insert-or-replace statements elsewhere, so a row that
      // breaks a unique constraint makes the command throw a SqliteException instead of
      // overwriting.
      get { return @"insert into SampleSets (Session,Route,Date,Latencies) values (@session,@route,@date,@latencies)"; }
    }

    protected override void FillParameters()
    {
      SessionParam=AddParameter("@session", DbType.Int32);
      RouteParam=AddParameter("@route", DbType.Int32);
      DateTimeParam=AddParameter("@date", DbType.Int64);
      // Latencies binds as Binary, so its Value is expected to be a byte array, stored as a blob.
      LatenciesParam=AddParameter("@latencies", DbType.Binary);
    }

        
  }
}
