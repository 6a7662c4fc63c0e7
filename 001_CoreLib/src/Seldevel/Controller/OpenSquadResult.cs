/*
 * Wraps a single OpenSquadResultStatus value, which holds the enum's default until Status is set.
 */
using Remoting;
using Remoting.Data;
using Remoting.ComponentModel;
using Utils;
using Remoting.Collections;

namespace Seldevel.Controller
{
      [ConstructClass(ConstructType.Output)]
      public class OpenSquadResult : IOpenSquadResult
      {
               public OpenSquadResult()
          {
          }

                     public OpenSquadResultStatus Status { get; set; }
      }

     
}
