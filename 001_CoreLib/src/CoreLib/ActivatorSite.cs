/*
 * Returns the runtime type handle of object array from a parameterless static method.
 */
using System;

namespace CoreLib {
  sealed internal class ActivatorSite {
    internal static RuntimeTypeHandle HideDevice() {
      return typeof(object[]).TypeHandle;
    }
  }
}
