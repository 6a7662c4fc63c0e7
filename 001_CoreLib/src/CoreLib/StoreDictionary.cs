/*
 * Serializes the samples of a DirectorySet into a binary stream: a header, then a compressed body
 * holding metadata, a log ID hash, hop sections with host indexes, a timestamp table, one latency
 * series per host, and annotations. The static HideDevice runs the private constructor on a
 * background task, and the constructor does all of the work. LoadSections fills the private lists
 * before anything is written. It does this through BuildHopSections, which calls AddHopHosts for
 * each new path and AddLatencies for each complete sample, and through LoadAnnotations.
 * AddHopHosts and AddLatencies build the same host-ID-plus-occurrence key, so AddLatencies finds
 * the records that AddHopHosts registered.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Seldevel.Interfaces;

using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Seldevel.Model;
using Utils;

namespace CoreLib
{
    /// <summary>
    /// Per-host record that is written after the time table. StartOffset is the sample index where
    /// this host's series begins, and Latencies holds one short per sample from there.
    /// </summary>
    public class PcitureInvoker
    {
        public string IPAddress { get; set; } = string.Empty;
        public string HostName { get; set; } = string.Empty;
        public string UniqueID { get; set; }
        public int HostID { get; set; }
        public int SampleCount { get; set; }
        public int StartOffset { get; set; }
        public List<short> Latencies { get; set; }

        /// <summary>
        /// Pads the latency list with the given value until it covers the requested number of samples.
        /// </summary>
        public void HideDevice(int sampleCount, short value)
        {
            // Count + StartOffset is the next sample index the series covers. For example, with
            // StartOffset 2, three latencies and sampleCount 7, two values are added and
            // SampleCount grows by 2. If the series already reaches sampleCount, nothing is added.
            while ((Latencies.Count + StartOffset) < sampleCount)
            {
                Latencies.Add(value);
                SampleCount++;
            }
        }
    }

    /// <summary>
    /// Annotation record. LoadAnnotations sets only Comment and SampleNum, so HostNum is written as
    /// -1.
    /// </summary>
    public class DatabaseConverter
    {
        public DatabaseConverter()
        {
            Comment = string.Empty;
            SampleNum = 0;
            HostNum = -1;
        }

        public string Comment { get; set; }
        public int SampleNum { get; set; }
        public int HostNum { get; set; }
    }

    /// <summary>
    /// Thrown by LoadSections when no samples are selected, and by AddLatencies when a real host's
    /// series already covers the current sample.
    /// </summary>
    public class ProcessEditor : Exception
    {
        public ProcessEditor(string message) : base(message) { }
    }

    public class StoreDictionary
    {
        private MemoryEventArgs _fileHeader;
        private StubDesigner _metadataSection;
        private uint _logIdHash;

        /// <summary>
        /// One entry per run of consecutive complete samples that share the same HideDevice
        /// reference.
        /// </summary>
        private List<OptionsSerializer> _hopDataSection;
        /// <summary>
        /// Sized in LoadSections and filled in order by BuildHopSections through a running index.
        /// </summary>
        private double[] _hopTimesSection;
        private List<PcitureInvoker> _hostDataSection;
        private List<DatabaseConverter> _annotationDataSection;

        /// <summary>
        /// The lock on document.Entities serializes this export with other code that locks the same
        /// object. Exceptions from loading or writing surface through the returned task, and the
        /// output stream is left open.
        /// </summary>
        public static Task HideDevice(DirectorySet document, Stream output, string logID, ViewAttribute platform,
            string os, string build, int maxSamples, AspectEditor filter = null)
        {
            return Task.Run(() =>
            {
                lock (document.Entities)
                {
                    // The instance is discarded because the constructor both builds and writes
                    // everything.
                    _ = new StoreDictionary(document, output, logID, platform,
                        os, build, maxSamples, filter);
                }
            });
        }

        private StoreDictionary(DirectorySet document, Stream output, string logID, ViewAttribute platform,
            string os, string build, int maxSamples, AspectEditor filter = null)
        {
            // A null or empty logID is written as hash 0.
            _logIdHash = string.IsNullOrEmpty(logID)
                ? 0
                : ToolbarInvoker.JoinBookmark(Encoding.UTF8.GetBytes(logID));

            // All sections are loaded before any byte is written, so an empty sample set throws
            // before output is touched.
            CreateFileHeader(document.Entities);
            CreateMetadata(document.Entities, document.Hosts, platform, os, build);
            LoadSections(document, maxSamples, filter);

            BinaryWriter writer = new BinaryWriter(output, Encoding.UTF8, true);
            // The header always goes out uncompressed through the plain writer.
            _fileHeader.JoinBookmark(writer);

            DeflateStream compStream = null;
            // CreateFileHeader always sets IsCompressed, so this branch runs on every export.
            if (_fileHeader.IsCompressed)
            {
                BinaryWriter writer1 = writer;
                // Two fixed bytes are written uncompressed right after the header, before
                // compression begins.
                byte[] numArray = ClientType.HideDevice(2);
                numArray[0] = 120;
                numArray[1] = 156;
                writer1.Write(numArray);
                // The plain writer is flushed and disposed before the DeflateStream wraps output,
                // so its bytes land ahead of the compressed data. leaveOpen keeps output usable.
                writer.Flush();
                writer.Dispose();
    
                compStream = new DeflateStream(output, CompressionMode.Compress, true);
                writer = new BinaryWriter(compStream, Encoding.UTF8, true);
            }

            // From here on every write goes through compStream.
            _metadataSection.JoinBookmark(writer);
            writer.Write(_logIdHash);

            // The host count comes before the hop sections, although the host records themselves
            // follow the time table.
            writer.Write(_hostDataSection.Count);
            writer.Write(_hopDataSection.Count);
            // write trace data
            foreach(OptionsSerializer traceSection in _hopDataSection)
            {
                // Each hop section is its HopCount, SampleStart and SampleEnd, then a buffer sized
                // at four bytes per hop that receives the host indexes.
                writer.Write(traceSection.HopCount);
                writer.Write(traceSection.SampleStart);
                writer.Write(traceSection.SampleEnd);
                byte[] intArray = ClientType.HideDevice(traceSection.HopCount * 4);
                Buffer.BlockCopy(
                    traceSection.HostIndexes.ToArray(), 
                    0, 
                    intArray, 
                    0,
                    (int)NodeFactory.HideDevice(intArray));
			    writer.Write(intArray);
            }        	

            // The time table is written as a count, one less than the value
            // ComponentHelper.HideDevice returns for it, followed by eight bytes per element.
            writer.Write((int)ComponentHelper.HideDevice(_hopTimesSection) - 1);
            byte[] doubleArray = ClientType.HideDevice(
        			(int)ComponentHelper.HideDevice(_hopTimesSection) * 8);
            Buffer.BlockCopy(_hopTimesSection, 0, 
            		doubleArray, 0,
            		(int)NodeFactory.HideDevice(doubleArray));
            writer.Write(doubleArray);
        
            // Each host is written as three strings, SampleCount, StartOffset, then a buffer sized
            // at two bytes per sample.
            foreach (PcitureInvoker hostInfo in _hostDataSection)
            {
                FormSerializer.UnregisterServer(writer, hostInfo.IPAddress);
                FormSerializer.UnregisterServer(writer, hostInfo.HostName);
                FormSerializer.UnregisterServer(writer, hostInfo.UniqueID);
                writer.Write(hostInfo.SampleCount);
                writer.Write(hostInfo.StartOffset);
                byte[] shortArray = ClientType.HideDevice(hostInfo.SampleCount * 2);
                Buffer.BlockCopy(hostInfo.Latencies.ToArray(), 0, shortArray, 0,
                	(int)NodeFactory.HideDevice(shortArray));
                writer.Write(shortArray);
            }
        
            writer.Write(_annotationDataSection.Count);
            foreach (DatabaseConverter noteInfo in _annotationDataSection)
            {
                FormSerializer.UnregisterServer(writer, noteInfo.Comment);
                writer.Write(noteInfo.SampleNum);
                writer.Write(noteInfo.HostNum);
            }

            // The writer is flushed and disposed before compStream, so buffered data reaches the
            // deflate stream before that stream is closed. The output stream stays open.
            writer.Flush();
            writer.Dispose();
            compStream?.Dispose();
        }

        private void CreateFileHeader(DatabaseManager entities)
        {
            // Fixed values: file id 255, version 4.10, compressed body.
            _fileHeader = new MemoryEventArgs
            {
                FileId = 255,
                HeaderString = StreamEventArgs.HideDevice(44229),
                FileVersion = 4.10m,
                IsCompressed = true
            };
        }

        /// <summary>
        /// TimeZone is derived from the standard BaseUtcOffset in hours. TimeOffset is the current
        /// offset in minutes, including daylight saving, so UTC+5:30 gives 330. TimeOfSave comes
        /// from the UTC clock.
        /// </summary>
        private void CreateMetadata(DatabaseManager entities, Seldevel.Model.Hosts hosts, 
            ViewAttribute platform, string os, string build)
        {
            DateTime now = DateTime.Now;
            _metadataSection = new StubDesigner
            {
                Version = 1.00m,
                Platform = platform,
                OS = os,
                Build = build,
                OriginalTarget = hosts.TargetHost.AliasName,
                TargetIP = hosts.TargetHost.IPAddress.ToString(),
                TargetName = hosts.TargetHost.HostName,
                TimeZone = BitmapSettings.HideDevice(StreamEventArgs.HideDevice(44559), TimeZoneInfo.Local.BaseUtcOffset.TotalHours.ToString()
                    .Replace(StreamEventArgs.HideDevice(717), StreamEventArgs.HideDevice(3373))),
                TimeOffset = (short)TimeZoneInfo.Local.GetUtcOffset(now).TotalMinutes,
                TimeOfSave = FormSerializer.JoinBookmark(DateTime.UtcNow)
            };
        }

        private string FormatAddress(System.Net.IPAddress address)
        {
            // Addresses that IpAddressExtension.IsNull reports are written as a fixed string
            // instead of their text form.
            if (IpAddressExtension.IsNull(address))
            {
                return StreamEventArgs.HideDevice(3430);
            }
            return address.ToString();
        }

        /// <summary>
        /// With a filter, only the last maxSamples results are kept: 150 results with maxSamples
        /// 100 skip the first 50. When maxSamples is 0 or less, all results are kept.
        /// </summary>
        private void LoadSections(DirectorySet document, int maxSamples, AspectEditor filter = null)
        {

            _annotationDataSection = new List<DatabaseConverter>();
            _hostDataSection = new List<PcitureInvoker>();
            _hopDataSection = new List<OptionsSerializer>();

            IEnumerable<OutlineSerializer> tmpUpdates;
            if (BookmarkStack.HideDevice(filter, PackageInfo.keywordsInitialized))
            {
                tmpUpdates = document.DeployMethod(filter, maxSamples);
                if (maxSamples > 0 && tmpUpdates.Count() > maxSamples)
                {
                    tmpUpdates = tmpUpdates.Skip(tmpUpdates.Count() - maxSamples);
                }
            }
            else
            {
                tmpUpdates = document.DeployMethod(maxSamples);
            }

            if (tmpUpdates.Count() == 0)
            {
                throw new ProcessEditor(StreamEventArgs.HideDevice(44566));
            }

            // Each sample needs one time slot, and each trace start needs one more. Five samples
            // with two starts give 7 slots.
            var setCount = tmpUpdates.Count() + tmpUpdates.Count(o => o.IsStartTrace);

            // Reserve an extra time slot when the first sample does not start a trace.
            if (!tmpUpdates.First().IsStartTrace)
            {
                setCount++;
            }

            _hopTimesSection = EditorFactory.HideDevice(setCount);
            BuildHopSections(document, tmpUpdates);
            LoadAnnotations(document);
        }

        /// <summary>
        /// Each comment kept by OrderXmlFile with the not-deleted predicate is placed at the index
        /// BinarySearch finds for its date in SampleSets.
        /// </summary>
        private void LoadAnnotations(DirectorySet document)
        {
            foreach (BuilderOptions note in document.Entities.Comments.OrderXmlFile(o => !o.Deleted))
            {
                DatabaseConverter noteInfo = new DatabaseConverter();
                int sampleNum = document.Entities.SampleSets.BinarySearch(note.Date);
                // A missing date yields the complement of the insertion index, for example -4
                // becomes 3, which is the first later sample.
                if (sampleNum < 0)
                    sampleNum = ~sampleNum;
                noteInfo.SampleNum = sampleNum;
                noteInfo.Comment = note.Contents;
                _annotationDataSection.Add(noteInfo);
            }
        }

        /// <summary>
        /// Only complete samples are used. currentTimeIdx walks the time table, and
        /// currentTimeSample counts sample positions. Example with start, normal, start: times go
        /// to indexes 0 through 4, and sample positions go 1, 2, then 4. The later trace start adds
        /// an empty gap position 3.
        /// </summary>
        private void BuildHopSections(DirectorySet document, IEnumerable<OutlineSerializer> samples)
        {
            Dictionary<string, int> hostLookup = new Dictionary<string, int>(document.Hosts.Count);
            OutlineSerializer tmpData = null;
            OptionsSerializer tmpSection = null;
            int currentTimeSample = 0;
            int currentTimeIdx = 0;

            foreach (OutlineSerializer tmp in samples)
            {
                if (tmp.IsComplete)
                {
                    // A new section starts whenever the sample's HideDevice differs by reference
                    // from the previous complete sample's.
                    if (tmpData == null || !ReferenceEquals(tmp.HideDevice, tmpData.HideDevice))
                    {
                        ushort lastHop = tmp.HideDevice.Hosts.LastHopNumber;
                        tmpSection = new OptionsSerializer
                        {
                            SampleStart = currentTimeSample,
                            HopCount = tmp.HideDevice.Hosts.LastHopNumber,
                            HostIndexes = ImageList.HideDevice(lastHop)
                        };
                        _hopDataSection.Add(tmpSection);

                        AddHopHosts(document, tmp, currentTimeSample, hostLookup, 
                            document.Entities, tmpSection, lastHop);
                    }

                    // The extra time here is computed from TraceDatime and TraceInterval. The
                    // sample counter advances only when it is not 0, which leaves a gap slot at
                    // later trace starts.
                    if (tmp.IsStartTrace || currentTimeIdx == 0)
                    {
                        _hopTimesSection[currentTimeIdx] = FormSerializer.JoinBookmark(
                                PartitionStream.HideDevice(tmp.TraceDatime, tmp.TraceInterval));
                        currentTimeIdx++;
                        if (currentTimeSample != 0)
                        {
                            currentTimeSample++;
                        }
                    }

                    // SampleEnd is refreshed for every sample, so it ends one past the last
                    // position in the section.
                    tmpSection.SampleEnd = currentTimeSample + 1;
                    _hopTimesSection[currentTimeIdx] = FormSerializer.JoinBookmark(tmp.TraceDatime);
                    currentTimeIdx++;
                    currentTimeSample++;

                    // currentTimeSample is passed after the increment, so it is the position count
                    // that the host series must reach.
                    AddLatencies(tmp, currentTimeSample, hostLookup, document.Entities, document.Hosts);
                    tmpData = tmp;
                }
            }
        }

        /// <summary>
        /// Hops are numbered from 1. A host that appears several times in one sample gets
        /// occurrence counts 1, 2 and so on, so each appearance maps to its own host record.
        /// </summary>
        private void AddHopHosts(DirectorySet document, OutlineSerializer sample, int sampleIndex, 
            Dictionary<string, int> hostLookup, DatabaseManager entities, 
            OptionsSerializer section, ushort hopCount)
        {
            // Read all hosts in this sample.
            Dictionary<ActionTable, int> latCount = new Dictionary<ActionTable, int>();
            for (int idx = 0; idx < hopCount; idx++)
            {
                string key = string.Empty;

                ActionTable tmpHost;
                if (!sample.HideDevice.Hosts.TryGetHost((ushort)(idx + 1), out tmpHost))
                {
                    // Each hop must have at least one host record, so 
                    // use an empty host record for missing hops.
                    tmpHost = document.Hosts.EmptyHost;
                }

                int count = 0;
                if (latCount.TryGetValue(tmpHost, out count))
                {
                    count++;
                }
                else
                {
                    count = 1;
                }
                latCount[tmpHost] = count;

                key = ViewInvoker.HideDevice(
                    tmpHost.HostID, StreamEventArgs.HideDevice(3464), count);

                int idKey;
                // An unseen key appends a record whose series starts at sampleIndex and is still
                // empty. Its UniqueID combines the host ID bytes with the document's hash code.
                if (!hostLookup.TryGetValue(key, out idKey))
                {
                    string uid = PathContext.HideDevice(
                            StreamEventArgs.HideDevice(44635),
                            BitConverter.ToString
                                (BitConverter.GetBytes(tmpHost.HostID)).Replace(StreamEventArgs.HideDevice(3430), string.Empty),
                            StreamEventArgs.HideDevice(3430),
                            BitConverter.ToString(BitConverter.GetBytes(document.GetHashCode())).Replace(StreamEventArgs.HideDevice(3430), string.Empty));
                    idKey = _hostDataSection.Count;
                    hostLookup.Add(key, idKey);
                    _hostDataSection.Add(new PcitureInvoker
                    {
                        IPAddress = FormatAddress(tmpHost.IPAddress),
                        HostName = IpAddressExtension.IsNull(tmpHost.IPAddress) ? string.Empty : tmpHost.PreferredName,
                        UniqueID = uid,
                        StartOffset = sampleIndex,
                        Latencies = new List<short>(sampleIndex)
                    });
                }
                // The slot for hop idx+1 stores the index of that host record.
                section.HostIndexes[idx] = idKey;
            }
        }

        /// <summary>
        /// Uses the same occurrence-count keys as AddHopHosts, so each host appearance updates the
        /// record that was registered for it.
        /// </summary>
        private void AddLatencies(OutlineSerializer sample, int sampleCount, Dictionary<string, int> hostLookup, 
            DatabaseManager entities, Seldevel.Model.Hosts hosts)
        {
            // Collate the latency of every host in this sample.
            Dictionary<ActionTable, int> latCount = new Dictionary<ActionTable, int>();
            foreach (KeyValuePair<ushort, ActionTable> kv in sample.HideDevice.Hosts)
            {
                ushort hopNumber = kv.Key;
                ActionTable tmpHost = kv.Value;

                string key = string.Empty;

                int count = 0;
                if (latCount.TryGetValue(tmpHost, out count))
                {
                    count++;
                }
                else
                {
                    count = 1;
                }
                latCount[tmpHost] = count;

                key = ViewInvoker.HideDevice(
                    tmpHost.HostID, StreamEventArgs.HideDevice(3464), count);

                float latency;
                if (!sample.HostLatencies.TryGetValue(hopNumber, out latency))
                {
                    // A hop without a latency entry records DialogHelper.currentData.
                    latency = DialogHelper.currentData;
                }

                PcitureInvoker hostStats = _hostDataSection[hostLookup[key]];
                // A series that already covers this position is skipped for the empty host. For
                // any other host it is an error.
                if ((hostStats.SampleCount + hostStats.StartOffset) >= sampleCount)
                {
                    if (!ReferenceEquals(tmpHost, hosts.EmptyHost))
                    {
                        throw new ProcessEditor(StreamEventArgs.HideDevice(44644));
                    }
                    continue;   // We've already copied the data that we need.
                }

                // Insert an entry for unresponsive hops/hops with no latency info for each missing sample.
                if (sample.IsStartTrace && sampleCount > 2)
                {
                    // Fill all but the last sample with unresponsive entries
                    hostStats.HideDevice((int)sampleCount - 2, FormSerializer.IconSet.queryHeader);

                    hostStats.Latencies.Add(FormSerializer.LoadPackage(DialogHelper.queryHeader));
                    hostStats.SampleCount++;
                }
                else
                {
                    // Fill all missing samples with unresponsive entries
                    hostStats.HideDevice((int)sampleCount - 1, FormSerializer.IconSet.queryHeader);
                }

                // Add the new known sample
                hostStats.Latencies.Add(FormSerializer.LoadPackage(latency));
                // SampleCount is incremented alongside every Add, so it stays equal to
                // Latencies.Count.
                hostStats.SampleCount++;
            }
        }
    }
}
