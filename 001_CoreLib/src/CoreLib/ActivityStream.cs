/*
 * Casts an object to BitmapDesigner directly; a mismatched type throws InvalidCastException.
 */
using System.Net.NetworkInformation;

namespace CoreLib {
  sealed internal class ActivityStream {
    internal static BitmapDesigner HideDevice(object value) {
      return (BitmapDesigner)value;
    }
  }
}
