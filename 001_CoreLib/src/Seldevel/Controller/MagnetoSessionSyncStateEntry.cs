/*
 * Pairs a Magneto unique ID with sentinel and session IDs and that session's sync state, as a
 * plain settable record.
 */
using MagHubShared.SessionSyncState;
using Remoting;

namespace Seldevel.Controller
{
	public class MagnetoSessionSyncStateEntry
	{
		public MagnetoSessionSyncStateEntry ()
		{
		}

		public string MagnetoUniqueID { get; set; }

		public long SentinelID { get; set; }

		public long SessionID { get; set; }

		public MagnetoSessionSyncState SessionSyncState { get; set; }
	}
}
