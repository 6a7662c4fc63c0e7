/*
 * Casts an object to OptionsFactory directly; a mismatched type throws InvalidCastException.
 */
using System.Net.Sockets;

namespace CoreLib {
  sealed internal class ActivityTable {
    internal static OptionsFactory HideDevice(object value) {
      return (OptionsFactory)value;
    }
  }
}
