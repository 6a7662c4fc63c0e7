/*
 * Holds the server daemon's settings. ServerSettings keeps a list of server configurations plus
 * web, email, ad-hoc, dynamic DNS and cloud server blocks, which the constructor creates so none
 * start null. It also keeps squad IDs, a default configuration ID and a database folder. Unlike
 * ClientSettings, its Initialize adds no default configuration, so the list can stay empty.
 * WindowsServerSettings adds nothing to the base.
 */
using MetaUI;
using System.Collections.Generic;
using Seldevel.Common;
using Seldevel.Settings.Server;

namespace Seldevel.Settings
{
    public class WindowsServerSettings : ServerSettings
    {
        public WindowsServerSettings() { }
    }

    // ServerSettings contains all the information for the
    // server daemon, as well as the shared settings, and the
    // LastSquadGuid, so UIs know the last squad run (the collection of targets)
    public class ServerSettings : SettingsBase
    {
        #region construction/initializer

        public ServerSettings()
        {
            Configurations = new List<ServerConfiguration> { };
            WebServerSettings = new WebServerSettings();
            EmailSettings = new EmailSettings();
            AdHocSettings = new AdHocSettings();
            DynamicDnsSettings = new DynamicDnsSettings();
            CloudServerSettings = new CloudServerSettings();
        }

        #endregion

        #region Server Properties and shared stuff

        /// <summary>
        /// Nothing here checks that this ID matches an entry in Configurations.
        /// </summary>
        [Setting]
        public string DefaultConfigID { get; set; }

        [Setting]
        public string LastSquadGuid { get; set; }

        [Setting]
        public string SentinelSquadGuid { get; set; }

        [Setting(false, Common.ProductOS.NotSpecified, true)]
        public bool DisableOpenLastSquad { get; set; }

        [Setting]
        public string DatabaseFolder { get; set; }

        [Setting]
        public List<ServerConfiguration> Configurations { get; set; }

        [Setting]
        public WebServerSettings WebServerSettings { get; set; }

        [Setting]
        public EmailSettings EmailSettings { get; set; }

        [Setting]
        public AdHocSettings AdHocSettings { get; set; }

        [Setting]
        public DynamicDnsSettings DynamicDnsSettings { get; set; }

        [Setting]
        public CloudServerSettings CloudServerSettings { get; set; }
        #endregion

        #region Initializer

        /// <summary>
        /// Left empty, so an empty Configurations list stays empty after initialization.
        /// </summary>
        public override void Initialize()
        {
        }

        #endregion
    }
}
