namespace CoreLib
{
    internal sealed class ComponentHelper
    {
        internal static nuint HideDevice(double[] items)
        {
            return (nuint)items.Length;
        }
    }
}
