/*
 * Selects one session's SampleSets rows whose StartDbID-to-EndDbId range lies wholly inside a
 * caller-given ID range, ordered by Date and capped at @limit rows; results are read through
 * LoadPackage.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Data;
using System.Linq;

namespace CoreLib
{
  class TextFileEditor: BuilderLayout
  {
    private SqliteParameter sessionParam;
    private SqliteParameter startDbIDParam;
    private SqliteParameter endDbIDParam;
    private SqliteParameter limitParam;

    public TextFileEditor(SqliteConnection connection)
      : base(connection)
    {
    }

    public SqliteParameter SessionParam
    {
      get { return sessionParam; }
      set { sessionParam = value; }
    }

    public SqliteParameter StartDbIDParam
    {
      get { return startDbIDParam; }
      set { startDbIDParam = value; }
    }

    public SqliteParameter EndDbIDParam
    {
      get { return endDbIDParam; }
      set { endDbIDParam = value; }
    }

    public SqliteParameter LimitParam
    {
      get { return limitParam; }
      set { limitParam = value; }
    }

    protected override string SqlCommandText
    {
      get 
      { 
        // Both bounds are inclusive and apply to different columns. With @startDbId = 100 and
        // @endDbId = 200, a row spanning 150 to 210 is excluded because its EndDbId passes 200.
        return @"select * from SampleSets where Session = @session and StartDbID >= @startDbId and EndDbId <= @endDbId order by Date limit @limit"; 
      }
    }

    protected override void FillParameters()
    {
      SessionParam=AddParameter("@session", DbType.Int32);
      StartDbIDParam=AddParameter("@startDbId", DbType.Int64);
      EndDbIDParam=AddParameter("@endDbId", DbType.Int64);
      LimitParam=AddParameter("@limit", DbType.Int32);
    }        
  }
}
