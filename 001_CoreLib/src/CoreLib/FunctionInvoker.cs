namespace CoreLib
{
    internal sealed class FunctionInvoker
    {
        /// <summary>
        /// Allocates a string array of the given length with every entry null.
        /// </summary>
        internal static string[] HideDevice(int length)
        {
            return new string[length];
        }
    }
}
