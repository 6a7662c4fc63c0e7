/*
 * Acts as a session store that holds nothing. Lookups return empty arrays, zero, false, null or a
 * fresh empty PaneCollection, and the dispose, delete and load calls do nothing. ExtractMethod and
 * ReduceFunction each build a new MethodConverter on every call, so no two callers ever share a
 * session object.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks.Dataflow;
using Seldevel.Controller;
using Seldevel.Model;
using Seldevel.Persistence;

namespace CoreLib
{
  public class ResourceEditor : BitmapHelper, IDisposable
  {
    #region Events & CustomEvents

    public event Action<Exception> HideDevice;

    public event Menu JoinBookmark;

    public event Menu EnableEditor;

    public event OptionsFactory UnregisterServer;

    #endregion

    /// <summary>
    /// Reading any of these three properties throws InvalidOperationException, so callers must not
    /// read them on this store.
    /// </summary>
    public DiskAttribute AggregateSampleRequests => throw new InvalidOperationException();

    public Form AlertConfigStorage => throw new InvalidOperationException();

    public ComponentCollection SquadStorage => throw new InvalidOperationException();

    public ToolboxQueue ExtractMethod(string sessionID, string originalTarget, string magnetoID = "",
      string sentinelID = "", long hubSentinelID = 0L, long hubSessionID = 0L,
      CollectorMode collectorMode = CollectorMode.Local)
    {
      // The new session takes the given ids and target. Since MethodConverter persists nothing,
      // these values live only in the returned object.
      return new MethodConverter() { SessionID = sessionID, OriginalTarget = originalTarget, MagnetoID = magnetoID, SentinelID = sentinelID, HubSessionID = hubSessionID };
    }

    public string QuoteNode(string text)
    {
      return null;
    }

    #region IDisposable Members
    public void Dispose()
    {
    }
    #endregion

    public bool HideProcess()
    {
      return false;
    }

    public Seldevel.Persistence.ISessionSnapshot[] CopyPage()
    {
      return new Seldevel.Persistence.ISessionSnapshot[0];
    }

    public ISessionSyncState[] SearchStore(string filter)
    {
      return new ISessionSyncState[0];
    }

    public ISessionSnapshot[] DeployConfig( string filter)
    {
      return new ISessionSnapshot[0];
    }

    public PaneCollection ExtractEditor(string filter)
    {
      return new PaneCollection();
    }

    public void UpdateAction(int sentinelID)
    {
    }

    public string[] OrderXmlFile()
    {
      return new string[0];
    }

    public ToolboxQueue ReduceFunction(string uniqueID, bool isCurrentSession)
    {
      // Both arguments are ignored: the result is a blank MethodConverter with null ids and a DbID
      // of -1.
      return new MethodConverter();
    }

    public void LoadPackage(
      OptionsTree pDbConnection,
      FunctionResolver pArgs,
      bool isCopyFiles)
    {
    }

    public long OrderStub(string filter)
    {
      return 0;
    }
  }
}
