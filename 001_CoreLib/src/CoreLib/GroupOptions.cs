/*
 * Holds an array of route host IDs and an array of per-host stat objects. SetStatDefs hands one
 * shared StoreSite to every stat in Stats and does nothing while Stats is null.
 */
using Seldevel.Model;
using Remoting;

namespace CoreLib
{
	[ConstructClass(ConstructType.Register)]
	public class GroupOptions : IRouteHostStats
	{
		private int[] routeHosts;
		private IRouteHostStat[] stats;

		public GroupOptions()
		{
		}

		public int[] RouteHosts
		{
			get { return routeHosts; }
			set { routeHosts = value; }
		}

		public IRouteHostStat[] Stats
		{
			get { return stats; }
			set { stats = value; }
		}

		public void SetStatDefs(StoreSite statDefs)
		{
			if (this.Stats != null)
			{
				foreach (var item in this.Stats)
				{
					item.StatDefs = statDefs;
				}
			}
		}
	}
}
