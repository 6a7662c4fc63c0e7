/*
 * Describes one device reported for a sentinel: its address, MAC address and vendor text,
 * hostname, response latency, and arrays of discovery protocols and descriptions.
 */
using Remoting;
using Remoting.Data;
using Remoting.ComponentModel;
using Utils;
using Remoting.Collections;

namespace Seldevel.Controller
{
      [ConstructClass(ConstructType.Output)]
      public class SentinelLndDeviceDataArgs : ISentinelLndDeviceDataArgs
      {
          public SentinelLndDeviceDataArgs()
          {
          }

        public long SentinelID { get; set; }

        public string IP { get; set; }

        public string MacVendorInfo { get; set; }

        public string MacAddress { get; set; }

        public float ResponseLatency { get; set; }

        /// <summary>
        /// Both array properties start as null and are stored by reference, so readers need to
        /// handle a missing array.
        /// </summary>
        public string[] DiscoveryProtocols { get; set; }

        public string[] Descriptions { get; set; }

        public string Hostname { get; set; }
    }

     
}
