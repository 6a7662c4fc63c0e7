/*
 * Merges exception bundles into a JSON log file and packs log files into a zip archive. Bundles
 * given to Add are queued in a BufferBlock and drained by a long-running background task, while
 * AddAndUpdate merges on the caller's thread; both paths end in Push, which reads, merges and
 * rewrites the whole file while holding an exclusive lock. OpenFileStream retries opens for about
 * 500 ms, so the background writer, direct callers and archive readers take turns on the file.
 * CreateArchive returns the zip bytes with deferred callbacks that clear the main log only if it
 * is unchanged. Dispose completes the queue, which ends the background loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Newtonsoft.Json;
using Seldevel.ExceptionManagement;

namespace CoreLib
{
    public class SolutionSerializer : IDisposable
    {
        private string _logPath;
        /// <summary>
        /// Total retry budget in milliseconds for OpenFileStream.
        /// </summary>
        private const double maximum = 500;
        /// <summary>
        /// Pause between open attempts; with the 500 ms budget that allows roughly 16 attempts,
        /// fewer if File.Open itself is slow.
        /// </summary>
        private const double increment = 30;
        /// <summary>
        /// Hand-off queue between Add callers and the Process thread.
        /// </summary>
        private BufferBlock<ExceptionBundle> inbox;
        /// <summary>
        /// Invoked once, with the log path, when the background task starts.
        /// </summary>
        private MemoryContext actionOnElapsed;
        /// <summary>
        /// Nothing in this class sets the event, so each Wait lasts the full increment and acts as
        /// a sleep.
        /// </summary>
        private Lazy<ManualResetEventSlim> millisecondsChangeEvent;

        public SolutionSerializer(string logPath, MemoryContext actionOnElapsed)
        {
            this.inbox = new BufferBlock<ExceptionBundle>();
            millisecondsChangeEvent = new Lazy<ManualResetEventSlim>(() => new ManualResetEventSlim());

            this._logPath = logPath;
            this.actionOnElapsed = actionOnElapsed;

            // Started last so every field is assigned first; LongRunning is used because Process
            // blocks its thread for the serializer's lifetime.
            Task.Factory.StartNew(Process, TaskCreationOptions.LongRunning);
        }

        public void Add(ExceptionBundle logPath)
        {
            // Returns at once; the file is written later by Process, in a batch with other queued
            // bundles.
            var posted = inbox.Post(logPath);
        }

        public void AddAndUpdate(ExceptionBundle logPath)
        {
            // Runs on the caller's thread and throws if the exclusive open keeps failing, unlike
            // the queued path, which swallows errors.
            Push(logPath);
        }

        public Vector CreateArchive(IEnumerable<ToolboxSite> toolboxSites = null)
        {
            try
            {
                using (var archiveStream = new System.IO.MemoryStream())
                {
                    var callbacks = new List<Action>();
                    // leaveOpen keeps archiveStream usable after the archive is disposed, and the
                    // archive must be disposed before ToArray so the zip is complete.
                    using (var archive = new ZipArchive(archiveStream, ZipArchiveMode.Create, true))
                    {
                        var logFiles = new List<ToolboxSite>();
                        if (toolboxSites != null)
                            logFiles.AddRange(toolboxSites);

                        // Adds the main log only when no supplied site resolves to the same full
                        // path, so the log is never added twice.
                        if (!logFiles.Any(MatchesDefaultPath))
                            logFiles.Add(new ToolboxSite(Path.GetFileName(_logPath), _logPath));

                        foreach (var logFile in logFiles)
                        {
                            // A file that is missing or stays locked is skipped, and the rest are
                            // still archived.
                            try
                            {
                                var logPath = logFile.FilePath;
                                var logFileName = logFile.FileName;
                                string content;

                                // Shared read-only open with FileMode.Open, so a missing file
                                // throws here.
                                using (var fileStream = OpenFileStream(logPath))
                                using (var reader = new StreamReader(fileStream, Encoding.UTF8))
                                {
                                    content = reader.ReadToEnd();

                                    using (var entryStream = archive.CreateEntry(logFileName, CompressionLevel.Fastest).Open())
                                    using (var writer = new StreamWriter(entryStream))
                                    {
                                        writer.Write(content);
                                    }
                                }

                                // This is an exact string comparison, so a supplied site with a
                                // differently written path to the main log gets no callback.
                                if (logPath == _logPath)
                                {
                                    // Deferred clear of the main log, taken under the exclusive
                                    // lock and compared against the snapshot just archived.
                                    callbacks.Add(() =>
                                    {
                                        using (var stream = OpenFileStream(logPath, true))
                                        {
                                            // Reports merged after the archive was read are kept.
                                            if (new StreamReader(stream, Encoding.UTF8).ReadToEnd() != content)
                                                return;
                                            // Truncation empties the log file.
                                            stream.SetLength(0);
                                            stream.Flush();
                                        }
                                    });
                                }
                            }
                            catch
                            {
                            }
                        }
                    }

                    // The caller gets the bytes and the callbacks; nothing here runs the
                    // callbacks.
                    return new Vector(archiveStream.ToArray(), callbacks);
                }
            }
            catch
            {
                // Any failure outside the per-file loop yields the default value and no callbacks.
                return default(Vector);
            }
        }

        private void Process()
        {
            Utils.SetCurrentThreadName.Set(StreamEventArgs.HideDevice(46309));

            try
            {
                // Opens exclusively, creating the file if absent, and holds it during the delegate
                // call; failures are ignored.
                using (var stream = OpenFileStream(_logPath, true))
                {
                    actionOnElapsed(_logPath);
                }
            }
            catch
            {
            }

            while (true)
            {
                // Blocks until an item arrives, or returns false once the inbox is completed and
                // empty, which ends the thread.
                var hasData = inbox.OutputAvailableAsync().GetAwaiter().GetResult();
                if (!hasData)
                    return;

                try
                {
                    // Drains everything queued so that one Push covers the whole batch with a
                    // single read and write.
                    if (!inbox.TryReceiveAll(out var bundles))
                        continue;

                    Push(bundles.ToArray());
                }
                catch (Exception)
                {
                    // After a failed Push, items queued since then are received and discarded.
                    if (!inbox.TryReceiveAll(out var bundles))
                        continue;
                }
            }
        }

        private void Push(params ExceptionBundle[] bundles)
        {
            // The lock is held across the whole read-modify-write, so other writers cannot
            // interleave with it.
            using (var stream = OpenFileStream(_logPath, true))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                var logContents = reader.ReadToEnd();
                var log = ParseExceptionLogText(logContents);

                AddBundlesToLog(log, bundles);

                var logJson = JsonConvert.SerializeObject(log, Newtonsoft.Json.Formatting.Indented);

                // Truncate and rewind before writing so that a shorter JSON text leaves no stale
                // tail.
                stream.SetLength(0);
                stream.Flush();
                stream.Position = 0;

                using (var fileWriter = new StreamWriter(stream, Encoding.UTF8))
                {
                    fileWriter.Write(logJson);
                }
            }
        }

        /// <summary>
        /// Blank or unparseable text yields an empty log, which the next Push then overwrites.
        /// </summary>
        private ExceptionLogState ParseExceptionLogText(string logText)
        {
            ExceptionLogState log = null;

            if (string.IsNullOrWhiteSpace(logText))
            {
                log = new ExceptionLogState();
            }
            else
            {
                try
                {
                    log = JsonConvert.DeserializeObject<ExceptionLogState>(logText);
                }
                catch (Exception)
                {
                    log = new ExceptionLogState();
                }
            }

            return log;
        }

        /// <summary>
        /// Example: three bundles with hash H leave one bundle (the last), and one occurrence with
        /// three timestamps.
        /// </summary>
        private void AddBundlesToLog(ExceptionLogState log, ExceptionBundle[] bundles)
        {
            foreach (var _outer in bundles)
            {
                var bundle = _outer;

                // Look for an occurrence with this same stack trace hash
                var existingOccurrence = log.Occurrences.FirstOrDefault(o => o.ExceptionHash == bundle.StackTraceHash);
                if (existingOccurrence == null)
                {
                    existingOccurrence = new ExceptionOccurrence { ExceptionHash = bundle.StackTraceHash };
                    log.Occurrences.Add(existingOccurrence);
                }

                // Remove any logged instances of this stack trace hash (perhaps with a different
                // occurrence date) and then add this one
                log.Bundles.RemoveAll(i => i.StackTraceHash == bundle.StackTraceHash);
                log.Bundles.Add(bundle);

                // Add a counter for the occurrence
                existingOccurrence.OccurrenceTimestamps.Add(bundle.DateTimeOccured);
            }
        }

        /// <summary>
        /// A locked open reads and writes with no sharing and creates the file; an unlocked open is
        /// read-only, shared, and needs an existing file.
        /// </summary>
        private FileStream OpenFileStream(string logPath, bool acquireFileLock = false)
        {
            DateTime startWait = DateTime.UtcNow;

            var elapsedCurrent = TimeSpan.FromMilliseconds(0);
            Exception exception = default(Exception);

            while (elapsedCurrent.TotalMilliseconds < maximum)
            {
                try
                {
                    if (acquireFileLock)
                    {
                        return File.Open(logPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    }
                    else
                    {
                        return File.Open(logPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    }
                }
                catch (Exception e)
                {
                    exception = e;
                }

                millisecondsChangeEvent.Value.Wait(TimeSpan.FromMilliseconds(increment));
                // Elapsed time is measured by the wall clock, so time spent inside File.Open
                // counts against the budget.
                elapsedCurrent = DateTime.UtcNow.Subtract(startWait);
            }

            // Rethrows the last failure after the budget is used up.
            throw exception;
        }

        public void Dispose()
        {
            // Completing lets Process drain any remaining items and exit; this does not wait for
            // it.
            inbox.Complete();
        }

        /// <summary>
        /// Iterator, so the file is read only when enumeration starts; yields bundles whose CloudID
        /// exceeds skip, and nothing if the read fails.
        /// </summary>
        public IEnumerable<ExceptionBundle> CopyPage(long skip)
        {
            string logText;
            try
            {
                using (var stream = OpenFileStream(_logPath))
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    logText = reader.ReadToEnd();
                }
            }
            catch (Exception)
            {
                logText = null;
            }

            var currentLog = ParseExceptionLogText(logText);
            var batch = currentLog.Bundles;
            foreach (var export in batch)
            {
                if (export.CloudID <= skip)
                    continue;
                yield return export;
            }
        }

        private bool MatchesDefaultPath(ToolboxSite input)
        {
            // Relative paths are resolved against the current directory before comparing.
            return Path.GetFullPath(input.FilePath) == Path.GetFullPath(_logPath);
        }
    }

    internal static class ActionManager
    {
        /// <summary>
        /// Non-blocking drain that returns false with an empty list when nothing is queued.
        /// </summary>
        public static bool TryReceiveAll<T>(this IReceivableSourceBlock<T> inbox, out IList<T> items)
        {
            IList<T> list = new List<T>();
            T item;
            while (inbox.TryReceive(out item))
            {
                list.Add(item);
            }
            items = list;
            return items.Count > 0;
        }
    }
}
