/*
 * Stands in for a session that stores nothing. It keeps its ids, target and times in plain
 * properties that read back exactly what was set. Every load, save and query method does nothing,
 * or returns false, null, an empty array or list, or the current time. None of them touches the
 * database connection or host list it receives. Fixed properties report ad hoc persistence,
 * dynamic DNS off, zero resume cycles and false for UnregisterServer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Remoting;
using Seldevel.Controller;
using Seldevel.Model;
using Seldevel.Persistence;

namespace CoreLib
{
  public class MethodConverter : ToolboxQueue
  {
    #region Variables
    private long hubSessionID;
    private CollectorMode collectorMode;
    #endregion
    #region Events & CustomEvents

    public event Action JoinBookmark;

    public event ComponentInvoker HideDevice;

    public event Action<OutlineSerializer> EnableEditor;
    #endregion

    /// <summary>
    /// Startup auto resume logging delay, default 0
    /// </summary>
    public int AdHocLoadCycles => 0;

    public bool UnregisterServer => false;

    #region SaveSession

    /// <summary>
    /// Nothing is stored for this session, so no session row is ever created.
    /// </summary>
    public bool HideProcess(DatabaseManager pDbConnection, Hosts pLstHost)
    {
      // Because of this, DbID keeps its starting value of -1; its setter is private and nothing in
      // this class calls it.
      return false;
    }

    public void ExtractMethod(DatabaseManager pDbConnection,
      Hosts pLstHost,
      ProgressInfo pArgs)
    {
    }
    #endregion

    public void PrintIcon(ImageInfo pArgs, DatabaseManager pDbConnection,
      Hosts pLstHost)
    {
    }

    public void NavigateTreeNode(OutlineSerializer pArgs, DatabaseManager pDbConnection, Hosts pLstHost)
    {
    }

    public void ReplaceDisk(OutlineSerializer pArgs, DatabaseManager pDbConnection, Hosts pLstHost, long logID)
    {
    }

    public ImageInfo DeployConfig(DatabaseManager pDbConnection, Hosts pLstHost, long logSessionFileBundleId)
    {
      // No bundle is ever produced: callers get null, not an empty object, whatever id they pass.
      return null;
    }

    public void CopyPage(DatabaseManager pDbConnection, Hosts pLstHost, out DateTime earliestTime, out DateTime latestTime)
    {
      // The two bounds come from two separate reads of the clock, so latestTime may be a tick
      // later than earliestTime. With nothing stored, the range is just the moment of the call.
      earliestTime = DateTime.UtcNow;
      latestTime = DateTime.UtcNow;
    }

    public void QuoteNode(DatabaseManager pDbConnection, Hosts pLstHost,
      DateTime requestCheckStart, DateTime requestCheckEnd, int connectionCutoffLength, int responseBodyCutOffLength)
    {

    }

    public void CheckDirectory()
    {
    }

    #region ISessionSummary Variables
    /// <summary>
    /// -1 marks a session with no database row, and it stays that way here since no code in the
    /// class assigns DbID.
    /// </summary>
    private int dbID = -1;
    private string sessionID;
    private string sentinelID;
    private long hubSentinelID;
    private string magnetoID;
    private string originalTarget;
    private DateTime startDateTime;
    private DateTime endTimeAtLoaded;
    #endregion

    public int DbID
    {
      get
      {
        return dbID;
      }
      private set
      {
        dbID = value;
      }
    }

    public string SessionID
    {
      get
      {
        return sessionID;
      }
      set
      {
        sessionID = value;
      }
    }

    public string SentinelID
    {
      get
      {
        return sentinelID;
      }
      set
      {
        sentinelID = value;
      }
    }

    public long HubSessionID
    {
      get
      {
        return hubSessionID;
      }
      set
      {
        hubSessionID = value;
      }
    }

    public long HubSentinelID
    {
      get
      {
        return hubSentinelID;
      }
      set
      {
        hubSentinelID = value;
      }
    }

    /// <summary>
    /// Session persistence mode including none/ad-hoc/offline
    /// </summary>
    public SessionPersistenceMode PersistenceMode { get { return SessionPersistenceMode.AdHoc; } }

    public DynamicDnsMode DynamicDnsMode { get { return DynamicDnsMode.Off; } }

    /// <summary>
    /// The requested mode is discarded, so DynamicDnsMode still returns Off after this call.
    /// </summary>
    public void AddStub(DynamicDnsMode dynamicDnsMode) { }

    public CollectorMode CollectorMode
    {
      get { return collectorMode; }
      set { collectorMode = value;  }
    }

    public string MagnetoID
    {
      get
      {
        return magnetoID;
      }
      set
      {
        magnetoID = value;
      }
    }

    public string OriginalTarget
    {
      get
      {
        return originalTarget;
      }
      set
      {
        originalTarget = value;
      }
    }

        public DateTime StartDateTime
        {
            get { return startDateTime; }
            set { startDateTime = value; }
        }


        public DateTime EndTimeAtLoaded
    {
      get { return endTimeAtLoaded; }
      set { endTimeAtLoaded = value; }
    }

    public ActionTable TargetHost { get; set; }

    #region ISessionAttributeReader
    public void ExtractEditor()
    {
    }

    public void ReduceFunction(BuilderOptions sps)
    {
    }

    public void UpdateAction(int id)
    {
    }

    public void RebuildDockingPane(ActionTable ports)
    {
    }

    public void ReduceGroup(SessionPersistenceMode persistenceMode)
    {
    }

    public void ConnectOutline(DatabaseManager pDbConnection, Hosts pLstHost, DateTime earliestLoadedTime, DateTime latestLoadedTime)
    {
    }

    public void ViewVector(DatabaseManager pDbConnection, DateTime lastLoadedTime, int lastMaxReqCacheId)
    {
    }
    #endregion

    public void OrderXmlFile()
    {

    }

    public ImageInfo ShowConfig(DatabaseManager pDbConnection, Hosts pLstHost, DateTime earliestTime)
    {
      // Returns null whatever earliestTime is, the same as DeployConfig.
      return null;
    }

    public ArraySegment<OutlineSerializer> SearchStore(DatabaseManager pDbConnection, Hosts pLstHost, DateTime loadedBeginTime, DateTime loadedEntTime)
    {
      // The default segment has a null array and a count of zero. DeviceList.HideDevice receives
      // it by reference, and whatever it leaves in segment is what the method returns; the
      // database, hosts and date range play no part.
      ArraySegment<OutlineSerializer> segment = default(ArraySegment<OutlineSerializer>);
      DeviceList.HideDevice(ref segment);
      return segment;
    }

    public void ViewConfig(Hosts pLstHost)
    {
    }

    public OutlineSerializer[] SearchStore(DatabaseManager pDbConnection, Hosts pLstHost, long logMinReqCacheId, long logMaxReqCacheId, int lastMaxSampleSetId)
    {
      // Returns an empty array rather than null, so callers can loop over the result directly; the
      // cache and sample-set ids are ignored.
      return new OutlineSerializer[0];
    }

    public List<ImageInfo> OrderStub(DatabaseManager pDbConnection, Hosts pLstHost, int lastMaxExceptionBundleId)
    {
      // A new empty list is made on each call, so a caller that adds to it affects no other
      // caller.
      return new List<ImageInfo>();
    }
  }
}
