/*
 * Holds the client and server settings in memory, loading them from two JSON files in the settings
 * directory at construction and on Reload, and writing them back through the Save methods. UI
 * metadata such as trait trees and templates is read through the resource delegate passed to the
 * constructor. When EnsureDefaultSettingsCreated runs in Free mode, it swaps in a memory-only
 * server settings object and redirects GetLastEffectiveMode, so later SaveServerSettings calls
 * merge a few fields into the file instead of writing the memory copy. MagHub client settings live
 * in a separate file with their own lock and cache.
 */
using System;
using System.IO;
using Seldevel.Settings.Server;
using Newtonsoft.Json;
using Seldevel.Common;
using Seldevel.Controller;
using Seldevel.Licensing;
using System.Collections.Generic;
using System.Linq;
using MetaUI;
using MetaUI.Dynamic;

namespace Seldevel.Settings
{

	/// <summary>
	/// Carries serialized trait JSON and a template string; the layout getters in this class fill
	/// only Traits.
	/// </summary>
	public class LayoutInfo
	{
		public string Traits;
		public string Template;
	}

	public class SettingStorage
	{
		#region Hide
		private ClientSettings _clientSettings; // Settings for clients
		private ServerSettings _serverSettings; // Settings for servers

		public const string CLIENT_SETTINGS_FILE = "client_settings.json";
		public const string SERVER_SETTINGS_FILE = "server_settings.json";
		public const bool BetaBuild = false;

		private readonly string _settingsDirectory;
		private readonly ReadResourceFileDelegate GetResourceFile;

		/// <summary>
		/// Settings are read from disk during construction, so both in-memory objects exist before
		/// any getter runs; a missing or unreadable file yields fresh defaults instead of an error.
		/// </summary>
		public SettingStorage(string settingsDirectory, ReadResourceFileDelegate readResourceFile)
		{
			_settingsDirectory = settingsDirectory;
			GetResourceFile = readResourceFile;
			LoadFromDisk();
		}


		public static DateTime BetaEndTime = DateTime.Now;
		/// <summary>
		/// True only when BetaBuild is set and the clock is at least 0.1 second past BetaEndTime;
		/// with BetaBuild false it is always false, so UseMagHubConfigUrl never throws the expiry
		/// error.
		/// </summary>
		public static bool BetaExpired => BetaBuild && DateTime.Now >= BetaEndTime.AddSeconds(0.1);

        /// <summary>
        /// Raised for each ServerConfiguration this class builds, before it is stored or returned,
        /// so handlers can fill it in; in Free mode a newly made default raises it twice, once for
        /// the saved copy and once for the memory copy.
        /// </summary>
        public event Action<ServerConfiguration> ServerConfigurationCreated;

		/// <summary>
		/// Gets the location where client settings are persisted.
		/// </summary>
		public string SettingsFileClientPath => Path.Combine(_settingsDirectory, CLIENT_SETTINGS_FILE);

		/// <summary>
		/// Gets the location where server settings are persisted.
		/// </summary>
		public string SettingsFileServerPath => Path.Combine(_settingsDirectory, SERVER_SETTINGS_FILE);

		/// <summary>
		/// If SettingStorage object just created and no settings file exists
		/// We will call this method to add a default configuration in server setting
		/// </summary>
		/// <param name="effectiveMode">Current actived license mode</param>
		public void EnsureDefaultSettingsCreated(LicenseStatusMode effectiveMode)
		{
			// An empty DefaultConfigID gets a fresh GUID, which matches no configuration yet, so
			// the else branch below creates and saves one under it.
			if (string.IsNullOrEmpty(_serverSettings.DefaultConfigID))
			{
				_serverSettings.DefaultConfigID = Guid.NewGuid().ToString();
			}

			//get or create default configuration
            var defaultconfig = _serverSettings.Configurations
                .FirstOrDefault(c => c.ID == _serverSettings.DefaultConfigID);
			// The default configuration must sit at index 0; the file is rewritten only when it
			// had to be moved.
			if (defaultconfig != null)
			{
				//force the default configuaration in the zero position of the list
				if (_serverSettings.Configurations.IndexOf(defaultconfig) != 0)
				{
					_serverSettings.Configurations.Remove(defaultconfig);
					_serverSettings.Configurations.Insert(0, defaultconfig);
                    // This save and the one below run under whatever GetLastEffectiveMode returned
                    // before this call; the Free switch comes afterwards, so on a first call they
                    // write the full settings.
                    SaveServerSettings(_serverSettings);
				}
			}
			else
			{
				defaultconfig = new ServerConfiguration()
				{
					Name = "Default Server",
					ID = _serverSettings.DefaultConfigID
				};

                ServerConfigurationCreated?.Invoke(defaultconfig);
				_serverSettings.Configurations.Insert(0, defaultconfig);
                SaveServerSettings(_serverSettings);
			}


            //we have to create memory only server settings for free edition 
			if (effectiveMode == LicenseStatusMode.Free)
			{
				// From here on SaveServerSettings takes its merge path for this instance; nothing
				// in this class resets it, though the field is public.
				GetLastEffectiveMode = () => LicenseStatusMode.Free;
				var temp = _serverSettings;
				// The memory-only object keeps just four fields of the loaded settings; every
				// other server setting starts from its constructor default, and only the copy of
				// the default configuration is added below.
				_serverSettings = new ServerSettings()
				{
					LastSquadGuid = temp.LastSquadGuid,
                    DefaultConfigID = temp.DefaultConfigID,
					CloudServerSettings = temp.CloudServerSettings,
					SentinelSquadGuid = temp.SentinelSquadGuid
				};
                // Only Shared, ID and Name carry over; other fields keep the values a new
                // ServerConfiguration starts with, plus whatever ServerConfigurationCreated
                // handlers set.
                var defaultMemConfig = new ServerConfiguration()
				{
					Shared = defaultconfig.Shared,
					ID = defaultconfig.ID,
					Name = defaultconfig.Name,
				};

                ServerConfigurationCreated?.Invoke(defaultMemConfig);
				_serverSettings.Configurations.Add(defaultMemConfig);
			}
		}

        /// <summary>
        /// Builds a configuration with a new GUID and lets event handlers adjust it, but neither
        /// adds it to the settings nor saves it; callers must do both.
        /// </summary>
        public ServerConfiguration CreateServerConfiguration()
        {

            var config = new ServerConfiguration()
            {
                Name = "Default Server",
                ID = Guid.NewGuid().ToString()
            };
            ServerConfigurationCreated?.Invoke(config);

            return config;
        }

		public ClientConfiguration GetDefaultClientConfiguration()
		{
			return _clientSettings.GetDefaultConfiguration();
		}

		public ClientConfiguration GetClientConfiguration(string configID)
		{
			return _clientSettings.GetConfiguration(configID);
		}

		/// <summary>
		/// Loads UI/{reference}.json as a trait tree and attaches UI/{reference}.js when that
		/// returns text; for "ClientSettings" it reads UI/ClientSettings.json and
		/// UI/ClientSettings.js.
		/// </summary>
		private TraitTree FetchReference(string reference)
		{
			string js = GetResourceFile($"UI/{reference}.js", false);
			TraitTree tree = ReferenceHelper.LoadTree(GetResourceFile($"UI/{reference}.json", true));
			if (!string.IsNullOrEmpty(js))
			{
				tree.Javascripts.Add(js);
			}
			return tree;
		}

		/// <summary>
		/// Gets the client and server settings that have been persisted to disk.
		/// </summary>
		/// <returns></returns>
		public string GetPersistedSettingsDump()
		{
			// Both files are read in full and joined by one tab; if either read throws, such as
			// for a missing file, the result is empty rather than partial.
			try
			{
				string clientSettings = File.ReadAllText(this.SettingsFileClientPath);
				string serverSettings = File.ReadAllText(this.SettingsFileServerPath);
				return clientSettings + '\t' + serverSettings;
			}
			catch (Exception)
			{
				return string.Empty;
			}
		}

		/// <summary>
		/// Reloads client and server settings from file storage.
		/// </summary>
		public void Reload()
		{
			LoadFromDisk();
		}
		#endregion

		/// <summary>
		/// Saves the local client settings to file storage.
		/// </summary>
		/// <param name="settings">A Settings object that must be a ClientSettings or ServerSettings instance, depending on whether you wish to save client or server settings.</param>
		public void SaveClientSettings(ClientSettings settings)
		{
			// The in-memory copy is replaced before writing, so even if the write throws, getters
			// return the new object.
			_clientSettings = settings;
			SaveSettings(this.SettingsFileClientPath, settings);
		}



        /// <summary>
        /// Consulted by SaveServerSettings to choose between a full write and the Free merge; it
        /// starts as Unknown, so saves write everything until EnsureDefaultSettingsCreated runs in
        /// Free mode.
        /// </summary>
        public Func<LicenseStatusMode> GetLastEffectiveMode = () => LicenseStatusMode.Unknown;

		/// <summary>
		/// Saves the local server settings to file storage.
		/// </summary>
		/// <param name="settings">A Settings object that must be a ClientSettings or ServerSettings instance, depending on whether you wish to save client or server settings.</param>
		public void SaveServerSettings(ServerSettings settings)
		{
			if (GetLastEffectiveMode() != LicenseStatusMode.Free)
			{
				_serverSettings = settings;
				SaveSettings(this.SettingsFileServerPath, settings);
			}
			else
			{
				//We have to keep MagHub settings when deactivate to trial/pro

				//Local settings changes
				var ss = this.LoadSettings<ServerSettings>(this.SettingsFileServerPath);
				// In Free mode the file stays authoritative: it is reloaded, or replaced by
				// defaults if unreadable, and only the first configuration's Shared flag,
				// CloudServerSettings and SentinelSquadGuid are taken from the passed settings,
				// and only when both sides have at least one configuration. The in-memory object
				// is not replaced.
				if (ss.Configurations.Count > 0)
				{
					if (settings.Configurations.Count > 0)
					{
						ss.Configurations[0].Shared = settings.Configurations[0].Shared;
						ss.CloudServerSettings = settings.CloudServerSettings;
						ss.SentinelSquadGuid = settings.SentinelSquadGuid;
					}
				}
				// The file is rewritten even when nothing was copied, so an unreadable file
				// becomes serialized defaults.
				SaveSettings(this.SettingsFileServerPath, ss);

			}
		}

		/// <summary>
		/// Get the client settings object from memory.
		/// </summary>
		/// <returns></returns>
		public ClientSettings GetClientSettings()
		{
			return _clientSettings;
		}

		public ServerConfiguration GetServerConfiguration(string configID = null)
		{
			// A null configID means the default ID; an ID matching nothing retries with null,
			// returning the default, else the first configuration, else null. With A as default
			// and B, "Z" gives A; without A, "Z" gives B. An empty string is compared as is and,
			// without a match, returns the first configuration rather than the default.
			var conf = _serverSettings.Configurations.FirstOrDefault(c => c.ID == (configID ?? this._serverSettings.DefaultConfigID));
			if (conf == null)
			{
				if (string.IsNullOrEmpty(configID))
				{
					conf = _serverSettings.Configurations.FirstOrDefault();
				}
				else
				{
					return GetServerConfiguration();
				}
			}
			return conf;
		}


		/// <summary>
		/// Get the server settings object from memory.
		/// </summary>
		/// <returns></returns>
		public ServerSettings GetServerSettings()
		{
			return _serverSettings;
		}

		#region Getter/Setters
		#region Server Getter/Setters
		public LayoutInfo GetClientLayout(LicenseStatusMode mode)
		{
			LayoutInfo layout = new LayoutInfo();
			string clientReference = "ClientSettings";

			TraitTree tree = FetchReference(clientReference);
			// Only the serialized traits are returned; the tree's scripts are cleared and Template
			// stays null.
			tree.Javascripts.Clear();	//This is only for serve settings
			layout.Traits = tree.Serialize();
			return layout;
		}

		public LayoutInfo GetServerLayout(string metaUIType)
		{
			LayoutInfo layout = new LayoutInfo();
			// For a metaUIType of "Web" this reads UI/ServerConfiguration.Web.json; references
			// inside the tree are merged before serializing.
			TraitTree trait = ReferenceHelper.LoadTree(GetResourceFile(string.Format("UI/ServerConfiguration.{0}.json", metaUIType), true));

			ReferenceHelper.MergeReferences(trait);
			layout.Traits = trait.Serialize();
			return layout;
		}

		/// <summary>
		/// Serializes the in-memory server settings, which in Free mode is the memory-only copy
		/// rather than the file contents.
		/// </summary>
		private string GetServerMetaSettings()
		{
			var serverMetaSettings = new MetaSettings();
			serverMetaSettings.Load(_serverSettings);
			return serverMetaSettings.Serialize(false);
		}



		public IMetaStuff GetServerMetaStuff(string metaUIType)
		{
			LayoutInfo layout = null;
			if (!string.IsNullOrEmpty(metaUIType))
			{
				layout = GetServerLayout(metaUIType);
				// Round-trips the traits through TraitTree so they come back as compact JSON
				// without indentation.
				var serLayout = JsonConvert.DeserializeObject<TraitTree>(layout.Traits);
				layout.Traits = JsonConvert.SerializeObject(serLayout, Formatting.None);
			}

			var serverMetaStuff = new MetaStuff();
			// With no metaUIType the result carries only Settings; Template is null either way,
			// since GetServerLayout never sets it.
			if (layout != null)
			{
				serverMetaStuff.Traits = layout.Traits;
				serverMetaStuff.Template = layout.Template;
			}
			serverMetaStuff.Settings = GetServerMetaSettings();
			return serverMetaStuff;
		}
		#endregion

		private T LoadSettings<T>(string fileName) where T : SettingsBase
		{
			if (File.Exists(fileName))
			{
				try
				{
					// Any read or parse failure, including JSON that deserializes to null and
					// makes Initialize throw, is swallowed and falls through to fresh defaults.
					return SettingsBase.Deserialize<T>(File.ReadAllText(fileName));
				}
				catch
				{
				}
			}
			//settings file errors result in new default settings
			var resultSettings = Activator.CreateInstance<T>();
			// Initialize runs on both paths: Deserialize calls it after parsing, and here it runs
			// on the instance Activator builds.
			resultSettings.Initialize();
			return resultSettings;
		}

		/// <summary>
		/// Overwrites the whole file with the indented JSON from Serialize, which leaves out values
		/// equal to their defaults.
		/// </summary>
		private void SaveSettings(string fileName, SettingsBase source)
		{
			File.WriteAllText(fileName, source.Serialize());
		}

		public void LoadFromDisk()
        {
			_clientSettings = this.LoadSettings<ClientSettings>(this.SettingsFileClientPath);
			_serverSettings = this.LoadSettings<ServerSettings>(this.SettingsFileServerPath);
			// Configurations without an ID are dropped and blank names become "Server" in both
			// lists, so ID lookups never meet an empty ID loaded from disk.
			_serverSettings.Configurations = _serverSettings.Configurations.Where(c => !string.IsNullOrEmpty(c.ID)).ToList();
			_serverSettings.Configurations.ForEach(c => {
				c.Name = string.IsNullOrWhiteSpace(c.Name) ? "Server" : c.Name;
			});

			_clientSettings.Configurations = _clientSettings.Configurations.Where(c => !string.IsNullOrEmpty(c.ID)).ToList();
			_clientSettings.Configurations.ForEach(c => {
				c.Name = string.IsNullOrWhiteSpace(c.Name) ? "Server" : c.Name;
			});
		}

		public IBaseConfiguration[] GetServerConfigurations()
		{
			return _serverSettings.Configurations.ToArray<IBaseConfiguration>();
		}


		public string GetAlertSettings()
		{
			return string.Empty;
		}


		#endregion

		#region IPCCommands
		/// <summary>
		/// Returns raw resource text, UI/{resource}.json as traits and UI/{resource}.html as the
		/// template, without parsing or merging references.
		/// </summary>
		public IMetaStuff GetMetaStuff(string resource)
		{
			var meta = new MetaStuff();
			meta.Traits = GetResourceFile($"UI/{resource}.json", true);
			meta.Template = GetResourceFile($"UI/{resource}.html", false);

			return meta;
		}
		#endregion

		#region Stolen MaghubConfig
		/// <summary>
		/// Serializes the lazy load and the save of the MagHub cache so the two never interleave.
		/// </summary>
		private object _magHubSettingsSyncRoot = new object();
		private MagHubClientSettings _cachedMagHubSettings;
		private string MagHubSettingsFilePath => Path.Combine(this._settingsDirectory, MagHubClientFeatures.MAGHUB_CLIENT_FILENAME);

		public MagHubClientSettings GetMagHubClientSettings()
		{
			lock (_magHubSettingsSyncRoot)
			{
				// The file is read once per instance; a missing or unparsable file leaves the
				// cache null, which the next step turns into an empty object that is cached too,
				// so later edits to the file go unseen and only SaveMagHubClientSettings replaces
				// the cache.
				if (_cachedMagHubSettings == null)
				{
					try
					{
						if(File.Exists(MagHubSettingsFilePath))
							_cachedMagHubSettings = JsonConvert.DeserializeObject<MagHubClientSettings>(File.ReadAllText(MagHubSettingsFilePath));
					}
					catch { }
					_cachedMagHubSettings = _cachedMagHubSettings ?? new MagHubClientSettings();
				}	
				return _cachedMagHubSettings;
			}
		}

		public MagHubClientSettings SaveMagHubClientSettings(MagHubClientSettings settings)
		{
			lock (_magHubSettingsSyncRoot)
			{
				// Writes first and caches afterwards; if the write throws, the cache keeps its old
				// value.
				var serializedSettings = JsonConvert.SerializeObject(settings, Formatting.Indented);
				File.WriteAllText(MagHubSettingsFilePath, serializedSettings);
				_cachedMagHubSettings = settings;
			}
			return _cachedMagHubSettings;
		}

		public void ClearMaghubClientSettings()
		{
			// Clears both Magneto and Sentinel URLs and flags, while the two methods below each
			// clear one side; all three change the in-memory object and then save, so in Free mode
			// the change reaches the file only through the CloudServerSettings copy in
			// SaveServerSettings.
			var settings = GetServerSettings();
			settings.CloudServerSettings.MagnetoConfigProtocolUrl = string.Empty;
			settings.CloudServerSettings.SentinelConfigProtocolUrl = string.Empty;
			settings.CloudServerSettings.IsMagnetoClient = false;
			settings.CloudServerSettings.IsSentinelClient = false;
			SaveServerSettings(settings);
		}

		public void ClearControllerSettings()
		{
			var settings = GetServerSettings();
			settings.CloudServerSettings.MagnetoConfigProtocolUrl = string.Empty;
			settings.CloudServerSettings.IsMagnetoClient = false;
			SaveServerSettings(settings);
		}

		public void ClearAgentSettings()
		{
			var settings = GetServerSettings();
			settings.CloudServerSettings.SentinelConfigProtocolUrl = string.Empty;
			settings.CloudServerSettings.IsSentinelClient = false;
			SaveServerSettings(settings);
		}

		public void UseMagHubConfigUrl(string configUrl)
		{
			if(BetaExpired){
				throw new Exception("Preview has expired. Please contact Northwind Labs for an updated Preview download.");
			}

			MagHubShared.MagHubConfigUrl magConfig;
			// The URL must parse, and its mode decides which side is enabled; enabling one side
			// leaves the other side's flag and URL as they were. An unknown mode throws before
			// anything is changed or saved.
			if (!MagHubShared.MagHubConfigUrl.TryParse(configUrl,out magConfig))
			{
				throw new ArgumentException($"Configration Url({configUrl}) is not a valid url.");
			}

			var localSettings = GetServerSettings();
			var cloudSettings = localSettings.CloudServerSettings;
			if (magConfig.Mode == MagHubShared.MagHubConfigMode.Magneto)
			{
				cloudSettings.IsMagnetoClient = true;
				cloudSettings.MagnetoConfigProtocolUrl = configUrl;
			}
			else if (magConfig.Mode == MagHubShared.MagHubConfigMode.Sentinel)
			{
				cloudSettings.IsSentinelClient = true;
				cloudSettings.SentinelConfigProtocolUrl = configUrl;
			}
			else
			{
				throw new ArgumentException($"Unkown configuration url mode {magConfig.Mode}.");
			}
			SaveServerSettings(localSettings);
		}

        #endregion
    }
}
