/*
 * Resets a by-reference awaiter of an IPAddress-array task to its default value.
 */
using System.Net;
using System.Runtime.CompilerServices;

namespace CoreLib {
  sealed internal class ActivatorContext {
    internal static void HideDevice(ref TaskAwaiter<IPAddress[]> awaiter) {
      awaiter = default(TaskAwaiter<IPAddress[]>);
    }
  }
}
