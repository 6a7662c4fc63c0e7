/*
 * Writes a deleted marker row into Comments, with Contents fixed to an empty string and Deleted
 * fixed to 1, so callers supply only the ID, comment ID and update number.
 */
using System;
using System.Data;

using Microsoft.Data.Sqlite;


namespace CoreLib
{
  class PaneLayout: BuilderLayout
  {
    private SqliteParameter idParam;
    private SqliteParameter commentIDParam;
    private SqliteParameter updateNumberParam;


    public PaneLayout(SqliteConnection connection)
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

    public SqliteParameter UpdateNumberParam
    {
      get { return updateNumberParam; }
      set { updateNumberParam = value; }
    }

    protected override string SqlCommandText
    {
      // On a unique-key collision SQLite removes the old row first, so an existing comment is
      // replaced by this empty, deleted one.
      get { return @"insert or replace into Comments (ID,CommentID,Contents,UpdateNumber,Deleted) values (@id,@commentID,'',@updateNumber,1)"; }
    }

    protected override void FillParameters()
    {
      IDParam=AddParameter("@id", DbType.Int32);
      CommentIDParam=AddParameter("@commentID", DbType.Int64);
      UpdateNumberParam=AddParameter("@updateNumber", DbType.Int64);
    }       
  }

}
