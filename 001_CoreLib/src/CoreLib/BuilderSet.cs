/*
 * Runs caller code against a freshly opened SqliteConnection built from the stored connection
 * string, guarded by one reader-writer lock per instance. HideDevice takes the shared read lock,
 * so several calls can run at once. EnableEditor and JoinBookmark take the exclusive write lock
 * and wait until all readers and writers have left. Each call opens its own connection and
 * disposes it before the lock is released.
 */
using System;
using Microsoft.Data.Sqlite;

namespace CoreLib
{
  public class BuilderSet:ServerEditor<SqliteConnection>
	{
    private string connectionString;  // connection string

    /// <summary>
    /// With NoRecursion, a thread that already holds this lock throws LockRecursionException if it
    /// calls any of these methods again, for example from inside an action passed here.
    /// </summary>
    private System.Threading.ReaderWriterLockSlim readWriteLock= new System.Threading.ReaderWriterLockSlim(System.Threading.LockRecursionPolicy.NoRecursion);

    public BuilderSet(string connectionString)
		{
      this.connectionString=connectionString;
		}

    public void HideDevice(Action<SqliteConnection> action)
    {
      this.readWriteLock.EnterReadLock();
      try
      {
        // The using block disposes the connection even if the action throws; the explicit Close
        // runs only on success.
        using(var connection=new SqliteConnection(connectionString))
        {
          connection.Open();
          action(connection);

          connection.Close();
        }
      }
      finally
      {
        this.readWriteLock.ExitReadLock();
      }
    }

    public TResult HideDevice<TResult>(Func<SqliteConnection, TResult> func)
    {
      this.readWriteLock.EnterReadLock();
      try
      {
        using (var connection = new SqliteConnection(this.connectionString))
        {
          connection.Open();
          var result = func(connection);

          connection.Close();

          // The result is captured before Close, so a returned value must not need the connection
          // to stay open, as a live reader would.
          return result;
        }
      }
      finally
      {
        this.readWriteLock.ExitReadLock();
      }
    }

    public void EnableEditor(Action<SqliteConnection> action)
    {
      this.readWriteLock.EnterWriteLock();
      try
      {
        using (var connection = new SqliteConnection(this.connectionString))
        {
          connection.Open();
          action(connection);

          connection.Close();
        }
      }
      finally
      {
        this.readWriteLock.ExitWriteLock();
      }
    }

    public void JoinBookmark(Action<SqliteConnection> action)
    {
      this.readWriteLock.EnterWriteLock();
      try
      {
        using (var connection = new SqliteConnection(this.connectionString))
        {
          connection.Open();
          action(connection);

          connection.Close();
        }
      }
      finally
      {
        this.readWriteLock.ExitWriteLock();
      }
    }

    // Implicitly locks
    public TResult JoinBookmark<TResult>(Func<SqliteConnection,TResult> func)
    {
      this.readWriteLock.EnterWriteLock();
      try
      {
        using (var connection = new SqliteConnection(this.connectionString))
        {
          connection.Open();
          var result = func(connection);

          connection.Close();

          return result;
        }
      }
      finally
      {
        this.readWriteLock.ExitWriteLock();
      }
    }
	}

}
