// Data shared by the hub link: the config URL, sentinel info, sync states and the messages (plain
// Json.NET DTOs) that travel between the clients through the hub.
using System;

namespace MagHubShared
{
	public enum MagHubConfigMode { Unknown, Magneto, Sentinel }

	/// <summary>
	/// A link configuration: maghub://host:port/{magneto|sentinel}/{uniqueId}. The host and port
	/// name the hub; the unique ID names this client to it.
	/// </summary>
	public class MagHubConfigUrl
	{
		public const string Scheme = "maghub";
		public MagHubConfigMode Mode { get; private set; }
		public string Host { get; private set; }
		public int Port { get; private set; }
		public string UniqueID { get; private set; }

		public static bool TryParse(string text, out MagHubConfigUrl url)
		{
			url = null;
			if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Scheme != Scheme || uri.Port <= 0)
				return false;
			var parts = uri.AbsolutePath.Trim('/').Split('/');
			if (parts.Length != 2 || parts[1].Length == 0 || !Enum.TryParse(parts[0], true, out MagHubConfigMode mode) || mode == MagHubConfigMode.Unknown)
				return false;
			url = new MagHubConfigUrl { Mode = mode, Host = uri.Host, Port = uri.Port, UniqueID = Uri.UnescapeDataString(parts[1]) };
			return true;
		}
	}

	public class SentinelInfo
	{
		public long ID { get; set; }
		public bool IsOnline { get; set; }
		public string Name { get; set; }
		public string SecurityKey { get; set; }
		public string UniqueID { get; set; }
	}
}

namespace MagHubShared.SessionSyncState
{
	public class SentinelSessionSyncState
	{
		public long LastSampleSetID { get; set; }
		public long LastRouteID { get; set; }
		public long LastHostUpdateID { get; set; }
		public long LastCommentUpdateID { get; set; }
	}

	public class MagnetoSessionSyncState
	{
	}
}

namespace MagHubShared.Messaging.Messages.HubMessages
{
	public class SessionDeletedMessage
	{
	}

	public class SentinelDeletedMessage
	{
	}
}

namespace MagHubShared.Messaging.Messages.MagnetoMessages
{
	/// <summary>A command for one session on one sentinel; the hub routes it by SentinelID.</summary>
	public interface IMagnetoMessageForSession
	{
		long SentinelID { get; set; }
		long SessionID { get; set; }
	}

	public class StartMessage : IMagnetoMessageForSession
	{
		public long SentinelID { get; set; }
		public long SessionID { get; set; }
	}

	public class PauseMessage : IMagnetoMessageForSession
	{
		public long SentinelID { get; set; }
		public long SessionID { get; set; }
	}

	public class CloseMessage : IMagnetoMessageForSession
	{
		public long SentinelID { get; set; }
		public long SessionID { get; set; }
	}

	public class SetSettingsMessage : IMagnetoMessageForSession
	{
		public long SentinelID { get; set; }
		public long SessionID { get; set; }
		public string ConfigID { get; set; }
		public string ConfigJson { get; set; }
		public string GenericPacketType { get; set; }
	}

	public class TraceIntervalMessage : IMagnetoMessageForSession
	{
		public long SentinelID { get; set; }
		public long SessionID { get; set; }
		public uint Interval { get; set; }
	}

	public class LndRequestMessage
	{
		public long SentinelID { get; set; }
		public string MagnetoUniqueID { get; set; }
		public string RequestGuid { get; set; }
		public bool UseProtocolArp { get; set; }
		public bool UseProtocolSsdp { get; set; }
		public bool UseProtocolSubnetPing { get; set; }
		public bool UseProtocolZeroconf { get; set; }
	}

	/// <summary>Asks the sentinel for a new session that traces the target; it answers with NewSessionCreatedMessage.</summary>
	public class NewSessionRequestMessage
	{
		public long SentinelID { get; set; }
		public string MagnetoUniqueID { get; set; }
		public string RequestGuid { get; set; }
		public string Target { get; set; }
		public string ConfigID { get; set; }
		public uint TraceInterval { get; set; }
	}

	/// <summary>Ends the discovery request on the sentinel.</summary>
	public class LndStopMessage
	{
		public long SentinelID { get; set; }
		public string RequestGuid { get; set; }
	}
}

namespace MagHubShared.Messaging.Messages.SentinelMessages
{
	public class HostMessageData
	{
		public long ObjectID { get; set; }
		public int HostID { get; set; }
		public string IPAddress { get; set; }
		public string Hostname { get; set; }
		public string Alias { get; set; }
	}

	public class RouteMessageData
	{
		public long ObjectID { get; set; }
		public int[] HostIDs { get; set; }
	}

	public class SampleSetMessageData
	{
		public long ObjectID { get; set; }
		public long SampleSetDateTime { get; set; }
		public bool IsStartTrace { get; set; }
		public byte[] Latencies { get; set; }
		public long RouteID { get; set; }
		public uint TraceInterval { get; set; }
	}

	public class CommentMessageData
	{
		public long CommentID { get; set; }
		public string CommentValue { get; set; }
		public long DateTime { get; set; }
		public long ObjectID { get; set; }
	}

	public class ExceptionBundleMessageData
	{
		public long ObjectID { get; set; }
		public string ExceptionBundleJson { get; set; }
	}

	/// <summary>One upload step of a sentinel session: the records added since the last sync state.</summary>
	public class BatchUpdateMessage
	{
		public long SentinelID { get; set; }
		public long SessionID { get; set; }
		public HostMessageData[] Hosts { get; set; }
		public RouteMessageData[] Routes { get; set; }
		public SampleSetMessageData[] SampleSets { get; set; }
		public CommentMessageData[] Comments { get; set; }
		public ExceptionBundleMessageData[] ExceptionBundles { get; set; }
	}

	public class LndDeviceData
	{
		public string IP { get; set; }
		public string Hostname { get; set; }
		public string MacAddress { get; set; }
		public string MacVendorInfo { get; set; }
		public float ResponseLatency { get; set; }
		public string[] Descriptions { get; set; }
		public string[] DiscoveryProtocols { get; set; }
	}

	public class LndDataMessage
	{
		public long SentinelID { get; set; }
		public LndDeviceData[] LndDevices { get; set; }
		public string MagnetoUniqueID { get; set; }
		public string RequestGuid { get; set; }
	}

	/// <summary>The sentinel's answer to a NewSessionRequestMessage: the session ID it generated.</summary>
	public class NewSessionCreatedMessage
	{
		public string MagnetoUniqueID { get; set; }
		public string RequestGuid { get; set; }
		public long SessionID { get; set; }
	}

	public class LndRequestAcceptedMessage
	{
		public string MagnetoUniqueID { get; set; }
		public string RequestGuid { get; set; }
	}
}

namespace MagHub.Model
{
}

namespace MagHub.Base
{
}
