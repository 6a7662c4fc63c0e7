namespace CoreLib
{
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Returns the object as a Newtonsoft JObject, or null when it is not one.
    /// </summary>
    internal sealed class FunctionList
    {
        internal static JObject HideDevice(object value)
        {
            return value as JObject;
        }
    }
}
