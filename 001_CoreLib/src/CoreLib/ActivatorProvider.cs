/*
 * Casts an object to GroupDictionary directly; a mismatched type throws InvalidCastException.
 */
namespace CoreLib {
  sealed internal class ActivatorProvider {
    internal static GroupDictionary HideDevice(object value) {
      return (GroupDictionary)value;
    }
  }
}
