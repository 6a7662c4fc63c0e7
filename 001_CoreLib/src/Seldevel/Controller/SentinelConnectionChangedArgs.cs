/*
 * Carries one Connected flag for ISentinelConnectionChangedArgs; it starts false, and the class
 * has no other state or behavior.
 */
using Remoting;
using Remoting.Data;
using Remoting.ComponentModel;
using Utils;
using Remoting.Collections;

namespace Seldevel.Controller
{
      [ConstructClass(ConstructType.Output)]
      public class SentinelConnectionChangedArgs : ISentinelConnectionChangedArgs
      {
          public SentinelConnectionChangedArgs()
          {
          }

          public bool Connected { get; set; }
    }

     
}
