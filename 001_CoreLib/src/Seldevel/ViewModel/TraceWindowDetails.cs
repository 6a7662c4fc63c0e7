/*
 * Window layout for one trace session, listing the hosts whose time graphs are shown; the list
 * starts empty.
 */
using Seldevel.Common;
using System.Collections.Generic;

namespace Seldevel.ViewModel
{
	public class TraceWindowDetails : WindowDetails
	{
		public TraceWindowDetails()
		{
		}

		public string SessionID { get; set; }
		public List<int> TimeGraphHostIDs { get; set; } = new List<int>();
	}
}
