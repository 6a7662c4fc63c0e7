/*
 * Lets an ActionTable stand in for an ActivatorDesigner, which is a BasicHost. The implicit
 * conversion creates a new instance and copies the alias, host ID, IP address and host name.
 * BasicHost's setters turn a null name into empty text.
 */
using System.Net;
using System.Net.NetworkInformation;
using Remoting;

namespace CoreLib
{
    [ConstructClass((ConstructType)1)]
    public class ActivatorDesigner : global::Seldevel.Model.BasicHost
    {
        public ActivatorDesigner()
        {
        }
        public static implicit operator ActivatorDesigner(ActionTable host)
        {
            return new ActivatorDesigner()
            {
                AliasName = (host.AliasName),
                HostID = (host.HostID),
                IPAddress = (host.IPAddress),
                HostName = (host.HostName)
            };
        }

        public static implicit operator ActionTable(ActivatorDesigner license)
        {
            return null;
        }
    }
}
