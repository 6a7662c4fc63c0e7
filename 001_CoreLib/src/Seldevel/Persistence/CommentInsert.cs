/*
 * Inserts or replaces a live comment row for a session, with Deleted fixed to 0 and no ID column
 * written by this statement. Because the class derives from PathHelper, OrderXmlFile runs the
 * insert and throws when no row was written.
 */
using System.Data;

using CoreLib;

using Microsoft.Data.Sqlite;


namespace Seldevel.Persistence
{
  class CommentInsert : PathHelper
  {
    private SqliteParameter idParam;
    private SqliteParameter commentIDParam;
    private SqliteParameter sessionIDParam;
    private SqliteParameter contentsParam;
    private SqliteParameter dateParam;
    private SqliteParameter updateNumberParam;


    public CommentInsert(SqliteConnection connection)
      : base(connection)
    {
    }

    public SqliteParameter IDParam
    {
      get { return idParam; }
      set { idParam = value; }
    }

    public SqliteParameter CommentIDParam
    {
      get { return commentIDParam; }
      set { commentIDParam = value; }
    }

    public SqliteParameter SessionIDParam
    {
      get { return sessionIDParam; }
      set { sessionIDParam = value; }
    }

    public SqliteParameter ContentsParam
    {
      get { return contentsParam; }
      set { contentsParam = value; }
    }

    public SqliteParameter DateParam
    {
      get { return dateParam; }
      set { dateParam = value; }
    }

    public SqliteParameter UpdateNumberParam
    {
      get { return updateNumberParam; }
      set { updateNumberParam = value; }
    }

    protected override string SqlCommandText
    {
      // A row that clashes with an existing one on a unique key replaces the old row rather than
      // failing; the comment date binds as Int64 into __Date.
      get { return @"insert or replace into Comments (CommentID,Session,Contents,__Date,UpdateNumber,Deleted) values (@commentID,@session,@contents,@date,@updateNumber,0) "; }
    }

    /// <summary>
    /// Parameters bind by name, so the order of these AddParameter calls does not have to match the
    /// column order.
    /// </summary>
    protected override void FillParameters()
    {
      SessionIDParam=AddParameter("@session", DbType.Int32);
      ContentsParam=AddParameter("@contents", DbType.String);
      DateParam=AddParameter("@date", DbType.Int64);
      CommentIDParam=AddParameter("@commentID", DbType.Int64);
      UpdateNumberParam=AddParameter("@updateNumber", DbType.Int64);
    }       
  }
}
