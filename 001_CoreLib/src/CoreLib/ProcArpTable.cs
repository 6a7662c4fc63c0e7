using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace CoreLib
{
    /// <summary>
    /// The kernel's ARP table of this network namespace (/proc/net/arp); incomplete entries (flags
    /// 0x0) have no hardware address yet and are left out.
    /// </summary>
    public class ProcArpTable : Icon
    {
        public IList<PluginLoader> HideDevice()
        {
            return File.ReadLines("/proc/net/arp").Skip(1)
                .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .Where(fields => fields.Length >= 4 && fields[2] != "0x0")
                .Select(fields => new PluginLoader(IPAddress.Parse(fields[0]), PhysicalAddress.Parse(fields[3])))
                .ToList();
        }
    }
}
