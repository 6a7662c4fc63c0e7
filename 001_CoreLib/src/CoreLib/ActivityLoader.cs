/*
 * Casts an object to a byte array; a non-array value throws InvalidCastException.
 */
using Seldevel;

namespace CoreLib {
  sealed internal class ActivityLoader {
    internal static byte[] HideDevice(object value) {
      return (byte[])value;
    }
  }
}
