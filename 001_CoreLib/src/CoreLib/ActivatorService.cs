/*
 * Casts an object to an Action of ToolboxStack; another type throws InvalidCastException.
 */
using System;

namespace CoreLib {
  sealed internal class ActivatorService {
    internal static Action<ToolboxStack> HideDevice(object value) {
      return (Action<ToolboxStack>)value;
    }
  }
}
