/*
 * Casts an object to ConnectionAttribute directly; a mismatched type throws InvalidCastException.
 */
namespace CoreLib {
  sealed internal class ActivatorInfo {
    internal static ConnectionAttribute HideDevice(object value) {
      return (ConnectionAttribute)value;
    }
  }
}
