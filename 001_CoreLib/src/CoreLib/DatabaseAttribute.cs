/*
 * Bundles a squad, its saved workspace state and a legacy import result into one settable object.
 */
using Seldevel.ViewModel;
using Seldevel.Persistence;

namespace CoreLib
{
	public class DatabaseAttribute
	{
		public DatabaseAttribute()
		{
		}

		public ISquad NewSquad { get; set; }
		public WorkspaceState WorkspaceState { get; set; }
		public DiskDesigner LegacyWorkspaceResult { get; set; }
	}
}
