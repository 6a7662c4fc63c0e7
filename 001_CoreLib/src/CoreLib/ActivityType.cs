namespace CoreLib
{
	/// <summary>
	/// Tells that a time graph was added to or removed from a collection.
	/// </summary>
	public class ActivityType
	{
		public ClientSet NewTimeGraphVM { get; set; }
		public string CollectorID { get; set; }
		public int HostID { get; set; }
		public bool TimegraphAdded { get; set; }
	}
}
