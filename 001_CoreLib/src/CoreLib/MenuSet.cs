/*
 * Client-side proxy for the screen service with no local logic. Each method resolves a member name
 * from a numbered string lookup and forwards its single argument as a one-element argument array.
 * It returns whatever the remote call yields, typed as that method's result.
 */
using Remoting;
using ScreenService;

namespace CoreLib
{
    public class MenuSet : Remotable, IScreenService
    {
        public MenuSet(string name, IClientTransport transport)
            : base(name, transport)
        {
        }

        public IScreenResponse GetPage(IScreenRequest request)
        {
            var name = GetMemberName(StreamEventArgs.HideDevice(1041));
            return DoRemoteFunction<IScreenResponse>(name, new object[] { request });
        }

        public IScreenResponse DoAction(IScreenRequest request)
        {
            var name = GetMemberName(StreamEventArgs.HideDevice(1056));
            return DoRemoteFunction<IScreenResponse>(name, new object[] { request });
        }

        public byte[] GetBinaryResource(string resourceName)
        {
            var name = GetMemberName(StreamEventArgs.HideDevice(1073));
            return DoRemoteFunction<byte[]>(name, new object[] { resourceName });
        }

        public string GetStringResource(string resourceName)
        {
            var name = GetMemberName(StreamEventArgs.HideDevice(1108));
            return DoRemoteFunction<string>(name, new object[] { resourceName });
        }
    }
}
