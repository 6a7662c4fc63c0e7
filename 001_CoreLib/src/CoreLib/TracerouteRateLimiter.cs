/*
 * Paces outgoing probe packets and routes their replies through three background loops sharing one
 * instance. The send loop takes PacketInformation items from a locked queue in order, waits out
 * the previous packet's TimeToSend, and hands each packet to a per-type IPacketGenerator that is
 * created and cached on first use. Generators push replies through QueueReply; a second loop
 * drains them and calls the StoreFactory registered for the packet's collector, so
 * RegisterCollector must run first or those replies are dropped. A third loop starts the earliest
 * due ActivatorList only while nothing is queued to send, and the send loop signals it whenever
 * the queue drains. StopLoops wakes and cancels all three loops.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Diagnostics.Contracts;
using Seldevel.PacketGenerator;

namespace CoreLib
{
    /// <summary>
    /// One scheduled trace entry. When is a DateTime tick count compared against
    /// DateTime.Now.Ticks, and the scheduler sorts and fires entries by it. Callback must be set
    /// before StartTrace runs, or invoking the null delegate throws.
    /// </summary>
    public class ActivatorList
    {
        public long When { get; set; }

        public DateTime ForcePausedTreshold { get; set; }
        
        public ActivatorStack Callback { private get; set; }

        public string CollectorID { get; set; }

        public TimeSpan TraceInterval { get; set; }

        /// <summary>
        /// Summed across every scheduled entry to split the shortest TraceInterval into a per-probe
        /// minimum interval.
        /// </summary>
        public int MostRecentHopCount { get; set; }

        public bool IsStartTrace { get; set; }

        public void StartTrace(TimeSpan minInterval)
        {
            Callback(minInterval, IsStartTrace, ForcePausedTreshold);
        }
    }

    /// <summary>
    /// Per-collector callbacks. PacketResponseCallback runs on the reply dispatch thread;
    /// EngineContextExceptionCallback runs from ReportException.
    /// </summary>
    public class StoreFactory
    {
        public Action<PacketInformation> PacketResponseCallback { get; set; }

        public Action<Exception> EngineContextExceptionCallback { get; set; }
    }

    public class PluginInvoker : IDisposable
    {
        public event PaneEventArgs UnhandledException;

        /// <summary>
        /// Removes waiting probes of one collector and trace whose Hop is above the given hop,
        /// while target probes (Hop == MaxTTL) stay queued. The walk runs backwards so RemoveAt
        /// never shifts an unvisited item. Example: with hop 5, queued hops 6 to 30 are removed and
        /// hops 1 to 5 remain.
        /// </summary>
        public void DropProbesBeyondHop(string collector, DateTime traceDateTime, ushort hop)
        {
            lock (packetQueueLock)
            {
                for (int i = packetQueue.Count - 1; i >= 0 ; i--)
                {
                    PacketInformation queuePacket = packetQueue[i];
                    if (queuePacket.CollectorID == collector && (queuePacket.TraceDateTime == traceDateTime && !queuePacket.IsTargetProbe)) {
                        if (queuePacket.Hop > hop)
                        {
                            packetQueue.RemoveAt(i);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 500000 ticks is 50 ms, and 2500 ticks is 0.25 ms.
        /// </summary>
        private const long DefaultMinTraceIntervalTicks = 500000L;  // Default minimum interval handed to a scheduled trace, in 100-ns
        private const long MinTraceIntervalTicks = 2500L;  // Lower bound for the interval handed to a scheduled trace, in 100-ns
        /// <summary>
        /// Guarded by packetQueueLock; index 0 is always the next packet the send loop considers.
        /// </summary>
        private readonly List<PacketInformation> packetQueue = new List<PacketInformation>();
        private readonly object packetQueueLock = new object();
        /// <summary>
        /// Keyed by packet type ID; filled lazily by GetGenerator and GetSelectionSite.
        /// </summary>
        private readonly Dictionary<string, IPacketGenerator> packetGenerators = new Dictionary<string, IPacketGenerator>();
        /// <summary>
        /// Auto-reset, so several Set calls before the send loop waits produce a single wakeup.
        /// </summary>
        private readonly EventWaitHandle sendSignal = new EventWaitHandle(false, EventResetMode.AutoReset);
        private readonly CancellationTokenSource cancellationSource = new CancellationTokenSource();
        private readonly ConcurrentDictionary<string, StoreFactory> collectorHandlers = new ConcurrentDictionary<string, StoreFactory>();
        /// <summary>
        /// Locked on itself; QueueReply fills it on generator threads and RunReplyDispatch drains
        /// it.
        /// </summary>
        private readonly Queue<PacketInformation> responseQueue = new Queue<PacketInformation>();
        private readonly AutoResetEvent responseSignal = new AutoResetEvent(false);
        /// <summary>
        /// Kept sorted by When under schedulerLock, holding at most one entry per collector.
        /// </summary>
        private readonly List<ActivatorList> scheduledTraces = new List<ActivatorList>();
        private readonly object schedulerLock = new object();
        private readonly AutoResetEvent schedulerSignal = new AutoResetEvent(false);
        /// <summary>
        /// The next send is allowed once DateTime.Now.Ticks reaches lastSendTimestamp +
        /// sendDelayTicks; both start at 0, so the first packet goes out immediately.
        /// </summary>
        private long lastSendTimestamp;
        private long sendDelayTicks;
        private readonly Action threadPrioritySetter;
        private readonly Action updateThreadStarted;
        /// <summary>
        /// Starts three long-running loops: sending, reply dispatch and trace scheduling. They run
        /// until StopLoops cancels them.
        /// </summary>
        public PluginInvoker(Action threadPrioritySetter, Action updateThreadStarted)
        {
            // threadPrioritySetter is handed to every generator GetGenerator creates, and
            // updateThreadStarted is called once when the send thread begins.
            this.threadPrioritySetter = threadPrioritySetter;
            this.updateThreadStarted = updateThreadStarted;
            var updateThread = Task.Factory.StartNew(RunSendLoop, TaskCreationOptions.LongRunning);
            var packetResponseHandlerThread = Task.Factory.StartNew(RunReplyDispatch, TaskCreationOptions.LongRunning);
            var rateLimiterThread = Task.Factory.StartNew(RunScheduler, TaskCreationOptions.LongRunning);
        }
        
        /// <summary>
        /// Static, so it is shared by every instance; GetGenerator looks up entries by ID here, and
        /// GetSelectionSite appends its own entry.
        /// </summary>
        public static readonly List<PacketGenInfo> GeneratorInfos = new List<PacketGenInfo>();

        /// <summary>
        /// Each pass starts at most one due trace, then sleeps until the next entry's When or until
        /// signalled.
        /// </summary>
        private void RunScheduler()
        {
            Utils.SetCurrentThreadName.Set(StreamEventArgs.HideDevice(36575));

            while (!cancellationSource.IsCancellationRequested)
            {
                ActivatorList tracerouteData = null;
                long sleepMilliseconds = 0;
                long mostRecentTargetsCount = 0;
                long mostFrequentInterval = Int64.MaxValue;
                // A trace starts only when no packets are waiting to send; otherwise
                // sleepMilliseconds stays 0 and the loop blocks until the send loop signals that
                // the queue has drained.
                if (packetQueue.Count == 0)
                {
                    lock (schedulerLock)
                    {
                        long nowTicks = DateTime.Now.Ticks;
                        ActivatorList schedulerSend = scheduledTraces.FirstOrDefault();
                        // The list is sorted by When, so the head is the earliest entry.
                        if (schedulerSend != null && schedulerSend.When <= nowTicks)
                        {
                            tracerouteData = schedulerSend;
                            // Totals are taken over all entries, including the due one, before it
                            // is removed.
                            foreach (var s in scheduledTraces)
                            {
                                mostRecentTargetsCount += s.MostRecentHopCount;
                                if (s.TraceInterval.Ticks < mostFrequentInterval)
                                {
                                    mostFrequentInterval = s.TraceInterval.Ticks;
                                }
                            }
                            // The due entry is dropped, so it runs again only if it is passed to
                            // ScheduleTrace once more.
                            bool removed = scheduledTraces.Remove(schedulerSend);
                        }
                        ActivatorList nextTracerouteData = scheduledTraces.FirstOrDefault();
                        long? nextSchedulerSend;
                        if (nextTracerouteData == null) { nextSchedulerSend = null; } else { nextSchedulerSend = nextTracerouteData.When; }
                        if (nextSchedulerSend.HasValue)
                        {
                            // This holds a tick count; it is divided by 10000 below to get
                            // milliseconds.
                            sleepMilliseconds = nextSchedulerSend.Value - nowTicks;
                        }
                    }
                    if (tracerouteData != null)
                    {
                        long minIntervalTicks = DefaultMinTraceIntervalTicks;
                        if (mostRecentTargetsCount > 0)
                        {
                            // The shortest interval is split across all hops, capped at 50 ms and
                            // floored at 0.25 ms. Example: a 10 s interval (100,000,000 ticks)
                            // over 4000 hops gives 25,000 ticks (2.5 ms). With 100 hops it would
                            // be 1,000,000 ticks, capped to 500,000.
                            minIntervalTicks = Math.Max(Math.Min(mostFrequentInterval / mostRecentTargetsCount, minIntervalTicks), MinTraceIntervalTicks);
                        }
                        tracerouteData.StartTrace(TimeSpan.FromTicks(minIntervalTicks));
                    }
                }

                // An overdue next entry gives a negative value, which becomes a 1 ms wait. With no
                // entries left, the loop waits until ScheduleTrace, the send loop or StopLoops
                // signals.
                if (sleepMilliseconds != 0)
                {
                    int sleepTime = (int)(sleepMilliseconds / 10000L);
                    bool wokeUp = schedulerSignal.WaitOne(sleepTime <= 1 ? 1 : sleepTime);
                }
                else
                {
                    bool wokeUp = schedulerSignal.WaitOne();
                }
            }
        }

        /// <summary>
        /// Replaces any existing entry for the same collector, re-sorts by When, and wakes the
        /// scheduler so it recomputes its sleep.
        /// </summary>
        public void ScheduleTrace(ActivatorList trace)
        {
            lock (schedulerLock)
            {
                RemoveScheduledTrace(trace.CollectorID);
                scheduledTraces.Add(trace);
                scheduledTraces.Sort((a, b) => a.When.CompareTo(b.When));
                bool set = schedulerSignal.Set();
            }
            bool set2 = schedulerSignal.Set();
        }

        /// <summary>
        /// Removes only the first match; ScheduleTrace keeps one entry per collector, so that is
        /// enough.
        /// </summary>
        private void RemoveScheduledTrace(string collectorID)
        {
            // Monitor locks are reentrant, so this lock is fine when ScheduleTrace calls in while
            // already holding schedulerLock.
            lock (schedulerLock)
            {
                ActivatorList removeTargetData = null;
                foreach (var t in scheduledTraces)
                {
                    if (t.CollectorID == collectorID)
                    {
                        removeTargetData = t;
                        break;
                    }
                }
                if (removeTargetData != null)
                {
                    scheduledTraces.Remove(removeTargetData);
                }
            }
        }

        public void UnscheduleTrace(string collectorID)
        {
            RemoveScheduledTrace(collectorID);
        }

        /// <summary>
        /// Exceptions with no collector, or whose collector has no handler registered, go to the
        /// UnhandledException event. An AggregateException holding a single inner exception is unwrapped
        /// first.
        /// </summary>
        private void ReportException(Exception exception, string collectorID)
        {
            if (collectorID == null)
            {
                UnhandledException?.Invoke(exception);
                return;
            }
            if (exception is AggregateException)
            {
                if (((AggregateException)exception).InnerExceptions.Count == 1)
                {
                    exception = exception.InnerException;
                }
            }
            // A collector ID with no registered handler falls back to UnhandledException rather
            // than being lost.
            if (collectorHandlers.TryGetValue(collectorID, out var productHandler))
            {
                productHandler.EngineContextExceptionCallback(exception);
            }
            else
            {
                UnhandledException?.Invoke(exception);
            }
        }

        /// <summary>
        /// Runs on generator threads. It only enqueues and signals, so generators never wait on
        /// collector callbacks.
        /// </summary>
        private void QueueReply(object sender, PacketInformation packet)
        {
            lock (responseQueue)
            {
                responseQueue.Enqueue(packet);
            }
            bool awakeResponseHandler = responseSignal.Set();
        }

        /// <summary>
        /// Each wakeup moves every queued reply into a local list under the lock, then runs the
        /// callbacks outside it, so a slow callback does not block QueueReply. Replies for
        /// unregistered collectors are dropped silently. A throwing callback is reported and does
        /// not stop the remaining replies.
        /// </summary>
        private void RunReplyDispatch()
        {
            Utils.SetCurrentThreadName.Set(StreamEventArgs.HideDevice(36624));

            try
            {
                var queueToProcess = new List<PacketInformation>();
                while (!cancellationSource.IsCancellationRequested)
                {
                    // Replies queued between wakeups are still handled, because the drain below
                    // empties the whole queue.
                    bool wakeupSignal1 = responseSignal.WaitOne();
                    
                    lock (responseQueue)
                    {
                        while (responseQueue.Count > 0)
                        {
                            queueToProcess.Add(responseQueue.Dequeue());
                        }
                    }
                    foreach (var queuePacket in queueToProcess)
                    {
                        try
                        {
                            if (collectorHandlers.TryGetValue(queuePacket.CollectorID, out var productHandler))
                            {
                                productHandler.PacketResponseCallback(queuePacket);
                            }
                        }
                        catch (Exception ex)
                        {
                            UnhandledException?.Invoke(ex);
                        }
                    }
                    queueToProcess.Clear();
                }
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Appends packets at the tail in the given order and wakes the send loop.
        /// </summary>
        public void QueuePackets(params PacketInformation[] packets)
        {
            lock (packetQueueLock)
            {
                packetQueue.AddRange(packets);
                sendSignal.Set();
            }
        }

        /// <summary>
        /// Puts packets ahead of everything already queued, keeping their own order, so they are
        /// sent next.
        /// </summary>
        public void QueuePacketsFirst(params PacketInformation[] packets)
        {
            lock (packetQueueLock)
            {
                packetQueue.InsertRange(0, packets);
                sendSignal.Set();
            }
        }

        /// <summary>
        /// Throws if the collector ID is already registered.
        /// </summary>
        public void RegisterCollector(string collectorID, StoreFactory handler)
        {
            if (!collectorHandlers.TryAdd(collectorID, handler))
            {
                throw new ArgumentException(StreamEventArgs.HideDevice(36681));
            }
        }

        /// <summary>
        /// An unknown ID is ignored; an exception is thrown only when removal failed but the key is
        /// still present.
        /// </summary>
        public void UnregisterCollector(string collectorID)
        {
            if (!collectorHandlers.TryRemove(collectorID, out var _))
            {
                if (collectorHandlers.ContainsKey(collectorID))
                {
                    throw new Exception(StreamEventArgs.HideDevice(36736));
                }
            }
        }

        /// <summary>
        /// On first use of a type ID, creates the generator from GeneratorInfos, wires its reply
        /// and error events into this instance, and caches it. Every call then runs EnsureStarted.
        /// An ID missing from both the cache and GeneratorInfos throws ArgumentException.
        /// </summary>
        private IPacketGenerator GetGenerator(string packetTypeID)
        {
            if (!packetGenerators.TryGetValue(packetTypeID, out var result))
            {
                var generatorInfo = GeneratorInfos.FirstOrDefault(info => info.ID == packetTypeID);
                if (generatorInfo != null)
                {
                    result = generatorInfo.CreateGenerator(generatorInfo);
                    result.ThreadPrioritySetter = threadPrioritySetter;
                    result.OnPacketResponse += new EventHandler<PacketInformation>(QueueReply);
                    result.ContextException += new BookmarkSite(ReportException);
                    packetGenerators.Add(packetTypeID, result);
                }
            }
            if (result != null)
            {
                result.EnsureStarted();
                return result;
            }
            
            throw new ArgumentException(String.Format(StreamEventArgs.HideDevice(36835), packetTypeID));
        }

        /// <summary>
        /// On first call, registers an entry for the built-in SelectionSite generator in
        /// GeneratorInfos, creates it and wires its events. Later calls reuse the cached instance.
        /// </summary>
        public SelectionSite GetSelectionSite()
        {
            if (!packetGenerators.TryGetValue(StreamEventArgs.HideDevice(36918), out var result))
            {
                var generatorInfo = new PacketGenInfo { ID = StreamEventArgs.HideDevice(36918), Name = StreamEventArgs.HideDevice(36939), CreateGenerator = (info) => new CoreLib.SelectionSite(), CreateSettings = (info) => new CoreLib.ConditionSerializer() };
                GeneratorInfos.Add(generatorInfo);
                result = generatorInfo.CreateGenerator(generatorInfo);
                result.OnPacketResponse += new EventHandler<PacketInformation>(QueueReply);
                result.ContextException += new BookmarkSite(ReportException);
                packetGenerators.Add(StreamEventArgs.HideDevice(36918), result);
            }
            result.EnsureStarted();
            return (SelectionSite)result;
        }

        /// <summary>
        /// Under packetQueueLock, the loop decides whether the head packet may go, based on the
        /// pacing delay and whether its generator is over-scheduled. It sends outside the lock,
        /// then sleeps for the remaining delay or until new packets arrive.
        /// </summary>
        private void RunSendLoop()
        {
            Utils.SetCurrentThreadName.Set(StreamEventArgs.HideDevice(36962));

            updateThreadStarted?.Invoke();

            PacketInformation toSend = null;
            ManualResetEventSlim delayHandle = new ManualResetEventSlim();

            long currentTimestamp;
            bool wait;
            bool forceDummy = false;
            while (!cancellationSource.IsCancellationRequested)
            {
                lock (packetQueueLock)
                {
                    currentTimestamp = DateTime.Now.Ticks;
                    if (lastSendTimestamp + sendDelayTicks <= currentTimestamp)
                    {
                        if (packetQueue.Count > 0)
                        {
                            toSend = packetQueue[0];
                            bool overScheduled;
                            try
                            {
                                // If the type ID is unknown, the packet is dequeued here anyway,
                                // and the GetGenerator call in the send step reports the error.
                                overScheduled = GetGenerator(toSend.PacketTypeID).IsOverScheduled;
                            }
                            catch (Exception)
                            {
                                // The packet is dequeued below; the send step reports the error.
                                overScheduled = false;
                            }
                            // An over-scheduled generator leaves the packet at the head, and
                            // forceDummy makes the loop poll every 1 ms until the generator
                            // accepts packets again.
                            if (overScheduled)
                            {
                                if (!forceDummy)
                                {
                                    forceDummy = true;
                                }
                                toSend = null;
                            }
                            else
                            {
                                if (forceDummy)
                                {
                                    forceDummy = false;
                                }
                                packetQueue.RemoveAt(0);
                            }
                        }
                        // Signalled whenever the queue is empty, whether after this send or
                        // already, so the scheduler can start the next trace.
                        if (packetQueue.Count == 0)
                        {
                            bool set = schedulerSignal.Set();
                        }
                    }
                    wait = packetQueue.Count == 0;
                }
                if (toSend != null)
                {
                    try
                    {
                        // A packet without settings has already been dequeued, so it is dropped
                        // and the exception goes to UnhandledException.
                        if (toSend.GeneratorSettings == null)
                        {
                            throw new Exception(String.Format(StreamEventArgs.HideDevice(37019), StreamEventArgs.HideDevice(37142)));
                        }
                        var packetGenerator = GetGenerator(toSend.PacketTypeID);
                        packetGenerator.EnsureStarted();
                        packetGenerator.SendPackets(toSend);
                        packetGenerator.PacketsSent++;
                        // The timestamp taken before sending becomes the base, and this packet's
                        // TimeToSend sets the gap before the next one. Example: TimeToSend of 2 ms
                        // means 20,000 ticks before the next send.
                        lastSendTimestamp = currentTimestamp;
                        sendDelayTicks = toSend.TimeToSend.Ticks;
                    }
                    catch (Exception ex)
                    {
                        UnhandledException?.Invoke(ex);
                    }
                    toSend = null;
                }
                long timeToSend;
                // Example: last send at 1,000,000, a delay of 20,000 and now 1,005,000 leave
                // 15,000 ticks, which is a 1 ms wait.
                timeToSend = lastSendTimestamp + sendDelayTicks - currentTimestamp;
                if (forceDummy)
                {
                    // delayHandle is never set, so Wait(1) acts as a 1 ms sleep.
                    bool delaySignalled = delayHandle.Wait(1);
                }
                else if (timeToSend > 0)
                {
                    int sleepTime = (int)(timeToSend / 10000L);
                    if (sleepTime <= 1)
                    {
                        bool delaySignalled = delayHandle.Wait(1);
                    }
                    else
                    {
                        // Waiting on sendSignal lets newly queued packets wake the loop early, but
                        // the pacing check still holds them until the delay has passed.
                        bool wakeupSignal = sendSignal.WaitOne(sleepTime);
                    }
                }
                else if (wait)
                {
                    bool wakeupSignal = sendSignal.WaitOne();
                }
            }
        }

        /// <summary>
        /// Cancels the shared token and sets all three signals so blocked loops wake and see the
        /// cancellation. It then stops every cached generator, ignoring their exceptions.
        /// </summary>
        public void StopLoops()
        {
            bool responseHandlerSignal = responseSignal.Set();
            cancellationSource.Cancel();
            bool updateSignal = sendSignal.Set();
            bool schedulerWakeup = schedulerSignal.Set();
            foreach (var g in packetGenerators)
            {
                try
                {
                    g.Value.Stop();
                }
                catch
                {
                    // Ignore any exception, we are just trying to stop before deleting the packet generator
                }
            }
        }

        public void Dispose()
        {
            this.StopLoops();
        }
    }
}
