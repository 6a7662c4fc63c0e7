/*
 * Reads a newline-separated key=value license bundle into a case-insensitive raw dictionary. When
 * two particular raw entries are present, it Base64-decodes one as a payload and the other as a
 * signature, stores whether DirectoryFactory.Verify accepts them, and splits the payload into a
 * second, signed dictionary. Typed properties such as dates, version, lists, subscription state
 * and flags are then filled from the signed dictionary alone. ExtractMethod has to run before any
 * date is parsed, because ReduceFunction applies the offset it sets. The derived boolean
 * properties compare stored dates with the current UTC time through DiskInfo.HideDevice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Utils;
using Seldevel.Licensing;

namespace CoreLib
{
	public class FileSettings
	{
		/// <summary>
		/// Taken from the signed bundle. When that entry is absent and the bundle came from the
		/// server, it is set 20 years past now. Otherwise it keeps its earlier value.
		/// </summary>
		private DateTime expiration;

		/// <summary>
		/// Always has four components, because SearchStore clamps a missing build or revision to 0.
		/// </summary>
		private Version version;

		private string buildVersion;

		private string machineSpecificId;

		private string[] purchases;

		/// <summary>
		/// Set only when both the payload entry and the signature entry exist in the raw bundle, so
		/// a bundle without them leaves the previous result.
		/// </summary>
		private bool validSignature;

		private DateTime requestIssuedTime;

		private DateTime maintenanceExpiration;

		/// <summary>
		/// Reset to Unknown on every SearchStore call before the signed value is read.
		/// </summary>
		private LicenseStatusMode edition;

		private int licenseCount;

		private bool keyOk;

		private string licenseKey;

		private string[] groups;

		private string email;

		private string[] flags;

		private string message;

		private string maintenanceMessage;

		private Uri maintenanceUrl;

		/// <summary>
		/// The bundle text as passed in, before the line-ending replacements.
		/// </summary>
		private string originalSerializedBundle;

		/// <summary>
		/// Null means no stop date, and ExtractEditor then reports false.
		/// </summary>
		private DateTime? stopDate;

		private bool isSubscription;

		private DateTime subRenew;

		private DateTime subTerm;

		private SubscriptionStatus subscriptionStatus;

		private bool overuse;

		private string overuseMessage;

		private string overuseOverride;

		private bool cloudConnectEnabled;

		private bool canOveruseOverride;

		private string sessionId;

		private float? sessionTimeoutMinutes;

		private bool privacyMode;

		private bool freshFromServer;

		/// <summary>
		/// Minutes offset read by ExtractMethod and applied to every date that ReduceFunction
		/// parses.
		/// </summary>
		private TimeSpan timeOffset;

		/// <summary>
		/// Filled only from the decoded signed payload. Every typed property below is read from
		/// here, never from rawValues.
		/// </summary>
		private Dictionary<string, string> signedValues;

		/// <summary>
		/// Every key=value line of the outer bundle, including the Base64 payload and the signature
		/// themselves.
		/// </summary>
		private Dictionary<string, string> rawValues;

		/// <summary>
		/// Both dictionaries ignore case in keys, so EnableEditor("abc") finds a key stored as
		/// "ABC", and two payload keys that differ only by case collide.
		/// </summary>
		public FileSettings()
		{
			signedValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			rawValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		}

		public DateTime Expiration
		{
			get
			{
				return expiration;
			}
			private set
			{
				expiration = value;
			}
		}

		public Version Version
		{
			get
			{
				return version;
			}
			private set
			{
				version = value;
			}
		}

		public string BuildVersion
		{
			get
			{
				return buildVersion;
			}
			private set
			{
				buildVersion = value;
			}
		}

		public string MachineSpecificID
		{
			get
			{
				return machineSpecificId;
			}
			private set
			{
				machineSpecificId = value;
			}
		}

		public string[] Purchases
		{
			get
			{
				return purchases;
			}
			private set
			{
				purchases = value;
			}
		}

		public bool ValidSignature
		{
			get
			{
				return validSignature;
			}
			private set
			{
				validSignature = value;
			}
		}

		public DateTime RequestIssuedTime
		{
			get
			{
				return requestIssuedTime;
			}
			private set
			{
				requestIssuedTime = value;
			}
		}

		public DateTime MaintenanceExpiration
		{
			get
			{
				return maintenanceExpiration;
			}
			private set
			{
				maintenanceExpiration = value;
			}
		}

		public LicenseStatusMode Edition
		{
			get
			{
				return edition;
			}
			private set
			{
				edition = value;
			}
		}

		public int LicenseCount
		{
			get
			{
				return licenseCount;
			}
			private set
			{
				licenseCount = value;
			}
		}

		public bool KeyOK
		{
			get
			{
				return keyOk;
			}
			private set
			{
				keyOk = value;
			}
		}

		public string LicenseKey
		{
			get
			{
				return licenseKey;
			}
			private set
			{
				licenseKey = value;
			}
		}

		public string[] Groups
		{
			get
			{
				return groups;
			}
			private set
			{
				groups = value;
			}
		}

		public string Email
		{
			get
			{
				return email;
			}
			private set
			{
				email = value;
			}
		}

		public string[] Flags
		{
			get
			{
				return flags;
			}
			private set
			{
				flags = value;
			}
		}

		public string Message
		{
			get
			{
				return message;
			}
			private set
			{
				message = value;
			}
		}

		public string MaintenanceMessage
		{
			get
			{
				return maintenanceMessage;
			}
			private set
			{
				maintenanceMessage = value;
			}
		}

		public Uri MaintenanceUrl
		{
			get
			{
				return maintenanceUrl;
			}
			private set
			{
				maintenanceUrl = value;
			}
		}

		public string OriginalSerializedBundle
		{
			get
			{
				return originalSerializedBundle;
			}
			private set
			{
				originalSerializedBundle = value;
			}
		}

		public DateTime? StopDate
		{
			get
			{
				return stopDate;
			}
			private set
			{
				stopDate = value;
			}
		}

		public bool IsSubscription
		{
			get
			{
				return isSubscription;
			}
			private set
			{
				isSubscription = value;
			}
		}

		public DateTime SubRenew
		{
			get
			{
				return subRenew;
			}
			private set
			{
				subRenew = value;
			}
		}

		public DateTime SubTerm
		{
			get
			{
				return subTerm;
			}
			private set
			{
				subTerm = value;
			}
		}

		public SubscriptionStatus SubscriptionStatus
		{
			get
			{
				return subscriptionStatus;
			}
			private set
			{
				subscriptionStatus = value;
			}
		}

		public bool Overuse
		{
			get
			{
				return overuse;
			}
			private set
			{
				overuse = value;
			}
		}

		public string OveruseMessage
		{
			get
			{
				return overuseMessage;
			}
			private set
			{
				overuseMessage = value;
			}
		}

		public string OveruseOverride
		{
			get
			{
				return overuseOverride;
			}
			private set
			{
				overuseOverride = value;
			}
		}

		public bool CloudConnectEnabled
		{
			get
			{
				return cloudConnectEnabled;
			}
			private set
			{
				cloudConnectEnabled = value;
			}
		}

		public bool CanOveruseOverride
		{
			get
			{
				return canOveruseOverride;
			}
			private set
			{
				canOveruseOverride = value;
			}
		}

		public string SessionID
		{
			get
			{
				return sessionId;
			}
			private set
			{
				sessionId = value;
			}
		}

		public float? SessionTimeoutMinutes
		{
			get
			{
				return sessionTimeoutMinutes;
			}
			private set
			{
				sessionTimeoutMinutes = value;
			}
		}

		public bool PrivacyMode
		{
			get
			{
				return privacyMode;
			}
			private set
			{
				privacyMode = value;
			}
		}

		public bool FreshFromServer
		{
			get
			{
				return freshFromServer;
			}
			private set
			{
				freshFromServer = value;
			}
		}

		/// <summary>
		/// Formats each signed pair with IconOptions.HideDevice and joins the results with a
		/// separator string, in the dictionary's enumeration order. An empty dictionary yields an
		/// empty string.
		/// </summary>
		public string HideDevice()
		{
			string a = StreamEventArgs.HideDevice(179);
			return string.Join(a, signedValues.Select((KeyValuePair<string, string> pair) => IconOptions.HideDevice(pair.Key, StreamEventArgs.HideDevice(3373), pair.Value)).ToArray());
		}

		/// <summary>
		/// Overwrites SessionID with ReferenceService.keywordsInitialized and touches nothing else.
		/// </summary>
		public void JoinBookmark()
		{
			SessionID = ReferenceService.keywordsInitialized;
		}

		/// <summary>
		/// Looks up the signed dictionary. A missing key and a key stored with an empty value both
		/// return "".
		/// </summary>
		public string EnableEditor(string key)
		{
			string result;
			if (signedValues.TryGetValue(key, out result))
			{
				return result;
			}
			return "";
		}

		/// <summary>
		/// Same lookup as EnableEditor, but against the unsigned raw dictionary.
		/// </summary>
		public string UnregisterServer(string key)
		{
			string result;
			if (rawValues.TryGetValue(key, out result))
			{
				return result;
			}
			return "";
		}

		/// <summary>
		/// Writes only to rawValues and leaves signedValues and the typed properties unchanged. The
		/// next SearchStore call clears this entry.
		/// </summary>
		public void LoadPackage(string key, string value)
		{
			rawValues[key] = value;
		}

		public bool ExtractEditor
		{
			get
			{
				// With no stop date the answer is false, whatever the current time.
				if (StopDate.HasValue)
				{
					return DiskInfo.HideDevice(StopDate.Value, DateTime.UtcNow);
				}
				return false;
			}
		}

		public bool OrderXmlFile
		{
			get
			{
				return DiskInfo.HideDevice(SubTerm, DateTime.UtcNow);
			}
		}

		public bool HideProcess
		{
			get
			{
				// Active and Failed are judged by SubTerm; Terminated, Cancelled and any other
				// status are judged by SubRenew.
				if (SubscriptionStatus == SubscriptionStatus.Active || SubscriptionStatus == SubscriptionStatus.Failed)
				{
					return DiskInfo.HideDevice(SubTerm, DateTime.UtcNow);
				}
				return DiskInfo.HideDevice(SubRenew, DateTime.UtcNow);
			}
		}

		public bool CopyPage
		{
			get
			{
				return DiskInfo.HideDevice(Expiration, DateTime.UtcNow);
			}
		}

		public bool OrderStub
		{
			get
			{
				return string.IsNullOrEmpty(MaintenanceMessage);
			}
		}

		/// <summary>
		/// Converts a non-UTC time to UTC first, so MaintenanceExpiration, which ReduceFunction
		/// labels UTC, is compared on the same basis. ToUniversalTime treats an Unspecified kind as
		/// local time.
		/// </summary>
		public bool DeployConfig(DateTime time)
		{
			if (time.Kind != DateTimeKind.Utc)
			{
				time = time.ToUniversalTime();
			}
			return DiskInfo.HideDevice(MaintenanceExpiration, time);
		}

		public void SearchStore(string bundle, string verificationKey, bool fromServer)
		{
			OriginalSerializedBundle = bundle;
			// Two different substrings are each replaced with the same third string, so the single
			// split on '\n' below sees one line separator form.
			string normalized = bundle.Replace(StreamEventArgs.HideDevice(130), StreamEventArgs.HideDevice(311)).Replace(StreamEventArgs.HideDevice(135), StreamEventArgs.HideDevice(311));
			string[] lines = normalized.Split(new char[]
			{
				'\n'
			});
			// Both dictionaries are emptied so repeated calls don't mix entries. Typed properties
			// are not reset here, so any key missing from the new bundle leaves its old value,
			// except for the few fields that are assigned on both branches below.
			rawValues.Clear();
			signedValues.Clear();
			foreach (string line in lines)
			{
				string[] pair = line.Split(new char[]
				{
					'='
				}, 2);
				// A line without '=' is skipped. The split limit of 2 keeps later '=' characters
				// in the value, so "a=b=c" gives key "a" and value "b=c". Raw values are not
				// trimmed.
				if (pair.Length == 2)
				{
					rawValues[pair[0]] = pair[1];
				}
			}
			// If either entry is missing, signedValues stays empty and every TryGetValue below
			// fails.
			if (rawValues.ContainsKey(StreamEventArgs.HideDevice(42855)))
			{
				if (rawValues.ContainsKey(StreamEventArgs.HideDevice(42862)))
				{
					// Convert.FromBase64String throws FormatException on text that is not valid
					// Base64, which aborts the whole parse.
					byte[] payload = Convert.FromBase64String(rawValues[StreamEventArgs.HideDevice(42855)]);
					string payloadText = Encoding.UTF8.GetString(payload);
					byte[] signature = Convert.FromBase64String(rawValues[StreamEventArgs.HideDevice(42862)]);
					// The lines below are split into signedValues whatever Verify returns; the
					// result only lands in ValidSignature.
					ValidSignature = DirectoryFactory.Verify(payload, signature, verificationKey);
					// RemoveEmptyEntries drops blank lines. A remaining line without '=' still
					// becomes a key with an empty value, and only values are trimmed, not keys.
					lines = payloadText.Split(new char[]
					{
						'\n'
					}, StringSplitOptions.RemoveEmptyEntries);
					foreach (string entry in lines)
					{
						string[] entryPair = entry.Split(new char[]
						{
							'='
						}, 2);
						if (entryPair.Length >= 1)
						{
							// Add throws ArgumentException when a key repeats, compared without
							// case, in the payload.
							signedValues.Add(entryPair[0], (entryPair.Length > 1) ? entryPair[1].Trim() : string.Empty);
						}
					}
				}
			}
			// Must come before the first ReduceFunction call so that every date sees the same
			// offset.
			ExtractMethod(signedValues);
			string value;
			if (signedValues.TryGetValue(StreamEventArgs.HideDevice(42869), out value))
			{
				Expiration = ReduceFunction(value);
			}
			else if (fromServer)
			{
				Expiration = DateTime.UtcNow.AddYears(20);
			}
			if (signedValues.TryGetValue(StreamEventArgs.HideDevice(42876), out value))
			{
				BuildVersion = value;
				// new Version throws on text it cannot parse. Components not given come back as -1
				// and are clamped: "2.5" gives 2.5.0.0.
				Version parsed = new Version(value);
				Version = new Version(parsed.Major, parsed.Minor, (parsed.Build > 0) ? parsed.Build : 0, (parsed.Revision > 0) ? parsed.Revision : 0);
			}
			if (signedValues.TryGetValue(StreamEventArgs.HideDevice(42883), out value))
			{
				MachineSpecificID = value;
			}
			if (signedValues.TryGetValue(StreamEventArgs.HideDevice(42890), out value))
			{
				// Splits on commas without trimming, so "a, b" gives "a" and " b". An empty value
				// gives one empty entry.
				Purchases = value.Split(new char[]
				{
					','
				});
			}
			if (signedValues.TryGetValue(StreamEventArgs.HideDevice(42909), out value))
			{
				RequestIssuedTime = ReduceFunction(value);
			}
			if (signedValues.TryGetValue(StreamEventArgs.HideDevice(42916), out value))
			{
				MaintenanceExpiration = ReduceFunction(value);
			}
			if (signedValues.TryGetValue(StreamEventArgs.HideDevice(29938), out value))
			{
				SessionID = value;
			}
			if (signedValues.TryGetValue(StreamEventArgs.HideDevice(42927), out value))
			{
				float minutes;
				// Parsed with the current culture. A failed parse leaves the previous timeout.
				if (float.TryParse(value, out minutes))
				{
					SessionTimeoutMinutes = new float?(minutes);
				}
			}
			Edition = LicenseStatusMode.Unknown;
			if (signedValues.TryGetValue(StreamEventArgs.HideDevice(42942), out value))
			{
				int editionValue;
				if (int.TryParse(value, out editionValue))
				{
					// Any integer is cast, including values that no LicenseStatusMode member
					// defines.
					Edition = (LicenseStatusMode)editionValue;
				}
			}
			if (signedValues.TryGetValue(StreamEventArgs.HideDevice(42957), out value))
			{
				// int.Parse throws FormatException on non-numeric text, unlike the TryParse calls
				// around it.
				LicenseCount = int.Parse(value);
			}
			if (signedValues.TryGetValue(StreamEventArgs.HideDevice(42964), out value))
			{
				// Ordinal, case-sensitive comparison. Any other text sets false.
				KeyOK = value.Equals(StreamEventArgs.HideDevice(42975));
			}
			if (signedValues.TryGetValue(StreamEventArgs.HideDevice(42978), out value))
			{
				LicenseKey = value;
			}
			if (signedValues.TryGetValue(StreamEventArgs.HideDevice(42985), out value))
			{
				Groups = value.Split(new char[]
				{
					','
				});
			}
			if (signedValues.TryGetValue(StreamEventArgs.HideDevice(42998), out value))
			{
				Email = value;
			}
			if (signedValues.TryGetValue(StreamEventArgs.HideDevice(43009), out value))
			{
				Flags = value.Split(new char[]
				{
					','
				});
			}
			else
			{
				// Flags is assigned on both branches, so the Contains checks at the end of the
				// method always run against this call's value.
				Flags = FunctionInvoker.HideDevice(0);
			}
			if (signedValues.TryGetValue(StreamEventArgs.HideDevice(43020), out value))
			{
				// One marker substring becomes Environment.NewLine and another is removed.
				Message = value.Replace(StreamEventArgs.HideDevice(43027), Environment.NewLine).Replace(StreamEventArgs.HideDevice(43032), "");
			}
			if (signedValues.TryGetValue(StreamEventArgs.HideDevice(43037), out value))
			{
				MaintenanceMessage = Encoding.UTF8.GetString(Convert.FromBase64String(value));
			}
			if (signedValues.TryGetValue(StreamEventArgs.HideDevice(43054), out value))
			{
				// Throws FormatException for bad Base64, and the Uri constructor throws
				// UriFormatException if the decoded text is not a valid URI.
				MaintenanceUrl = new Uri(Encoding.UTF8.GetString(Convert.FromBase64String(value)));
			}
			if (signedValues.TryGetValue(StreamEventArgs.HideDevice(43071), out value))
			{
				StopDate = new DateTime?(ReduceFunction(value));
			}
			if (signedValues.TryGetValue(StreamEventArgs.HideDevice(43080), out value))
			{
				Overuse = MemoryAttribute.HideDevice(value, StreamEventArgs.HideDevice(42975));
			}
			if (signedValues.TryGetValue(StreamEventArgs.HideDevice(43095), out value))
			{
				OveruseMessage = Encoding.UTF8.GetString(Convert.FromBase64String(value));
			}
			if (signedValues.TryGetValue(StreamEventArgs.HideDevice(43126), out value))
			{
				OveruseOverride = value;
				// An entry that is present but empty still leaves CanOveruseOverride false.
				CanOveruseOverride = !string.IsNullOrEmpty(value);
			}
			else
			{
				OveruseOverride = ReferenceService.keywordsInitialized;
				CanOveruseOverride = false;
			}
			if (signedValues.TryGetValue(StreamEventArgs.HideDevice(43159), out value))
			{
				IsSubscription = value.Equals(StreamEventArgs.HideDevice(42975));
			}
			else
			{
				IsSubscription = false;
			}
			// Renewal, term and status are read only for subscriptions. Otherwise they keep
			// whatever values they had before.
			if (IsSubscription)
			{
				if (signedValues.TryGetValue(StreamEventArgs.HideDevice(43170), out value))
				{
					SubRenew = ReduceFunction(value);
				}
				if (signedValues.TryGetValue(StreamEventArgs.HideDevice(43187), out value))
				{
					SubTerm = ReduceFunction(value);
				}
				// The default is Terminated, so a missing or unrecognised status string counts as
				// Terminated. Recognised strings are matched ignoring case.
				SubscriptionStatus = SubscriptionStatus.Terminated;
				if (signedValues.TryGetValue(StreamEventArgs.HideDevice(43202), out value))
				{
					if (string.Equals(value, StreamEventArgs.HideDevice(43221), StringComparison.OrdinalIgnoreCase))
					{
						SubscriptionStatus = SubscriptionStatus.Active;
					}
					else if (string.Equals(value, StreamEventArgs.HideDevice(43234), StringComparison.OrdinalIgnoreCase))
					{
						SubscriptionStatus = SubscriptionStatus.Cancelled;
					}
					else if (string.Equals(value, StreamEventArgs.HideDevice(43253), StringComparison.OrdinalIgnoreCase))
					{
						SubscriptionStatus = SubscriptionStatus.Failed;
					}
				}
			}
			// PrivacyMode is only ever set to true here, so a later bundle without the flag does
			// not clear it. CloudConnectEnabled, below, is recomputed on each call.
			if (Flags.Contains(StreamEventArgs.HideDevice(43266)))
			{
				PrivacyMode = true;
			}
			CloudConnectEnabled = Flags.Contains(StreamEventArgs.HideDevice(43273));
		}

		/// <summary>
		/// A null bundle becomes empty. That yields no raw pairs, empty signed values, Edition
		/// Unknown, and, with fromServer true, an Expiration 20 years ahead. FreshFromServer is set
		/// only after parsing.
		/// </summary>
		public static FileSettings QuoteNode(string bundle, string verificationKey, bool fromServer = false)
		{
			if (bundle == null)
			{
				bundle = string.Empty;
			}
			FileSettings settings = new FileSettings();
			settings.SearchStore(bundle, verificationKey, fromServer);
			settings.FreshFromServer = fromServer;
			return settings;
		}

		/// <summary>
		/// Resets the offset to zero and then reads whole minutes from the given dictionary: "-120"
		/// gives minus two hours. Non-integer text leaves the offset at zero.
		/// </summary>
		public void ExtractMethod(Dictionary<string, string> values)
		{
			timeOffset = TimeSpan.Zero;
			string offsetText = string.Empty;
			if (values.TryGetValue(StreamEventArgs.HideDevice(43278), out offsetText))
			{
				int minutes = 0;
				if (int.TryParse(offsetText, out minutes))
				{
					timeOffset = TimeSpan.FromMinutes((double)minutes);
				}
			}
		}

		/// <summary>
		/// ParseExact with the invariant culture throws FormatException when the text does not
		/// match the pattern. The adjusted value's ticks are kept unchanged and only its Kind is
		/// set to Utc, so no time zone conversion takes place.
		/// </summary>
		public DateTime ReduceFunction(string text)
		{
			DateTime dateTime = DateTime.ParseExact(text, StreamEventArgs.HideDevice(43285), CultureInfo.InvariantCulture);
			dateTime = PartitionStream.HideDevice(dateTime, timeOffset);
			return new DateTime(dateTime.Ticks, DateTimeKind.Utc);
		}
	}
}
