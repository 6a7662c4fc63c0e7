/*
 * Casts an object to FormFactory with as, giving null when it is not one.
 */
namespace CoreLib {
  sealed internal class ActivatorConverter {
    internal static FormFactory HideDevice(object value) {
      return value as FormFactory;
    }
  }
}
