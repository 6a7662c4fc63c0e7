// Stand-in for the Zeroconf library: mDNS / DNS-SD browsing (which service types answer on the
// link) and resolving (the hosts offering given service types), on Makaretu.Dns.Multicast.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Makaretu.Dns;

namespace Zeroconf
{
	public interface IZeroconfHost
	{
		/// <summary>The host's address as plain text (IPv4 when it has one).</summary>
		string IPAddress { get; }
		/// <summary>The service instance's name, e.g. "Printer" of "Printer._ipp._tcp.local".</summary>
		string DisplayName { get; }
	}

	public static class ZeroconfResolver
	{
		private class Host : IZeroconfHost
		{
			public string IPAddress { get; set; }
			public string DisplayName { get; set; }
		}

		/// <summary>
		/// Service types found on the link ("_http._tcp.local."), each with the addresses that
		/// announced it; never null. Queries up to retries times until something answers.
		/// </summary>
		public static async Task<ILookup<string, string>> BrowseDomainsAsync(TimeSpan scanTime, int retries, int retryDelayMilliseconds, CancellationToken cancellationToken = default)
		{
			var found = new List<(string Type, string Address)>();
			using var mdns = new MulticastService();
			using var discovery = new ServiceDiscovery(mdns);
			mdns.AnswerReceived += (s, e) => {
				foreach (var ptr in e.Message.Answers.OfType<PTRRecord>().Where(r => r.Name == ServiceDiscovery.ServiceName))
					lock (found) found.Add((ptr.DomainName + ".", e.RemoteEndPoint.Address.ToString()));
			};
			await Scan(mdns, () => discovery.QueryAllServices(), () => found.Count > 0, scanTime, retries, retryDelayMilliseconds, cancellationToken);
			lock (found) return found.Distinct().ToLookup(f => f.Type, f => f.Address);
		}

		/// <summary>Resolves the instances of the given service types; callback gets each host once.</summary>
		public static async Task<IReadOnlyList<IZeroconfHost>> ResolveAsync(IEnumerable<string> protocols, TimeSpan scanTime, int retries, int retryDelayMilliseconds, Action<IZeroconfHost> callback, CancellationToken cancellationToken)
		{
			var types = protocols.Select(p => new DomainName(p.TrimEnd('.'))).ToList();
			var hosts = new Dictionary<DomainName, IZeroconfHost>();
			using var mdns = new MulticastService();
			using var discovery = new ServiceDiscovery(mdns);
			discovery.ServiceInstanceDiscovered += (s, e) => {
				var name = e.ServiceInstanceName;
				if (!types.Any(t => name.IsSubdomainOf(t))) return;
				var records = e.Message.Answers.Concat(e.Message.AdditionalRecords).ToList();
				var target = records.OfType<SRVRecord>().FirstOrDefault(r => r.Name == name)?.Target;
				var address = records.OfType<AddressRecord>().Where(r => target == null || r.Name == target)
					.OrderBy(r => r.Address.AddressFamily == AddressFamily.InterNetwork ? 0 : 1).FirstOrDefault()?.Address ?? e.RemoteEndPoint.Address;
				var host = new Host { DisplayName = name.Labels[0], IPAddress = address.ToString() };
				lock (hosts)
				{
					if (!hosts.TryAdd(name, host)) return;
				}
				callback?.Invoke(host);
			};
			// QueryServiceInstances adds the ".local" domain itself.
			var query = types.Select(t => t.ToString()).Select(t => t.EndsWith(".local") ? t.Substring(0, t.Length - 6) : t).ToList();
			await Scan(mdns, () => query.ForEach(t => discovery.QueryServiceInstances(t)), () => hosts.Count > 0, scanTime, retries, retryDelayMilliseconds, cancellationToken);
			lock (hosts) return hosts.Values.ToList();
		}

		/// <summary>Sends the query and listens scanTime, at most retries times, until done() holds.</summary>
		private static async Task Scan(MulticastService mdns, Action query, Func<bool> done, TimeSpan scanTime, int retries, int retryDelayMilliseconds, CancellationToken ct)
		{
			mdns.Start();
			try
			{
				for (int attempt = 0; attempt < Math.Max(1, retries); attempt++)
				{
					if (attempt > 0) await Task.Delay(retryDelayMilliseconds, ct);
					query();
					await Task.Delay(scanTime, ct);
					if (done()) break;
				}
			}
			finally
			{
				mdns.Stop();
			}
		}
	}
}
