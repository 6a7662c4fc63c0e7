/*
 * Casts an object to DirectorySerializer directly; a mismatched type throws InvalidCastException.
 */
namespace CoreLib {
  sealed internal class ActivatorEditor {
    internal static DirectorySerializer HideDevice(object value) {
      return (DirectorySerializer)value;
    }
  }
}
