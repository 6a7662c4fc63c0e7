/*
 * Casts an object to PluginManager, throwing InvalidCastException if it is another type.
 */
namespace CoreLib {
  sealed internal class ActionSerializer {
    internal static PluginManager HideDevice(object value) {
      return (PluginManager)value;
    }
  }
}
