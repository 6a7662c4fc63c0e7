/*
 * A holder for a host name, an IP address and a reply TTL, set either through properties or
 * through the three-argument constructor.
 */
using System.Net;

namespace CoreLib
{
	public class ViewStream
	{
		public string HostName
		{
			get; set;
		}

		public IPAddress Address
		{
			get; set;
		}

		public byte ReplyTTL
		{
			get; set;
		}

		public ViewStream()
		{
		}

		public ViewStream(string hostName, IPAddress address, byte replyTtl)
		{
			this.HostName = hostName;
			this.Address = address;
			this.ReplyTTL = replyTtl;
		}
	}
}
