namespace CoreLib
{
    internal sealed class ServerCollection
    {
        internal static Seldevel.Licensing.ILicense keywordsInitialized;
    }
}
