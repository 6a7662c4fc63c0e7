using System;
using System.Collections.Generic;
using System.Linq;

namespace Daemon
{
    /// <summary>
    /// The services the start creates, by the names commands use. Create (Engine.Create.cs) builds
    /// them.
    /// </summary>
    public sealed partial class Engine : IDisposable
    {
        readonly Dictionary<string, object> services = new Dictionary<string, object>();
        readonly Action<string> print;
        Func<string, object> findCollector = id => null;

        public Engine(Action<string> print)
        {
            this.print = print;
            Create();
            foreach (var service in services)
                Program.Watch(service.Key, service.Value, print);
        }

        partial void Create();

        /// <summary>
        /// A service by its name, or else a collector by its ID.
        /// </summary>
        public object Find(string name) => services.TryGetValue(name, out var service) ? service : findCollector(name);

        public void Print(string line) => print(line);

        /// <summary>
        /// Disposes the services in the reverse order of their creation.
        /// </summary>
        public void Dispose()
        {
            foreach (var service in services.Values.Reverse())
                (service as IDisposable)?.Dispose();
        }
    }
}
