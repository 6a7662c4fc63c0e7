/*
 * Keeps a thread-safe registry of hosts keyed by integer host ID, where every change to a host's
 * name, alias or address stamps it with a new number from one shared counter so that callers can
 * fetch only what changed since a number they already hold. Every read and write of the
 * dictionary, and each stamp with the field change it goes with, happens under a lock on the
 * dictionary itself, while events are raised after the lock is released. Hosts arrive through the
 * constructor's placeholder, AddHostWithKnownID, SetTargetHost or GetOrAddHost, and each of these
 * advances the next free ID past the host's ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CoreLib;
using CoreLib.Properties;
using Utils;

namespace Seldevel.Model
{
    // Inside the namespace, so that the namespace Seldevel.Resources does not hide it.
    using Resources = CoreLib.Properties.Resources;

    public class Hosts
    {
                public event AssemblyType HostNameChanged;

                public event Action<ActionTable> HostCreated;

                public event ViewService HostUpdated;

                public long LastUpdateNumber
        {
            get { return _lastUpdateNumber; }
        }

                /// <summary>
                /// Shared update counter: each change takes the next value, so a host's
                /// UpdateNumber orders its last change against every other host's.
                /// </summary>
                private long _lastUpdateNumber = 0;

        public long GetNextNumberNumber()
        {
            // Interlocked keeps numbers unique even when two threads stamp hosts at once.
            return Interlocked.Increment(ref _lastUpdateNumber);
        }

                public int Count
        {
            get
            {
                lock (this._hostDict)
                    return this._hostDict.Count;
            }
        }

                /// <summary>
                /// Next ID that GetOrAddHost will try; kept above every ID it has seen, so
                /// LastHostID is one below it.
                /// </summary>
                private int _nextHostID = 1;

                private Dictionary<int, ActionTable> _hostDict = new Dictionary<int, ActionTable>();

                public Hosts()
        {
            // The placeholder host has no name, IPAddress.None and ID 0, so _nextHostID stays 1
            // after it is added.
            this.EmptyHost = new ActionTable(null, IPAddress.None, null);
            this.EmptyHost.HostID = 0;
            this.AddHostWithKnownID(this.EmptyHost);
        }

                public int LastHostID
        {
            get { return this._nextHostID - 1; }
        }

                public ActionTable EmptyHost { get; private set; }

                public ActionTable TargetHost { get; private set; }

                public bool ContainsHostWithId(ActionTable host)
        {
            return this.ContainsHostWithId(host.HostID);
        }

                public bool ContainsHostWithId(int hostID)
        {
            lock (this._hostDict)
                return this._hostDict.ContainsKey(hostID);
        }

                public ActionTable FindHostByIP(IPAddress ip)
        {
            lock (this._hostDict)
                return this._hostDict.Values.FirstOrDefault(h => h.IPAddress.Equals(ip));
        }

                public ActionTable GetHost(
            IPAddress ipAddress,
            IEnumerable<ActionTable> excludedCandidates = null)
        {
            lock (this._hostDict)
            {
                // Among hosts that accept the address and are not in the exclusion list (compared
                // by reference), the lowest ID wins, so repeated calls give the same host.
                return this._hostDict.Values
                    .Where(h => h.EnableEditor(ipAddress)
                        && (excludedCandidates == null || excludedCandidates.All(b => !ReferenceEquals(h, b))))
                    .OrderBy(h => h.HostID)
                    .FirstOrDefault();
            }
        }

                public ActionTable GetHostByHostID(int hostID)
        {
            lock (this._hostDict)
            {
                ActionTable targetHost = null;
                this._hostDict.TryGetValue(hostID, out targetHost);

                return targetHost;
            }
        }

                public ActionTable[] GetHostsByHostIDRange(long startHostID, long endHostID)
        {
            var list = new List<ActionTable>();
            lock (this._hostDict)
            {
                // Bounds are inclusive: with keys 0, 2, 3 and 5, a range of 2 to 4 yields hosts 2
                // and 3.
                foreach (var t in this._hostDict)
                    if (t.Key >= startHostID && t.Key <= endHostID)
                        list.Add(t.Value);
            }
            return list.OrderBy(h => h.HostID).ToArray();
        }

                public IEnumerable<ActionTable> GetHostsByHostIDs(int[] hostIDs)
        {
            // Inside an iterator the lock is taken when enumeration starts and held until it
            // finishes or the enumerator is disposed; IDs that are not present are skipped.
            lock (this._hostDict)
            {
                foreach (var hostID in hostIDs)
                {
                    ActionTable h;
                    if (this._hostDict.TryGetValue(hostID, out h))
                        yield return h;
                }
            }
        }

                public void BeginResolveDnsName(ToolbarList dnsResolver, CoreLib.ActionTable host)
        {
            // The placeholder address has nothing to resolve, so no lookup starts; the task is not
            // awaited, and its continuation runs later, possibly on another thread.
            if (!IPAddress.None.Equals(host.IPAddress))
            {
                var task = dnsResolver.ResolveDnsNameAsync(host.IPAddress).ContinueWith(t =>
                {
                    // A failed or cancelled lookup, or an empty result, falls back to the
                    // unknown-host label, so the host always gets some name.
                    var hostName = Resources.Label_UnknownHost;
                    if (t.Status == TaskStatus.RanToCompletion && !string.IsNullOrEmpty(t.Result))
                        hostName = t.Result;

                    this.SetDnsHostName(host, hostName);
                });
            }
        }

                private void HandleHostNameChanged(IHostNameResolutionArgs args)
        {
            // Copying the delegate first means a handler removed between the check and the call
            // cannot cause a null call.
            var eh = this.HostNameChanged;
            if (null != eh)
                eh(args);
        }

                public CoreLib.ActionTable[] GetHostsCopy()
        {
            lock (this._hostDict)
                return _hostDict.Values.ToArray();
        }

                public ActionTable GetByDbID(int dbID)
        {
            lock (this._hostDict)
                return _hostDict.Values.FirstOrDefault(h => h.DbID == dbID);
        }

                public int[] GetHostDbIDs()
        {
            lock (this._hostDict)
                return _hostDict.Select(h => h.Value.DbID).ToArray();
        }

                public ActionTable[] GetHostsAfterUpdateNumber(long updateNumber)
        {
            // The upper bound is read before the scan, so a host stamped while the scan runs is
            // left for the next call rather than returned early. For example, with updateNumber 5
            // and a bound of 9, hosts stamped 6 to 9 are returned, oldest first.
            var localLastUpdateNumber = LastUpdateNumber;
            var list = new List<ActionTable>();
            lock (this._hostDict)
            {
                foreach (var t in this._hostDict)
                    if (t.Value.UpdateNumber > updateNumber && t.Value.UpdateNumber <= localLastUpdateNumber)
                        list.Add(t.Value);
            }
            return list.OrderBy(h => h.UpdateNumber).ToArray();
        }

                public string[] ToText()
        {
            var list = new List<string>();
            lock (this._hostDict)
            {
                foreach (var h in this._hostDict.Values)
                    list.Add(string.Format(Resources.Text_Host, h.ToText()));
            }
            return list.ToArray();
        }

                public void ReplaceEmptyHost(ActionTable emptyHost)
        {
            if (!emptyHost.IsEmpty())
                throw new ArgumentException(Resources.Exception_HostToReplaceEmptyHostIsNotEmpty);

            lock (this._hostDict)
            {
                // The old placeholder is found by reference, not by ID; First throws if it is no
                // longer in the dictionary.
                var emptyHostID = this._hostDict.First(h => ReferenceEquals(h.Value, this.EmptyHost)).Key;
                var result = this._hostDict.Remove(emptyHostID);

                // Add throws if another host already holds the new placeholder's ID.
                this._hostDict.Add(emptyHost.HostID, emptyHost);
                this.EmptyHost = emptyHost;
            }
        }

                public void SetTargetHost(CoreLib.ActionTable targetHost)
        {
            // The target host can be set only once per instance.
            if (this.TargetHost != null)
                throw new Exception(Resources.InternalError_TargetHostAlreadySetWhenSettingTargetHost);

            if (!targetHost.IsTargetHost)
                throw new ArgumentException(Resources.Exception_TargetHostIsNotTargetWhenSettingTargetHost);

            ActionTable existingHost;
            lock (this._hostDict)
            {
                // If a different object already holds this ID, it loses the name-change handler
                // and the target takes its place; if the same object is already there, nothing is
                // re-attached.
                if (!_hostDict.TryGetValue(targetHost.HostID, out existingHost))
                {
                    targetHost.HostNameChanged += HandleHostNameChanged;
                    this._hostDict[targetHost.HostID] = targetHost;
                }
                else if (!ReferenceEquals(existingHost, targetHost))
                {
                    existingHost.HostNameChanged -= HandleHostNameChanged;
                    targetHost.HostNameChanged += HandleHostNameChanged;
                    this._hostDict[targetHost.HostID] = targetHost;
                }

                if (this._nextHostID <= targetHost.HostID)
                {
                    this._nextHostID = targetHost.HostID + 1;
                }

                // A target that was never stamped gets a fresh number, so it shows up in
                // GetHostsAfterUpdateNumber.
                if (targetHost.UpdateNumber == 0)
                {
                    targetHost.UpdateNumber = this.GetNextNumberNumber();
                }
            }

            this.TargetHost = targetHost;

            // A target that was not yet a host is a new host, as for the other ways hosts come in.
            if (existingHost == null && this.HostCreated != null)
                this.HostCreated(targetHost);
        }

                public void AddHostWithKnownID(ActionTable host)
        {
            // The host is rejected when HideDevice is false, before the dictionary is touched.
            if (!host.HideDevice)
                throw new Exception(string.Format(Resources.InternalError_HostToAddDoesNotHaveValidHostID, host.ToString()));

            lock (this._hostDict)
            {
                // Add throws on a duplicate ID, so no event fires for a rejected host.
                this._hostDict.Add(host.HostID, host);

                if (this._nextHostID <= host.HostID)
                {
                    this._nextHostID = host.HostID + 1;
                }

                // Raising the counter to the host's own number makes every later stamp larger than
                // any number already in the dictionary.
                if (this._lastUpdateNumber < host.UpdateNumber)
                {
                    this._lastUpdateNumber = host.UpdateNumber;
                }
            }

            if (this.HostCreated != null)
                this.HostCreated(host);

            // Removing before adding leaves exactly one handler attached even if the host was
            // attached before.
            host.HostNameChanged -= HandleHostNameChanged;
            host.HostNameChanged += HandleHostNameChanged;
        }

                public ActionTable GetOrAddHost(
            ToolbarList dnsResolver,
            string hostName,
            IPAddress ipAddress,
            string alias,
            IEnumerable<ActionTable> excludedCandidates = null)
        {
            bool isNewHost;
            ActionTable host;

            lock (this._hostDict)
            {
                // Uses the same matching as GetHost, so an existing host with the lowest matching
                // ID is reused.
                host = this._hostDict.Values
                    .Where(h => h.EnableEditor(ipAddress)
                        && (excludedCandidates == null || excludedCandidates.All(b => !ReferenceEquals(h, b))))
                    .OrderBy(h => h.HostID)
                    .FirstOrDefault();

                isNewHost = host == null;
                if (host == null)
                {
                    host = new ActionTable(hostName, ipAddress, alias);
                    host.HostNameChanged += HandleHostNameChanged;

                    // Skips IDs already in use: with _nextHostID 3 and keys 3 and 4 present, the
                    // new host gets 5 and _nextHostID becomes 6.
                    while (this._hostDict.ContainsKey(this._nextHostID))
                        this._nextHostID++;

                    host.HostID = this._nextHostID;
                    host.UpdateNumber = this.GetNextNumberNumber();

                    this._nextHostID++;
                    this._hostDict.Add(host.HostID, host);
                }
            }

            // A lookup starts whenever no name was given, for a reused host as well as a new one.
            if (string.IsNullOrEmpty(hostName))
                this.BeginResolveDnsName(dnsResolver, host);

            // HostCreated is raised outside the lock and only when this call created the host.
            if (isNewHost && HostCreated != null)
                HostCreated(host);

            return host;
        }

        public void SetDnsHostName(CoreLib.ActionTable host, string dnsHostName)
        {
            // Null is treated as an empty name, so setting null on an empty name raises no events.
            if (dnsHostName == null)
                dnsHostName = string.Empty;

            if (host.HostName != dnsHostName)
            {
                long number;
                lock (this._hostDict)
                {
                    // Taking the number and changing the field under one lock keeps a reader of
                    // GetHostsAfterUpdateNumber from seeing the number without the new name.
                    number = GetNextNumberNumber();
                    host.HostName = dnsHostName;
                    host.UpdateNumber = number;
                }

                // Listeners learn of the name change first, then of the update with the number it
                // was stamped with.
                if (null != HostNameChanged)
                    HostNameChanged(new Deployment(host));

                if (null != this.HostUpdated)
                    this.HostUpdated(host, number);
            }
        }

                public void SetAliasName(CoreLib.ActionTable host, string aliasName)
        {
            if (aliasName == null)
                aliasName = string.Empty;

            // As with the DNS name, an unchanged alias leaves the update number and events
            // untouched.
            if (host.AliasName != aliasName)
            {
                long number;
                lock (this._hostDict)
                {
                    number = GetNextNumberNumber();
                    host.AliasName = aliasName;
                    host.UpdateNumber = number;
                }

                if (null != HostNameChanged)
                    HostNameChanged(new Deployment(host));

                if (null != this.HostUpdated)
                    this.HostUpdated(host, number);
            }
        }

                public void SetIPAddress(CoreLib.ActionTable host, IPAddress ip)
        {
            // Only the target host's address may change; any other host throws, even if the
            // address would be the same.
            if (!ReferenceEquals(host, TargetHost))
                throw new Exception(Resources.InternalError_CanOnlySetIPAddressOfTargetHost);

            long number;
            if (!host.IPAddress.Equals(ip))
            {
                lock (this._hostDict)
                {
                    number = GetNextNumberNumber();
                    host.IPAddress = ip;
                    host.UpdateNumber = number;
                }

                // An address change raises only HostUpdated, not HostNameChanged.
                if (null != this.HostUpdated)
                    this.HostUpdated(host, number);
            }
        }
    }
}
