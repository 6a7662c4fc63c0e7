/*
 * Plain property holder for one session's sync state: its hub ids, its unique id, and the last id
 * reached for comments, exception bundles, host updates, routes and sample sets.
 */
using Remoting;
using Seldevel.Persistence;

namespace CoreLib
{
  [ConstructClass(ConstructType.Property)]
  public class TemplateService : ISessionSyncState
  {
    #region ISessionSyncState

    public long HubSessionID { get; set; }
    public long HubSentinelID { get; set; }
    public string SessionUniqueID { get; set; }
    public long LastCommentUpdateID { get; set; }
    public long LastExceptionBundleID { get; set; }
    public long LastHostUpdateID { get; set; }
    public long LastRouteID { get; set; }
    public long LastSampleSetID { get; set; }

    #endregion ISessionSyncState
  }
}
