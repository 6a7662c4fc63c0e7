namespace CoreLib
{
    internal sealed class ProcessConverter
    {
        internal static bool HideDevice(string left, string right)
        {
            return left != right;
        }
    }
}
