namespace CoreLib
{
    internal sealed class ConnectString
    {
        internal static string keywordsInitialized;
    }
}
