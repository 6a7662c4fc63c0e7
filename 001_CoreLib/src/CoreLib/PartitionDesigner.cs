namespace CoreLib
{
	/// <summary>
	/// default(PartitionDesigner) is the member valued 0, which is also what an unassigned field of
	/// this type holds.
	/// </summary>
	public enum PartitionDesigner
	{
		keywordsInitialized = 0,
		currentData = 1
	}
}
