namespace CoreLib
{
	/// <summary>
	/// The explicit values 0 to 2 stay stable under reordering. Casting an integer outside this range
	/// still compiles and produces an unnamed value.
	/// </summary>
	public enum MemoryList
	{
		keywordsInitialized = 0,
		currentData = 1,
		logID = 2
	}
}
