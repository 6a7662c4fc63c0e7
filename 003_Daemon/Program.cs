using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Daemon
{
    /// <summary>
    /// Reads one command a line: a service name, a member of it and its arguments as a JSON array,
    /// e.g. <c>engine CreateNewTrace ["127.0.0.1", ...]</c>. Prints each result, exception and event
    /// as one JSON line. <c>quit</c> disposes the services and ends.
    /// </summary>
    public static class Program
    {
        static readonly JsonSerializerSettings json = new JsonSerializerSettings
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            Error = (s, e) => e.ErrorContext.Handled = true,
            Converters = { new StringEnumConverter(), new TextConverter() },
        };

        /// <summary>
        /// Writes an IP address as its text, and a service (a collector) as its ID: its members
        /// are read by commands, not printed. A script engine is written as its name only. An
        /// enumeration class (an alert action's state trigger) is its value, and read back from it.
        /// </summary>
        class TextConverter : JsonConverter
        {
            public override bool CanConvert(Type type) => typeof(System.Net.IPAddress).IsAssignableFrom(type) || typeof(Remoting.RemotableService).IsAssignableFrom(type) || typeof(Jint.Engine).IsAssignableFrom(type) || typeof(Seldevel.Utils.Enumeration).IsAssignableFrom(type);

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => writer.WriteValue(value is Remoting.RemotableService service ? service.ContractID : value is Seldevel.Utils.Enumeration enumeration ? (object)enumeration.Value : value.ToString());

            public override object ReadJson(JsonReader reader, Type type, object existing, JsonSerializer serializer) => reader.TokenType == JsonToken.Null ? null : typeof(Seldevel.Utils.Enumeration).IsAssignableFrom(type)
                ? typeof(Seldevel.Utils.Enumeration).GetMethod("FromValue").MakeGenericMethod(type).Invoke(null, new object[] { System.Convert.ToInt32(reader.Value) })
                : System.Net.IPAddress.Parse((string)reader.Value);
        }

        public static async Task Main()
        {
            using var engine = new Engine(line => { lock (json) Console.Out.WriteLine(line); });
            string command;
            while ((command = Console.In.ReadLine()) != null && command.Trim() != "quit")
                if (command.Trim().Length > 0)
                    engine.Print(await Call(engine, command));
        }

        /// <summary>
        /// Runs one command line against the engine's services and returns its JSON answer.
        /// </summary>
        public static async Task<string> Call(Engine engine, string command)
        {
            try
            {
                var parts = command.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2)
                    throw new ArgumentException("expected: <service> <member> [JSON arguments]");
                object service = engine.Find(parts[0]) ?? throw new ArgumentException("no service " + parts[0]);
                var args = parts.Length > 2 ? JArray.Parse(parts[2]) : new JArray();
                return Json(new { result = await Invoke(engine, service, parts[1], args) });
            }
            catch (Exception e)
            {
                e = e is TargetInvocationException t ? t.InnerException : e;
                return Json(new { error = new { type = e.GetType().Name, message = e.Message } });
            }
        }

        static async Task<object> Invoke(Engine engine, object service, string member, JArray args)
        {
            var type = service.GetType();
            var property = type.GetProperty(member);
            if (property != null && args.Count == 0)
                return property.GetValue(service);
            var method = type.GetMethods().FirstOrDefault(m => m.Name == member && m.GetParameters().Count(p => !p.IsOptional) <= args.Count && args.Count <= m.GetParameters().Length)
                ?? throw new MissingMethodException(type.Name, member);
            var values = method.GetParameters().Select((p, i) => i < args.Count ? Convert(engine, args[i], p.ParameterType) : p.DefaultValue).ToArray();
            try
            {
                var result = method.Invoke(service, values);
                if (result is Task task)
                {
                    await task;
                    result = method.ReturnType.IsGenericType ? task.GetType().GetProperty("Result").GetValue(task) : null;
                }
                return result;
            }
            finally
            {
                foreach (var file in values.OfType<FileStream>())
                    file.Dispose();
            }
        }

        /// <summary>
        /// A JSON string goes to a type with a static Parse(string) (an IP address) through Parse;
        /// to a stream as the path of a file that the member writes; to any other type as the
        /// service (or collector) of that name, or the service's current value (<c>"license"</c>
        /// for a licence).
        /// </summary>
        static object Convert(Engine engine, JToken token, Type type)
        {
            var parse = type.GetMethod("Parse", new[] { typeof(string) });
            if (token.Type == JTokenType.String && parse != null && parse.IsStatic && type != typeof(string))
                return parse.Invoke(null, new object[] { (string)token });
            if (token.Type == JTokenType.String && type == typeof(Stream))
                return File.Create((string)token);
            if (token.Type == JTokenType.String && !type.IsValueType && type != typeof(string) && type != typeof(byte[]) && engine.Find((string)token) is object service)
                return type.IsInstanceOfType(service) ? service : service.GetType().GetMethod("GetCurrent", Type.EmptyTypes)?.Invoke(service, null);
            // A settings tree is read as the program's wire reads it (RemoteHelper), which rebuilds its typed values.
            if (type == typeof(MetaUI.MetaSettings))
                return MetaUI.MetaSettings.Deserialize(token.ToString(Formatting.None));
            // A JSON object for an interface is read as the one class of its assembly that implements it.
            if (token.Type == JTokenType.Object && type.IsInterface)
                type = type.Assembly.GetTypes().Where(t => !t.IsAbstract && type.IsAssignableFrom(t)).ToArray() is var classes && classes.Length == 1 ? classes[0] : type;
            return token.ToObject(type, JsonSerializer.Create(new JsonSerializerSettings { Converters = { new TextConverter() } }));
        }

        public static string Json(object value) => JsonConvert.SerializeObject(value, json);

        /// <summary>
        /// Subscribes to every public event of the service; each one is printed with its arguments.
        /// </summary>
        public static void Watch(string name, object service, Action<string> print)
        {
            foreach (var e in service.GetType().GetEvents())
            {
                var invoke = e.EventHandlerType.GetMethod("Invoke");
                if (invoke.ReturnType != typeof(void))
                    continue;
                var parameters = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
                string label = name + "." + e.Name;
                Action<object[]> handler = values => print(Json(new { @event = label, args = values }));
                var body = Expression.Invoke(Expression.Constant(handler), Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object)))));
                e.AddEventHandler(service, Expression.Lambda(e.EventHandlerType, body, parameters).Compile());
            }
        }
    }
}
