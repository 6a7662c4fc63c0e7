/*
 * Holds an ordered route as an array in which slot i is the host at hop i+1, with null for hops
 * that have no host. Set grows the array on demand, Remove and RemoveHostsNotAtHop trim trailing
 * empty slots, and ShortenToHop cuts it, while LastHopNumber reports the array length. A hash
 * built from host IDs and a count of filled hops are cached lazily and reset by the mutators that
 * change them. Most members lock on the instance, and comparisons with another route first copy
 * its array under that route's lock.
 */
namespace Seldevel.Model
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;

    using CoreLib;

    public class RouteHosts : IEnumerable<KeyValuePair<ushort, ActionTable>>
    {
        /// <summary>
        /// Index is hop minus 1; null entries are hops without a host and may sit anywhere,
        /// including at the end when the route is built from an expected length.
        /// </summary>
        private ActionTable[] _orderedHosts;
        /// <summary>
        /// 0 means not yet computed.
        /// </summary>
        private int _hashCode;
        /// <summary>
        /// -1 means not yet computed, since 0 is a valid count.
        /// </summary>
        private int _assignedHopsCount = -1;

        public RouteHosts()
        {
            this._orderedHosts = new ActionTable[0];
        }

        public RouteHosts(int expectedLength)
        {
            this._orderedHosts = new ActionTable[expectedLength];
        }

        public RouteHosts(ActionTable[] orderedHosts)
        {
            this._orderedHosts = orderedHosts;
        }

        public override int GetHashCode()
        {
            // Read outside the lock as a fast path; a hash that happens to compute as 0 looks
            // uncached and is rebuilt on every call.
            if (this._hashCode != 0)
            {
                return this._hashCode;
            }

            lock (this)
            {
                string origStr = "";
                foreach (ActionTable host in this._orderedHosts)
                {
                    // Builds an underscore-prefixed list of IDs, with null for empty hops: hosts
                    // 5, empty, 7 give "_5_null_7". String hashes are not stable across processes,
                    // so the value is only comparable within one run.
                    origStr = string.Format(
                        "{0}_{1}",
                        origStr,
                        host?.HostID.ToString() ?? "null");
                }

                this._hashCode = origStr.GetHashCode();

                return this._hashCode;
            }
        }

        public int AssignedHopsCount
        {
            get
            {
                lock (this)
                {
                    // Counts non-null slots once and keeps the result until Set, Remove,
                    // RemoveHostsNotAtHop or ShortenToHop resets it; unlike ResponsiveHosts, hosts
                    // with HostID 0 or below still count.
                    if (this._assignedHopsCount == -1)
                    {
                        this._assignedHopsCount = 0;
                        foreach (ActionTable host in this._orderedHosts)
                        {
                            if (host != null)
                            {
                                this._assignedHopsCount++;
                            }
                        }
                    }

                    return this._assignedHopsCount;
                }
            }
        }

        public int ResponsiveHosts
        {
            get
            {
                lock (this._orderedHosts)
                {
                    int sum = 0;
                    // Recounted on every call: non-null hosts whose HostID is positive.
                    for (int i = 0; i < this._orderedHosts.Length; i++)
                    {
                        if (this._orderedHosts[i] != null &&
                            this._orderedHosts[i].HostID > 0)
                        {
                            sum++;
                        }
                    }

                    return sum;
                }
            }
        }

        public RouteHosts Copy()
        {
            lock (this)
            {
                // Shallow copy: the new route has its own array, so later Set or Remove calls on
                // either route do not affect the other, but both refer to the same ActionTable
                // objects. Caches start empty in the copy.
                ActionTable[] newHosts = new ActionTable[this._orderedHosts.Length];
                Array.Copy(this._orderedHosts, newHosts, this._orderedHosts.Length);
                return new RouteHosts(newHosts);
            }
        }

        public void Set(ushort hop, ActionTable host)
        {
            // Null hosts and hop 0 are rejected here; a hop is emptied through Remove.
            if (host == null)
            {
                throw new Exception(string.Format(
                    "Assigning a null host not implemented, for hop {0}",
                    hop));
            }

            if (hop < 1)
            {
                throw new Exception(string.Format(
                    "Assigning a special host ({1}, IP {2}) to an invalid or special hop {0} not implemented, for hop {0}",
                    hop,
                    host.HostName,
                    host.IPAddress));
            }

            lock (this)
            {
                // Grows to exactly hop slots and leaves skipped hops null: with length 3, Set(6,
                // h) gives length 6 with hops 4 and 5 empty.
                if (this._orderedHosts.Length < hop)
                {
                    Array.Resize(ref this._orderedHosts, (int)hop);
                }

                this._orderedHosts[hop - 1] = host;
                this._hashCode = 0;
                this._assignedHopsCount = -1;
            }
        }

        public void Remove(ushort hop)
        {
            lock (this)
            {
                if (this._orderedHosts.Length >= hop)
                {
                    this._orderedHosts[hop - 1] = null;
                }

                // Trims trailing empty slots after clearing: with hosts at hops 1 to 3, Remove(3)
                // leaves length 2, while Remove(2) keeps length 3 with hop 2 empty. If every slot
                // is empty, no resize happens and the length stays.
                for (int i = this._orderedHosts.Length - 1; i >= 0; i--)
                {
                    if (this._orderedHosts[i] != null)
                    {
                        if (i < this._orderedHosts.Length - 1)
                        {
                            Array.Resize(ref this._orderedHosts, i + 1);
                        }

                        break;
                    }
                }

                this._hashCode = 0;
                this._assignedHopsCount = -1;
            }
        }

        public bool HasHostAtHop(ushort hop)
        {
            lock (this)
            {
                // A hop past the end has no host.
                if (hop > this._orderedHosts.Length)
                {
                    return false;
                }

                return this._orderedHosts[hop - 1] != null;
            }
        }

        public ushort LastHopNumber
        {
            get
            {
                lock (this)
                {
                    // The array length, which includes trailing empty slots when the route was
                    // created with an expected length.
                    return (ushort)this._orderedHosts.Length;
                }
            }
        }

        public ActionTable ReplaceHost(ushort hop, ActionTable host)
        {
            lock (this._orderedHosts)
            {
                // The previous occupant is read first, null if the hop was empty or past the end;
                // Set then applies its own checks and may grow the array.
                ActionTable origHost = this.GetHost(hop);
                this.Set(hop, host);
                return origHost;
            }
        }

        public bool HasSameHosts(RouteHosts routeHosts)
        {
            int otherHashCode;
            ActionTable[] otherHosts;
            // The other route's hash and array are taken under its lock, which is released before
            // this one is locked, so the two locks are never held together.
            lock (routeHosts)
            {
                otherHashCode = routeHosts.GetHashCode();
                otherHosts = (ActionTable[])routeHosts._orderedHosts.Clone();
            }

            lock (this)
            {
                // The cheap length and hash checks come first; the loop then requires the same
                // ActionTable instances at every hop, not just equal IDs.
                if (this._orderedHosts.Length != otherHosts.Length)
                {
                    return false;
                }

                if (this.GetHashCode() != otherHashCode)
                {
                    return false;
                }

                for (int i = 0; i < this._orderedHosts.Length; i++)
                {
                    if ((object)this._orderedHosts[i] != (object)otherHosts[i])
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        public int[] GetHostIDs()
        {
            lock (this)
            {
                // One entry per hop position, with 0 for empty hops: hosts 5, empty, 7 give [5, 0,
                // 7].
                int[] hostIds = new int[this._orderedHosts.Length];
                int curInd = 0;
                foreach (ActionTable host in this._orderedHosts)
                {
                    if (host != null)
                    {
                        hostIds[curInd] = host.HostID;
                    }

                    curInd++;
                }

                return hostIds;
            }
        }

        public ActionTable[] GetHosts()
        {
            lock (this)
            {
                ActionTable[] hosts = new ActionTable[this._orderedHosts.Length];
                int curInd = 0;
                // Unlike GetHostIDs this compacts: the same route gives [host 5, host 7], so
                // indexes no longer match hop numbers.
                foreach (ActionTable host in this._orderedHosts)
                {
                    if (host != null)
                    {
                        hosts[curInd] = host;
                        curInd++;
                    }
                }

                if (hosts.Length > curInd)
                {
                    Array.Resize(ref hosts, curInd);
                }

                return hosts;
            }
        }

        public bool Matches(RouteHosts otherHosts)
        {
            ActionTable[] otherOrderedHosts;
            lock (otherHosts)
            {
                otherOrderedHosts = (ActionTable[])otherHosts._orderedHosts.Clone();
            }
            lock (this)
            {
                // Only hops present in both routes are compared; extra hops on the longer route
                // are ignored.
                int maxInd = Math.Min(this._orderedHosts.Length, otherOrderedHosts.Length);
                for (int i = 0; i < maxInd; i++)
                {
                    var host1 = this._orderedHosts[i];
                    var host2 = otherOrderedHosts[i];
                    // A slot fails only when both hosts are set, neither is the special empty
                    // host, both IP addresses pass IpAddressExtension.IsNull as non-null, and the
                    // addresses differ. An empty slot, a special empty host or a missing address
                    // on either side counts as a match.
                    if ((object)host1 != (object)host2)
                    {
                        if (host1 != null)
                        {
                            if (!host1.IsSpecialEmptyHost)
                            {
                                if (!global::Utils.IpAddressExtension.IsNull(host1.IPAddress) &&
                                    host2 != null && !host2.IsSpecialEmptyHost)
                                {
                                    if (!global::Utils.IpAddressExtension.IsNull(host2.IPAddress))
                                    {
                                        if (!host1.IPAddress.Equals(host2.IPAddress))
                                        {
                                            return false;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                return true;
            }
        }

        public ActionTable this[ushort hop]
        {
            get
            {
                return this.GetHost(hop);
            }

            set
            {
                // Goes through Set, so assigning null throws instead of emptying the hop.
                this.Set(hop, value);
            }
        }

        public ActionTable GetHost(ushort hop)
        {
            lock (this)
            {
                // A hop past the end returns null instead of throwing.
                if (this._orderedHosts.Length >= hop)
                {
                    return this._orderedHosts[hop - 1];
                }

                return null;
            }
        }

        public bool TryGetHost(ushort hop, out ActionTable host)
        {
            host = this.GetHost(hop);
            // Returns false both for an empty hop and for a hop past the end.
            return host != null;
        }

        public bool TryGetHopNumber(ActionTable host, out ushort hop)
        {
            // Matches by HostID, so a different object with the same ID is also found.
            return this.TryGetHopNumber(host.HostID, out hop);
        }

        /// <summary>
        /// Get hop number by host ID
        /// </summary>
        public bool TryGetHopNumber(int hostID, out ushort hop)
        {
            lock (this)
            {
                for (int i = 0; i < this._orderedHosts.Length; i++)
                {
                    // Empty slots compare as null and are skipped; the first, lowest matching hop
                    // wins.
                    if (this._orderedHosts[i]?.HostID == hostID)
                    {
                        hop = (ushort)(i + 1);
                        return true;
                    }
                }

                // 0 marks not found, since hop numbers start at 1.
                hop = 0;
                return false;
            }
        }

        /// <summary>
        /// Clears the cached hash and count when the route is cut, so they are recomputed.
        /// </summary>
        public void ShortenToHop(ushort hop)
        {
            lock (this)
            {
                // Only shrinks: a hop at or past the current length changes nothing, and
                // ShortenToHop(0) empties the route. With length 5, ShortenToHop(3) keeps hops 1
                // to 3.
                if (this._orderedHosts.Length > hop)
                {
                    Array.Resize(ref this._orderedHosts, (int)hop);
                    this._hashCode = 0;
                    this._assignedHopsCount = -1;
                }
            }
        }

        public ActionTable LastHost
        {
            get
            {
                lock (this)
                {
                    if (this._orderedHosts.Length == 0)
                    {
                        return null;
                    }

                    // May be null when the last slot is empty, as after creation with an expected
                    // length.
                    return this._orderedHosts[this._orderedHosts.Length - 1];
                }
            }
        }

        public void RemoveHostsNotAtHop(ActionTable host, ushort hop)
        {
            lock (this)
            {
                for (int i = 0; i < this._orderedHosts.Length; i++)
                {
                    // Reference comparison, so only this exact object is cleared from the other
                    // hops; the slot at the given hop is left as it is, whatever it holds.
                    if (i + 1 != hop &&
                        (object)this._orderedHosts[i] == (object)host)
                    {
                        this._orderedHosts[i] = null;
                    }
                }

                // Same trailing trim as Remove, so clearing the last hops shortens the route.
                for (int i = this._orderedHosts.Length - 1; i >= 0; i--)
                {
                    if (this._orderedHosts[i] != null)
                    {
                        if (i < this._orderedHosts.Length - 1)
                        {
                            Array.Resize(ref this._orderedHosts, i + 1);
                        }

                        break;
                    }
                }

                this._hashCode = 0;
                this._assignedHopsCount = -1;
            }
        }

        /// <summary>
        /// For each pair the editor check accepts, puts the lower host ID at the earlier hop.
        /// The cached hash is cleared when hosts are swapped.
        /// </summary>
        public void FixDuplicateOrdering()
        {
            lock (this)
            {
                for (int i = 0; i < this._orderedHosts.Length; i++)
                {
                    for (int j = i + 1; j < this._orderedHosts.Length; j++)
                    {
                        if (this._orderedHosts[i] == null ||
                            this._orderedHosts[j] == null)
                        {
                            continue;
                        }

                        // Swaps happen in place, so later comparisons for slot i use the host just
                        // moved there; hosts with IDs 9 and 4 that pass EnableEditor end up as 4
                        // then 9.
                        if (this._orderedHosts[i].EnableEditor(this._orderedHosts[j]) &&
                            this._orderedHosts[i].HostID > this._orderedHosts[j].HostID)
                        {
                            ActionTable host = this._orderedHosts[i];
                            this._orderedHosts[i] = this._orderedHosts[j];
                            this._orderedHosts[j] = host;
                            // The assigned count is left alone because a swap does not change how
                            // many slots are filled.
                            this._hashCode = 0;
                        }
                    }
                }
            }
        }

        public IEnumerator<KeyValuePair<ushort, ActionTable>> GetEnumerator()
        {
            lock (this)
            {
                // Copies the filled hops into a list under the lock, so the returned enumerator is
                // unaffected by later changes; empty hops are skipped and keys are 1-based hop
                // numbers.
                List<KeyValuePair<ushort, ActionTable>> temp = new List<KeyValuePair<ushort, ActionTable>>(this._orderedHosts.Length);

                for (int i = 0; i < this._orderedHosts.Length; i++)
                {
                    if (this._orderedHosts[i] != null)
                    {
                        temp.Add(new KeyValuePair<ushort, ActionTable>((ushort)(i + 1), this._orderedHosts[i]));
                    }
                }

                return temp.GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
