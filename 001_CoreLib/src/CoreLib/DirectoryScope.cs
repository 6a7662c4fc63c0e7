/*
 * Builds the IPv4 addresses to scan from every active non-loopback interface that has an IPv4
 * default gateway and hands them to a background scan, giving the caller a BufferBlock to link to.
 * The interface snapshot is taken eagerly when HideDevice is called, while the per-subnet targets
 * are produced lazily as the background scan enumerates them. Each target is paired with the local
 * address of the interface it belongs to.
 */
using MagHubShared.Messaging.Messages.SentinelMessages;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Utils;

namespace CoreLib
{
    public static partial class DirectoryScope
    {
        /// <summary>
        /// Returns a BufferBlock we can LinkTo 
        /// </summary>
        public static BufferBlock<DirectoryQueue> HideDevice(Func<SolutionContext> contextProvider, Action<Exception> onError, CancellationToken cancellationToken = default(CancellationToken))
        {
            var results = new BufferBlock<DirectoryQueue>();
            var pendingPosts = new List<Task<bool>>();

            GatewayInterface[] networkInterfacesWithDefaultGw = GetInterfacesWithGateway().ToArray();
            IEnumerable<Tuple<IPAddress, IPAddress>> EnabledNetworkInterfaces = GetScanTargets(networkInterfacesWithDefaultGw);
            ManualResetEventSlim scanCompleted = new ManualResetEventSlim();
            // The background task is started without awaiting and its task is discarded, so the
            // block is returned before any scanning has run.
            _ = Task.Run(() => ScanAsync(contextProvider, EnabledNetworkInterfaces, cancellationToken, scanCompleted, results, pendingPosts, onError));

            return results;
        }

        private static IEnumerable<Tuple<IPAddress, IPAddress>> GetScanTargets(GatewayInterface[] interfaces)
        {
            foreach (var networkInterface in interfaces)
            {
                var networkInterfaceIPs = networkInterface.IPAddresses;
                foreach (var networkInterfaceIP in networkInterfaceIPs)
                {
                    IPAddress interfaceIp = networkInterfaceIP?.Address;
                    var currentIPBytes = interfaceIp?.GetAddressBytes();
                    var ipv4Bytes = networkInterfaceIP?.IPv4Mask?.GetAddressBytes();
                    // Addresses without an IPv4 mask are skipped rather than scanned.
                    if (currentIPBytes != null && ipv4Bytes != null)
                    {
                        var ipv4BytesLittleEndian = ipv4Bytes.Reverse();
                        var ipv4BytesLittleEndianArr = ipv4BytesLittleEndian.ToArray();
                        var maskBits = new BitArray(ipv4BytesLittleEndianArr).OfType<bool>().Reverse();
                        var maskBitsArr = maskBits.ToArray();
                        var networkIPSegment = maskBitsArr.TakeWhile(isSet => isSet).Count();
                        var subnetSegment = maskBitsArr.Length - networkIPSegment;
                        // The host-bit count, not the prefix length, is what IpMask.ToEnumerable
                        // receives.
                        foreach (var nextIP in IpMask.ToEnumerable(interfaceIp, subnetSegment))
                        {
                            yield return Tuple.Create(nextIP, interfaceIp);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns all interfaces that have a default gateway
        /// </summary>
        /// <returns></returns>
        private static IEnumerable<GatewayInterface> GetInterfacesWithGateway()
        {
            foreach (var i in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (i.OperationalStatus != OperationalStatus.Up || i.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }

                var ipProperties = i.GetIPProperties();
                // An interface qualifies only with at least one IPv4 gateway and at least one IPv4
                // unicast address; IPv6 addresses are dropped so the mask handling in
                // GetScanTargets only sees 4-byte values.
                if (!ipProperties.GatewayAddresses.Any((GatewayIPAddressInformation gw) => gw.Address.AddressFamily == AddressFamily.InterNetwork))
                {
                    continue;
                }
                var ipv4Addresses = ipProperties.UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork).ToArray();
                if (ipv4Addresses.Length == 0)
                {
                    continue;
                }

                var interfaceHolder = new GatewayInterface()
                {
                    NetworkInterface = i,
                    IPAddresses = ipv4Addresses
                };
                yield return interfaceHolder;
            }
        }
        /// <summary>
        /// Plain holder pairing an interface with its IPv4 unicast addresses; all filtering happens
        /// in GetInterfacesWithGateway.
        /// </summary>
        internal class GatewayInterface
        {
            private NetworkInterface networkInterface;
            private UnicastIPAddressInformation[] ipAddresses;
            public NetworkInterface NetworkInterface
            {
                get
                {
                    return networkInterface;
                }
                set
                {
                    networkInterface = value;
                }
            }

            public UnicastIPAddressInformation[] IPAddresses
            {
                get
                {
                    return ipAddresses;
                }
                set
                {
                    ipAddresses = value;
                }
            }
        }
    }
}
