namespace CoreLib
{
    internal sealed class QueueTable
    {
        internal static ImageInfo keywordsInitialized;
    }
}
