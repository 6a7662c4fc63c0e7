namespace CoreLib
{
    internal sealed class ToolbarToken
    {
        internal static string HideDevice(object first, object second)
        {
            return string.Concat(first, second);
        }
    }
}
