/*
 * Reports a new trace Interval for the collector named by CollectorID; System is imported for
 * TimeSpan, which is zero until set.
 */
using System;
using Remoting;
using Remoting.Data;
using Remoting.ComponentModel;
using Utils;
using Remoting.Collections;

namespace Seldevel.Controller
{
      [ConstructClass(ConstructType.Output)]
      public class TraceIntervalChangedArgs : ITraceIntervalChangedArgs
      {
          public TraceIntervalChangedArgs()
          {
          }

        public string CollectorID { get; set; }

        public TimeSpan Interval { get; set; }
    }

     
}
