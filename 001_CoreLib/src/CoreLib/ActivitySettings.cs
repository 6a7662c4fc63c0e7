/*
 * Compares two decimals, returning true only when the left is strictly smaller.
 */
namespace CoreLib {
  sealed internal class ActivitySettings {
    internal static bool HideDevice(decimal left, decimal right) {
      return left < right;
    }
  }
}
