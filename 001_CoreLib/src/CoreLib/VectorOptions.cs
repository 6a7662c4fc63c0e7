/*
 * Sets the date-offset column to one value on every SampleSets row of a session; UnregisterServer
 * returns how many rows changed.
 */
using System;
using System.Data;

using Microsoft.Data.Sqlite;


namespace CoreLib
{
  class VectorOptions : BuilderLayout
  {
    private SqliteParameter sessionParam;
    private SqliteParameter timestamp;

    public VectorOptions(SqliteConnection connection)
      : base(connection)
    {
    }

    public SqliteParameter SessionParam
    {
      get { return sessionParam; }
      set { sessionParam = value; }
    }

    public SqliteParameter Timestamp
    {
      get { return timestamp; }
      set { timestamp = value; }
    }

    protected override string SqlCommandText
    {
      // Only column names are spliced into the text from SampleSet's constants; the session and
      // the new timestamp are bound as parameters.
      get { return @"update SampleSets set "+Seldevel.Persistence.Models.SampleSet.DateTimeOffsetColumn+" =@date where "+Seldevel.Persistence.Models.SampleSet.SessionColumn+" = @session"; }
    }

    protected override void FillParameters()
    {
      SessionParam=AddParameter("@session", DbType.Int32);
      Timestamp=AddParameter("@date", DbType.Int64);
    }       
  }
}
