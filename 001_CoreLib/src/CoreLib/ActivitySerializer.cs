/*
 * Returns the runtime type handle of TemplateInvoker from a parameterless static method.
 */
using System;

namespace CoreLib {
  sealed internal class ActivitySerializer {
    internal static RuntimeTypeHandle HideDevice() {
      return typeof(TemplateInvoker).TypeHandle;
    }
  }
}
