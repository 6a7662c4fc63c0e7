namespace CoreLib
{
    internal sealed class ViewInvoker
    {
        internal static string HideDevice(object first, object second, object third)
        {
            return string.Concat(first, second, third);
        }
    }
}
