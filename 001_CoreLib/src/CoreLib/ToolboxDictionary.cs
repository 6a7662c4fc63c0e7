/*
 * Runs a background trim pass over every collector the provider returns. A long-running task wakes
 * when the shared signal is set, or every 30 seconds. For each running collector it works out a
 * cutoff time, passes the sample-set range before it to SampleSets.ShowConfig, and removes routes
 * that no sample set and no loaded sample still equals. The cutoff depends on the license mode:
 * free mode uses the sample set 1000 places from the end and drops all load requests, while other
 * modes use the oldest unexpired load request. Collector.Entities is the lock for the whole pass,
 * so a collector that is busy elsewhere is skipped until the next wake-up.
 */
using CoreLib;
using Newtonsoft.Json;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Remoting;
using Remoting.ComponentModel;
using Utils;
using MagHubShared;
using Seldevel.Controller;
using Seldevel.Licensing;

namespace CoreLib
{
    internal class ToolboxDictionary
    {
        /// <summary>
        /// Upper bound on each wait; setting trimSignal starts a pass sooner.
        /// </summary>
        private const double WaitIntervalSeconds = 30;
        /// <summary>
        /// In non-free modes, load requests judged older than this span are removed.
        /// </summary>
        private const double RequestExpirySeconds = 120;
        /// <summary>
        /// Retention span used with the current UTC time to derive the default cutoff.
        /// </summary>
        private const double RetentionSeconds = 600;

        private readonly Func<DirectorySet[]> collectorsProvider;
        private readonly AutoResetEvent trimSignal;
        private readonly CancellationTokenSource cancellation;
        private readonly Func<LicenseStatusMode> licenseStatus;
        private readonly Action<Exception> errorHandler;

        /// <summary>
        /// Handle of the background loop; it starts in the constructor and ends once cancellation
        /// is requested.
        /// </summary>
        private readonly Task worker;

        /// <summary>
        /// Starts the worker at once, so every dependency must be usable before the constructor
        /// returns; collectorsProvider is called again on each pass, so it can return a changed set
        /// each time.
        /// </summary>
        public ToolboxDictionary(CancellationTokenSource cancellation, AutoResetEvent trimSignal, Action<Exception> errorHandler, Func<LicenseStatusMode> licenseStatus, Func<DirectorySet[]> collectorsProvider)
        {
            this.cancellation = cancellation;
            this.trimSignal = trimSignal;
            this.collectorsProvider = collectorsProvider;
            this.licenseStatus = licenseStatus;
            this.errorHandler = errorHandler;

            worker = Task.Factory.StartNew(Run, TaskCreationOptions.LongRunning);
        }

        private void Run()
        {
            SetCurrentThreadName.Set(StreamEventArgs.HideDevice(66629));
            // Cancellation is checked here and again after the wait, so a cancel during the wait
            // ends the loop without another pass.
            while (!cancellation.IsCancellationRequested)
            {
                // Returns early when trimSignal is set; an AutoResetEvent resets itself, so one
                // Set wakes one pass.
                trimSignal.WaitOne(TimeSpan.FromSeconds(WaitIntervalSeconds));
                try
                {
                    if (cancellation.IsCancellationRequested)
                        return;
                    var collectors = collectorsProvider();
                    // The loop count comes from OutlineDesigner.HideDevice, not from the array's
                    // Length.
                    for (int index = 0; index < (int)OutlineDesigner.HideDevice(collectors); index++)
                    {
                        var collector = collectors[index];
                        JoinBookmark(collector);
                    }
                }
                catch (Exception ex)
                {
                    // JoinBookmark reports its own errors, so this mainly catches failures in
                    // collectorsProvider or the count; the loop then waits for the next pass.
                    errorHandler(ex);
                }
            }
        }

        /// <summary>
        /// Processes one collector and can also be called from outside the worker; it does nothing
        /// when the collector is not Running or when another thread holds collector.Entities.
        /// </summary>
        public void JoinBookmark(DirectorySet collector)
        {
            try
            {
                // The initial value is only a placeholder; the backward scan below reassigns the
                // variable before using it.
                var sample = WindowSet.Value;
                if (collector.Status != CollectorStatus.Running) return;

                // Non-blocking entry: if another thread holds the lock, this pass skips the
                // collector instead of waiting. The nested lock statements on the same object
                // below re-enter the monitor this thread already owns.
                if (!Monitor.TryEnter(collector.Entities))
                {
                    return;
                }

                try
                {
                    // Default cutoff, derived from the current UTC time and the 600-second span;
                    // both branches below may replace it.
                    var trimBefore = PartitionStream.HideDevice(DateTime.UtcNow, TimeSpan.FromSeconds(RetentionSeconds));
                    if (licenseStatus() == LicenseStatusMode.Free)
                    {
                        lock (collector.Entities)
                        {
                            // Example: with 1500 sample sets the index is 500, so the 1000 entries
                            // from 500 to 1499 lie at or after the cutoff.
                            if (collector.Entities.SampleSets.Count() > 1000)
                            {
                                var s = collector.Entities.SampleSets.CleanMemory[collector.Entities.SampleSets.Count() - 1000];
                                if (!s.IsStartTrace)
                                    s.IsStartTrace = true;

                                // The cutoff becomes the InsertBuilder value at that same index.
                                // ConnectOutline then gets the entities, the hosts and a time
                                // derived from the cutoff and one second.
                                trimBefore = collector.Entities.SampleSets.InsertBuilder[collector.Entities.SampleSets.Count() - 1000];

                                collector.UnregisterServer.ConnectOutline(collector.Entities, collector.Hosts, ProjectEventArgsStubResolver.ExtractEditor(0L), PartitionStream.HideDevice(trimBefore, TimeSpan.FromSeconds(1d)));
                            }
                            else if (collector.Entities.SampleSets.Count() > 0)
                            {
                                // With 1 to 1000 sets, the cutoff is the first set's TraceDatime;
                                // with none, the default cutoff stays.
                                trimBefore = collector.Entities.SampleSets.CleanMemory[0].TraceDatime;
                            }
                        }

                        // In free mode, every pending load request is discarded on each pass.
                        lock (collector.LoadRequests)
                            collector.LoadRequests.Clear();
                    }
                    else
                    {
                        lock (collector.LoadRequests)
                        {
                            // Requests that MethodDictionary.HideDevice reports as past the
                            // 120-second span, measured from DateRequested, are removed first.
                            collector.LoadRequests.RemoveAll(o => MethodDictionary.HideDevice(ImageSet.HideDevice(DateTime.UtcNow, o.DateRequested), TimeSpan.FromSeconds(RequestExpirySeconds)));

                            // The smallest LoadedTo among the remaining requests becomes the
                            // cutoff, so the cutoff never passes any remaining request's LoadedTo.
                            // With no requests left, the default cutoff is recomputed.
                            if (collector.LoadRequests.Count > 0)
                                trimBefore = collector.LoadRequests.Min(p => p.LoadedTo);
                            else
                                trimBefore = PartitionStream.HideDevice(DateTime.UtcNow, TimeSpan.FromSeconds(RetentionSeconds));
                        }
                    }

                    lock (collector.Entities)
                    {
                        // BinarySearch returns the index of an exact match, or the bitwise
                        // complement of the insertion point. Example: if trimBefore would be
                        // inserted at index 5, the result is ~5 and position becomes 4, the last
                        // entry before the cutoff. If it would go first, position becomes -1 and
                        // ShowConfig is not called.
                        var position = collector.Entities.SampleSets.BinarySearch(trimBefore);
                        if (position < 0)
                        {
                            position = ~position - 1;
                            if (position == collector.Entities.SampleSets.Count)
                                return;
                        }
                        if (position > -1)
                        {
                            // Steps back past entries whose DbID is 0 or that are not complete, so
                            // the boundary lands on a stored, complete set. It stops at index 0
                            // even if that entry fails the test.
                            while (position > 0 && ((sample = collector.Entities.SampleSets.CleanMemory[position]).DbID == 0 || !sample.IsComplete))
                                position--;

                            collector.Entities.SampleSets.ShowConfig(0, position);
                        }

                        // LoadedSamples is locked while Entities is still held, so any code that
                        // locks both in the opposite order could deadlock with this pass.
                        lock (collector.LoadedSamples)
                        {
                            foreach (var route in OptionsTableStubResolver.HideDevice<ImageInfo>(collector.Entities.Routes.Queue))
                            {
                                // Routes with DbID 0 are never removed here.
                                if (route.DbID == 0L)
                                    continue;

                                // A route is kept if any sample set's HideDevice or any entry in
                                // LoadedSamples equals it. The checks use ==, so whether two
                                // routes match depends on that operator for the type.
                                var inUse = false;
                                foreach (var sampleSet in collector.Entities.SampleSets.CleanMemory)
                                {
                                    var serializer = sampleSet;
                                    if (route == serializer.HideDevice)
                                    {
                                        inUse = true;
                                        break;
                                    }
                                }

                                if (inUse == false)
                                {
                                    foreach (var pending in collector.LoadedSamples)
                                    {
                                        if (route == pending)
                                        {
                                            inUse = true;
                                            break;
                                        }
                                    }
                                }

                                if (inUse == false)
                                {
                                    if (route.DbID != 0L)
                                    {
                                        collector.Entities.Routes.RemoveRoute(route);
                                    }
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // Runs on every exit from the inner try, including the early return after the
                    // binary search, so the monitor taken by TryEnter is released.
                    Monitor.Exit(collector.Entities);
                }
            }
            catch (Exception ex2)
            {
                // Errors go to errorHandler and are not rethrown, so callers of JoinBookmark do
                // not see them.
                errorHandler(ex2);
            }
        }
    }
}
