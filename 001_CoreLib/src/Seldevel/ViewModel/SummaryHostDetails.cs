/*
 * Holds one summary host entry: its session, host ID and whether its time graph is shown.
 */
using Seldevel.Common;
using Newtonsoft.Json;

namespace Seldevel.ViewModel
{
	public class SummaryHostDetails
	{
		public SummaryHostDetails()
		{
		}

		public string SessionID { get; set; }
		public int HostID { get; set; }
		public bool ShowTimeGraph { get; set; }
	}
}
