/*
 * Client-side proxy for a remote service. Subscribing to or unsubscribing from
 * StrandedServerException forwards the handler to the remote end through the Remotable base, using
 * one event key for both.
 */
using Remoting;
using Seldevel.ExceptionManagement;

namespace CoreLib
{
    [ConstructClass(ConstructType.NewConstruct)]
    public class TextFileManager : Remoting.Remotable, IBoundaryExceptionService
    {
        public event PageInfo StrandedServerException
        {
            add { base.SubscribeEvent(value, StreamEventArgs.HideDevice(45905)); }
            remove { base.UnsubscribeEvent(value, StreamEventArgs.HideDevice(45905)); }
        }

        public TextFileManager(string serviceName, IClientTransport transport)
            : base(serviceName, transport)
        {
        }
    }
}
