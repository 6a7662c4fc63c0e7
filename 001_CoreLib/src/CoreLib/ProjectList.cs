/*
 * Writes a full comment row into Comments and runs it through the base class's prepared command.
 * The caller supplies every column, including the Deleted flag, through the exposed parameters.
 */
using System;
using System.Data;


using Microsoft.Data.Sqlite;

namespace CoreLib
{
  internal class ProjectList : BuilderLayout
  {
    private SqliteParameter idParam;
    private SqliteParameter commentIDParam;
    private SqliteParameter contentsParam;
    private SqliteParameter updateNumberParam;
    private SqliteParameter deletedParam;

    public ProjectList(SqliteConnection connection)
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

    public SqliteParameter ContentsParam
    {
      get { return contentsParam; }
      set { contentsParam = value; }
    }

    public SqliteParameter UpdateNumberParam
    {
      get { return updateNumberParam; }
      set { updateNumberParam = value; }
    }

    public SqliteParameter DeletedParam
    {
      get { return deletedParam; }
      set { deletedParam = value; }
    }

    protected override  string SqlCommandText
    {
      // With insert or replace, a new row that collides with an existing one on a unique key makes
      // SQLite delete the old row and insert this one, so writing the same key twice keeps only
      // the last values.
      get { return @"insert or replace into Comments (ID,CommentID,Contents,UpdateNumber,Deleted) values (@id,@commentID,@contents,@updateNumber,@deleted) "; }
    }

    protected override void FillParameters()
    {
      IDParam=AddParameter("@id", DbType.Int32);
      CommentIDParam=AddParameter("@commentID", DbType.Int64);
      ContentsParam=AddParameter("@contents", DbType.String);
      UpdateNumberParam=AddParameter("@updateNumber", DbType.Int64);
      DeletedParam=AddParameter("@deleted", DbType.Int32);
    }       
  }
}
