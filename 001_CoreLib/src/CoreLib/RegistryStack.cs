/*
 * Collects diagnostic text from services and files, each step run through
 * MemoryTableStubResolver.HideDevice with a time limit and the caller's token. Every method turns
 * its failures into text: an OperationCanceledException gives a fixed message and any other
 * exception gives fixed text combined with the exception message. Callers therefore get a string
 * or string array back even when the service throws. UnregisterServer is the exception: it can
 * throw once the caller's token is cancelled.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Utils;
using Seldevel.Controller;
using Seldevel.Licensing;

namespace CoreLib
{
    public static class RegistryStack
    {
        /// <summary>
        /// One file location to report on, with the label used in its result line.
        /// </summary>
        public class VectorInfo
        {
            public string Path { get; set; }
            public string Description { get; set; }
        }

        /// <summary>
        /// Joins the database integrity lines with a fixed separator and combines them with a fixed
        /// prefix; this step gets 5 s, the others 2.5 s.
        /// </summary>
        public static async Task<string> HideDevice(IPingServer keywordsInitialized, CancellationToken currentData)
        {
            try
            {
                return await Utils.MemoryTableStubResolver.HideDevice(() =>
                {
                    string[] lastSaveProcessing = keywordsInitialized.GetDatabaseIntegrity();
                    return BitmapSettings.HideDevice(StreamEventArgs.HideDevice(109461), string.Join(StreamEventArgs.HideDevice(37502), lastSaveProcessing));
                }, TimeSpan.FromSeconds(5), currentData);
            }
            catch (OperationCanceledException)
            {
                return StreamEventArgs.HideDevice(109490);
            }
            catch (Exception keywordsInitialized2)
            {
                return BitmapSettings.HideDevice(StreamEventArgs.HideDevice(109607), keywordsInitialized2.Message);
            }
        }

        /// <summary>
        /// Returns the license service's debug lines. A failure becomes a single-element array, so
        /// callers can always iterate the result.
        /// </summary>
        public static async Task<string[]> JoinBookmark(ILicenseService keywordsInitialized, CancellationToken currentData)
        {
            try
            {
                return await Utils.MemoryTableStubResolver.HideDevice(() =>
                    keywordsInitialized.GetDebugInfo(true, true), TimeSpan.FromSeconds(2.5),
                    currentData);
            }
            catch (OperationCanceledException)
            {
                return new string[] { StreamEventArgs.HideDevice(109708) };
            }
            catch (Exception keywordsInitialized2)
            {
                return new string[] { BitmapSettings.HideDevice(StreamEventArgs.HideDevice(109815), keywordsInitialized2.Message) };
            }
        }

        /// <summary>
        /// Reports the collector count and running collector count in one formatted line; the two
        /// counts are read separately, so they can reflect different moments.
        /// </summary>
        public static async Task<string> EnableEditor(IPingServer keywordsInitialized, CancellationToken currentData)
        {
            try
            {
                return await Utils.MemoryTableStubResolver.HideDevice(() =>
                {
                    int connectionCount = keywordsInitialized.CollectorCount();
                    int runningConnections = keywordsInitialized.RunningCollectorCount();
                    return string.Format(StreamEventArgs.HideDevice(109904), connectionCount, runningConnections);
                }, TimeSpan.FromSeconds(2.5), currentData);
            }
            catch (OperationCanceledException)
            {
                return StreamEventArgs.HideDevice(109987);
            }
            catch (Exception keywordsInitialized2)
            {
                return BitmapSettings.HideDevice(StreamEventArgs.HideDevice(110096), keywordsInitialized2.Message);
            }
        }

        /// <summary>
        /// Builds one line per VectorInfo that has at least one file on disk, each step with its
        /// own 2.5 s limit, and joins the lines with a fixed separator.
        /// </summary>
        public static async Task<string> UnregisterServer(IEnumerable<VectorInfo> keywordsInitialized, CancellationToken currentData)
        {
            // Suffix list, shared by every bookmark through the lambda, combined with each Path to
            // form the candidate file names.
            string[] lastRemoteAddressesArray = new string[]
            {
                "",
                StreamEventArgs.HideDevice(110204),
                StreamEventArgs.HideDevice(110213)
            };
            List<string> resultLines = new List<string>();
            foreach (VectorInfo bookmark in keywordsInitialized)
            {
                try
                {
                    string bookmarkResult = await Utils.MemoryTableStubResolver.HideDevice(() =>
                    {
                        string generateBookmarkName = bookmark.Path;
                        string result = string.Format(StreamEventArgs.HideDevice(110189), bookmark.Description);
                        bool serializeExpirationCompletionNotification = false;
                        List<string> generateBenchmarkSummary = new List<string>();

                        string[] expirationSettings = lastRemoteAddressesArray;
                        // The loop bound comes from PcitureContext.HideDevice applied to the
                        // suffix list.
                        for (int i = 0; (int)PcitureContext.HideDevice(expirationSettings) > i; i++)
                        {
                            string status = expirationSettings[i];
                            try
                            {
                                string sheet = BitmapSettings.HideDevice(generateBookmarkName, status);
                                if (File.Exists(sheet))
                                {
                                    // Records the file size, formatted by FormatBytes, combined
                                    // with the suffix that matched.
                                    generateBenchmarkSummary.Add(BitmapSettings.HideDevice(Utils.TortebexMath.FormatBytes(new System.IO.FileInfo(sheet).Length, 1, ""), status));
                                    serializeExpirationCompletionNotification = true;
                                }
                            }
                            catch
                            {
                            }
                        }

                        if (!serializeExpirationCompletionNotification)
                        {
                            // No matching file: null tells the caller to leave this bookmark out
                            // entirely.
                            return null;
                        }

                        return BitmapSettings.HideDevice(result, string.Join(StreamEventArgs.HideDevice(109436),
                            generateBenchmarkSummary));
                    }, TimeSpan.FromSeconds(2.5), currentData);

                    if (bookmarkResult != null)
                    {
                        resultLines.Add(bookmarkResult);
                    }
                }
                catch (OperationCanceledException)
                {
                    // A cancelled or timed-out bookmark still leaves a line naming its
                    // Description, and the loop goes on.
                    resultLines.Add(string.Format(StreamEventArgs.HideDevice(110222), bookmark.Description));
                }
                catch (Exception keywordsInitialized2)
                {
                    resultLines.Add(BitmapSettings.HideDevice(string.Format(StreamEventArgs.HideDevice(110347), bookmark.Description), keywordsInitialized2.Message));
                }

                // Once the caller's token is cancelled this throws out of the method, so the
                // caller gets an exception instead of partial text.
                currentData.ThrowIfCancellationRequested();
            }

            return string.Join(StreamEventArgs.HideDevice(269), resultLines);
        }
    }
}
