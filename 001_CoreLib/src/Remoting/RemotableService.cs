using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Remoting
{
    /// <summary>
    /// Base of the objects that serve remote calls. A live service is registered under its
    /// ContractID from its constructor until Dispose; calls are dispatched on it by member name and
    /// argument count, and clients may subscribe to its events.
    /// </summary>
    public class RemotableService : IDisposable
    {
        static readonly ConcurrentDictionary<string, RemotableService> live = new();
        readonly Dictionary<(Action<string> Push, string Event), (Delegate Handler, EventInfo Info, int Count)> subscriptions = new();
        string contractId;

        /// <param name="singleton">true: addressed by <paramref name="name"/>; false: gets a fresh unique ID.</param>
        public RemotableService(IServerTransport transport, string name, bool singleton)
        {
            Transport = transport;
            ContractID = singleton ? name : Guid.NewGuid().ToString("N");
        }

        public IServerTransport Transport { get; set; }

        public string ContractID
        {
            get => contractId;
            protected set
            {
                if (contractId != null) live.TryRemove(new KeyValuePair<string, RemotableService>(contractId, this));
                contractId = value;
                if (value != null) live[value] = this;
            }
        }

        public virtual void Dispose()
        {
            if (contractId != null) live.TryRemove(new KeyValuePair<string, RemotableService>(contractId, this));
        }

        /// <summary>
        /// Serves one request message and returns the reply. Request: k = call/sub/unsub,
        /// c = ContractID, m = member or event name, a = arguments. Reply: r = result, or e/x =
        /// exception type and message. Raised events go to <paramref name="push"/>.
        /// </summary>
        internal static async Task<string> Dispatch(string request, Action<string> push)
        {
            var reply = new JObject();
            try
            {
                var m = Serializer.Unpack(request);
                string id = (string)m["c"], member = (string)m["m"];
                if (id == null || !live.TryGetValue(id, out var service))
                    throw new ServiceNotFoundException("No service with ContractID " + id);
                var json = Serializer.Create(null);
                switch ((string)m["k"])
                {
                    case "call": reply["r"] = Serializer.ToToken(await service.Invoke(member, (JArray)m["a"], json).ConfigureAwait(false), json); break;
                    case "sub": service.Subscribe(member, push, json); break;
                    case "unsub": service.Unsubscribe(member, push); break;
                }
            }
            catch (Exception e)
            {
                if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
                reply["e"] = e.GetType().FullName;
                reply["x"] = e.Message;
            }
            return Serializer.Pack(reply);
        }

        /// <summary>Public methods of the object and of its interfaces (explicit implementations
        /// too); the first with this name and exactly this many parameters is called.</summary>
        async Task<object> Invoke(string name, JArray args, JsonSerializer json)
        {
            var t = GetType();
            var method = t.GetMethods().Concat(t.GetInterfaces().SelectMany(i => i.GetMethods()))
                .FirstOrDefault(x => x.Name == name && !x.IsGenericMethodDefinition && x.GetParameters().Length == args.Count)
                ?? throw new MissingMethodException(t.FullName, name + " with " + args.Count + " argument(s)");
            var result = method.Invoke(this, method.GetParameters().Select((p, i) => args[i].ToObject(p.ParameterType, json)).ToArray());
            if (result is not Task task) return result;
            await task.ConfigureAwait(false);
            return method.ReturnType.IsGenericType ? method.ReturnType.GetProperty("Result").GetValue(task) : null;
        }

        /// <summary>Attaches, once per connection and event, a handler that sends each raise of the
        /// event back to that connection.</summary>
        void Subscribe(string name, Action<string> push, JsonSerializer json)
        {
            lock (subscriptions)
            {
                if (subscriptions.TryGetValue((push, name), out var s))
                {
                    subscriptions[(push, name)] = (s.Handler, s.Info, s.Count + 1);
                    return;
                }
                var t = GetType();
                var info = t.GetEvent(name) ?? t.GetInterfaces().Select(i => i.GetEvent(name)).FirstOrDefault(e => e != null)
                    ?? throw new MissingMemberException(t.FullName, name);
                Action<object[]> send = args => push(Serializer.Pack(new JObject
                {
                    ["k"] = "event", ["c"] = ContractID, ["m"] = name, ["a"] = new JArray(args.Select(a => Serializer.ToToken(a, json)))
                }));
                var ps = info.EventHandlerType.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
                var handler = Expression.Lambda(info.EventHandlerType, Expression.Invoke(Expression.Constant(send),
                    Expression.NewArrayInit(typeof(object), ps.Select(p => Expression.Convert(p, typeof(object))))), ps).Compile();
                info.AddEventHandler(this, handler);
                subscriptions[(push, name)] = (handler, info, 1);
            }
        }

        void Unsubscribe(string name, Action<string> push)
        {
            lock (subscriptions)
            {
                if (!subscriptions.TryGetValue((push, name), out var s)) return;
                if (s.Count > 1) subscriptions[(push, name)] = (s.Handler, s.Info, s.Count - 1);
                else
                {
                    s.Info.RemoveEventHandler(this, s.Handler);
                    subscriptions.Remove((push, name));
                }
            }
        }
    }
}
