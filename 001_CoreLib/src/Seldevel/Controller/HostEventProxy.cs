using System;
using Remoting;
using CoreLib;
using Seldevel.Model;

namespace Seldevel.Controller
{
    /// <summary>
    /// Surrogate for BuilderCollection, which names this type in HasSurrogateType; subscriptions
    /// pass through to the remote side by event name.
    /// </summary>
    [ConstructClass(ConstructType.RemotableForm)]
    public class HostEventProxy : Remotable, IHostEvents
    {
        public HostEventProxy()
        {
        }

        public event CoreLib.PcitureFactory TraceHop
        {
            add
            {
                // The add and remove accessors must use the same string ID so an unsubscribe
                // matches its subscribe.
                base.SubscribeEvent(value, Strings.Instance.GetStr(2502));
            }
            remove
            {
                base.UnsubscribeEvent(value, Strings.Instance.GetStr(2502));
            }
        }

        public event CoreLib.AssemblyType HostNameChanged
        {
            add
            {
                // Uses a different string ID from TraceHop, keeping the two event subscriptions
                // apart.
                base.SubscribeEvent(value, Strings.Instance.GetStr(2511));
            }
            remove
            {
                base.UnsubscribeEvent(value, Strings.Instance.GetStr(2511));
            }
        }

        public Int32 HostID { get; set; }

        /// <summary>
        /// Implicit conversion operator to indicate how a BuilderCollection type can
        /// be converted to a HostEventProxy type
        /// </summary>
        /// <param name="hostEvents">BuilderCollection to be converted to this type</param>
        /// <returns>Instance of this type initialized with the host events info</returns>
        public static implicit operator HostEventProxy(BuilderCollection hostEvents)
        {
            // Only ContractID and HostID go into the proxy; event subscribers stay with the source
            // object.
            return new HostEventProxy() { ContractID = hostEvents.ContractID, HostID = hostEvents.HostID };
        }

        /// <summary>
        /// Implicit conversion operator to indicate how a HostEventProxy
        /// type can be converted to a BuilderCollection type
        /// </summary>
        /// <param name="license">This object to be converted to BuilderCollection type</param>
        /// <returns></returns>
        public static implicit operator BuilderCollection(HostEventProxy license)
        {
            // This conversion always returns null.
            return null;
        }

        string IHostEvents.ContractID { get => base.ContractID; set => base.ContractID = value; }
    }
}
