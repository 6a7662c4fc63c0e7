namespace CoreLib
{
    using System.Reflection;

    internal sealed class PathDesigner
    {
        internal static bool HideDevice(MethodBase left, MethodBase right)
        {
            // Compares two MethodBase references using MethodBase's own equality operator.
            return left == right;
        }
    }
}
