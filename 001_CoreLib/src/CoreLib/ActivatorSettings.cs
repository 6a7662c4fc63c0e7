/*
 * Returns the runtime type handle of long from a parameterless static method.
 */
using System;

namespace CoreLib {
  sealed internal class ActivatorSettings {
    internal static RuntimeTypeHandle HideDevice() {
      return typeof(long).TypeHandle;
    }
  }
}
