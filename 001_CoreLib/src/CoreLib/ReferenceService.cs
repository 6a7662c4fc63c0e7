namespace CoreLib
{
    internal sealed class ReferenceService
    {
        internal static string keywordsInitialized;
    }
}
