// The code imports this namespace but takes nothing from it; the placeholder lets the using
// directive resolve.
namespace Utils.Threading
{
    internal static class NamespacePlaceholder
    {
    }
}
