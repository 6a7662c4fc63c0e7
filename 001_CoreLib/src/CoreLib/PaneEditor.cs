using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using Seldevel.Controller;
using Utils;
using Seldevel.NetworkDiscovery;

namespace CoreLib
{
    /// <summary>
    /// A class which scans the network for devices using the specified methods of communication.
    /// </summary>
    public partial class PaneEditor : IDisposable
    {
        #region Public Fields

        /// <summary>
        /// Represents the subnet scanning protocol.
        /// </summary>
        public readonly BitmapStack SubnetScanningProtocol = new BitmapStack(StringConstants.PROTO_SUBNET_SCAN_NAME, StringConstants.PROTO_SUBNET_SCAN_DESC);

        /// <summary>
        /// Represents the multicast DNS protocol.
        /// </summary>
        public readonly BitmapStack MdnsProtocol = new BitmapStack(StringConstants.PROTO_MDNS_NAME, StringConstants.PROTO_MDNS_DESC);

        /// <summary>
        /// Represents the simple service discovery protocol.
        /// </summary>
        public readonly BitmapStack SsdpProtocol = new BitmapStack(StringConstants.PROTO_SSDP_NAME, StringConstants.PROTO_SSDP_DESC);

        /// <summary>
        /// Represents the address resolution protocol.
        /// </summary>
        public readonly BitmapStack ArpProtocol = new BitmapStack(StringConstants.PROTO_ARP_NAME, StringConstants.PROTO_ARP_DESC);

        /// <summary>
        /// An array of all supported protocols.
        /// </summary>
        public readonly BitmapStack[] DiscoveryProtocols;

        #endregion

        #region Private Fields

        private Action<Exception> _scanExceptionOccurred;
        private Action<BitmapStack> _deviceProtocolUpdated;
        private Action _started;
        private Symbol _listener;
        private ControlManager _deviceDiscovered;

        private bool _scanning;

        private CancellationTokenSource _scanCancellationTokenSource;

        private ServerToken _deviceDiscoveryEngine;

        #endregion

        #region Construction

        public PaneEditor(Func<SolutionContext> createIcmpSender, Func<Icon> createArpScanner, Func<DomainSet> createHostnameResolver)
        {
            DeviceDiscoveryEngine = new ServerToken(createIcmpSender, createArpScanner, createHostnameResolver);

            // The order here has no effect on scanning, because Scan checks each protocol by its
            // own field.
            DiscoveryProtocols = new[]
            {
                SubnetScanningProtocol,
                MdnsProtocol,
                SsdpProtocol,
                ArpProtocol
            };

            // Every protocol toggle is forwarded through JoinBookmark, so a listener only has to
            // subscribe once, here.
            foreach (BitmapStack protocol in DiscoveryProtocols)
            {
                SubscribeToProtocol(protocol);
            }
        }

        #endregion

        #region Public Events

        /// <summary>
        /// Occurs while scanning for devices if an exception is thrown.
        /// Note: Some potentially harmless socket exceptions are omitted.
        /// </summary>
        public event Action<Exception> ScanExceptionOccurred
        {
            add => _scanExceptionOccurred += value;
            remove => _scanExceptionOccurred -= value;
        }

        /// <summary>
        /// Occurs when a device discovery protocol is hidden or unhidden.
        /// </summary>
        public event Action<BitmapStack> JoinBookmark
        {
            add => _deviceProtocolUpdated += value;
            remove => _deviceProtocolUpdated -= value;
        }

        /// <summary>
        /// Occurs when the device scanner is started or stopped.
        /// </summary>
        public event Action EnableEditor
        {
            add => _started += value;
            remove => _started -= value;
        }

        /// <summary>
        /// Occurs when a device is discovered.
        /// </summary>
        public event ControlManager UnregisterServer
        {
            add => _deviceDiscovered += value;
            remove => _deviceDiscovered -= value;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets whether the device scanner is running.
        /// </summary>
        public bool IsRunning
        {
            get => _scanning;
            private set => _scanning = value;
        }

        /// <summary>
        /// Gets or sets the device discovery engine used when scanning for devices.
        /// </summary>
        public ServerToken DeviceDiscoveryEngine
        {
            get => _deviceDiscoveryEngine;
            private set => _deviceDiscoveryEngine = value;
        }

        #endregion

        #region Event Handlers

        private void OnDeviceProtocolUpdated(BitmapStack discoveryProtocol)
        {
            _deviceProtocolUpdated?.Invoke(discoveryProtocol);
        }

        private void OnDeviceDiscovered(DriveLayout device)
        {
            _deviceDiscovered?.Invoke(device);
        }

        #endregion

        #region Public Methods

        public void Dispose()
        {
            StopDeviceScanner();
        }

        /// <summary>
        /// Starts the device scanner on a sentinel, which reports the devices it discovers.
        /// </summary>
        /// <returns>A task representing the starting of the device scanner.</returns>
        public async Task StartSentinelDeviceScanner(IPingServer pingServer, long sentinelId)
        {
            // A second start while running, or a start with every protocol disabled, returns
            // without doing anything.
            if (!CanBeginStartingScanner()) return;

            // IsRunning is set before the first await, so a concurrent start is rejected while the
            // sentinel call is still pending.
            IsRunning = true;

            CancellationTokenSource scanCancellationTokenSource = new CancellationTokenSource();
            _scanCancellationTokenSource = scanCancellationTokenSource;

            _listener = new Symbol();
            _listener.DeviceFound += OnDeviceDiscovered;

            _started?.Invoke();

            // This subscription is made before the sentinel is asked to start, so devices reported
            // right after start-up are not lost.
            IDisposable subscriptionSentinelLndDevicesDiscovered = Observable.FromEvent<DeploymentDesigner, ISentinelLndDeviceDataArgs>(
                (eventHandler) => { pingServer.SentinelLndDeviceDataReceived += eventHandler; },
                (eventHandler) => { pingServer.SentinelLndDeviceDataReceived -= eventHandler; })
                    .Where((device) => device.SentinelID == sentinelId)
                    .Subscribe((device) =>
                    {
                        // IPAddress.Parse throws on a malformed address, and the exception escapes
                        // inside the Rx subscriber instead of going to ScanExceptionOccurred.
                        IPAddress ipAddress = IPAddress.Parse(device.IP);

                        // A MAC such as "00:1A:2B:3C:4D:5E" (or "00-1A-...", as a sentinel's
                        // PackageDictionary writes it) splits into six hex parts and becomes six
                        // bytes. An empty or null MAC is stored as null.
                        PhysicalAddress macAddress = !string.IsNullOrEmpty(device.MacAddress)
                            ? new PhysicalAddress(device.MacAddress.Split(':', '-').Select(part => Convert.ToByte(part, 16)).ToArray())
                            : null;

                        // The first delegate creates the item for a new address. The second
                        // overwrites every field of an existing item with the latest report. The
                        // null check covers a report that arrives after StopDeviceScanner has
                        // cleared _listener.
                        _listener?.AddOrUpdate(
                            ipAddress,
                            () => new PackageDictionary(ipAddress)
                            {
                                OrderStub = device.Descriptions,
                                SearchStore = device.Hostname,
                                HideProcess = device.DiscoveryProtocols,
                                UnregisterServer = device.MacVendorInfo,
                                JoinBookmark = macAddress,
                                ExtractEditor = device.ResponseLatency
                            },
                            (item) =>
                            {
                                item.OrderStub = device.Descriptions;
                                item.SearchStore = device.Hostname;
                                item.HideProcess = device.DiscoveryProtocols;
                                item.UnregisterServer = device.MacVendorInfo;
                                item.JoinBookmark = macAddress;
                                item.ExtractEditor = device.ResponseLatency;
                                return true;
                            },
                            sentinelId);
                    });

            // A new id for each run lets the heartbeat and stop calls target only this run on the
            // sentinel.
            string sentinelLndId = Guid.NewGuid().ToString();

            try
            {
                // The four flags are passed in the order ARP, SSDP, subnet, mDNS, which is
                // different from the order of DiscoveryProtocols.
                await pingServer.StartLndOnSentinel(sentinelId, sentinelLndId, ArpProtocol.HideDevice, SsdpProtocol.HideDevice, SubnetScanningProtocol.HideDevice, MdnsProtocol.HideDevice);
            }
            catch // sentinel LND not available
            {
                // If the start fails, the device subscription is removed and the scanner is reset
                // before the error is rethrown to the caller.
                subscriptionSentinelLndDevicesDiscovered?.Dispose();

                StopDeviceScanner();

                throw;
            }

            // Sends a keep-alive every 5 seconds for as long as the scan runs. Each tick starts a
            // new heartbeat call without waiting for the previous one to finish.
            IDisposable subscriptionSentinelLndHeartbeat = Observable.Interval(TimeSpan.FromSeconds(5))
                .Select(tick => SendSentinelHeartbeat(pingServer, sentinelId, sentinelLndId).ToObservable())
                .Subscribe();

            // This is async void because cancellation callbacks cannot be awaited. Errors from
            // stopping the sentinel go to ScanExceptionOccurred, since nothing else would observe
            // them.
            async void onCancellationStopSentinelLnd()
            {
                subscriptionSentinelLndDevicesDiscovered?.Dispose();
                subscriptionSentinelLndHeartbeat?.Dispose();

                try
                {
                    await pingServer.StopLndOnSentinel(sentinelId, sentinelLndId);
                }
                catch (Exception e)
                {
                    _scanExceptionOccurred?.Invoke(e);
                }
            }

            // Register runs the callback at once if the token is already cancelled, so a stop that
            // happens during the await above still cleans up.
            scanCancellationTokenSource.Token.Register(onCancellationStopSentinelLnd);
        }

        /// <summary>
        /// Starts the device scanner.
        /// </summary>
        public void StartDeviceScanner()
        {
            if (!CanBeginStartingScanner()) return;

            IsRunning = true;

            _scanCancellationTokenSource = new CancellationTokenSource();

            _listener = new Symbol();
            _listener.DeviceFound += OnDeviceDiscovered;

            // Scan only starts the work and returns. The _started notification comes after the
            // scan tasks are launched.
            Scan(_listener, _scanCancellationTokenSource.Token);

            _started?.Invoke();
        }

        /// <summary>
        /// Stops the device scanner.
        /// </summary>
        public void StopDeviceScanner()
        {
            // Repeated calls, including the one from Dispose, do nothing after the first.
            if (!IsRunning) return;

            IsRunning = false;

            try
            {
                _scanCancellationTokenSource.Cancel();
            }
            catch
            {
                // ignored
            }

            // The source is cancelled but never disposed. Dropping it lets the next start create a
            // fresh one.
            _scanCancellationTokenSource = null;

            // Remove event listeners.
            _listener.DeviceFound -= OnDeviceDiscovered;
            // Runs after the handler has been removed, so nothing that happens during this call
            // reaches UnregisterServer subscribers.
            _listener.Clear();
            _listener = null;

            // The same event marks both start and stop, so handlers must read IsRunning to tell
            // which one happened.
            _started?.Invoke();
        }

        /// <summary>
        /// Get the IP addresses of every active device on the network which was scanned.
        /// </summary>
        /// <returns>A collection which can be enumerated to obtain active device IP addresses.</returns>
        public IEnumerable<string> QueryActiveDevices()
        {
            // Returns null when no scan has run or after the scanner was stopped.
            return _listener?.Addresses();
        }

        #endregion

        #region Private Functions

        private bool CanBeginStartingScanner()
        {
            if (IsRunning) return false;

            // A HideDevice value of true means the protocol is used, so this branch is taken when
            // every protocol is disabled.
            if (DiscoveryProtocols.All(protocol => !protocol.HideDevice))
            {
                _scanExceptionOccurred?.Invoke(new Exception(StreamEventArgs.HideDevice(37429)));
                return false;
            }

            return true;
        }

        private void OnException(Exception e)
        {
            if (e != null)
            {
                // Ignore all errors caused by cancellation tokens.
                if (e is OperationCanceledException
                    || e is ObjectDisposedException
                    || e is SocketException) return;
            }

            _scanExceptionOccurred?.Invoke(e);
        }

        private void Scan(Symbol listener, CancellationToken token)
        {
            // ResolveHostNames always runs, whatever the protocol settings. The four calls below run
            // only for enabled protocols.
            Utils.ProcessQueueList.LogExceptionIfFaultedAndReturnTask(DeviceDiscoveryEngine.ResolveHostNames(listener, token), OnException);

            if (SubnetScanningProtocol.HideDevice)
            {
                Utils.ProcessQueueList.LogExceptionIfFaultedAndReturnTask(DeviceDiscoveryEngine.ScanSubnet(listener, token), OnException);
            }

            if (MdnsProtocol.HideDevice)
            {
                Utils.ProcessQueueList.LogExceptionIfFaultedAndReturnTask(DeviceDiscoveryEngine.ScanMdns(listener, token), OnException);
            }

            if (SsdpProtocol.HideDevice)
            {
                Utils.ProcessQueueList.LogExceptionIfFaultedAndReturnTask(DeviceDiscoveryEngine.ScanSsdp(listener, token), OnException);
            }

            if (ArpProtocol.HideDevice)
            {
                Utils.ProcessQueueList.LogExceptionIfFaultedAndReturnTask(DeviceDiscoveryEngine.ScanArpTable(listener, token), OnException);
            }
        }

        /// <summary>
        /// Repeats the start request under the same id; the sentinel takes it as a heartbeat and
        /// keeps that scan running.
        /// </summary>
        private Task SendSentinelHeartbeat(IPingServer pingServer, long sentinelId, string sentinelLndId)
        {
            return pingServer.StartLndOnSentinel(sentinelId, sentinelLndId, ArpProtocol.HideDevice, SsdpProtocol.HideDevice, SubnetScanningProtocol.HideDevice, MdnsProtocol.HideDevice);
        }

        private void SubscribeToProtocol(BitmapStack discoveryProtocol)
        {
            discoveryProtocol.JoinBookmark += OnDeviceProtocolUpdated;
        }

        #endregion
    }
}
