/*
 * Casts an object to RouteMessageData with as, yielding null on mismatch.
 */
using MagHubShared.Messaging.Messages.SentinelMessages;

namespace CoreLib {
  sealed internal class ActionHelper {
    internal static RouteMessageData HideDevice(object value) {
      return value as RouteMessageData;
    }
  }
}
