/*
 * Keeps a single SharpZipLib ZipFile in an internal static field that the whole assembly shares.
 */
namespace CoreLib
{
    using ICSharpCode.SharpZipLib.Zip;

    sealed class TemplateProvider
    {
        internal static ZipFile Value;
    }
}
