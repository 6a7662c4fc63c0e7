/*
 * Server-side service that marks an incoming exception bundle as a service-boundary exception,
 * then raises StrandedServerException with it when a handler is subscribed.
 */
using Remoting;
using Seldevel.ExceptionManagement;

namespace CoreLib
{
    public class CommandFactory : RemotableService, IBoundaryExceptionService
    {
        public event PageInfo StrandedServerException;

        public CommandFactory(IServerTransport transport) : base(transport, StreamEventArgs.HideDevice(45854), true)
        {
        }

        public void HideDevice(ExceptionBundle bundle)
        {
            bundle.WasServiceBoundaryException = true;
            StrandedServerException?.Invoke(bundle);
        }
    }
}
