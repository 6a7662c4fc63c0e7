/*
 * Returns the runtime type handle of List of string from a parameterless method.
 */
using System;
using System.Collections.Generic;

namespace CoreLib {
  sealed internal class ActivityFactory {
    internal static RuntimeTypeHandle HideDevice() {
      return typeof(List<string>).TypeHandle;
    }
  }
}
