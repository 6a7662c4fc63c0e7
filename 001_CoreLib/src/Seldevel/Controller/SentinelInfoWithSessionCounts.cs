/*
 * Combines a ClientSentinelInfo with two session counts, AllSessions and AssociatedSessions; the
 * class does not check one count against the other.
 */
using Remoting;
using Remoting.Data;
using Remoting.ComponentModel;
using Utils;
using Remoting.Collections;

namespace Seldevel.Controller
{
      [ConstructClass(ConstructType.Output)]
      public class SentinelInfoWithSessionCounts : ISentinelInfoWithSessionCounts
      {
          public SentinelInfoWithSessionCounts()
          {
          }

        public int AllSessions { get; set; }                 public int AssociatedSessions { get; set; }

        public ClientSentinelInfo Info { get; set; }
    }

     
}
