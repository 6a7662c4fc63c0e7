/*
 * Carries a message string and a Disable flag for IMaghubBetaMessageReceivedArgs; the class holds
 * data only and applies no rules to either value.
 */
using Remoting;
using Remoting.Data;
using Remoting.ComponentModel;
using Utils;
using Remoting.Collections;

namespace Seldevel.Controller
{
      [ConstructClass(ConstructType.Output)]
      public class MaghubBetaMessageReceivedArgs : IMaghubBetaMessageReceivedArgs
      {
          public MaghubBetaMessageReceivedArgs()
          {
          }

                public string Message { get; set; }

        public bool Disable { get; set; }
    }

     
}
