namespace CoreLib
{
	/// <summary>
	/// Maps a position in a generated template script back to the template source.
	/// </summary>
	public class ContextContext
	{
		/// <summary>Script line and column.</summary>
		public int keywordsInitialized, currentData;
		/// <summary>Source line and column.</summary>
		public int logID, queryHeader;
		/// <summary>Order of recording.</summary>
		public int handlerHandle;
		public PartitionDesigner rh;
		/// <summary>Source name.</summary>
		public string ri;
	}
}
