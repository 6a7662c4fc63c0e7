namespace CoreLib
{
    using System.Reflection;

    internal sealed class NodeInfo
    {
        /// <summary>
        /// Compares two MethodInfo references using MethodInfo's own equality operator.
        /// </summary>
        internal static bool HideDevice(MethodInfo left, MethodInfo right)
        {
            return left == right;
        }
    }
}
