namespace CoreLib
{
    using Seldevel.Persistence;

    internal sealed class PackageEditor
    {
        internal static nuint HideDevice(ISessionSnapshot[] items)
        {
            // Returns an ISessionSnapshot array's length as nuint; null arrays throw
            // NullReferenceException.
            return (nuint)items.Length;
        }
    }
}
