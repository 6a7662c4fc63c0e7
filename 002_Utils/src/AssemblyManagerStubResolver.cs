// Stand-in for the accessor of Utils' hidden string table (the table itself is not in the tree).
// It decodes nothing and holds no text: it returns a marker made from the entry's number alone.
namespace Utils
{
    internal static class AssemblyManagerStubResolver
    {
        internal static string HideDevice(int offset)
        {
            return "#" + offset;
        }
    }
}
