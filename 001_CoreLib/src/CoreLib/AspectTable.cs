/*
 * Runs one discovery session for an incoming LnD request and streams the devices it finds back
 * over the Sentinel client. The constructor arms a 20-second timeout and starts loading the MAC
 * address matcher, and only when that load task finishes does StartDiscovery configure the
 * protocols, subscribe to device events and start the scanner. Found devices are batched in
 * half-second windows and posted as LndDataMessage instances tagged with the request's
 * identifiers. Dispose cancels the shared token, whose registered callback tears down the
 * subscription, the discovery interface and the timer.
 */
using MacAddressVendorLookup;
using MagHubClient;
using MagHubShared.Messaging.Messages.MagnetoMessages;
using MagHubShared.Messaging.Messages.SentinelMessages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace CoreLib
{
    internal class AspectTable : IDisposable
    { /// <summary>
      /// The Magneto LnD Request
      /// </summary>
        private readonly LndRequestMessage lndRequest;

        /// <summary>
        /// The interface of Sentinel to LnD
        /// </summary>
        private readonly PaneEditor discoveryInterface;

        /// <summary>
        /// Client to send back response to Magneto
        /// </summary>
        private readonly SentinelClient sentinelClient;

        private IDisposable timeoutSubscription;

        /// <summary>
        /// Cancels the discovery when disposed
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        public AspectTable(LndRequestMessage lndRequest, SentinelClient sentinelClient, PaneEditor discoveryInterface)
        {
            this.lndRequest = lndRequest;
            this.sentinelClient = sentinelClient;
            this.discoveryInterface = discoveryInterface;

            // Arms the timeout before any scanning starts, so the HideDevice event can fire even
            // if the matcher never finishes loading.
            UnregisterServer();

            this.discoveryInterface.DeviceDiscoveryEngine.LoadMacAddressMatcher();
            // ContinueWith runs whether the load task succeeds, faults or is cancelled, and
            // OnVendorLookupLoaded ignores the outcome, so discovery starts in each case.
            _ = this.discoveryInterface.DeviceDiscoveryEngine.HideDevice.ContinueWith(OnVendorLookupLoaded);
        }

        public event Action HideDevice;

        private void StartDiscovery()
        {
            // Each protocol is switched on or off from the matching request flag before the
            // scanner is started.
            discoveryInterface.ArpProtocol.HideDevice = lndRequest.UseProtocolArp;
            discoveryInterface.SubnetScanningProtocol.HideDevice = lndRequest.UseProtocolSubnetPing;
            discoveryInterface.SsdpProtocol.HideDevice = lndRequest.UseProtocolSsdp;
            discoveryInterface.MdnsProtocol.HideDevice = lndRequest.UseProtocolZeroconf;

            IDisposable deviceSubscription = Observable.FromEvent<ControlManager, DriveLayout>((ControlManager handler) => discoveryInterface.UnregisterServer += handler, (ControlManager handler) => discoveryInterface.UnregisterServer -= handler).Select(delegate (DriveLayout p)
            {
                LndDeviceData lndDeviceData = new LndDeviceData
                {
                    IP = p.Item.IPString,
                    Hostname = p.Item.SearchStore,
                    MacAddress = p.Item.MacAddressString,
                    MacVendorInfo = p.Item.UnregisterServer,
                    ResponseLatency = p.Item.ExtractEditor
                };
                lndDeviceData.Descriptions = p.Item.OrderStub?.ToArray();
                lndDeviceData.DiscoveryProtocols = p.Item.HideProcess?.ToArray();
                return lndDeviceData;
            }).Buffer(TimeSpan.FromMilliseconds(500.0)).Subscribe(delegate (IList<LndDeviceData> data)
            {

                // Buffer emits every 500 ms even when no device arrived, so empty batches are
                // skipped here.
                if (data.Any())
                {
                    var devices = data.GroupBy(p => p.IP).Select(g => g.Last()).ToArray();
                    OnDevicesFound(devices);
                }
            });
            discoveryInterface.StartDeviceScanner();
            // Runs on Dispose; if the token was already cancelled, Register invokes the callback
            // at once.
            cancellationTokenSource.Token.Register(() =>
            {
                deviceSubscription.Dispose();
                discoveryInterface.Dispose();
                timeoutSubscription?.Dispose();
            });
        }

        private void OnDevicesFound(LndDeviceData[] data)
        {
            SentinelClient client = sentinelClient;
            if (client != null)
            {
                client.PostOutboundMessage(new LndDataMessage
                {
                    SentinelID = sentinelClient.SentinelID,
                    LndDevices = data,
                    MagnetoUniqueID = lndRequest.MagnetoUniqueID,
                    RequestGuid = lndRequest.RequestGuid
                });
                return;
            }
        }

        public void UnregisterServer()
        {
            timeoutSubscription?.Dispose();
            // Disposing the previous timer first means each call restarts the 20-second deadline
            // rather than adding a second one; the timer emits only once.
            timeoutSubscription = Observable.Timer(TimeSpan.FromSeconds(20.0)).Subscribe(OnTimeout);
        }

        public void Dispose()
        {
            cancellationTokenSource.Cancel();
        }

        private void OnVendorLookupLoaded(Task<AddressMatcher> task)
        {
            StartDiscovery();
        }

        private void OnTimeout(long tick)
        {
            // Copying the delegate to a local keeps the null check and the call on the same
            // handler list even if a subscriber detaches in between.
            Action action = HideDevice;
            if (action != null)
            {
                action();
            }
        }
    }
}
