namespace CoreLib
{
	/// <summary>
	/// With only 0 and 1 defined, default(GroupSettings) is the member valued 0.
	/// </summary>
	public enum GroupSettings
	{
		keywordsInitialized = 0,
		currentData = 1
	}
}
