/*
 * Adds summary settings and a per-host list to the shared window layout; Items starts empty rather
 * than null, so entries can be added directly.
 */
using Seldevel.Common;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Seldevel.ViewModel
{
	public class SummaryWindowDetails : WindowDetails
	{
		public SummaryWindowDetails()
		{
		}

		public bool IsAllTargets { get; set; }
		public double TraceInterval { get; set; }
		public string SummaryUniqueID { get; set; }
		public List<SummaryHostDetails> Items { get; set; } = new List<SummaryHostDetails>();
	}
}
