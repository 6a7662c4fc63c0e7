/*
 * Finds devices on the local network by running ARP-table, SSDP, mDNS and subnet scans, plus
 * host-name lookups, each as its own cancellable loop that merges results into a shared Symbol
 * keyed by IP address. Each scan reads one pass into a dataflow buffer and drains it into the
 * Symbol. Between passes it waits one second, and it stops when the token is cancelled. Every
 * merge passes a factory for a new entry and an updater that tags the entry with its protocol name
 * and returns whether anything changed. ARP scans fill in the vendor name only after
 * LoadMacAddressMatcher has set MacAddressMatcher; until then the manufacturer is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using MacAddressVendorLookup;
using SsdpRadar;
using Utils;
using Seldevel.NetworkDiscovery;
using Zeroconf;

namespace CoreLib {
    public class ServerToken {
        /// <summary>
        /// Entries from the ARP table with either of these two addresses are skipped by
        /// ScanArpTable.
        /// </summary>
        private static readonly IPAddress MagPcWifiAddress = IPAddress.Parse("127.0.0.69");
        private static readonly IPAddress MagPcEthernetAddress = IPAddress.Parse("127.0.0.70");
        /// <summary>
        /// Static, so every instance shares one matcher load: the first caller creates the source
        /// and later callers await the same task.
        /// </summary>
        static TaskCompletionSource<AddressMatcher> macMatcherSource;
        private AddressMatcher macAddressMatcher;
        /// <summary>
        /// Receives errors from the matcher load and from background scan tasks; a null value drops
        /// them.
        /// </summary>
        public Action<Exception> abr;
        /// <summary>
        /// Async void, so callers cannot await it. Failures reach the caller only through abr, and
        /// the shared source is set to faulted so other awaiting instances see the same error.
        /// </summary>
        public async void LoadMacAddressMatcher() {
            try {
                if (macMatcherSource == null) {
                    macMatcherSource = new TaskCompletionSource<AddressMatcher>();
                    MacVendorBinaryReader macVendorReader = new MacVendorBinaryReader();
                    using (System.IO.Stream bin = await ManufBinResource.GetStream()) {
                        await macVendorReader.Init(bin);
                        macMatcherSource.TrySetResult(new AddressMatcher(macVendorReader));
                    }
                }
                // Runs for both the loading caller and later ones, so each instance copies the
                // shared result into its own field.
                MacAddressMatcher = await macMatcherSource.Task;
            } catch (Exception e) { macMatcherSource.TrySetException(e); abr?.Invoke(e); }
        }

        /// <summary>
        /// Expected shutdown and network noise (cancellation, disposal, socket errors) are dropped;
        /// anything else goes to abr.
        /// </summary>
        private void ReportException(Exception exc) {
            if (exc is OperationCanceledException || exc is ObjectDisposedException || exc is SocketException) return;
            abr?.Invoke(exc);
        }

        /// <summary>
        /// This throws a NullReferenceException if read before LoadMacAddressMatcher has created the shared
        /// source.
        /// </summary>
        public Task<AddressMatcher> HideDevice => macMatcherSource.Task;

        public AddressMatcher MacAddressMatcher {
            get => macAddressMatcher;
            set {
                macAddressMatcher = value;
            }
        }

        /// <summary>
        /// The ARP factory is invoked again on every scan pass. The resolver factory is invoked
        /// once per ResolveHostNames call, and the subnet factory is handed to DirectoryScope on
        /// each pass.
        /// </summary>
        private Func<SolutionContext> subnetScanFactory;
        private Func<Icon> arpTableFactory;
        private Func<DomainSet> hostNameResolverFactory;

        public ServerToken(Func<SolutionContext> subnetScanFactory, Func<Icon> arpTableFactory, Func<DomainSet> hostNameResolverFactory) {
            this.subnetScanFactory = subnetScanFactory;
            this.arpTableFactory = arpTableFactory;
            this.hostNameResolverFactory = hostNameResolverFactory;
        }

        /// <summary>
        /// Reads the ARP table on a worker thread, one pass per second. Each entry is merged by IP
        /// with the ARP tag, its MAC address and a manufacturer name taken from the matcher.
        /// </summary>
        public async Task ScanArpTable(Symbol devices, CancellationToken cancelToken) {
            // Cancelled from the token registration so that Task.WhenAny below wakes at once on
            // cancellation, even while no buffer output is pending.
            TaskCompletionSource<object> connectCompleted = new TaskCompletionSource<object>();
            CancellationTokenRegistration reg = cancelToken.Register(() => {
                connectCompleted.TrySetCanceled();
            });
            while (!cancelToken.IsCancellationRequested) {
                BufferBlock<PluginLoader> results = new BufferBlock<PluginLoader>();
                // Enumerating the table may block, so it runs on the thread pool. Completing the
                // buffer afterwards is what lets the drain loop see false from
                // OutputAvailableAsync and end the pass.
                Task scanTask = ProcessQueueList.LogExceptionIfFaultedAndReturnTask(Task.Run(() => {
                    foreach (PluginLoader loader in arpTableFactory.Invoke().HideDevice()) {
                        results.Post(loader);
                    }
                    results.Complete();
                }, cancelToken), ReportException);
                while (!cancelToken.IsCancellationRequested) {
                    Task<bool> available = results.OutputAvailableAsync();
                    var task = await Task.WhenAny(available, connectCompleted.Task);
                    // Cancellation ends the whole method, not just this pass.
                    if (task == connectCompleted.Task) return;
                    // False means the buffer is completed and empty, so this pass is over and the
                    // outer loop waits before rescanning.
                    if (!await available) break;
                    PluginLoader item = await results.ReceiveAsync();
                    if (item.IP.Equals(MagPcWifiAddress) || item.IP.Equals(MagPcEthernetAddress)) continue;
                    // With no matcher loaded yet, or no vendor match for the MAC, the manufacturer
                    // becomes the empty string.
                    string org = MacAddressMatcher?.FindInfo(item.MacAddress)?.Organization ?? "";
                    string manufacturer = ReplaceMultTabsSpacesWithOne.OneSpaceTab(org);
                    devices.AddOrUpdate(item.IP, () => {
                        return new PackageDictionary(item.IP) {
                            HideProcess = new[] { Seldevel.NetworkDiscovery.StringConstants.PROTO_ARP_NAME },
                            JoinBookmark = item.MacAddress,
                            UnregisterServer = manufacturer
                        };
                    }, (data) => {
                        // Only fields that differ are written, and the return value reports
                        // whether any were.
                        bool changed = false;
                        if (!data.HideProcess.Contains(Seldevel.NetworkDiscovery.StringConstants.PROTO_ARP_NAME)) {
                            data.HideProcess = Collection.Append(data.HideProcess, Seldevel.NetworkDiscovery.StringConstants.PROTO_ARP_NAME);
                            changed = true;
                        }
                        if (data.JoinBookmark == null || !data.JoinBookmark.Equals(item.MacAddress)) {
                            data.JoinBookmark = item.MacAddress;
                            changed = true;
                        }
                        // The stored manufacturer is replaced only when
                        // ProcessConverter.HideDevice returns true for the old and new values.
                        if (ProcessConverter.HideDevice(data.UnregisterServer, manufacturer)) {
                            data.UnregisterServer = manufacturer;
                            changed = true;
                        }
                        return changed;
                    });
                }
                if (!cancelToken.IsCancellationRequested) await Task.Delay(1000);
            }
        }

        /// <summary>
        /// Posts each change that DeviceFound raises with type GroupSettings.currentData to a
        /// lookup block. A non-empty first host name returned for the IP is stored on the existing
        /// entry.
        /// </summary>
        public async Task ResolveHostNames(Symbol devices, CancellationToken cancelToken) {
            TaskCompletionSource<object> connectCompleted = new TaskCompletionSource<object>();
            CancellationTokenRegistration reg = cancelToken.Register(() => {
                connectCompleted.TrySetCanceled();
            });
            using (DomainSet hostNameResolver = hostNameResolverFactory.Invoke()) {
                // Up to 50 lookups run at once and EnsureOrdered is false, so results come back in
                // completion order, not posting order. A null or empty answer becomes the empty
                // string and is ignored below.
                TransformBlock<PackageDictionary, Tuple<PackageDictionary, string>> lookups = new TransformBlock<PackageDictionary, Tuple<PackageDictionary, string>>((data) => {
                    return Tuple.Create(data, hostNameResolver.HideDevice(data.IP, false)?.FirstOrDefault() ?? "");
                }, new ExecutionDataflowBlockOptions() { MaxDegreeOfParallelism = 50, CancellationToken = cancelToken, EnsureOrdered = false });
                ControlManager handler = new ControlManager((change) => {
                    if (change.Type == GroupSettings.currentData) {
                        // Stops feeding the block once cancellation is requested.
                        if (!cancelToken.IsCancellationRequested) {
                            lookups.Post(change.Item);
                        }
                    }
                });
                devices.DeviceFound += handler;
                while (!cancelToken.IsCancellationRequested) {
                    Task<bool> available = lookups.OutputAvailableAsync();
                    var task = await Task.WhenAny(available, connectCompleted.Task);
                    // Break rather than return, so the handler is unsubscribed and the resolver
                    // disposed before the method ends.
                    if (task == connectCompleted.Task) break;
                    if (!await available) break;
                    // Output is known to be available here, so the synchronous Receive does not
                    // wait.
                    var result = lookups.Receive();
                    var data = result.Item1;
                    var hostName = result.Item2;
                    if (!string.IsNullOrEmpty(hostName)) {
                        // A null factory is passed because this lookup only adds a host name to an
                        // entry that is already in the Symbol.
                        devices.AddOrUpdate(data.IP, null, (entry) => {
                            if (ProcessConverter.HideDevice(entry.SearchStore, hostName)) {
                                entry.SearchStore = hostName;
                                return true;
                            }
                            return false;
                        });
                    }
                }
                // Removed before the using block disposes the resolver, so no further changes are
                // posted after this point.
                devices.DeviceFound -= handler;
            }
        }

        /// <summary>
        /// Streams SSDP responses for a 5-second search, broadcasting every second, and merges each
        /// responding device under its remote endpoint with the SSDP tag.
        /// </summary>
        public async Task ScanSsdp(Symbol devices, CancellationToken cancelToken) {
            TaskCompletionSource<object> connectCompleted = new TaskCompletionSource<object>();
            CancellationTokenRegistration reg = cancelToken.Register(() => {
                connectCompleted.TrySetCanceled();
            });
            while (!cancelToken.IsCancellationRequested) {
                var results = SsdpRadar.FinderService.StreamDevices(searchTimeSec: 5, timeBetweenBroadcasts: TimeSpan.FromMilliseconds(1000), subscribeWhenBroadcastReceivedForMs: TimeSpan.FromMilliseconds(6500), cancelationToken: cancelToken);
                while (!cancelToken.IsCancellationRequested) {
                    Task<bool> available = results.OutputAvailableAsync();
                    var task = await Task.WhenAny(available, connectCompleted.Task);
                    if (task == connectCompleted.Task) return;
                    if (!await available) break;
                    SsdpDevice item = await results.ReceiveAsync();
                    // Falls back to the Server value when the device description has no friendly
                    // name.
                    string name = item.Info?.FriendlyName ?? item.Server;
                    devices.AddOrUpdate(item.RemoteEndPoint, () => {
                        return new PackageDictionary(item.RemoteEndPoint) {
                            HideProcess = new[] { Seldevel.NetworkDiscovery.StringConstants.PROTO_SSDP_NAME },
                            OrderStub = new[] { name }
                        };
                    }, (data) => {
                        bool changed = false;
                        if (!data.HideProcess.Contains(Seldevel.NetworkDiscovery.StringConstants.PROTO_SSDP_NAME)) {
                            data.HideProcess = Collection.Append(data.HideProcess, Seldevel.NetworkDiscovery.StringConstants.PROTO_SSDP_NAME);
                            changed = true;
                        }
                        // Names build up per entry without duplicates. For example, [printer] plus
                        // a new name tv becomes [printer, tv], while seeing printer again changes
                        // nothing.
                        if (data.OrderStub == null) {
                            data.OrderStub = new[] { name };
                            changed = true;
                        } else if (!data.OrderStub.Contains(name)) {
                            data.OrderStub = Collection.Append(data.OrderStub, name);
                            changed = true;
                        }
                        return changed;
                    });
                }
                if (!cancelToken.IsCancellationRequested) await Task.Delay(1000);
            }
        }

        /// <summary>
        /// Browses mDNS domains, resolves hosts in them and merges each host with a readable IP
        /// under the mDNS tag, adding its display name to the entry's names.
        /// </summary>
        public async Task ScanMdns(Symbol devices, CancellationToken cancelToken) {
            TaskCompletionSource<object> connectCompleted = new TaskCompletionSource<object>();
            CancellationTokenRegistration reg = cancelToken.Register(() => {
                connectCompleted.TrySetCanceled();
            });
            while (!cancelToken.IsCancellationRequested) {
                try {
                    BufferBlock<IZeroconfHost> results = new BufferBlock<IZeroconfHost>();
                    // Domain browsing waits 500 ms per attempt. A null result is treated as no
                    // domains, so this pass ends and the loop retries one second later.
                    Task<ILookup<string, string>> browseTask = ProcessQueueList.HandleExceptionAndReturnTask(Zeroconf.ZeroconfResolver.BrowseDomainsAsync(TimeSpan.FromMilliseconds(500), 1, 2000, cancellationToken: cancelToken), ReportException);
                    var task = await Task.WhenAny(browseTask, connectCompleted.Task);
                    if (task == connectCompleted.Task) return;
                    // Shared by every group in this pass, so each resolve call covers all domains
                    // seen so far.
                    List<string> domains = new List<string>();
                    ILookup<string, string> lookup = await browseTask;
                    // Turns a null browse result into an empty lookup so the foreach runs zero
                    // times.
                    if (lookup == null) lookup = Enumerable.Empty<string>().ToLookup(s => s);
                    foreach (IGrouping<string, string> group in lookup) {
                        try {
                            domains.Add(group.Key);
                        } catch {
                        }
                        // A fresh buffer per group, because the previous one has already been
                        // completed.
                        results = new BufferBlock<IZeroconfHost>();
                        // The empty handler swallows resolve errors. ContinueWith completes the
                        // buffer however the resolve ends, so the drain loop below always
                        // finishes. With domains A then B, the first resolve covers [A] and the
                        // second covers [A, B].
                        ProcessQueueList.LogExceptionIfFaultedAndReturnTask(ProcessQueueList.HandleExceptionAndReturnTask(Zeroconf.ZeroconfResolver.ResolveAsync(domains, TimeSpan.FromSeconds(2), 1, 2000, (host) => results.Post(host), cancelToken), (e) => {
                        }).ContinueWith(t => results.Complete()), ReportException);
                        while (!cancelToken.IsCancellationRequested) {
                            Task<bool> available = results.OutputAvailableAsync();
                            var hostTask = await Task.WhenAny(available, connectCompleted.Task);
                            if (hostTask == connectCompleted.Task) return;
                            if (!await available) break;
                            IZeroconfHost result = await results.ReceiveAsync();
                            // A host whose address cannot be read is skipped.
                            if (!IPAddress.TryParse(result.IPAddress, out IPAddress addr)) continue;
                            devices.AddOrUpdate(addr, () => {
                                return new PackageDictionary(addr) {
                                    HideProcess = new[] { Seldevel.NetworkDiscovery.StringConstants.PROTO_MDNS_NAME },
                                    OrderStub = new[] { result.DisplayName }
                                };
                            }, (data) => {
                                bool changed = false;
                                if (!data.HideProcess.Contains(Seldevel.NetworkDiscovery.StringConstants.PROTO_MDNS_NAME)) {
                                    data.HideProcess = Collection.Append(data.HideProcess, Seldevel.NetworkDiscovery.StringConstants.PROTO_MDNS_NAME);
                                    changed = true;
                                }
                                if (data.OrderStub == null) {
                                    data.OrderStub = new[] { result.DisplayName };
                                    changed = true;
                                } else if (!data.OrderStub.Contains(result.DisplayName)) {
                                    data.OrderStub = Collection.Append(data.OrderStub, result.DisplayName);
                                    changed = true;
                                }
                                return changed;
                            });
                        }
                    }
                } catch (ObjectDisposedException) { } catch (SocketException) { } catch (ArgumentNullException) { }
                if (!cancelToken.IsCancellationRequested) await Task.Delay(1000);
            }
        }

        /// <summary>
        /// Runs the subnet scan that DirectoryScope builds from the factory, one pass per second,
        /// and records each reply under its address with the SSDP-style protocol tag for subnet
        /// scans and a rounded latency.
        /// </summary>
        public async Task ScanSubnet(Symbol devices, CancellationToken cancelToken) {
            TaskCompletionSource<object> connectCompleted = new TaskCompletionSource<object>();
            CancellationTokenRegistration reg = cancelToken.Register(() => {
                connectCompleted.TrySetCanceled();
            });
            while (!cancelToken.IsCancellationRequested) {
                BufferBlock<DirectoryQueue> results = DirectoryScope.HideDevice(subnetScanFactory, abr, cancelToken);
                while (!cancelToken.IsCancellationRequested) {
                    Task<bool> available = results.OutputAvailableAsync();
                    var task = await Task.WhenAny(available, connectCompleted.Task);
                    if (task == connectCompleted.Task) return;
                    if (!await available) break;
                    DirectoryQueue item = await results.ReceiveAsync();
                    // Items whose HideDevice flag is true are not recorded.
                    if (!item.HideDevice) {
                        // Latency in milliseconds, rounded by the helper with 2 as its second
                        // argument and stored as a float.
                        float latency = (float)RoundDoubleToFourDigits.RoundDoubleToFourDigitsFunc(item.Latency.TotalMilliseconds, 2);
                        devices.AddOrUpdate(item.ReplyAddress, () => {
                            return new PackageDictionary(item.ReplyAddress) {
                                ExtractEditor = latency,
                                HideProcess = new[] { Seldevel.NetworkDiscovery.StringConstants.PROTO_SUBNET_SCAN_NAME }
                            };
                        }, (data) => {
                            bool changed = false;
                            if (!data.HideProcess.Contains(Seldevel.NetworkDiscovery.StringConstants.PROTO_SUBNET_SCAN_NAME)) {
                                data.HideProcess = Collection.Append(data.HideProcess, Seldevel.NetworkDiscovery.StringConstants.PROTO_SUBNET_SCAN_NAME);
                            }
                            // Latency is overwritten on every reply, so the updater always reports
                            // a change, even when the tag was already present.
                            data.ExtractEditor = latency;
                            changed = true;
                            return changed;
                        });
                    }
                }
                if (!cancelToken.IsCancellationRequested) await Task.Delay(1000);
            }
        }
    }
}
