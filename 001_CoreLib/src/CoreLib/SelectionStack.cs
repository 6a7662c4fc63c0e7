namespace CoreLib
{
    internal sealed class SelectionStack
    {
        internal static string[] HideDevice(object value)
        {
            return (string[])value;
        }
    }
}
