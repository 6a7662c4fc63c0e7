/*
 * A mirror-constructed carrier for host name resolution. The IHost constructor copies the id,
 * alias and name, and CollectorID is left for the caller to set.
 */
using Remoting;
using Seldevel.Model;

namespace CoreLib
{
	[ConstructClass(ConstructType.Mirror)]
	public class Deployment : IHostNameResolutionArgs
	{
		public string CollectorID
		{
			get; set;
		}

		public int HostID
		{
			get; set;
		}

		public string AliasName
		{
			get; set;
		}

		public string HostName
		{
			get; set;
		}

		public Deployment(IHost host)
		{
			this.HostID = host.HostID;
			this.AliasName = host.AliasName;
			this.HostName = host.HostName;
		}

		public Deployment()
		{
		}
	}
}
