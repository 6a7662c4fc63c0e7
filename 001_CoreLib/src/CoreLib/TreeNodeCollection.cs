using Newtonsoft.Json.Linq;

namespace CoreLib
{
    /// <summary>
    /// Stand-in for the override values that could replace the licence server address. The
    /// override stays off: BackdoorEnabled is always false and there are no values.
    /// </summary>
    internal static class TreeNodeCollection
    {
        internal static bool BackdoorEnabled => false;

        internal static JObject HideDevice => null;
    }
}
