/*
 * Base for hosts that keeps an ID, host name, alias and IP address and derives display names from
 * them. The name setters turn null into empty text, so those getters never return null.
 * PreferredName picks the first usable of alias, host name and address, and FullDisplayName
 * combines a name with the address.
 */
using System.Net;
using CoreLib;

namespace Seldevel.Model
{
    public abstract class BasicHost : IHost
    {
        public const string UnknownHostName = " -------------- ";
        public int HostID { get; set; } = -1;

        private string _hostName = string.Empty;
        public string HostName
        {
            get => _hostName;
            set => _hostName = value ?? string.Empty;
        }
        private string _aliasName = string.Empty;
        public string AliasName
        {
            get => _aliasName;
            set => _aliasName = value ?? string.Empty;
        }

        public IPAddress IPAddress { get; set; }

        /// <summary>
        /// Order: a non-blank alias; then a non-blank host name for which
        /// MemoryAttribute.HideDevice is false; then the address unless it equals IPAddress.None;
        /// otherwise the host name, which may be empty.
        /// </summary>
        public string PreferredName
        {
            get
            {
                if (string.IsNullOrWhiteSpace(this.AliasName) == false)
                    return this.AliasName;
                if (!string.IsNullOrWhiteSpace(this.HostName)
                    && !MemoryAttribute.HideDevice(this.HostName, StreamEventArgs.HideDevice(3397)))
                    return this.HostName;
                if (this.IPAddress != null)
                {
                    if (!Equals(this.IPAddress, IPAddress.None))
                        return this.IPAddress.ToString();
                }

                return this.HostName;
            }
        }
        public string FullDisplayName
        {
            get
            {
                // Unlike PreferredName this uses IsNullOrEmpty, so a whitespace alias still
                // counts, and a null IPAddress is shown as empty text.
                if (!string.IsNullOrEmpty(this.AliasName))
                    return PathContext.HideDevice(this.AliasName, StreamEventArgs.HideDevice(47512),
                        this.IPAddress?.ToString() ?? string.Empty, StreamEventArgs.HideDevice(5991));
                // The host name is tested with ProcessConverter.HideDevice here rather than with
                // the MemoryAttribute test used by PreferredName.
                if (!string.IsNullOrEmpty(this.HostName)
                    && CoreLib.ProcessConverter.HideDevice(this.HostName, StreamEventArgs.HideDevice(3397)))
                    return PathContext.HideDevice(this.HostName, StreamEventArgs.HideDevice(47512),
                        this.IPAddress?.ToString() ?? string.Empty, StreamEventArgs.HideDevice(5991));
                return this.IPAddress?.ToString() ?? string.Empty;
            }
        }

        public override string ToString() => PreferredName;

        public string ToText()
            => string.Format(StreamEventArgs.HideDevice(47517), HostID.ToString(), ToString());

        /// <summary>
        /// ID 0 marks a special empty host. IsEmpty also covers negative IDs, so a host still at
        /// the default -1 is empty but not special.
        /// </summary>
        public bool IsSpecialEmptyHost => this.HostID == 0;
        public bool IsEmpty() => this.HostID <= 0;
    }
}
