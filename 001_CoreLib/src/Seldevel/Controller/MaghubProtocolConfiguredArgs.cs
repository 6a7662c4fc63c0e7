/*
 * Holds one SelfConfiguredMagneto flag, which defaults to false, for
 * IMaghubProtocolConfiguredArgs; no logic lives here.
 */
using Remoting;
using Remoting.Data;
using Remoting.ComponentModel;
using Utils;
using Remoting.Collections;

namespace Seldevel.Controller
{
      [ConstructClass(ConstructType.Output)]
      public class MaghubProtocolConfiguredArgs : IMaghubProtocolConfiguredArgs
      {
          public MaghubProtocolConfiguredArgs()
          {
          }

          public bool SelfConfiguredMagneto { get; set; }
    }

     
}
