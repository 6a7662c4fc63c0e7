/*
 * Allocates an IRouteHostStat array of the given length; every element starts null.
 */
using Seldevel.Model;

namespace CoreLib {
  sealed internal class ActivatorTable {
    internal static IRouteHostStat[] HideDevice(int length) {
      return new IRouteHostStat[length];
    }
  }
}
