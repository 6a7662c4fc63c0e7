namespace CoreLib
{
    internal sealed class FormCollection
    {
        internal static System.Uri keywordsInitialized;
    }
}
