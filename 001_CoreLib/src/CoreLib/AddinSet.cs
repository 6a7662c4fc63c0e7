/*
 * Casts an object to an Action of DirectorySet; a mismatched type throws InvalidCastException.
 */
using System;

namespace CoreLib {
  sealed internal class AddinSet {
    internal static Action<DirectorySet> HideDevice(object value) {
      return (Action<DirectorySet>)value;
    }
  }
}
