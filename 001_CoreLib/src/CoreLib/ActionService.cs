/*
 * Resets a bool task awaiter passed by reference to its default value.
 */
using System.Runtime.CompilerServices;

namespace CoreLib {
  sealed internal class ActionService {
    internal static void HideDevice(ref TaskAwaiter<bool> awaiter) {
      awaiter = default(TaskAwaiter<bool>);
    }
  }
}
