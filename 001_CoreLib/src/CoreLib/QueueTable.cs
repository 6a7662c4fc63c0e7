namespace CoreLib
{
	/// <summary>
	/// Typed null: no route.
	/// </summary>
	internal sealed class QueueTable
	{
		internal static ImageInfo keywordsInitialized;
	}
}
