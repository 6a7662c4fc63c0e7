/*
 * Pairs a collector ID with a session ID as a plain settable data object marked
 * ConstructClass(ConstructType.Output); both values start as null.
 */
using Remoting;
using Remoting.Data;
using Remoting.ComponentModel;
using Utils;
using Remoting.Collections;

namespace Seldevel.Controller
{
      [ConstructClass(ConstructType.Output)]
      public class CollectorSessionData : ICollectorSessionData
      {
          public CollectorSessionData()
          {
          }

        public string CollectorID { get; set; }

        public string SessionID { get; set; }
    }

     
}
