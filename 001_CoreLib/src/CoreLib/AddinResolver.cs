/*
 * Casts an object to an Action taking a ServerTable array; other types throw.
 */
using System;
using MagHubClient;

namespace CoreLib {
  sealed internal class AddinResolver {
    internal static Action<ServerTable[]> HideDevice(object value) {
      return (Action<ServerTable[]>)value;
    }
  }
}
