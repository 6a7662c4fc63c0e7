/*
 * Reads a binary trace file and merges its hosts, routes, sample times, latencies and comments
 * into a DirectorySet session. Each static entry point builds a fresh instance. Its ReadFile fills
 * the Ppt properties section by section: header, optional Deflate body, metadata, CRC, routes,
 * sample times, hosts and comments, with file-version checks deciding which fields are present.
 * Import then registers a target host and one entry per file host. It builds one sample set per
 * sample index for each route, and merges each route into the session or adds it as new, reporting
 * progress and honouring cancellation throughout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Seldevel.ImportExport;
using Seldevel.Model;

namespace CoreLib
{
    /// <summary>
    /// Not System.IO.MemoryStream; the constructor is private, so instances come only from
    /// OrderStub and serve a single import.
    /// </summary>
    public class MemoryStream
    {
        /// <summary>
        /// Read first; its FileVersion decides which optional fields every later read expects.
        /// </summary>
        private MemoryEventArgs pptHeader;
        private StubDesigner pptMetadata;
        /// <summary>
        /// Set only when FileContext.HideDevice accepts the file version against 4.01; otherwise
        /// stays 0.
        /// </summary>
        private uint pptCRC;
        private int pptHostCount;
        private int pptRouteCount;
        private List<OptionsSerializer> pptRoutes;
        private int pptTotalSampleCount;
        /// <summary>
        /// Holds one leading entry before the per-sample times, so sample n's time sits at index n
        /// + 1; GetSampleTime and the comment lookup rely on this shift.
        /// </summary>
        private List<DateTime> pptSampleTimes;
        private List<PcitureInvoker> pptHosts;
        private int pptCommentCount;
        private List<DatabaseConverter> pptComments;

        public MemoryEventArgs PptHeader
        {
            get { return pptHeader; }
            private set { pptHeader = value; }
        }
        public StubDesigner PptMetadata
        {
            get { return pptMetadata; }
            set { pptMetadata = value; }
        }
        public uint PptCRC
        {
            get { return pptCRC; }
            set { pptCRC = value; }
        }
        public int PptHostCount
        {
            get { return pptHostCount; }
            set { pptHostCount = value; }
        }
        public int PptRouteCount
        {
            get { return pptRouteCount; }
            set { pptRouteCount = value; }
        }
        public List<OptionsSerializer> PptRoutes
        {
            get { return pptRoutes; }
            set { pptRoutes = value; }
        }
        public int PptTotalSampleCount
        {
            get { return pptTotalSampleCount; }
            set { pptTotalSampleCount = value; }
        }
        public List<DateTime> PptSampleTimes
        {
            get { return pptSampleTimes; }
            set { pptSampleTimes = value; }
        }
        public List<PcitureInvoker> PptHosts
        {
            get { return pptHosts; }
            set { pptHosts = value; }
        }
        public int PptCommentCount
        {
            get { return pptCommentCount; }
            set { pptCommentCount = value; }
        }
        public List<DatabaseConverter> PptComments
        {
            get { return pptComments; }
            set { pptComments = value; }
        }

        /// <summary>
        /// Swapped for a decompressing reader when the header says the body is compressed.
        /// </summary>
        private BinaryReader reader;

        private MemoryStream()
        {
        }

        /// <summary>
        /// Rejects negative counts so the loops sized by them never run on a corrupt length.
        /// </summary>
        private int ReadCount()
        {
            int count = reader.ReadInt32();
            if (count < 0)
                throw new InvalidDataException();
            return count;
        }

        /// <summary>
        /// The hop count is one byte when ActivitySettings.HideDevice accepts the version against
        /// 2.32, and a 32-bit int otherwise.
        /// </summary>
        private int ReadHopCount()
        {
            int hopCount = 0;
            // Converting byte to int causes several problems for those versions that used byte.  
            // Therefore just try to read as byte and convert the result to int
            if (ActivitySettings.HideDevice(PptHeader.FileVersion, 2.32M))
                hopCount = Convert.ToInt32(reader.ReadByte());
            else
                hopCount = reader.ReadInt32();
            // Only the int path can yield a negative value; a byte converts to 0–255.
            if (hopCount < 0)
                throw new InvalidDataException();
            return hopCount;
        }

        /// <summary>
        /// Reads HopCount ints; the indexes are checked against the host list only after all hosts
        /// are read, near the end of ReadFile.
        /// </summary>
        private void ReadHostIndexes(OptionsSerializer route)
        {
            List<int> hostIndexes = new List<int>();
            for (int i = 0; i < route.HopCount; i++)
                hostIndexes.Add(reader.ReadInt32());
            route.HostIndexes = hostIndexes.ToArray();
        }

        /// <summary>
        /// Each route record is laid out as hop count, sample start, sample end, then that many
        /// host indexes; PptRouteCount must already be set.
        /// </summary>
        private void ReadRoutes()
        {
            PptRoutes = new List<OptionsSerializer>();
            for (int i = 0; i < PptRouteCount; i++)
            {
                OptionsSerializer route = new OptionsSerializer();
                route.HopCount = ReadHopCount();
                route.SampleStart = reader.ReadInt32();
                route.SampleEnd = reader.ReadInt32();
                ReadHostIndexes(route);
                PptRoutes.Add(route);
            }
        }

        /// <summary>
        /// Each host record holds IP text, host name, a UniqueID only for versions passing the 4.0
        /// check, sample count, start offset, then SampleCount 16-bit latencies. HostID is the
        /// position in the file, which Import shifts by 2.
        /// </summary>
        private void ReadHosts()
        {
            PptHosts = new List<PcitureInvoker>();
            for (int i = 0; i < PptHostCount; i++)
            {
                PcitureInvoker host = new PcitureInvoker();
                host.HostID = i;
                host.IPAddress = FormSerializer.EnableEditor(reader);
                host.HostName = FormSerializer.EnableEditor(reader);
                if (FileContext.HideDevice(PptHeader.FileVersion, 4.0M))
                    host.UniqueID = FormSerializer.EnableEditor(reader);
                host.SampleCount = ReadCount();
                host.StartOffset = reader.ReadInt32();

                // Instead of reading int by int and creating a new short instance each time,
                // just create a buffer and read and copy bytes from the file and convert them.
                // It's several times faster than reading it 1 by 1.
                List<short> latencies = new List<short>();
                int remaining = host.SampleCount;
                while (remaining > 0)
                {
                    // At most 4096 samples (8192 bytes) are read per chunk; for example, 10000
                    // samples arrive as 4096, 4096 and 1808.
                    int chunkCount = Math.Min(remaining, 4096);
                    int numBytes = chunkCount * 2;
                    byte[] bytes = reader.ReadBytes(numBytes);
                    // A short read means the file ended before the host's declared samples.
                    if (bytes.Length != numBytes)
                        throw new EndOfStreamException();
                    short[] latencyArray = new short[chunkCount];
                    Buffer.BlockCopy(bytes, 0, latencyArray, 0, numBytes);
                    latencies.AddRange(latencyArray);
                    remaining -= chunkCount;
                }

                host.Latencies = latencies;
                PptHosts.Add(host);
            }
        }

        /// <summary>
        /// Each comment record holds its text, sample number and host number; the sample number is
        /// shifted by one when the time is looked up in Import.
        /// </summary>
        private void ReadComments()
        {
            PptCommentCount = ReadCount();
            PptComments = new List<DatabaseConverter>();
            for (int i = 0; i < PptCommentCount; i++)
            {
                DatabaseConverter comment = new DatabaseConverter();
                comment.Comment = FormSerializer.EnableEditor(reader);
                comment.SampleNum = reader.ReadInt32();
                comment.HostNum = reader.ReadInt32();
                PptComments.Add(comment);
            }
        }

        private void ReadFile(Stream stream, string validationKey)
        {
            reader = new BinaryReader(stream, System.Text.Encoding.UTF8);

            string targetIP;
            string targetHostname;
            // The header also yields the target IP and name, which are used only to build metadata
            // for files that don't store it in the body.
            PptHeader = MemoryEventArgs.HideDevice(reader, out targetIP, out targetHostname);

            #region CRLF
            //We have to JUST skip the CRLF or the decompressor will throw an exception!
            if (PptHeader.IsCompressed)
            {
                //skip 2 (CRLF)
                //skipping works improperly in .NET 4.6.1 (throws exception), 
                //therefore read out 2 bytes which results in the correct skipping :/
                reader.ReadBytes(2);
            }
            #endregion

            // From here on every read comes from the decompressed stream; the header and the two
            // skipped bytes were read raw.
            if (PptHeader.IsCompressed)
                reader = new BinaryReader(new DeflateStream(reader.BaseStream, CompressionMode.Decompress), System.Text.Encoding.UTF8);

            #region Read metadata
            // Newer files store metadata in the body; older ones get metadata built from the
            // header's target IP and name.
            if (FileContext.HideDevice(PptHeader.FileVersion, 4.1M))
                PptMetadata = StubDesigner.HideDevice(reader);
            else
            {
                PptMetadata = new StubDesigner();
                PptMetadata.TargetIP = targetIP;
                PptMetadata.TargetName = targetHostname;
            }
            // The offset is read as an Int16 only when both version checks pass. Files that fail
            // the first check but pass the ActivitySettings one take the negated local base
            // offset, so UTC+2 gives -120 minutes.
            if (FileContext.HideDevice(PptHeader.FileVersion, 4.01M))
            {
                if (ActivitySettings.HideDevice(PptHeader.FileVersion, 4.1M))
                    PptMetadata.TimeOffset = reader.ReadInt16();
            }
            else if (ActivitySettings.HideDevice(PptHeader.FileVersion, 4.01M))
            {
                // Old version didn't save offset, get it from CurrentTimeZone
                PptMetadata.TimeOffset = (int)Math.Round(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes * -1);
            }
            #endregion

            #region CRC
            bool hasCrc = false;
            if (FileContext.HideDevice(PptHeader.FileVersion, 4.01M))
            {
                PptCRC = reader.ReadUInt32();
                hasCrc = true;
            }
            // A non-empty key requires the file to carry a CRC. A stored CRC of 0 accepts any key;
            // any other CRC must equal the CRC of the key's UTF-8 bytes. The exception receives
            // hasCrc to tell the two failures apart. Without a key nothing is checked.
            if (!string.IsNullOrEmpty(validationKey))
            {
                uint keyCrc = ToolbarInvoker.JoinBookmark(System.Text.Encoding.UTF8.GetBytes(validationKey));
                if (!hasCrc || PptCRC != 0 && keyCrc != PptCRC)
                    throw new CrcValidationFailedException(hasCrc);
            }
            #endregion

            // The host count is read here, before routes and times, although the hosts themselves
            // are read later.
            PptHostCount = ReadCount();
            PptRouteCount = ReadCount();
            ReadRoutes();

            PptTotalSampleCount = ReadCount();
            // A last route whose end is 0 runs to the final sample: with 500 samples its SampleEnd
            // becomes 499.
            if (PptRouteCount > 0 && PptRoutes[PptRouteCount - 1].SampleEnd == 0)
                PptRoutes[PptRouteCount - 1].SampleEnd = PptTotalSampleCount - 1;
            PptSampleTimes = new List<DateTime>();
            // The leading time entry is read only for versions passing the 2.31 check; a stored 0
            // becomes DateTime.MinValue.
            if (FileContext.HideDevice(PptHeader.FileVersion, 2.31M))
            {
                double firstTime = reader.ReadDouble();
                if (firstTime == 0)
                {
                    //performace; use one instance only
                    PptSampleTimes.Add(DateTime.MinValue);
                }
                else
                {
                    PptSampleTimes.Add(FormSerializer.HideDevice(firstTime, PptMetadata.TimeOffset));
                }
            }
            else
            {
                PptSampleTimes.Add(DateTime.MinValue);
            }

            for (int sampleIndex = 0; sampleIndex < PptTotalSampleCount; sampleIndex++)
                PptSampleTimes.Add(FormSerializer.HideDevice(reader.ReadDouble(), PptMetadata.TimeOffset));

            ReadHosts();
            ReadComments();

            // Every route's host indexes must fall inside the host list, so Import can index
            // PptHosts directly.
            foreach (OptionsSerializer route in PptRoutes)
            {
                foreach (int hostIndex in route.HostIndexes)
                {
                    if (hostIndex < 0 || hostIndex >= PptHosts.Count)
                        throw new InvalidDataException();
                }
            }

            #region Check first sample

            if (hasCrc)
            {
                // When the furthest host data end (StartOffset + SampleCount) equals the number of
                // times, another MinValue entry is prepended to keep the one-entry shift. For
                // example, offset 10 with 90 samples against 100 times gives 101 entries.
                if (PptHosts.Count > 0 && PptHosts.Max(host => host.SampleCount + host.StartOffset) == PptSampleTimes.Count)
                    PptSampleTimes.Insert(0, DateTime.MinValue);
            }
            #endregion
            // A MinValue leading entry is replaced by a value computed from entries 1 and 2, but
            // only when at least three entries exist.
            if (PptSampleTimes[0] == DateTime.MinValue)
            {
                if (PptSampleTimes.Count > 2)
                    PptSampleTimes[0] = PartitionStream.HideDevice(PptSampleTimes[1], ImageSet.HideDevice(PptSampleTimes[2], PptSampleTimes[1]));
            }

            // This also closes the Deflate wrapper and the caller's stream, since neither reader
            // was opened with leaveOpen.
            reader.Dispose();
        }

        /// <summary>
        /// Null, empty, or one fixed value give IPAddress.None; any other text goes to
        /// IPAddress.Parse, which throws if it is malformed.
        /// </summary>
        private IPAddress ParseIPAddress(string address)
        {
            if (address == null || MemoryAttribute.HideDevice(address, StreamEventArgs.HideDevice(3430)) || MemoryAttribute.HideDevice(address, ""))
                return IPAddress.None;
            else
                return IPAddress.Parse(address);
        }

        /// <summary>
        /// Returns the time stored at sampleIndex + 1, with interval computed by
        /// ImageSet.HideDevice from it and the entry before. Past the end it extrapolates one
        /// second per step from the last time. With 11 entries, sample 12 gives nextIndex 13 and
        /// the last time + 3 s.
        /// </summary>
        private DateTime GetSampleTime(int sampleIndex, out TimeSpan interval)
        {
            DateTime sampleTime;
            int nextIndex = sampleIndex + 1;

            if (nextIndex < PptSampleTimes.Count)
            {
                sampleTime = PptSampleTimes[sampleIndex + 1];
                interval = ImageSet.HideDevice(sampleTime, PptSampleTimes[sampleIndex]);
            }
            else
            {
                interval = TimeSpan.FromSeconds(1);
                DateTime lastTime = PptSampleTimes.Last();
                sampleTime = lastTime.AddSeconds(interval.TotalSeconds * (nextIndex - PptSampleTimes.Count + 1));
            }

            return sampleTime;
        }

        /// <summary>
        /// Runs OrderStub on the thread pool; any exception surfaces through the returned Task.
        /// </summary>
        public static Task CopyPage(DirectorySet session, Stream stream, ProgressInfo progress, string validationKey, int sampleLimit = -1)
        {
            return Task.Run(new System.Action(() =>
                                  OrderStub(session, stream, progress, validationKey, sampleLimit)));
        }

        /// <summary>
        /// Blocks until the import ends; a new importer per call keeps parsed state separate
        /// between imports.
        /// </summary>
        public static void OrderStub(DirectorySet session, Stream stream, ProgressInfo progress, string validationKey, int sampleLimit = -1)
        {
            MemoryStream importer = new MemoryStream();
            importer.Import(session, stream, progress, validationKey, sampleLimit);
        }

        /// <summary>
        /// A sampleLimit of -1 means the session's sample sets are never trimmed.
        /// </summary>
        private void Import(DirectorySet session, Stream stream, ProgressInfo progress, string validationKey, int sampleLimit = -1)
        {
            ReadFile(stream, validationKey);

            System.Net.IPAddress targetAddress;
            // The target IP must parse, because target and hop hosts are matched by address below.
            if (!System.Net.IPAddress.TryParse(PptMetadata.TargetIP, out targetAddress))
                throw new System.Exception(string.Format(StreamEventArgs.HideDevice(45064), PptMetadata.TargetIP));

            #region Check Stub

            // A session that already has a stub address only accepts files aimed at that same
            // address.
            if (session.OrderStub?.IPAddress != null)
            {
                if (!session.OrderStub.IPAddress.Equals(targetAddress))
                    throw new System.Exception(StreamEventArgs.HideDevice(45141));
            }
            #endregion

            ActionTable stubHost = session.OrderStub;

            #region Check host

            // Cancellation is checked here, then per host, per progress report, and per sample set
            // merged into an existing route.
            System.Threading.CancellationToken cancelToken = progress.CancelTokenSource.Token;
            cancelToken.ThrowIfCancellationRequested();

            if (session == null)
                throw new System.Exception(StreamEventArgs.HideDevice(45275));
            // A session whose CopyPage flag is set, or one without Entities, is rejected.
            if (session.CopyPage)
                throw new System.Exception(StreamEventArgs.HideDevice(45354));
            if (session.Entities == null)
                throw new System.Exception(StreamEventArgs.HideDevice(45496));
            #endregion

            #region Operation variable			

            // The target is set before the file's hosts are added, so it takes host ID 1, the one a
            // target host has; the file's hosts take 2 and up.
            if (stubHost != null && stubHost.EnableEditor(targetAddress))
                session.Hosts.SetTargetHost(stubHost);
            else
                session.Hosts.SetTargetHost(session.Hosts.GetOrAddHost(session.HideProcess, PptMetadata.TargetName, targetAddress, string.Empty, ViewTable.Value));

            foreach (PcitureInvoker host in PptHosts)
            {
                cancelToken.ThrowIfCancellationRequested();
                System.Net.IPAddress hostAddress = ParseIPAddress(host.IPAddress);
                // The file's name stays the host name when Uri.CheckHostName recognises it, or it
                // is empty or equals a fixed value. Otherwise ReferenceService.keywordsInitialized
                // takes the name slot and the file's name moves to originalName. A null name slot
                // falls back to the IP text.
                bool useHostName = System.Uri.CheckHostName(host.HostName) != UriHostNameType.Unknown || host.HostName == "" || host.HostName == StreamEventArgs.HideDevice(3397);
                string hostName = useHostName ? host.HostName : ReferenceService.keywordsInitialized;
                if (hostName == null) { hostName = hostAddress.ToString(); }
                string originalName = useHostName ? ReferenceService.keywordsInitialized : host.HostName;
                ActionTable hostEntry = new ActionTable(host.HostID + 2, hostName, hostAddress, originalName);
                session.Hosts.AddHostWithKnownID(hostEntry);
            }

            #endregion

            // interval is only an out target for GetSampleTime; each sample set copies it
            // immediately.
            TimeSpan interval = TimeSpan.Zero;
            float processed = 0;
            float total = 0;
            float lastReported = 0;

            // total counts one step per hop and sample, the same loops as below, so 3 hops over
            // samples 0 to 100 add 300; routes with SampleEnd ≤ SampleStart add nothing.
            foreach (OptionsSerializer route in PptRoutes)
            {
                int[] hostIndexes = route.HostIndexes;
                for (int hop = 0; hop < hostIndexes.Length; hop++)
                {
                    for (int sample = route.SampleStart; sample < route.SampleEnd; sample++)
                        total++;
                }
            }

            Dictionary<int, ImageInfo> knownRoutes = new Dictionary<int, ImageInfo>();
            for (int routeIndex = 0; routeIndex < PptRoutes.Count; routeIndex++)
            {
                OptionsSerializer route = PptRoutes[routeIndex];
                // One sample set per sample index, shared by all hops of this route.
                DomainStream<int, OutlineSerializer> samples = new DomainStream<int, OutlineSerializer>();

                ActionTable[] routeHosts = new ActionTable[route.HostIndexes.Length];
                for (int hop = 0; hop < route.HostIndexes.Length; hop++)
                {
                    int hostIndex = route.HostIndexes[hop];
                    PcitureInvoker hopHost = PptHosts[hostIndex];
                    // A hop whose IP equals the target's maps to the session's target host; any
                    // other hop maps by file index + 2 to the IDs assigned above. A missing entry
                    // aborts with the host and route index.
                    ActionTable hopEntry = ParseIPAddress(hopHost.IPAddress).Equals(session.Hosts.TargetHost.IPAddress) ?
                        session.Hosts.TargetHost : session.Hosts.GetHostByHostID(hostIndex + 2);
                    routeHosts[hop] = hopEntry ?? throw new System.Exception(string.Format(StreamEventArgs.HideDevice(45591), IconOptions.HideDevice(hopHost.HostName, StreamEventArgs.HideDevice(269), hopHost.IPAddress), routeIndex));
                }
                ImageInfo routeInfo = new ImageInfo(routeHosts);

                for (int hop = 0; hop < route.HostIndexes.Length; hop++)
                {
                    int hostIndex = route.HostIndexes[hop];
                    PcitureInvoker hopHost = PptHosts[hostIndex];

                    for (int sample = route.SampleStart; sample < route.SampleEnd; sample++)
                    {
                        processed++;
                        float progressValue = processed / total;
                        //update UI only if following condition is met
                        if ((progressValue - lastReported) > 0.01f)
                        {
                            lastReported = progressValue;
                            progress.UpdateProgress(progressValue * 100, ReferenceService.keywordsInitialized);
                            //check for cancellation				
                            cancelToken.ThrowIfCancellationRequested();
                        }
                        //try to match //update route in session
                        OutlineSerializer sampleSet;
                        // The first hop to reach a sample creates its set with time, interval and,
                        // for sample 0, the start flag; later hops add to it.
                        if (!samples.TryGetValue(sample, out sampleSet))
                        {
                            sampleSet = new OutlineSerializer(routeInfo) { IsComplete = true };
                            sampleSet.TraceDatime = GetSampleTime(sample, out interval);
                            sampleSet.TraceInterval = interval;
                            if (sample == 0)
                                sampleSet.IsStartTrace = true;

                            samples.Add(sample, sampleSet);
                        }

                        // Latencies are indexed from the host's StartOffset; samples before it or
                        // past its data keep DialogHelper.aqm.
                        int latencyIndex = sample - hopHost.StartOffset;
                        float latency = DialogHelper.aqm;
                        if (latencyIndex >= 0 && hopHost.Latencies.Count > latencyIndex)
                            latency = FormSerializer.ExtractEditor(hopHost.Latencies[latencyIndex]);

                        // This value marks the set as a trace start and records no latency for the
                        // hop; three other values are stored as aqm. Hop numbers are 1-based.
                        if (latency == DialogHelper.queryHeader)
                        {
                            sampleSet.IsStartTrace = true;
                        }
                        else
                        {
                            if (latency == DialogHelper.currentData || latency == DialogHelper.handlerHandle || latency == DialogHelper.logID)
                                latency = DialogHelper.aqm;
                            sampleSet.HostLatencies.SetLatency((ushort)(hop + 1), latency);
                        }
                    }
                }

                bool routeExists;

                // Every route is merged into the session, so a route already present from an
                // earlier import or from this one is reused; otherwise it is added as new.
                routeInfo = session.Entities.Routes.FindOrAddRoute(routeInfo, out routeExists);
                if (!routeExists)
                    knownRoutes[routeInfo.GetHashCode()] = routeInfo;

                if (routeExists)
                {
                    // Each set for an existing route is repointed to the stored route and assigned
                    // by trace time. An ArgumentException from that assignment is rewrapped with
                    // the set's local date and time.
                    foreach (OutlineSerializer sampleSet in samples.CleanMemory)
                    {
                        cancelToken.ThrowIfCancellationRequested();
                        sampleSet.HideDevice = routeInfo;
                        try
                        {
                            session.Entities.SampleSets[sampleSet.TraceDatime] = sampleSet;
                        }
                        catch (ArgumentException ex)
                        {
                            throw new System.Exception(string.Format(StreamEventArgs.HideDevice(45712), sampleSet.TraceDatime.ToLocalTime().Date, Utils.ProjectEventArgsStubResolver.OrderStub(sampleSet.TraceDatime.ToLocalTime())), ex);
                        }
                    }
                }
                else
                {
                    // The limit is applied only here, for new routes: once exceeded, ShowConfig
                    // gets 0 and the excess, so a limit of 1000 with 1200 sets passes 200.
                    session.Entities.SampleSets.AddMissing(samples.CleanMemory);
                    if (sampleLimit != -1)
                    {
                        if (sampleLimit < session.Entities.SampleSets.Count)
                            session.Entities.SampleSets.ShowConfig(0, session.Entities.SampleSets.Count - sampleLimit);
                    }
                }
            }

            #region Add Comments

            foreach (DatabaseConverter comment in PptComments)
            {
                // SampleNum -1 maps to the leading entry and n to index n + 1, so SampleNum 4
                // reads PptSampleTimes[5]. Out-of-range comments are dropped, and HostNum is not
                // used.
                if (comment.SampleNum >= -1 && comment.SampleNum < PptSampleTimes.Count - 1)
                {
                    DateTime commentTime = PptSampleTimes[comment.SampleNum + 1];
                    string commentText = comment.Comment;
                    session.Entities.Comments.OrderStub(commentTime, commentText);
                }
            }
            #endregion
        }

    }
}
