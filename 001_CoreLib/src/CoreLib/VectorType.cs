namespace CoreLib
{
    using System;

    internal sealed class VectorType
    {
        internal static bool HideDevice(Uri left, Uri right)
        {
            return left != right;
        }
    }
}
