/*
 * Compares two MagHubConfigUrl values with the type's == operator and returns the result.
 */
using MagHubShared;

namespace CoreLib {
  sealed internal class ActivityToken {
    internal static bool HideDevice(MagHubConfigUrl left, MagHubConfigUrl right) {
      return left == right;
    }
  }
}
