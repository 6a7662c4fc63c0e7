using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Remoting
{
    /// <summary>
    /// Base of the client proxies: sends calls and event subscriptions to the service with the
    /// same ContractID at the other end of the transport.
    /// </summary>
    public class Remotable : IDisposable
    {
        readonly Dictionary<string, List<(Delegate Handler, bool First)>> handlers = new();

        public Remotable() { }

        public Remotable(string contractId, IClientTransport transport)
        {
            ContractID = contractId;
            SetTransport(transport);
        }

        public string ContractID { get; set; }

        public IClientTransport Transport { get; private set; }

        /// <summary>Uses this transport from now on; current event subscriptions move to it.</summary>
        public virtual void SetTransport(IClientTransport transport)
        {
            lock (handlers)
            {
                if (transport == Transport) return;
                if (Transport != null) Transport.EventReceived -= OnEvent;
                Transport = transport;
                if (transport == null || handlers.Count == 0) return;
                transport.EventReceived += OnEvent;
                foreach (var name in handlers.Keys) Send("sub", name, Array.Empty<object>(), Serializer.Create(transport)).GetAwaiter().GetResult();
            }
        }

        /// <summary>The member name sent on the wire for a key: the key itself.</summary>
        protected string GetMemberName(string key) => key;

        protected T DoRemoteFunction<T>(string member, params object[] args) => DoRemoteFunctionAsync<T>(member, args).GetAwaiter().GetResult();

        protected void DoRemoteFunction(string member, params object[] args) => DoRemoteFunctionAsync<object>(member, args).GetAwaiter().GetResult();

        protected Task DoRemoteFunctionAsync(string member, params object[] args) => DoRemoteFunctionAsync<object>(member, args);

        protected async Task<T> DoRemoteFunctionAsync<T>(string member, params object[] args)
        {
            var json = Serializer.Create(Transport);
            var result = await Send("call", member, args ?? Array.Empty<object>(), json).ConfigureAwait(false);
            return result == null || result.Type == JTokenType.Null ? default : result.ToObject<T>(json);
        }

        protected void SubscribeEvent(Delegate handler, string eventName) => Add(eventName, handler, false);

        /// <summary>Subscribes a handler that runs before the ordinary ones.</summary>
        public void SubscribeEventFirstCalled(string eventName, Delegate handler) => Add(eventName, handler, true);

        protected void UnsubscribeEvent(Delegate handler, string eventName)
        {
            lock (handlers)
            {
                if (handler == null || !handlers.TryGetValue(eventName, out var list)) return;
                int i = list.FindLastIndex(h => h.Handler.Equals(handler));
                if (i < 0) return;
                list.RemoveAt(i);
                if (list.Count > 0) return;
                handlers.Remove(eventName);
                if (Transport == null) return;
                if (handlers.Count == 0) Transport.EventReceived -= OnEvent;
                Send("unsub", eventName, Array.Empty<object>(), Serializer.Create(Transport)).GetAwaiter().GetResult();
            }
        }

        /// <summary>Drops every event subscription of this proxy; the service itself stays.</summary>
        public virtual void Dispose()
        {
            lock (handlers)
            {
                if (Transport != null && handlers.Count > 0)
                {
                    Transport.EventReceived -= OnEvent;
                    foreach (var name in handlers.Keys) // the other end may be gone already
                        try { Send("unsub", name, Array.Empty<object>(), Serializer.Create(Transport)).GetAwaiter().GetResult(); } catch (Exception) { }
                }
                handlers.Clear();
            }
        }

        void Add(string eventName, Delegate handler, bool first)
        {
            if (handler == null) return;
            lock (handlers)
            {
                if (!handlers.TryGetValue(eventName, out var list))
                {
                    Send("sub", eventName, Array.Empty<object>(), Serializer.Create(Transport)).GetAwaiter().GetResult();
                    if (handlers.Count == 0) Transport.EventReceived += OnEvent;
                    handlers[eventName] = list = new List<(Delegate, bool)>();
                }
                list.Insert(first ? list.Count(h => h.First) : list.Count, (handler, first));
            }
        }

        async Task<JToken> Send(string kind, string member, object[] args, JsonSerializer json)
        {
            var transport = Transport ?? throw new InvalidOperationException("No transport set for " + ContractID);
            var request = new JObject { ["k"] = kind, ["c"] = ContractID, ["m"] = member, ["a"] = new JArray(args.Select(a => Serializer.ToToken(a, json))) };
            var reply = Serializer.Unpack(await transport.Request(Serializer.Pack(request)).ConfigureAwait(false));
            if (reply["e"] != null) throw Serializer.Rebuild((string)reply["e"], (string)reply["x"]);
            return reply["r"];
        }

        /// <summary>Runs this proxy's handlers of a pushed event; each handler gets only as many
        /// arguments as it takes.</summary>
        void OnEvent(string message)
        {
            var m = Serializer.Unpack(message);
            if ((string)m["c"] != ContractID) return;
            Delegate[] list;
            lock (handlers)
            {
                if (!handlers.TryGetValue((string)m["m"], out var l)) return;
                list = l.Select(h => h.Handler).ToArray();
            }
            var json = Serializer.Create(Transport);
            var args = (JArray)m["a"];
            foreach (var handler in list)
            {
                var ps = handler.GetType().GetMethod("Invoke").GetParameters();
                try { handler.DynamicInvoke(ps.Select((p, i) => i < args.Count ? args[i].ToObject(p.ParameterType, json) : null).ToArray()); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            }
        }
    }
}
