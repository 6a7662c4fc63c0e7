/*
 * Loads one session's SampleSets rows up to an end time, starting a chosen number of rows before a
 * start time. The base class prepares the query once; callers set the parameter values and read
 * the rows through LoadPackage, in ascending DateTimeOffset order.
 */
using System;
using System.Data;
using System.Linq;

using Microsoft.Data.Sqlite;


namespace CoreLib
{
  class OptionsTable : BuilderLayout
  {
    private SqliteParameter sessionParam;
    private SqliteParameter startTimeParam;
    private SqliteParameter endTimeParam;
    private SqliteParameter extraSamplesBeforeParam;
    private SqliteParameter maxSamplesToLoad;
    public const int sortDirectionForwards = 0;
    public const int sortDirectionBackwards = 1;
    public const int sortDirectionUnsorted = 2;
    public const int sortDirectionDateTimeOffsetForwards = 3;

    public OptionsTable(SqliteConnection connection)
      : base(connection)
    {

    }

    public SqliteParameter SessionParam
    {
      get { return sessionParam; }
      set { sessionParam = value; }
    }

    public SqliteParameter StartTimeParam
    {
      get { return startTimeParam; }
      set { startTimeParam = value; }
    }

    public SqliteParameter EndTimeParam
    {
      get { return endTimeParam; }
      set { endTimeParam = value; }
    }

    public SqliteParameter ExtraSamplesBeforeParam
    {
      get { return extraSamplesBeforeParam; }
      set { extraSamplesBeforeParam = value; }
    }

    public SqliteParameter MaxSamplesToLoad
    {
      get { return maxSamplesToLoad; }
      set { maxSamplesToLoad = value; }
    }

    protected override string SqlCommandText
    {
      get { 
          // The subquery skips @extraSamplesBefore rows before @startTime, newest first, and takes
          // the next row's DateTimeOffset. If no such row exists, COALESCE gives @startTime, so the lower
          // bound is @startTime itself. Example: with extra = 0, this takes the latest row before
          // start.
          return @"
select * from SampleSets 
where Session = @session 
and 
  (DateTimeOffset <= @endTime)
and
  (DateTimeOffset >= 
   COALESCE((
     select DateTimeOffset 
     from SampleSets 
     where Session = @session 
     and DateTimeOffset < @startTime
     order by DateTimeOffset DESC
     LIMIT 1 OFFSET @extraSamplesBefore
   ), @startTime)
  )
order by DateTimeOffset";
      }
    }

    /// <summary>
    /// Times bind as Int64 and counts as Int32; the exposed properties hold each parameter, so
    /// callers assign Value before every run.
    /// </summary>
    protected override void FillParameters()
    {
      SessionParam=AddParameter("@session", DbType.Int32);
      StartTimeParam=AddParameter("@startTime", DbType.Int64);
      EndTimeParam=AddParameter("@endTime", DbType.Int64);
      ExtraSamplesBeforeParam=AddParameter("@extraSamplesBefore", DbType.Int32);
      MaxSamplesToLoad=AddParameter("@maxSamplesToLoad", DbType.Int32);
    }        
  }
}
