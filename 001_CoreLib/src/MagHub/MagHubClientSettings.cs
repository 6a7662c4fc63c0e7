// The hub link's local state: the sentinels last read from the hub, kept as JSON beside the settings.
using System.Collections.Generic;

namespace Seldevel.Controller
{
	public class MagHubClientSettings
	{
		public List<ClientSentinelInfo> SentinelInfos { get; set; } = new List<ClientSentinelInfo>();
	}

	public static class MagHubClientFeatures
	{
		public const string MAGHUB_CLIENT_FILENAME = "MagHubClient.json";
	}
}
