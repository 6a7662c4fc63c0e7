/*
 * Holds the cloud client flags and configuration URLs for the Magneto and Sentinel sides; every
 * property defaults to false or an empty string and can be copied.
 */
using Seldevel.Common;

namespace Seldevel.Settings.Server
{
    public class CloudServerSettings : SettingsBase
    {
        [Setting("false", ProductOS.NotSpecified, true)]
        public bool IsMagnetoClient { get; set; }
        
        [Setting("", ProductOS.NotSpecified, true)]
        public string MagnetoConfigProtocolUrl { get; set; }


        [Setting("false", ProductOS.NotSpecified, true)]
        public bool IsSentinelClient { get; set; }

        [Setting("", ProductOS.NotSpecified, true)]
        public string SentinelConfigProtocolUrl { get; set; }
    }
}
