namespace CoreLib
{
	/// <summary>
	/// Typed null: the collector ID of errors that belong to no collector.
	/// </summary>
	internal sealed class ReferenceService
	{
		internal static string keywordsInitialized;
	}
}
