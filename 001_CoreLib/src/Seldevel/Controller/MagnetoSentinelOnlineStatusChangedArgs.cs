/*
 * Pairs a sentinel's unique ID with its IsOnline flag as settable properties; SentinelUniqueID
 * starts as null and IsOnline as false.
 */
using Remoting;
using Remoting.Data;
using Remoting.ComponentModel;
using Utils;
using Remoting.Collections;

namespace Seldevel.Controller
{
      [ConstructClass(ConstructType.Output)]
      public class MagnetoSentinelOnlineStatusChangedArgs : IMagnetoSentinelOnlineStatusChangedArgs
      {
          public MagnetoSentinelOnlineStatusChangedArgs()
          {
          }

        public string SentinelUniqueID { get; set; }
                     public bool IsOnline { get; set; }
      }

     
}
