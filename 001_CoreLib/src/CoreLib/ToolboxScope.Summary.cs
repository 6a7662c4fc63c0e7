using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Seldevel.Controller;
using Seldevel.Model;
using Seldevel.Persistence;

namespace CoreLib
{
    public partial class ToolboxScope
    {
        /// <summary>
        /// The engine's live summary over one SquadSummary row. The all-targets summary holds
        /// every loaded collector's target and is never stored; a named one holds the row's
        /// entries whose session is loaded, and writes its changes through persistence.SquadStorage.
        /// </summary>
        private sealed class Summary : ISummary
        {
            private sealed class Item : ISummaryItem
            {
                public string CollectorID { get; set; }
                public int HostID { get; set; }
            }

            private readonly ToolboxScope owner;
            private readonly ISquadSummary row;

            public Summary(ToolboxScope owner, ISquadSummary row)
            {
                this.owner = owner;
                this.row = row;
                ConfigurationID = owner.DefaultConfigurationID;
                owner.ExtractMethod += OnHop;
            }

            public bool IsAllTargets { get => row.IsAllTargets; set => row.IsAllTargets = value; }
            public string UniqueID { get => row.Guid.ToString(); set => row.Guid = Guid.Parse(value); }
            public int DbID { get => row.DbID; set => row.DbID = value; }
            public string ConfigurationID { get; set; }

            public string Name
            {
                get => row.Description;
                set
                {
                    row.Description = value;
                    if (!IsAllTargets) owner.persistence.SquadStorage.HideProcess(row);
                    SummaryRenamed?.Invoke(UniqueID, value);
                }
            }

            public List<ISummaryItem> Hosts
            {
                get => IsAllTargets
                    ? owner.Collectors.Values.Select(c => (ISummaryItem)new Item { CollectorID = c.CollectorID, HostID = ((ICollector)c).TargetHost.HostID }).ToList()
                    : row.Entries.Select(e => (e, c: owner.Collectors.Values.FirstOrDefault(c => c.SessionID == e.SessionID))).Where(p => p.c != null)
                        .Select(p => (ISummaryItem)new Item { CollectorID = p.c.CollectorID, HostID = p.e.HostID }).ToList();
                set => throw new NotSupportedException();
            }

            private IEnumerable<DirectorySet> Collectors() => Hosts.Select(h => owner.Collectors.TryGetValue(h.CollectorID, out var c) ? c : null).Where(c => c != null).Distinct();

            /// <summary>
            /// The all-targets summary already holds every host.
            /// </summary>
            public void AddHost(string collectorID, int hostID)
            {
                if (IsAllTargets || !owner.Collectors.TryGetValue(collectorID, out var collector)) return;
                var entry = new SquadSummaryEntry { SummaryDbID = row.DbID, SquadDbID = row.SquadDbID, SessionID = collector.SessionID, HostID = hostID };
                owner.persistence.SquadStorage.DeployConfig(entry);
                row.Entries.Add(entry);
            }

            public void RemoveHost(string collectorID, int hostID)
            {
                if (owner.Collectors.TryGetValue(collectorID, out var collector))
                    Remove(e => e.SessionID == collector.SessionID && e.HostID == hostID);
            }

            public void RemoveAllHostsFromSession(string sessionID) => Remove(e => e.SessionID == sessionID);

            /// <summary>
            /// The store deletes entries only with their summary, so the row is written anew
            /// with the entries that remain.
            /// </summary>
            private void Remove(Predicate<ISquadSummaryEntry> match)
            {
                if (IsAllTargets || row.Entries.RemoveAll(match) == 0) return;
                var store = owner.persistence.SquadStorage;
                store.OrderStub(row.DbID);
                row.DbID = 0;
                store.HideProcess(row);
                foreach (var entry in row.Entries)
                {
                    entry.DbID = 0;
                    entry.SummaryDbID = row.DbID;
                    store.DeployConfig(entry);
                }
            }

            public Task SetConfigIDAsync(string configID)
            {
                ConfigurationID = configID;
                foreach (var collector in Collectors())
                    collector.SetConfiguration(configID);
                return Task.CompletedTask;
            }

            public bool AnyRequireEntireDataAggregation() => Collectors().Any(c => c.RequiresEntireDataAggregation());

            private void OnHop(ITraceEventArgs args)
            {
                if (IsAllTargets || Hosts.Any(h => h.CollectorID == args.CollectorID))
                    TraceHopEvent?.Invoke(args);
            }

            public void Dispose() => owner.ExtractMethod -= OnHop;

            public event PcitureFactory TraceHopEvent;
            public event XmlFileList TargetHostChanged;
            public event NodeSite SummaryRenamed;
            public event FunctionStack SummaryChanged;
            public event AssemblyType HostNameResolved;
            public event BitmapDesigner CollectorConfigurationChanged;
            public event ConfigSerializer CollectorStatusChanged;
        }
    }
}
