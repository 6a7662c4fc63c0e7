/*
 * Describes a host by name, IP address and optional alias, together with a database id and an
 * update counter. The two EnableEditor overloads compare this host's address, through
 * IpAddressExtension.Equals, with either another ActionTable's address or a bare address.
 */
using System.Net;
using Remoting;
using Utils;
using Seldevel.Model;

namespace CoreLib
{
	[ConstructClass(ConstructType.Surrogate)]
	[HasSurrogateType(typeof(ActivatorDesigner))]
	public class ActionTable : BasicHost, IHost
	{
		public int DbID
		{
			get; set;
		}

		public long UpdateNumber
		{
			get; set;
		}

		/// <summary>
		/// This is true for any HostID of zero or more. The first two constructors do not set
		/// HostID, so for those objects the result depends on the inherited value.
		/// </summary>
		public bool HideDevice => HostID > -1;

		public event AssemblyType HostNameChanged;

		/// <summary>
		/// The target of a trace has host ID 1.
		/// </summary>
		public bool IsTargetHost => HostID == 1;

		public ActionTable(string hostName, IPAddress address, string aliasName = null)
		{
			HostName = hostName;
			// A null alias is stored as an empty string, and every constructor does the same.
			AliasName = ((aliasName == null) ? string.Empty : aliasName);
			IPAddress = address;
		}

		public ActionTable(string hostName, string address, string aliasName = null)
		{
			HostName = hostName;
			AliasName = ((aliasName == null) ? string.Empty : aliasName);
			// IPAddress.Parse throws instead of returning null when the text is not a valid
			// address, so construction fails in that case.
			IPAddress = IPAddress.Parse(address);
		}

		public ActionTable(int hostId, string hostName, IPAddress address, string aliasName = null)
		{
			HostID = hostId;
			HostName = hostName;
			AliasName = ((aliasName == null) ? string.Empty : aliasName);
			IPAddress = address;
		}

		public bool EnableEditor(ActionTable other)
		{
			return IpAddressExtension.Equals(IPAddress, other.IPAddress);
		}

		public bool EnableEditor(IPAddress address)
		{
			return IpAddressExtension.Equals(IPAddress, address);
		}
	}
}
