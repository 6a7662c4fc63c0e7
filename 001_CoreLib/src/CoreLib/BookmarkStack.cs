namespace CoreLib
{
    internal sealed class BookmarkStack
    {
        internal static bool HideDevice(AspectEditor left, AspectEditor right)
        {
            // AspectEditor has no operators, so this compares references.
            return left != right;
        }
    }
}
