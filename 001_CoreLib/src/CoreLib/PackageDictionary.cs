/*
 * Keeps what is known about one device, keyed by its IP address: MAC address and vendor, ping
 * latency, protocols, descriptions and hostname. Each settable property stores its value only when
 * it counts as changed, refreshes any derived display string, and then raises its own change
 * event. Each event's add and remove use a lock-free compare-and-swap loop, so threads may
 * subscribe while values are updated. QuoteNode gives a comparable key for a chosen column.
 * ToString and ExtractMethod flatten the record into a tab-separated line or a list of fields.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using Seldevel.NetworkDiscovery;
using Utils;

namespace CoreLib
{
    public class PackageDictionary
    {
        /// <summary>
        /// Fixed for the object's lifetime; ipString caches its text form so IPString does not
        /// reformat the address on each read.
        /// </summary>
        private readonly IPAddress ipAddress;
        private readonly string ipString;
        private PhysicalAddress macAddress;
        private string macAddressString = string.Empty;
        private string macVendor = string.Empty;
        /// <summary>
        /// NaN means no latency has been set; ExtractMethod writes an empty field for it.
        /// </summary>
        private float pingLatency = float.NaN;
        private string protocolsString = string.Empty;
        /// <summary>
        /// Starts null, and DiscoveryProtocolsString stays empty until HideProcess is first set.
        /// </summary>
        private string[] protocols;
        private string descriptionsString = string.Empty;
        private string[] descriptions;
        private string hostname = string.Empty;

        public PackageDictionary(IPAddress ipAddress)
        {
            this.ipAddress = ipAddress;
            // A null ipAddress throws here, so every instance has an address.
            ipString = ipAddress.ToString();
        }

        public IPAddress IP => ipAddress;

        public string IPString => ipString;

        private Action macAddressChanged;

        /// <summary>
        /// Reads the current delegate, builds the combined list, and CompareExchange swaps it in
        /// only if the field still holds what was read; otherwise the loop retries with the newer
        /// value, so concurrent subscribers are not lost. The other five events repeat this
        /// pattern.
        /// </summary>
        public event Action HideDevice
        {
            add
            {
                Action a = macAddressChanged;
                Action b;
                do
                {
                    b = a;
                    Action c = (Action)Delegate.Combine(b, value);
                    a = Interlocked.CompareExchange(ref macAddressChanged, c, b);
                } while (a != b);
            }
            // Delegate.Remove drops the last matching entry; removing a handler that was never
            // added leaves the list as it was.
            remove
            {
                Action a = macAddressChanged;
                Action b;
                do
                {
                    b = a;
                    Action c = (Action)Delegate.Remove(b, value);
                    a = Interlocked.CompareExchange(ref macAddressChanged, c, b);
                } while (a != b);
            }
        }

        public string MacAddressString { get => macAddressString; private set => macAddressString = value; }

        /// <summary>
        /// Null and equal values are ignored. Otherwise the bytes are formatted as two uppercase
        /// hex digits joined by dashes, e.g. 00 1A 2B gives "00-1A-2B". MacAddressString is set
        /// before the event fires, so handlers see the new string.
        /// </summary>
        public PhysicalAddress JoinBookmark
        {
            get => macAddress;
            set
            {
                if (macAddress is null || !macAddress.Equals(value))
                {
                    if (!(value is null))
                    {
                        macAddress = value;
                        MacAddressString = string.Join("-", from o in macAddress.GetAddressBytes() select o.ToString("X2"));
                        macAddressChanged?.Invoke();
                    }
                }
            }
        }

        private Action macVendorChanged;

        public event Action EnableEditor
        {
            add
            {
                Action a = macVendorChanged;
                Action b;
                do
                {
                    b = a;
                    Action c = (Action)Delegate.Combine(b, value);
                    a = Interlocked.CompareExchange(ref macVendorChanged, c, b);
                } while (a != b);
            }
            remove
            {
                Action a = macVendorChanged;
                Action b;
                do
                {
                    b = a;
                    Action c = (Action)Delegate.Remove(b, value);
                    a = Interlocked.CompareExchange(ref macVendorChanged, c, b);
                } while (a != b);
            }
        }

        /// <summary>
        /// The change test is ProcessConverter.HideDevice(old, new); the value is stored and
        /// EnableEditor raised only when that returns true.
        /// </summary>
        public string UnregisterServer
        {
            get => macVendor;
            set
            {
                if (ProcessConverter.HideDevice(macVendor, value))
                {
                    macVendor = value;
                    macVendorChanged?.Invoke();
                }
            }
        }

        private Action pingLatencyChanged;

        public event Action LoadPackage
        {
            add
            {
                Action a = pingLatencyChanged;
                Action b;
                do
                {
                    b = a;
                    Action c = (Action)Delegate.Combine(b, value);
                    a = Interlocked.CompareExchange(ref pingLatencyChanged, c, b);
                } while (a != b);
            }
            remove
            {
                Action a = pingLatencyChanged;
                Action b;
                do
                {
                    b = a;
                    Action c = (Action)Delegate.Remove(b, value);
                    a = Interlocked.CompareExchange(ref pingLatencyChanged, c, b);
                } while (a != b);
            }
        }

        /// <summary>
        /// Because NaN never equals itself, setting NaN while the value is already NaN still counts
        /// as a change and raises LoadPackage again.
        /// </summary>
        public float ExtractEditor
        {
            get => pingLatency;
            set
            {
                if (pingLatency != value)
                {
                    pingLatency = value;
                    pingLatencyChanged?.Invoke();
                }
            }
        }

        private Action protocolsChanged;

        public event Action OrderXmlFile
        {
            add
            {
                Action a = protocolsChanged;
                Action b;
                do
                {
                    b = a;
                    Action c = (Action)Delegate.Combine(b, value);
                    a = Interlocked.CompareExchange(ref protocolsChanged, c, b);
                } while (a != b);
            }
            remove
            {
                Action a = protocolsChanged;
                Action b;
                do
                {
                    b = a;
                    Action c = (Action)Delegate.Remove(b, value);
                    a = Interlocked.CompareExchange(ref protocolsChanged, c, b);
                } while (a != b);
            }
        }

        public string DiscoveryProtocolsString { get => protocolsString; private set => protocolsString = value; }

        /// <summary>
        /// The test is reference inequality, so a new array with the same contents still raises
        /// OrderXmlFile. Editing the stored array in place leaves DiscoveryProtocolsString
        /// unchanged.
        /// </summary>
        public string[] HideProcess
        {
            get => protocols;
            set
            {
                if (protocols != value)
                {
                    protocols = value;
                    DiscoveryProtocolsString = string.Join(", ", protocols);
                    protocolsChanged?.Invoke();
                }
            }
        }

        private Action descriptionsChanged;

        public event Action CopyPage
        {
            add
            {
                Action a = descriptionsChanged;
                Action b;
                do
                {
                    b = a;
                    Action c = (Action)Delegate.Combine(b, value);
                    a = Interlocked.CompareExchange(ref descriptionsChanged, c, b);
                } while (a != b);
            }
            remove
            {
                Action a = descriptionsChanged;
                Action b;
                do
                {
                    b = a;
                    Action c = (Action)Delegate.Remove(b, value);
                    a = Interlocked.CompareExchange(ref descriptionsChanged, c, b);
                } while (a != b);
            }
        }

        public string DescriptionsString { get => descriptionsString; private set => descriptionsString = value; }

        /// <summary>
        /// A null value is skipped, so the previous descriptions and DescriptionsString are kept
        /// and no event fires.
        /// </summary>
        public string[] OrderStub
        {
            get => descriptions;
            set
            {
                if (descriptions != value)
                {
                    if (!(value is null))
                    {
                        descriptions = value;
                        DescriptionsString = string.Join(", ", descriptions);
                        descriptionsChanged?.Invoke();
                    }
                }
            }
        }

        private Action hostnameChanged;

        public event Action DeployConfig
        {
            add
            {
                Action a = hostnameChanged;
                Action b;
                do
                {
                    b = a;
                    Action c = (Action)Delegate.Combine(b, value);
                    a = Interlocked.CompareExchange(ref hostnameChanged, c, b);
                } while (a != b);
            }
            remove
            {
                Action a = hostnameChanged;
                Action b;
                do
                {
                    b = a;
                    Action c = (Action)Delegate.Remove(b, value);
                    a = Interlocked.CompareExchange(ref hostnameChanged, c, b);
                } while (a != b);
            }
        }

        /// <summary>
        /// Follows the same rule as UnregisterServer: it stores the value and raises DeployConfig
        /// only when ProcessConverter.HideDevice approves the old and new values.
        /// </summary>
        public string SearchStore
        {
            get => hostname;
            set
            {
                if (ProcessConverter.HideDevice(hostname, value))
                {
                    hostname = value;
                    hostnameChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Returns each column's value as IComparable. The latency comes back as a boxed float, and
        /// the IP column or any unlisted column type falls through to
        /// IpAddressExtension.ToBigInteger(IP).
        /// </summary>
        public IComparable QuoteNode(DeviceInfoColumnType columnType)
        {
            switch (columnType)
            {
                case DeviceInfoColumnType.Descriptions:
                    return DescriptionsString;
                case DeviceInfoColumnType.Hostname:
                    return SearchStore;
                case DeviceInfoColumnType.MacAddr:
                    return MacAddressString;
                case DeviceInfoColumnType.MacVender:
                    return UnregisterServer;
                case DeviceInfoColumnType.PingLatency:
                    return ExtractEditor;
                case DeviceInfoColumnType.Protocols:
                    return DiscoveryProtocolsString;
                case DeviceInfoColumnType.IP:
                default:
                    return IpAddressExtension.ToBigInteger(IP);
            }
        }

        public override string ToString()
        {
            // Fields are tab-separated in this order: IP, protocols, MAC, vendor, hostname,
            // latency, descriptions. Latency uses current-culture float formatting, unlike
            // ExtractMethod.
            return string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}", IPString, DiscoveryProtocolsString, MacAddressString, UnregisterServer, SearchStore, ExtractEditor, DescriptionsString);
        }

        /// <summary>
        /// Field order differs from ToString: IP, MAC, vendor, protocols, descriptions, hostname,
        /// then latency. Each text field has its double quotes removed.
        /// </summary>
        public System.Collections.Generic.IEnumerable<string> ExtractMethod()
        {
            var list = new System.Collections.Generic.List<string>
            {
                IPString.Replace("\"", ""),
                MacAddressString.Replace("\"", ""),
                UnregisterServer.Replace("\"", ""),
                DiscoveryProtocolsString.Replace("\"", ""),
                DescriptionsString.Replace("\"", ""),
                SearchStore.Replace("\"", "")
            };

            // Invariant culture keeps a period as the decimal mark, so 1.5 gives "1.5" in any
            // locale; NaN gives an empty field.
            string time = float.IsNaN(ExtractEditor) ? "" : ExtractEditor.ToString(CultureInfo.InvariantCulture);
            list.Add(time);

            return list;
        }
    }
}
