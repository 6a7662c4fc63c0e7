/*
 * Reports whether the first decimal is greater than or equal to the second.
 */
namespace CoreLib
{
    internal sealed class FileContext
    {
        internal static bool HideDevice(decimal left, decimal right)
        {
            return left >= right;
        }
    }
}
