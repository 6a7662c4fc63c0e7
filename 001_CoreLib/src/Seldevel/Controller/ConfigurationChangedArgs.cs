/*
 * Carries a collector ID plus the ID and name of a configuration, as settable string properties
 * with no validation; all three start as null.
 */
using Remoting;
using Remoting.Data;
using Remoting.ComponentModel;
using Utils;
using Remoting.Collections;

namespace Seldevel.Controller
{
      [ConstructClass(ConstructType.Output)]
      public class ConfigurationChangedArgs : IConfigurationChangedArgs
      {
          public ConfigurationChangedArgs()
          {
          }

                public string CollectorID { get; set; }

        public string ConfigurationID { get; set; }

        public string ConfigurationName { get; set; }
    }

     
}
