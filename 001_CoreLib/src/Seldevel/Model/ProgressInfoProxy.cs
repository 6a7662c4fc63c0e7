/*
 * Client-side remoting proxy for a progress source. The loader ID is the contract ID, and
 * ProgressChanged subscriptions and Cancel are forwarded to the remote object through the
 * Remotable base. A local ProgressInfo converts to a proxy by carrying over its contract ID only.
 */
using CoreLib;
using Remoting;

namespace Seldevel.Model
{
    [ConstructClass(ConstructType.Passive)]
    public class ProgressInfoProxy : Remotable, IProgressInfo
    {
        public ProgressInfoProxy() { }
        public string LoaderID { get { return ContractID; } }

        public event ViewProvider ProgressChanged
        {
            // Add and remove pass the same event key, so an unsubscribe matches the earlier
            // subscribe.
            add { SubscribeEvent(value, StreamEventArgs.HideDevice(50334)); }
            remove { UnsubscribeEvent(value, StreamEventArgs.HideDevice(50334)); }
        }

        public void Cancel()
        {
            DoRemoteFunction(GetMemberName(nameof(Cancel)));
        }

        public static implicit operator ProgressInfoProxy(ProgressInfo progressInfo)
        {
            ProgressInfoProxy rImgInfo = new ProgressInfoProxy();
            rImgInfo.ContractID = progressInfo.ContractID;
            return rImgInfo;
        }

        public static implicit operator ProgressInfo(ProgressInfoProxy license)
        {
            return null;
        }

        string IProgressInfo.ContractID
        {
            get { return ContractID; }
            set { ContractID = value; }
        }
    }
}
