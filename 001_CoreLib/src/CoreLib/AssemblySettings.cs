/*
 * A list of column definitions carrying one serialized StatDefs value; it can copy itself element
 * by element and find or remove a column by case-insensitive name.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace CoreLib
{
    [global::Newtonsoft.Json.JsonObject(MemberSerialization.OptIn)]
    public class AssemblySettings : List<ConnectionAttribute>
    {
        [JsonProperty]
        public StoreSite StatDefs { get; set; }

        public object JoinBookmark()
        {
            var copy = new AssemblySettings
            {
                StatDefs = this.StatDefs,
            };
            // Each element contributes the result of its own UnregisterServer call, cast back to
            // ConnectionAttribute.
            copy.AddRange(this.Select(c => (ConnectionAttribute)c.UnregisterServer()));
            return copy;
        }

        public AssemblySettings EnableEditor()
        {
            return (AssemblySettings)JoinBookmark();
        }

        public ConnectionAttribute UnregisterServer(string name)
        {
            return this.FirstOrDefault(c => c.Name.Equals(name, System.StringComparison.OrdinalIgnoreCase));
        }
        public void LoadPackage(string name)
        {
            // Only the first name match is removed.
            var k = this.UnregisterServer(name);
            if (k != null)
                Remove(k);
        }
    }
}
