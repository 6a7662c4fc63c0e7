/*
 * Carries a connection State as a raw int; this class gives its values no meaning and does no
 * range check.
 */
using Remoting;
using Remoting.Data;
using Remoting.ComponentModel;
using Utils;
using Remoting.Collections;

namespace Seldevel.Controller
{
      [ConstructClass(ConstructType.Output)]
      public class MagnetoClientConnectionChangedArgs : IMagnetoClientConnectionChangedArgs
      {
          public MagnetoClientConnectionChangedArgs()
          {
          }

          public int State { get; set; }
    }

     
}
