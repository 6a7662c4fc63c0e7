/*
 * Copies an object by JSON round trip, so only members Json.NET serializes carry over into T.
 */
using Newtonsoft.Json;

namespace Utils
{
    public static class ObjectExtensions
    {
        // usage: var list = object.CopyTo<List<string>>();
        public static T CopyTo<T>(this object originalObject)
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(originalObject));
        }
    }
}
