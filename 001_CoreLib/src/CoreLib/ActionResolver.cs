/*
 * Returns the runtime type handle of ExpandoObject from a parameterless static method.
 */
using System;
using System.Dynamic;

namespace CoreLib {
  sealed internal class ActionResolver {
    internal static RuntimeTypeHandle HideDevice() {
      return typeof(ExpandoObject).TypeHandle;
    }
  }
}
