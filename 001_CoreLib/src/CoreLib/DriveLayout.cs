using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using Seldevel.Controller;
using Utils;

namespace CoreLib
{
    /// <summary>
    /// Provides data about a discovered device.
    /// </summary>
    public class DriveLayout
    {
        /// <summary>
        /// Gets or sets the method which discovered the device.
        /// </summary>
        public GroupSettings Type { get; set; }

        /// <summary>
        /// Gets or sets the device information.
        /// </summary>
        public PackageDictionary Item { get; set; }

        /// <summary>
        /// Set to zero unless the device was reported by a sentinel.
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// Holds the sentinel that reported the device, so results from different sentinels stay
        /// apart.
        /// </summary>
        public long SentinelID { get; set; }
    }
}
