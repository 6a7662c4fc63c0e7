/*
 * Builds and edits one settings tree that joins locally stored client configurations (the "client"
 * branch) with settings served by the ping server (the "server" branch), alongside a trait layout
 * used for display. Load must run before the other methods: it reads the layout and client
 * settings from storage, merges the server's traits, matches stored configurations to server
 * entries, then assembles Settings. Create, clone, move and remove act on the entries of both
 * branches that share a "ping::id" value. Save writes the client branch and hidden configurations
 * to storage, copies names and shared settings into server entries, then sends the server branch
 * back.
 */
using System.Collections.Generic;
using CoreLib;
using Seldevel.Controller;
using MetaUI;
using Seldevel.Licensing;
using Seldevel.Settings;
using Newtonsoft.Json;
using System;
using System.Linq;

namespace Seldevel.ViewModel
{
    public class SettingsViewModel
    {
        /// <summary>
        /// Stored configurations with no matching server entry, set aside by
        /// PrepareClientConfigurations so they never appear in the tree; Save appends them again so
        /// they are still persisted.
        /// </summary>
        List<ClientConfiguration> _hiddenClientConfigs = new List<ClientConfiguration>();
        private MetaSetting _currentConfigMeta = null;
        /// <summary>
        /// The configuration node the packet-type methods work on; GetPingType accepts null, but
        /// SetInitialPingType and SetPingType index into it directly, so the caller must set it
        /// first.
        /// </summary>
        public MetaSetting CurrentConfigMeta
        {
            get
            {
                return _currentConfigMeta;
            }
            set
            {
                _currentConfigMeta = value;
            }
        }
        /// <summary>
        /// Template text of the packet type last applied by SetPingType; it is assigned before
        /// PingTypeChanged fires, so handlers can read it.
        /// </summary>
        public string PingTypeTemplate;
        /// <summary>
        /// Raised with the packet type name after SetPingType has merged that type's traits and
        /// settings.
        /// </summary>
        public event Action<string> PingTypeChanged;

        MetaSettings _metaSettings;
        SettingStorage _storage;
        IPingServer _pingServer;
        /// <summary>
        /// Called on each use rather than cached, so Load and PrepareClientConfigurations read
        /// whichever license is current at that moment.
        /// </summary>
        Func<ILicense> _currentLicenseGetter;

        /// <summary>
        /// Deserialized from the stored layout in Load; MergeLayouts then adds traits from the
        /// server and from packet types to its root.
        /// </summary>
        public TraitTree TraitTree;
        /// <summary>
        /// Filled only by Load; PrepareClientConfigurations, MergeSettings and Save use it without
        /// a null check, so they need Load to have run.
        /// </summary>
        ClientSettings _clientSettings;

        public SettingsViewModel(Func<ILicense> currentLicenseGetter, IPingServer pingServer, SettingStorage storage)
        {
            _storage = storage;
            _pingServer = pingServer;

            _currentLicenseGetter = currentLicenseGetter;
        }

        public MetaSettings Settings
        {
            get
            {
                return _metaSettings;
            }
            // Hands the new tree to TraitTree when one exists, keeping the layout bound to
            // whatever Settings currently holds; MergeSettings relies on this.
            set
            {
                _metaSettings = value;

                if (TraitTree != null)
                {
                    TraitTree.Settings = this.Settings;
                }
            }
        }

        /// <summary>
        /// For each top-level incoming trait, removes the first existing root child equal to it in
        /// Name, SettingPath, Type and DisplayName, then appends the incoming trait. A full match
        /// is thus replaced and moves to the end, while a trait differing in any one of the four,
        /// say only DisplayName, is added beside the old one. Nothing happens when either tree
        /// lacks root children.
        /// </summary>
        public void MergeLayouts(TraitTree incomingTree)
        {
            if (incomingTree?.Root?.Children != null)
            {
                if (TraitTree?.Root?.Children != null)
                {   
                    foreach (var trait in incomingTree.Root.Children)
                    {
                        Trait duplicatedTrait = null;
                        foreach (var existingTrait in TraitTree.Root.Children)
                        {
                            if (existingTrait.Name == trait.Name)
                            {
                                if (existingTrait.SettingPath == trait.SettingPath)
                                {
                                    if (existingTrait.Type == trait.Type)
                                    {
                                        if (existingTrait.DisplayName == trait.DisplayName)
                                        {
                                            duplicatedTrait = existingTrait;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        if (duplicatedTrait != null)
                        {
                            TraitTree.Root.Children.Remove(duplicatedTrait);
                        }
                        TraitTree.Root.AddChild(trait);
                    }
                }
            }
        }

        /// <summary>
        /// Decides which server client entries are offered and lines up the stored configurations
        /// with them by ID. Stored configurations matching an offered entry's "ping::id" are kept
        /// in their stored order, and the rest go to the hidden list. Each offered entry left
        /// unmatched becomes a new configuration built from its "shared" node.
        /// </summary>
        public void PrepareClientConfigurations(MetaSettings serverSettings)
        {
            var clientSettings = serverSettings.GetSetting("client");
            
            var foundClientSettings = new List<MetaSetting>();
            // Outside pro mode only the first server entry is offered: with three entries one is
            // used, and with a single entry the license makes no difference.
            if(_currentLicenseGetter().IsProMode() || clientSettings.Children.Count < 2)
            {
                foundClientSettings.AddRange(clientSettings.Children);
            }
            else
            {
                foundClientSettings.Add(clientSettings.Children[0]);
            }

            var configuredClientSettingsBackup = new List<ClientConfiguration>();
            // The copy is taken first because Configurations is cleared next and then refilled
            // from this copy.
            configuredClientSettingsBackup.AddRange(_clientSettings.Configurations);

            _clientSettings.Configurations.Clear();

            foreach (var cfg in configuredClientSettingsBackup)
            {
                bool bFound = false;
                foreach (var child in foundClientSettings)
                {
                    var currentSetting = child.GetSetting("ping::id");
                    if (currentSetting != null)
                    {
                        string id = currentSetting.GetValue<string>();
                        if (id == cfg.ID)
                        {
                            _clientSettings.Configurations.Add(cfg);
                            // Removing the matched entry stops it from matching a second stored
                            // configuration and leaves only unmatched entries for the loop below;
                            // the break right after keeps the List enumeration from continuing
                            // past the change.
                            var removed = foundClientSettings.Remove(child);
                            bFound = true;
                            break;
                        }
                    }
                }
                if (!bFound)
                {
                    _hiddenClientConfigs.Add(cfg);
                }
            }

            // Entries left here have no stored configuration, so each gets a fresh one with its ID
            // and name taken from the server entry.
            foreach (var child in foundClientSettings)
            {
                var pingSettings = child.GetSetting("ping::id");
                var shared = new SharedConfiguration();
                child.GetSetting("shared").Save(shared);

                var newClientConfig = new ClientConfiguration(shared);
                newClientConfig.ID = pingSettings.GetValue<string>();
                newClientConfig.Name = child.GetSetting("ClientConfigurationName").GetValue<string>();

                // A blank or whitespace-only name falls back to "Packet".
                if(string.IsNullOrWhiteSpace(newClientConfig.Name))
                {
                    newClientConfig.Name = "Packet";
                }

                newClientConfig.DisplaySettings = new DisplaySettings(newClientConfig);
                _clientSettings.Configurations.Add(newClientConfig);
            }
        }

        /// <summary>
        /// Builds a new tree whose root holds the client settings converted to meta settings and,
        /// when server settings are given, the server root; the null that Load passes when the
        /// server gave nothing usable yields a client-only tree. Assigning through Settings also
        /// rebinds TraitTree.
        /// </summary>
        public void MergeSettings(MetaSettings serverSettings)
        {
            var metaSettings = new MetaSettings();
            metaSettings.Load(_clientSettings);

            var mergedSettings = new MetaSettings();
            mergedSettings.Root.AddChild(metaSettings.Root);
            if (serverSettings != null)
            {
                mergedSettings.Root.AddChild(serverSettings.Root);
            }

            this.Settings = mergedSettings;
        }


        /// <summary>
        /// IndexOf gives -1 for a node not in the list, so only a node at position 1 or later can
        /// move up.
        /// </summary>
        public bool CanMoveConfigUp(MetaSetting clientSettings)
        {
            return this.Settings["client"].Children.IndexOf(clientSettings) > 0;
        }

        /// <summary>
        /// True unless the node is the last child: in a list of three, index 2 gives false and
        /// index 1 gives true.
        /// </summary>
        public bool CanMoveConfigDown(MetaSetting clientSettings)
        {
            return this.Settings["client"].Children.IndexOf(clientSettings) < this.Settings["client"].Children.Count - 1;
        }

        /// <summary>
        /// The argument is not used; removal is allowed only while more than one client
        /// configuration exists, so the last one cannot be removed.
        /// </summary>
        public bool CanRemoveConfig(MetaSetting ClientSetting)
        {
            return this.Settings.GetSetting("client").Children.Count > 1;
        }

        /// <summary>
        /// Moves the client and server entries with this ID one place up, each within its own
        /// parent and independently, so one can move while the other is already first. Removing
        /// then inserting at idx - 1 works because earlier positions are unchanged by the removal:
        /// index 2 in [A,B,C] gives [A,C,B].
        /// </summary>
        public void MoveConfigUp(string configId)
        {
            var configToMove = SearchConfigForID("client", configId);
            if (configToMove != null)
            {
                var parent = configToMove.Parent;
                int idx = parent.Children.IndexOf(configToMove);
                if (idx > 0)
                {
                    parent.Children.Remove(configToMove);
                    parent.Children.Insert(idx - 1, configToMove);
                }
            }

            var serverConfigToMove = SearchConfigForID("server", configId);
            if (serverConfigToMove != null)
            {
                var serverConfigParent = serverConfigToMove.Parent;
                int serverIdx = serverConfigParent.Children.IndexOf(serverConfigToMove);
                if (serverIdx > 0)
                {
                    var removed = serverConfigParent.Children.Remove(serverConfigToMove);
                    serverConfigParent.Children.Insert(serverIdx - 1, serverConfigToMove);
                }
            }

        }

        /// <summary>
        /// Same pairing as MoveConfigUp in the other direction. After the removal the list is one
        /// shorter, so inserting at idx + 1 lands after the former neighbour: moving A in [A,B,C]
        /// first gives [B,C], then inserting at 1 gives [B,A,C].
        /// </summary>
        public void MoveConfigDown(string configId)
        {
            var configToMove = SearchConfigForID("client", configId);
            if (configToMove != null)
            {
                var parent = configToMove.Parent;
                int idx = parent.Children.IndexOf(configToMove);
                if (idx >= 0 && idx < parent.Children.Count - 1)
                {
                    parent.Children.Remove(configToMove);
                    parent.Children.Insert(idx + 1, configToMove);
                }
            }
            var serverConfigToMove = SearchConfigForID("server", configId);
            if (serverConfigToMove != null)
            {
                var serverConfigParent = serverConfigToMove.Parent;
                int serverIdx = serverConfigParent.Children.IndexOf(serverConfigToMove);
                if (serverIdx >= 0 && serverIdx < serverConfigParent.Children.Count - 1)
                {
                    var removed = serverConfigParent.Children.Remove(serverConfigToMove);
                    serverConfigParent.Children.Insert(serverIdx + 1, serverConfigToMove);
                }
            }
        }

        /// <summary>
        /// Returns the first child under the given path whose "ping::id" string equals matchId, or
        /// null when the path, its children or a match is missing. A child without a "ping::id"
        /// node yields a null id and can match only a null matchId.
        /// </summary>
        public MetaSetting SearchConfigForID(string path, string matchId)
        {
            MetaSetting clientSettings = this.Settings[path];
            if (clientSettings != null)
            {
                if (clientSettings.Children != null)
                {
                    foreach (var setting in clientSettings.Children)
                    {
                        var id = setting["ping::id"]?.ValueStr;
                        if (id == matchId)
                        {
                            return setting;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Removes the first client entry and the first server entry with this ID. Unlike
        /// SearchConfigForID it indexes "ping::id" without a null check, so both branches must
        /// exist and every child in them must carry that node.
        /// </summary>
        public void RemoveConfigID(string ConfigID)
        {
            var clientSettings = this.Settings["client"];
            for (int i = 0; i < clientSettings.Children.Count(); i++)
            {
                if (clientSettings.Children[i]["ping::id"].ValueStr == ConfigID)
                {
                    clientSettings.Children.RemoveAt(i);
                    break;
                }
            }

            var serverSettings = this.Settings["server"];
            for (int i = 0; i < serverSettings.Children.Count(); i++)
            {
                if (serverSettings.Children[i]["ping::id"].ValueStr == ConfigID)
                {
                    serverSettings.Children.RemoveAt(i);
                    break;
                }
            }
        }

        /// <summary>
        /// Adds a paired client and server entry under a fresh GUID and returns that ID. The server
        /// entry comes from the ping server's template, and writing the GUID into its "ping::id" is
        /// what links it to the client entry.
        /// </summary>
        public string CreateNewConfig()
        {
            var newClientConfig = new ClientConfiguration(new SharedConfiguration());
            newClientConfig.ID = Guid.NewGuid().ToString();
            newClientConfig.Name = "packet";

            var newClientSetting = new MetaSettings(newClientConfig);

            this.Settings.GetSetting("client").AddChild(newClientSetting.Root);

            var newServerSettings = _pingServer.GetNewServerConfig();

            newServerSettings.GetSetting("ping::id").SetValue(newClientConfig.ID);
            this.Settings.GetSetting("server").AddChild(newServerSettings.Root);

            return newClientConfig.ID;
        }

        /// <summary>
        /// Copies the client and server entries of cloneID under a new GUID and adds each copy
        /// beside its source. Both copies take their name from the client entry, so a client name
        /// "Main" makes both "Main clone". Throws when either entry cannot be found.
        /// </summary>
        public string CloneConfigID(string cloneID)
        {
            var configId = Guid.NewGuid().ToString();

            var clientSettings = SearchConfigForID("client", cloneID);
            if(clientSettings == null)
            {
                throw new Exception("Could not clone configuration as it no longer " + cloneID + " exists");
            }
            var newClientSettings = clientSettings.Copy(new MetaSetting(), false);
            newClientSettings["ping::id"].SetValue(configId);
            newClientSettings["ClientConfigurationName"].SetValue(clientSettings["ClientConfigurationName"].ValueStr + " clone");
            clientSettings.Parent.AddChild(newClientSettings);


            var serverSettings = SearchConfigForID("server", cloneID);

            if (serverSettings == null)
            {
                throw new Exception("Could not clone configuration as it no longer " + cloneID + " exists");
            }
            var newServerSettings = serverSettings.Copy(new MetaSetting(), false);
            newServerSettings["ping::id"].SetValue(configId);
            newServerSettings["ClientConfigurationName"].SetValue(clientSettings["ClientConfigurationName"].ValueStr + " clone");
            serverSettings.Parent.AddChild(newServerSettings);

            return configId;
        }

        /// <summary>
        /// The layout must exist before MergeLayouts adds server traits, and the client settings
        /// must be loaded before PrepareClientConfigurations and MergeSettings use them.
        /// </summary>
        public void Load()
        {
            var license = _currentLicenseGetter();

            var traitLayout = _storage.GetClientLayout(license.EffectiveMode);
            this.TraitTree = JsonConvert.DeserializeObject<TraitTree>(traitLayout.Traits);

            _clientSettings = _storage.GetClientSettings();

            
            // Stays null unless the server supplies both traits and settings; otherwise the server
            // steps are skipped, the stored configurations stay as loaded and MergeSettings builds
            // a tree with only the client branch.
            MetaSettings serverMetaSettings = null;
            var metaStuff = _pingServer.GetSettingMetaUI("ping");
            if (metaStuff != null)
            {
                if (metaStuff.Traits != null && metaStuff.Settings != null)
                {
                    serverMetaSettings = MetaSettings.Deserialize(metaStuff.Settings);
                    serverMetaSettings.Init();

                    var serverTraitLayout = JsonConvert.DeserializeObject<TraitTree>(metaStuff.Traits);

                    MergeLayouts(serverTraitLayout);
                    PrepareClientConfigurations(serverMetaSettings);
                }
            }

            MergeSettings(serverMetaSettings);
        }

        /// <summary>
        /// Returns the "type" value under the current configuration's "Type of Packet" node, or an
        /// empty string when no configuration is selected or it lacks that node.
        /// </summary>
        public string GetPingType()
        {
            if(_currentConfigMeta != null)
            {
                var packetTypeMetaStuff = _currentConfigMeta["Type of Packet"];
                if (packetTypeMetaStuff != null)
                {
                    return packetTypeMetaStuff["type"].ValueStr;
                }
            }
            return "";
        }

        /// <summary>
        /// Reapplies the packet type already stored in the current configuration, doing nothing
        /// when that type is empty. Reset is passed as true only when the "settings" node has no
        /// children; a node that already holds entries is passed false.
        /// </summary>
        public void SetInitialPingType()
        {
            var packetTypeSetting = _currentConfigMeta["Type of Packet"];
            var typeSetting = packetTypeSetting["type"];
            var settingsSetting = packetTypeSetting["settings"];
            
            if (!string.IsNullOrEmpty(typeSetting.ValueStr))
            {
                var reset = (settingsSetting.Children == null || settingsSetting.Children.Count <= 0);
                SetPingType(typeSetting.ValueStr, reset);
            }
        }

        /// <summary>
        /// Looks up the type's meta from the ping server and returns with no change and no event
        /// when it is unknown. Otherwise merges the type's traits into the layout and attaches its
        /// settings under the current configuration's "Type of Packet" node.
        /// </summary>
        public void SetPingType(string pingTypeName, bool reset = true)
        {
            var pingTypeMeta = _pingServer.GetPacketTypeMeta(pingTypeName);

            if (pingTypeMeta == null)
            {
                return;
            }
            var traitTree = JsonConvert.DeserializeObject<TraitTree>(pingTypeMeta.Traits);
            MergeLayouts(traitTree);

            var pingTypeMetaSettings = MetaSettings.Deserialize(pingTypeMeta.Settings);
            // The root is renamed so it lands at the "settings" node that SetInitialPingType
            // reads.
            pingTypeMetaSettings.Root.Name = "settings";


            _currentConfigMeta["Type of Packet"].AddWithChildren(pingTypeMetaSettings.Root, reset);

            this.PingTypeTemplate = pingTypeMeta.Template;
            PingTypeChanged?.Invoke(pingTypeName);
        }

        /// <summary>
        /// Writes the client branch into the client settings object, then appends the hidden
        /// configurations so they persist too. Storage and the ping server are written only when a
        /// server branch exists.
        /// </summary>
        public void Save()
        {
            this.Settings["client"].Save(_clientSettings);
            _clientSettings.Configurations.AddRange(_hiddenClientConfigs);

            var serverSettings = this.Settings.GetSetting("server");
            if(serverSettings != null)
            {

                //sync names
                {
                    var server = this.Settings["server"];
                    if (server != null)
                    {
                        if (server.Children != null)
                        {
                            for (int i = 0; i < server.Children.Count; i++)
                            {
                                var config = server.Children[i];
                                // Each server entry is paired with the client configuration
                                // sharing its "ping::id"; the lookup indexes that node directly,
                                // so every server entry must have it.
                                var match = _clientSettings.Configurations.FirstOrDefault(c => c.ID == config["ping::id"].ValueStr);
                                if (match != null)
                                {
                                    if (!string.IsNullOrEmpty(match.Name))
                                    {
                                        //update name of server setting so its serialized
                                        config["ClientConfigurationName"].SetValue(match.Name);
                                    }
                                    //also make sure that full pipeline settings are represented
                                    config["shared"].Save(match.Shared);
                                }
                            }
                        }
                    }
                }

                // Runs only after names and shared settings are synced, so storage and the server
                // receive matching data.
                _storage.SaveClientSettings(_clientSettings);

                var m = new MetaSettings();
                // The server branch becomes the root of a new container, which is the type
                // SaveMetaSettings takes.
                m.Root = serverSettings;
                _pingServer.SaveMetaSettings(m);
            }
        }
    }
}
