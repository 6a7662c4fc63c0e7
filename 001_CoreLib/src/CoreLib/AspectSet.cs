/*
 * Resolves host names to IP addresses and IP addresses back to host names through the system DNS
 * resolver, as one shared instance.
 */
using System.Net;
using System.Net.Sockets;
using System.Linq;
using Seldevel.Common;

namespace CoreLib
{
	public class AspectSet: ToolbarList, DomainSet
	{
		public static readonly AspectSet Instance = new AspectSet();

		public IPAddress[] JoinBookmark(string hostname, AddressFamily addressFamily)
		{
			// AddressFamily.Unspecified keeps every address returned; any other family keeps only
			// matching addresses, so the result can be an empty array.
			return Dns.GetHostAddresses(hostname).Where(ip => ip.AddressFamily == addressFamily || addressFamily == AddressFamily.Unspecified).ToArray();
		}

		public string[] HideDevice(IPAddress ip, bool throwOnError)
		{
			try
			{
				return new string[] {Dns.GetHostEntry(ip).HostName};
			}
			catch when (!throwOnError)
			{
				// Reached only when throwOnError is false: any lookup exception becomes an empty
				// array.
				return new string[0];
			}
		}

		/// <summary>
		/// Nothing to release; the discovery engine disposes each resolver it is given.
		/// </summary>
		public void Dispose() { }
	}

}
