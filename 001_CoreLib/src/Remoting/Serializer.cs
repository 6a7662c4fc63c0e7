using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Remoting
{
    /// <summary>
    /// Turns values into JSON for the wire and back (Json.NET). A value whose concrete type differs
    /// from the declared one carries its type name, and only types on the allow-list (see
    /// ContractHelper.Init) may be named. Live server objects travel as their surrogates.
    /// </summary>
    public static class Serializer
    {
        static readonly ConcurrentDictionary<Type, (Func<object, byte[]> Write, Func<Type, byte[], object> Read)> custom = new();
        internal static readonly ConcurrentDictionary<Type, bool> Allowed = new();
        static readonly HashSet<Type> bcl = new() { typeof(string), typeof(decimal), typeof(DateTime), typeof(DateTimeOffset), typeof(TimeSpan), typeof(Guid),
            typeof(List<>), typeof(Dictionary<,>), typeof(HashSet<>), typeof(KeyValuePair<,>), typeof(Nullable<>) };
        static readonly IContractResolver resolver = new Resolver();

        /// <summary>Values of type T travel as the bytes these two functions make and read.</summary>
        public static void RegisterCustomSerializer<T>(Func<object, byte[]> serialize, Func<Type, byte[], object> deserialize)
        {
            custom[typeof(T)] = (serialize, deserialize);
        }

        static bool IsAllowed(Type t) => t.IsArray ? IsAllowed(t.GetElementType())
            : t.IsGenericType ? bcl.Contains(t.GetGenericTypeDefinition()) && t.GetGenericArguments().All(IsAllowed)
            : t.IsPrimitive || t.IsEnum || bcl.Contains(t) || Allowed.ContainsKey(t);

#pragma warning disable SYSLIB0050 // Json.NET hands its callbacks a StreamingContext
        /// <summary>A serializer whose deserialized proxies get the given transport attached.</summary>
        internal static JsonSerializer Create(IClientTransport transport) => JsonSerializer.Create(new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            SerializationBinder = new Binder(),
            ContractResolver = resolver,
            Converters = { new CustomConverter(), new SurrogateConverter(), new IpConverter() },
            Context = new StreamingContext(StreamingContextStates.Remoting, transport),
        });
#pragma warning restore SYSLIB0050

        /// <summary>The value as a token; its type name goes along only if that type is allowed.</summary>
        internal static JToken ToToken(object value, JsonSerializer json)
        {
            if (value == null) return JValue.CreateNull();
            var writer = new JTokenWriter();
            json.Serialize(writer, value, IsAllowed(value.GetType()) ? typeof(object) : value.GetType());
            return writer.Token;
        }

        internal static string Pack(JObject message) => message.ToString(Formatting.None);

        internal static JObject Unpack(string message)
        {
            using var reader = new JsonTextReader(new StringReader(message)) { DateParseHandling = DateParseHandling.None };
            return JObject.Load(reader);
        }

        /// <summary>The exception a reply reports, rebuilt as its own type when this side has it.</summary>
        internal static Exception Rebuild(string typeName, string message)
        {
            var t = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(x => x != null);
            if (t != null && typeof(Exception).IsAssignableFrom(t))
                try { return (Exception)Activator.CreateInstance(t, message); } catch (Exception) { }
            return new Exception(message);
        }

        sealed class Binder : DefaultSerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                var t = base.BindToType(assemblyName, typeName);
                return IsAllowed(t) ? t : throw new JsonSerializationException("Type not allowed on the wire: " + t.FullName);
            }
        }

        /// <summary>Proxies keep only their settable properties and get the receiving transport;
        /// [BeforeSerialize]/[AfterDeserialize] methods run around (de)serialization.</summary>
        sealed class Resolver : DefaultContractResolver
        {
            protected override JsonObjectContract CreateObjectContract(Type t)
            {
                var c = base.CreateObjectContract(t);
                if (typeof(Remotable).IsAssignableFrom(t))
                {
                    foreach (var p in c.Properties.Where(p => !p.Writable)) p.Ignored = true;
                    c.OnDeserializedCallbacks.Add((o, ctx) => { if (ctx.Context is IClientTransport tr) ((Remotable)o).SetTransport(tr); });
                }
                foreach (var m in Hooks<BeforeSerializeAttribute>(t)) c.OnSerializingCallbacks.Add((o, ctx) => m.Invoke(o, null));
                foreach (var m in Hooks<AfterDeserializeAttribute>(t)) c.OnDeserializedCallbacks.Add((o, ctx) => m.Invoke(o, null));
                return c;
            }

            static IEnumerable<MethodInfo> Hooks<A>(Type t) => t.GetInterfaces().Append(t)
                .SelectMany(i => i.GetMethods()).Where(m => m.IsDefined(typeof(A)) && m.GetParameters().Length == 0);
        }

        sealed class CustomConverter : JsonConverter
        {
            public override bool CanConvert(Type t) => custom.ContainsKey(t);
            public override void WriteJson(JsonWriter w, object v, JsonSerializer s) => w.WriteValue(custom[v.GetType()].Write(v));
            public override object ReadJson(JsonReader r, Type t, object existing, JsonSerializer s) =>
                r.TokenType == JsonToken.Null ? null : custom[t].Read(t, Convert.FromBase64String((string)r.Value));
        }

        sealed class SurrogateConverter : JsonConverter
        {
            public override bool CanConvert(Type t) => t.GetCustomAttribute<HasSurrogateTypeAttribute>() != null;
            public override bool CanRead => false;
            public override object ReadJson(JsonReader r, Type t, object existing, JsonSerializer s) => throw new NotSupportedException();

            public override void WriteJson(JsonWriter w, object v, JsonSerializer s)
            {
                Type t = v.GetType(), sur = t.GetCustomAttribute<HasSurrogateTypeAttribute>().Surrogate;
                var op = t.GetMethods(BindingFlags.Public | BindingFlags.Static).Concat(sur.GetMethods(BindingFlags.Public | BindingFlags.Static))
                    .First(m => m.Name == "op_Implicit" && m.ReturnType == sur && m.GetParameters()[0].ParameterType.IsAssignableFrom(t));
                s.Serialize(w, op.Invoke(null, new[] { v }), typeof(object));
            }
        }

        sealed class IpConverter : JsonConverter<IPAddress>
        {
            public override void WriteJson(JsonWriter w, IPAddress v, JsonSerializer s) => w.WriteValue(v.ToString());
            public override IPAddress ReadJson(JsonReader r, Type t, IPAddress existing, bool hasExisting, JsonSerializer s) =>
                r.Value == null ? null : IPAddress.Parse((string)r.Value);
        }
    }

    public static class ContractHelper
    {
        /// <summary>Puts the [ConstructClass] and [Contract] types of the assemblies on the list of
        /// types a message may name. The construct type is not used by this implementation.</summary>
        public static void Init(ConstructType type, Assembly[] assemblies)
        {
            foreach (var t in assemblies.SelectMany(a => a.GetTypes()))
                if (t.IsDefined(typeof(ConstructClassAttribute), false) || t.IsDefined(typeof(ContractAttribute), false))
                    Serializer.Allowed[t] = true;
        }
    }
}
