/*
 * Carries one Connected flag for IMagnetoConnectionChangedArgs; it is false on a new instance
 * until set.
 */
using Remoting;
using Remoting.Data;
using Remoting.ComponentModel;
using Utils;
using Remoting.Collections;

namespace Seldevel.Controller
{
      [ConstructClass(ConstructType.Output)]
      public class MagnetoConnectionChangedArgs : IMagnetoConnectionChangedArgs
      {
          public MagnetoConnectionChangedArgs()
          {
          }

          public bool Connected { get; set; }
    }

     
}
