/*
 * Wraps a RouteHosts route with database and route identifiers, a popularity value that flags its
 * own changes, and a completion flag. Once IsComplete is set, hop lookups by host ID go through a
 * dictionary built from the route on first use; before that, each lookup searches the route
 * directly. Hashing and copying depend on the hosts alone.
 */
namespace CoreLib
{
    using System.Collections.Generic;
    using System.Text;

    using Seldevel.Model;

    public class ImageInfo
    {
        private long _dbID;
        private bool _popularityUpdated;
        private int _popularity;
        private RouteHosts _hosts;
        private bool _isComplete;
        private Dictionary<int, ushort> _hopsByHostID;

        /// <summary>
        /// Starts at -1 until a route ID is assigned, and ToString shows that value.
        /// </summary>
        private long _routeID = -1;

        public ImageInfo()
        {
            this.Hosts = new RouteHosts();
        }

        public ImageInfo(int expectedLength)
        {
            this.Hosts = new RouteHosts(expectedLength);
        }

        private ImageInfo(RouteHosts hosts)
        {
            this.Hosts = hosts;
        }

        public ImageInfo(ActionTable[] orderedHosts)
        {
            this.Hosts = new RouteHosts(orderedHosts);
        }

        public long DbID
        {
            get
            {
                return this._dbID;
            }

            set
            {
                this._dbID = value;
            }
        }

        public long RouteID
        {
            get
            {
                return this._routeID;
            }

            set
            {
                this._routeID = value;
            }
        }

        public bool PopularityUpdated
        {
            get
            {
                return this._popularityUpdated;
            }

            set
            {
                this._popularityUpdated = value;
            }
        }

        public int Popularity
        {
            get
            {
                return this._popularity;
            }

            set
            {
                // The flag is raised only on a real change; assigning the current value leaves the
                // flag as it was, and nothing here clears it.
                if (this._popularity != value)
                {
                    this._popularity = value;
                    this.PopularityUpdated = true;
                }
            }
        }

        public RouteHosts Hosts
        {
            get
            {
                return this._hosts;
            }

            private set
            {
                this._hosts = value;
            }
        }

        public bool IsComplete
        {
            get
            {
                return this._isComplete;
            }

            set
            {
                this._isComplete = value;
            }
        }

        public static ImageInfo Copy(ImageInfo source)
        {
            // Only the hosts are copied, into a new array that shares the same ActionTable
            // instances; DbID, RouteID, popularity and IsComplete take their defaults in the copy.
            return new ImageInfo(source.Hosts.Copy());
        }

        public bool TryGetHopNumber(int hostID, out ushort hop)
        {
            if (!this.IsComplete)
            {
                return this.Hosts.TryGetHopNumber(hostID, out hop);
            }

            // Built once from the enumerated non-null hops and never refreshed, so it reflects
            // Hosts as they were at the first lookup after IsComplete became true. If a host ID
            // sits at several hops, the later hop wins here, while the uncached search returns the
            // first.
            if (this._hopsByHostID == null)
            {
                this._hopsByHostID = new Dictionary<int, ushort>();

                foreach (KeyValuePair<ushort, ActionTable> hops in this.Hosts)
                {
                    this._hopsByHostID[hops.Value.HostID] = hops.Key;
                }
            }

            return this._hopsByHostID.TryGetValue(hostID, out hop);
        }

        public override int GetHashCode()
        {
            // Two infos with the same sequence of host IDs hash alike, whatever their identifiers.
            return this.Hosts.GetHashCode();
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("ID:{0}", this.RouteID);
            return sb.ToString();
        }
    }
}
