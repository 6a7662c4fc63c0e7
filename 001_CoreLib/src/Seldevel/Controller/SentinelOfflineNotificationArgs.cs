/*
 * Notice that a sentinel went offline, carrying its ID, a session ID, a message and whether the
 * sentinel is configured; each value is stored as given.
 */
using Remoting;
using Remoting.Data;
using Remoting.ComponentModel;
using Utils;
using Remoting.Collections;

namespace Seldevel.Controller
{
      [ConstructClass(ConstructType.Output)]
      public class SentinelOfflineNotificationArgs : ISentinelOfflineNotificationArgs
      {
          public SentinelOfflineNotificationArgs()
          {
          }

        public long SentinelID { get; set; }

        public long SessionID { get; set; }
                     public string Message { get; set; }

        public bool IsConfigured { get; set; }
    }

     
}
