/*
 * Data holder with one Started flag, marked ConstructClass(ConstructType.Output) and implementing
 * IAggregationProcessState; it has no behavior of its own.
 */
using Remoting;
using Remoting.Data;
using Remoting.ComponentModel;
using Utils;
using Remoting.Collections;

namespace Seldevel.Controller
{
      [ConstructClass(ConstructType.Output)]
      public class AggregationProcessState : IAggregationProcessState
      {
          public AggregationProcessState()
          {
          }

          public bool Started { get; set; }
    }

     
}
