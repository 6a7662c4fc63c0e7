/*
 * Holds the summary of one stored session as plain settable properties. It can be filled one
 * property at a time after the parameterless constructor, or all at once through the full
 * constructor. Alias and DisplayName are not stored; they are parsed again from TargetDescription
 * on every read. DisplayDate builds a time-range text in the current UI culture from StartTime and
 * EndTime.
 */
using System;
using System.Globalization;
using Remoting;
using System.Net;
using MacAddressVendorLookup;
using Seldevel.Controller;
using Seldevel.Persistence;

namespace CoreLib
{
  [ConstructClass(ConstructType.Property)]
  public class PaneCollection : ISessionSnapshot
  {
    #region Variables

    /// <summary>
    /// Database entry id
    /// </summary>
    private long dbID = 0;
    #endregion
    public PaneCollection() { }

    public PaneCollection(long dbID, string sessionID, DateTime startTime, DateTime endTime,
      string originalTarget, string targetDescription, IPAddress targetIP,
      SessionPersistenceMode persistenceMode, int adHocLoadCycles, int sampleCount,
      DynamicDnsMode dynamicDnsMode, string magnetoID, string sentinelID,
      long hubSentinelID, long hubSessionID, Seldevel.Controller.CollectorMode collectorMode,
      SessionState state = SessionState.Unknown)
    {
      // Copies every argument into its property. HasSamples is not among them, so it stays false,
      // and State becomes SessionState.Unknown when no state is passed.
      DbID = dbID;
      SessionID = sessionID;
      StartTime = startTime;
      EndTime = endTime;
      TargetDescription = targetDescription;
      OriginalTarget = originalTarget;
      TargetIP = targetIP;
      PersistenceMode = persistenceMode;
      AdHocLoadCycles = adHocLoadCycles;
      SampleCount = sampleCount;
      DynamicDnsMode = dynamicDnsMode;
      SentinelID = sentinelID;
      HubSentinelID = hubSentinelID;
      HubSessionID = hubSessionID;
      MagnetoID = magnetoID;
      CollectorMode = collectorMode;
      State = state;
    }
    #region ISessionSummary Members

    /// <summary>
    /// Database entry id
    /// </summary>
    public long DbID
    {
      get { return dbID; }
      set { dbID = value; }
    }

    /// <summary>
    /// ISessionSummary unique id
    /// </summary>
    public string SessionID { get; set; }

    public DateTime StartTime { get; set; }

    public DateTime EndTime { get; set; }

    public IPAddress TargetIP { get; set; }

    /// <summary>
    /// Session persistence mode including none/ad-hoc/offline
    /// </summary>
    public SessionPersistenceMode PersistenceMode { get; set; }

    public DynamicDnsMode DynamicDnsMode { get; set; }
    public string SentinelID { get; set; }
    public string MagnetoID { get; set; }

    public long HubSessionID { get; set; }

    public long HubSentinelID { get; set; }

    /// <summary>
    /// Collector mode
    /// </summary>
    public Seldevel.Controller.CollectorMode CollectorMode { get; set; }


    public int AdHocLoadCycles { get; set; }

    /// <summary>
    /// This is a long although the constructor takes an int count; the int widens to long with no
    /// loss.
    /// </summary>
    public long SampleCount { get; set; }

    /// <summary>
    /// ISessionSummary has loaded samples
    /// </summary>
    public bool HasSamples { get; set; }

    public string TargetDescription { get; set; }

    public string OriginalTarget { get; set; }

    public string Alias
    {
      // TargetDescription is parsed again on every read and nothing is cached, so a change to
      // TargetDescription shows up at once in Alias and DisplayName.
      get { return EditorAttribute.ExtractEditor(TargetDescription).Alias; }
    }

    public string DisplayName
    {
      get { return EditorAttribute.ExtractEditor(TargetDescription).JoinBookmark; }
    }
    /// <summary>
    /// Session State
    /// </summary>
    public SessionState State { get; set; }

    public string DisplayDate
    {
      get
      {
        // Both times are converted to local time only for the text shown. The checks below still
        // compare the unconverted StartTime and EndTime.
        CultureInfo config = CultureInfo.CurrentUICulture;
        DateTime st = StartTime.ToLocalTime();
        DateTime et = EndTime.ToLocalTime();

        // First case: the format gets only two values, the start date and the start time.
        if (PluginConverter.HideDevice(StartTime, EndTime))
        {
          return string.Format(StreamEventArgs.HideDevice(4389), st.ToString(config.DateTimeFormat.ShortDatePattern), st.ToString(config.DateTimeFormat.ShortTimePattern));
        }

        // Second case, reached when the first check fails but the same check on the date parts
        // alone passes. The format gets the start date, start time and end time; for example, a
        // start of 09:00 and an end of 17:00 that land here fill the slots with the start day,
        // 09:00 and 17:00.
        if (PluginConverter.HideDevice(StartTime.Date, EndTime.Date))
        {
          return string.Format(StreamEventArgs.HideDevice(34672), st.ToString(config.DateTimeFormat.ShortDatePattern), st.ToString(config.DateTimeFormat.ShortTimePattern), et.ToString(config.DateTimeFormat.ShortTimePattern));
        }

        // Otherwise the format gets all four values: start date, start time, end date, end time.
        return string.Format(StreamEventArgs.HideDevice(34699), st.ToString(config.DateTimeFormat.ShortDatePattern), st.ToString(config.DateTimeFormat.ShortTimePattern), et.ToString(config.DateTimeFormat.ShortDatePattern), et.ToString(config.DateTimeFormat.ShortTimePattern));
      }
    }



    #endregion
  }
}
