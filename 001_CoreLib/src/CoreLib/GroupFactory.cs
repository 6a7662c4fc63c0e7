/*
 * Guards caller code with a reader-writer lock around a connection that the supplied factory
 * returns on every call. HideDevice holds the shared read lock, while JoinBookmark and the
 * obsolete EnableEditor hold the exclusive write lock. These methods neither open, close nor
 * dispose the connection, so its state and lifetime belong to whatever the factory returns.
 */
using System;


using Microsoft.Data.Sqlite;

namespace CoreLib
{
  public class GroupFactory : ServerEditor<SqliteConnection>
	{
    private readonly Func<SqliteConnection> connectionCreator;
    /// <summary>
    /// SupportsRecursion lets a thread re-enter a lock it already holds, for example calling
    /// HideDevice inside a JoinBookmark action. A thread holding only the read lock still throws
    /// LockRecursionException when it asks for the write lock.
    /// </summary>
    private readonly System.Threading.ReaderWriterLockSlim readWriteLock = new System.Threading.ReaderWriterLockSlim(System.Threading.LockRecursionPolicy.SupportsRecursion);

    public GroupFactory(Func<SqliteConnection> connectionCreator)
		{
      this.connectionCreator=connectionCreator;
		}

    public void JoinBookmark(Action<SqliteConnection> action)
    {
      this.readWriteLock.EnterWriteLock();
      try
      {
        var connection=connectionCreator();       

        action(connection);
      }
      finally
      {
        this.readWriteLock.ExitWriteLock();
      }
    }

    public void HideDevice(Action<SqliteConnection> action)
    {
      this.readWriteLock.EnterReadLock();
      try
      {
        var connection = connectionCreator();

        action(connection);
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
        var connection = connectionCreator();

        return func(connection);
      }
      finally
      {
        this.readWriteLock.ExitReadLock();
      }
    }

    public TResult JoinBookmark<TResult>(Func<SqliteConnection, TResult> func)
    {
      this.readWriteLock.EnterWriteLock();
      try
      {
        var connection = connectionCreator();

        return func(connection);
      }
      finally
      {
        this.readWriteLock.ExitWriteLock();
      }
    }

    /// <summary>
    /// The false argument makes any use of this method a build warning rather than an error.
    /// </summary>
    [Obsolete("For legacy code only. We should be returning a value immediately from a read, not manipulating state while the connection is open.", false)]
    public void EnableEditor(Action<SqliteConnection> action)
    {
      this.readWriteLock.EnterWriteLock();
      try
      {
        var connection = connectionCreator();

        action(connection);
      }
      finally
      {
        this.readWriteLock.ExitWriteLock();
      }
    }

	}
}
