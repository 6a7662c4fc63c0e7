using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace CoreLib
{
    /// <summary>
    /// The devices found by one scan, by address; the discovery protocols add or update entries
    /// from several threads, and every addition or change is raised through DeviceFound.
    /// </summary>
    public class Symbol
    {
        private readonly Dictionary<IPAddress, PackageDictionary> devices = new Dictionary<IPAddress, PackageDictionary>();

        /// <summary>Type currentData for a new device, keywordsInitialized for a changed one.</summary>
        public event ControlManager DeviceFound;

        /// <summary>
        /// Adds the device create() builds (when create is not null) or, when the address is known,
        /// lets update change it; update returns whether anything changed.
        /// </summary>
        public void AddOrUpdate(IPAddress ip, Func<PackageDictionary> create, Func<PackageDictionary, bool> update, long sentinelId = 0)
        {
            PackageDictionary item;
            GroupSettings type;
            lock (devices)
            {
                if (devices.TryGetValue(ip, out item))
                {
                    if (!update(item)) return;
                    type = GroupSettings.keywordsInitialized;
                }
                else
                {
                    if (create == null) return;
                    devices[ip] = item = create();
                    type = GroupSettings.currentData;
                }
            }
            DeviceFound?.Invoke(new DriveLayout { Type = type, Item = item, SentinelID = sentinelId });
        }

        /// <summary>Forgets every device.</summary>
        public void Clear()
        {
            lock (devices) devices.Clear();
        }

        /// <summary>The addresses of the devices found so far.</summary>
        public IEnumerable<string> Addresses()
        {
            lock (devices) return devices.Values.Select(d => d.IPString).ToList();
        }
    }
}
