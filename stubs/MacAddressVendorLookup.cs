// Stand-in for the MacAddressVendorLookup library: finds the vendor of a MAC address in the IEEE
// registries. The tables come at run time from Debian's ieee-data package (/usr/share/ieee-data:
// oui36.csv, mam.csv, iab.csv, oui.csv, else oui.txt); the longest matching prefix wins
// (36, then 28, then 24 bits).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MacAddressVendorLookup
{
	public static class ManufBinResource
	{
		private const string Folder = "/usr/share/ieee-data/";

		/// <summary>The registry tables as one text stream; throws FileNotFoundException when ieee-data is missing.</summary>
		public static async Task<Stream> GetStream()
		{
			var files = new[] { "oui36.csv", "mam.csv", "iab.csv", "oui.csv" }.Select(f => Folder + f).Where(File.Exists).ToList();
			if (!files.Any(f => f.EndsWith("oui.csv"))) files.Add(Folder + "oui.txt");
			var all = new MemoryStream();
			foreach (var file in files)
				using (var stream = File.OpenRead(file)) await stream.CopyToAsync(all);
			all.Position = 0;
			return all;
		}
	}

	public class MacVendorInfo
	{
		public MacVendorInfo(string organization) { Organization = organization; }
		public string Organization { get; }
	}

	public class MacVendorBinaryReader
	{
		// Hex prefix (6, 7 or 9 digits, upper case) -> organisation.
		internal readonly Dictionary<string, MacVendorInfo> Prefixes = new Dictionary<string, MacVendorInfo>();

		// A CSV row "Registry,Assignment,Organization Name,..." (the name may be quoted) or an
		// oui.txt line "AABBCC     (base 16)		Organization".
		private static readonly Regex Row = new Regex(@"^(?:[^,]*,(?<prefix>[0-9A-Fa-f]{6,9}),(?:""(?<org>(?:[^""]|"""")*)""|(?<org>[^,]*))|(?<prefix>[0-9A-Fa-f]{6})\s+\(base 16\)\s*(?<org>.*))");

		public async Task Init(Stream stream)
		{
			using var reader = new StreamReader(stream, Encoding.UTF8);
			string line;
			while ((line = await reader.ReadLineAsync()) != null)
			{
				var m = Row.Match(line);
				if (m.Success) Prefixes[m.Groups["prefix"].Value.ToUpperInvariant()] = new MacVendorInfo(m.Groups["org"].Value.Replace("\"\"", "\"").Trim());
			}
		}
	}

	public class AddressMatcher
	{
		private readonly MacVendorBinaryReader reader;

		public AddressMatcher(MacVendorBinaryReader reader) { this.reader = reader; }

		/// <summary>The vendor of the address, or null when no registry prefix matches.</summary>
		public MacVendorInfo FindInfo(PhysicalAddress address)
		{
			string hex = address?.ToString() ?? "";
			foreach (int digits in new[] { 9, 7, 6 })
				if (hex.Length >= digits && reader.Prefixes.TryGetValue(hex.Substring(0, digits), out var info)) return info;
			return null;
		}
	}
}
