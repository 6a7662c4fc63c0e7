using System;
using System.Threading.Tasks;

namespace Remoting
{
    public enum ConnectionState { Disconnected, Connecting, Connected }

    /// <summary>The client end of a connection: carries request messages to the server and
    /// brings back the replies and the event messages the server pushes.</summary>
    public interface IClientTransport
    {
        event Action<IClientTransport, ConnectionState> ConnectionChangedEvent;
        /// <summary>Raised with each event message the server pushes.</summary>
        event Action<string> EventReceived;
        /// <summary>Sends one request message; completes with the reply message.</summary>
        Task<string> Request(string message);
    }

    /// <summary>The server end of a connection. Services are found through the process-wide
    /// registry of RemotableService, so a service only holds its transport to pass it on.</summary>
    public interface IServerTransport { }

    /// <summary>Thrown on the caller when no live service has the ContractID it addresses.</summary>
    public class ServiceNotFoundException : Exception
    {
        public ServiceNotFoundException(string message) : base(message) { }
    }

    /// <summary>
    /// An in-process pair of transports. Every call, result and event still goes through the
    /// serializer as text, as it would between two processes.
    /// </summary>
    public sealed class LoopbackTransport
    {
        public LoopbackTransport()
        {
            var client = new ClientEnd();
            Client = client;
            Server = client.Server = new ServerEnd { Push = client.Deliver };
        }

        public IClientTransport Client { get; }
        public IServerTransport Server { get; }

        sealed class ClientEnd : IClientTransport
        {
            internal ServerEnd Server;
            public event Action<IClientTransport, ConnectionState> ConnectionChangedEvent;
            public event Action<string> EventReceived;
            public Task<string> Request(string message) => Server.Handle(message);
            internal void Deliver(string message) => EventReceived?.Invoke(message);
        }

        sealed class ServerEnd : IServerTransport
        {
            internal Action<string> Push;
            internal Task<string> Handle(string message) => RemotableService.Dispatch(message, Push);
        }
    }
}
