/*
 * Wraps one reusable SqliteCommand. The constructor builds the command from the subclass's
 * SqlCommandText and FillParameters; callers then set parameter values and run it as a non-query,
 * a reader or a scalar. Parameter values persist between runs until they are overwritten.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Data;

namespace CoreLib
{
  public abstract class BuilderLayout : IDisposable
  {
    protected SqliteCommand command;

    protected bool isDisposed = false;

    // Connection is left open, but is left in your capable hands & it will be yours to dispose
    protected SqliteConnection connection;

    protected abstract string SqlCommandText { get; }

    protected abstract void FillParameters();

    /// <summary>
    /// Both overrides run here, before any subclass constructor body, so they must not depend on
    /// state that the body sets.
    /// </summary>
    public BuilderLayout(SqliteConnection connection)
    {
      this.connection = connection;

      this.command = this.connection.CreateCommand();
      this.command.CommandText = this.SqlCommandText;

      FillParameters();
    }

    protected  SqliteParameter AddParameter(string name, DbType t)
    {
      var p = command.CreateParameter();

      p.DbType = t;

      p.ParameterName = name;

      command.Parameters.Add(p);

      return p;
    }

    public int UnregisterServer()
    {
      return this.command.ExecuteNonQuery();
    }

    public SqliteDataReader LoadPackage()
    {
      return this.command.ExecuteReader();
    }

    public object ExtractEditor()
    {
      return this.command.ExecuteScalar();
    }

    /// <summary>
    /// Disposes only the command; isDisposed turns repeated calls, including the one from the
    /// finalizer, into no-ops.
    /// </summary>
    public void Dispose()
    {
      if (!isDisposed)
      {
        isDisposed = true;

        if (command != null) command.Dispose();
        this.command = null;

        GC.SuppressFinalize(this);
      }
    }

    ~BuilderLayout()
    {
      Dispose();
    }

  }
}
