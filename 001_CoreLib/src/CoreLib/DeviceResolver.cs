/*
 * Imports a workspace file and chooses the route by file extension. A matching extension goes to
 * the legacy XML workspace import, and anything else is opened as a zip archive. Both routes
 * create the squad at once but put the loading work inside a lazy task, so the work starts only
 * when the caller reads ImportTask.Value. On the archive route the task loads each matching entry
 * through the ping server and rewrites references to it in the workspace JSON. Then it parses the
 * final state. Errors for single entries go to onError, while cancellation ends the task.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using Seldevel.ViewModel;
using System.Threading.Tasks;
using Seldevel.Persistence;

namespace CoreLib
{
    public static class DeviceResolver
    {
        /// <summary>
        /// The extension test goes through MemoryAttribute.HideDevice against a stored value, so
        /// the comparison rules live there.
        /// </summary>
        public static ClientFactory HideDevice(Seldevel.Controller.IPingServer pingServer, string path, bool logEnabled, Action<Exception> onError)
        {
            var ext = Path.GetExtension(path);
            if (MemoryAttribute.HideDevice(ext, StreamEventArgs.HideDevice(4419)))
                return ImportLegacyWorkspace(pingServer, path, logEnabled, onError);
            else
                return ImportArchive(pingServer, path, logEnabled, onError);
        }

        private static ClientFactory ImportArchive(Seldevel.Controller.IPingServer pingServer, string path, bool logEnabled, Action<Exception> onError)
        {
            // The open archive is owned by the lazy task from here on, and the task's finally
            // closes it.
            var archive = new ZipFile(path);
            var json = ToolboxLoader.JoinBookmark(archive, StreamEventArgs.HideDevice(4428));
            var state = Seldevel.ViewModel.WorkspaceState.FromJson(json);
            // The squad is started here, before the task runs, and its description comes from the
            // archive's JSON.
            Seldevel.Persistence.ISquad squad = pingServer.StartNewSquad(state.SquadDescription);

            List<ZipEntry> entries = ToolboxLoader.UnregisterServer(archive).Where(ds => MemoryAttribute.HideDevice(Path.GetExtension(ds.Name), StreamEventArgs.HideDevice(73651))).ToList();

            // The cancel source belongs to the progress object, so cancelling through
            // ImportOperation stops the loop at the next check.
            var progress = new AspectProvider { Count = entries.Count };
            CancellationTokenSource cancel = progress.CancelToken;

            var result = new ClientFactory();

            result.ImportTask = new Lazy<Task<DatabaseAttribute>>(async () =>
            {
                try
                {
                    for (int i = 0; i < entries.Count; ++i)
                    {
                        // literally stopping at every file.
                        cancel.Token.ThrowIfCancellationRequested();

                        #region Item processing
                        // An OperationCanceledException raised while reading the entry is
                        // swallowed here, and the next token check ends the import if cancellation
                        // was requested.
                        try
                        {
                            var item = entries[i];
                            var name = Path.GetFileNameWithoutExtension(item.Name);

                            var data = ToolboxLoader.HideDevice(archive, item);

                            var info = pingServer.CreateProgressInfo();
                            try
                            {
                                info.ProgressChanged += (rc) =>
                                {
                                    // When the loader gives a status, it is shown with the entry
                                    // position. For example, the second of 5 entries gives the
                                    // values 2, 5 and the status.
                                    var message = ReferenceService.keywordsInitialized;
                                    if (rc.StatusMessage != null)
                                        message = string.Format(StreamEventArgs.HideDevice(76337), i + 1, entries.Count, rc.StatusMessage);

                                    progress.FireStatusUpdate(new Seldevel.Model.ProgressChangedEventArgs
                                    {
                                        ProgressPercent = rc.ProgressPercent,
                                        StatusMessage = message,
                                    });
                                };

                                // Links the token to the loader's own Cancel, so a cancel request
                                // also stops a load that is still running.
                                var registration = cancel.Token.Register(info.Cancel);
                                var collectorId = await pingServer.LoadPP2(data, info.LoaderID, -1, true, name, ReferenceService.keywordsInitialized);

                                var collector = pingServer.GetCollectorByID(collectorId);
                                if (collector != null)
                                {
                                    // Asks for local persistence, but the returned task is not
                                    // awaited, so the loop moves on without waiting for it.
                                    var persistTask = collector.SetPersistenceMode(SessionPersistenceMode.PersistLocally);
                                }

                                // Every occurrence of the entry's base name in the JSON becomes
                                // the collector's SessionID. If no collector was found,
                                // ReferenceService.keywordsInitialized is used instead, and this
                                // is how the final state points at the loaded sessions.
                                json = json.Replace(name, collector != null ? collector.SessionID : ReferenceService.keywordsInitialized);

                                // Percent of entries finished. For example, after entry i=1 of 4,
                                // (2/4)*100 gives 50.
                                progress.FireStatusUpdate(new Seldevel.Model.ProgressChangedEventArgs { ProgressPercent = ((i + 1.0f) / entries.Count) * 100.0f });
                            }
                            catch (Exception exc)
                            {
                                // Load failures, including cancellation inside LoadPP2, are
                                // reported and the loop goes on to the next entry.
                                onError.Invoke(exc);
                            }
                        }
                        catch (OperationCanceledException)
                        {
                        }
                        catch (Exception exc)
                        {
                            onError.Invoke(exc);
                        }
                        #endregion
                    }

                    // if we weren't being built by the thread pool, we 
                    // could do this with direct thread synchronization, but this is just the easiest 
                    // way to make sure the user gets a response.
                    cancel.Token.ThrowIfCancellationRequested();

                    // The state is parsed again from the rewritten JSON, then the live squad's
                    // Guid and Description replace the values from the file.
                    state = Seldevel.ViewModel.WorkspaceState.FromJson(json);
                    state.SquadGuid = squad.Guid.ToString();
                    state.SquadDescription = squad.Description;

                    return new DatabaseAttribute
                    {
                        NewSquad = squad,
                        WorkspaceState = state,
                    };
                }
                finally
                {
                    archive.Close();
                }
            });

            result.ImportOperation = progress;

            return result;
        }

        /// <summary>
        /// TemplateInvoker.HideDevice runs right away, so a malformed workspace throws before any
        /// ClientFactory is returned. AddinInfo gets the path without its extension; for example,
        /// dir/name.ext becomes dir/name.
        /// </summary>
        private static ClientFactory ImportLegacyWorkspace(Seldevel.Controller.IPingServer pingServer, string path, bool logEnabled, Action<Exception> onError)
        {
            var text = Utils.FileHelper.ReadAllTextShared(path);
            Seldevel.Persistence.ISquad squad = pingServer.StartNewSquad(Path.GetFileNameWithoutExtension(path));
            var workspace = TemplateInvoker.HideDevice(text);

            var addin = new AddinInfo(Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path)), workspace, pingServer, logEnabled);

            var result = new ClientFactory();

            result.ImportTask = new Lazy<Task<DatabaseAttribute>>(async () =>
            {
                // Reuses AddinInfo's own lazy import; the new state carries only the squad
                // identity, with the legacy result attached separately.
                var legacyResult = await addin.ImportTask.Value;

                var state = new Seldevel.ViewModel.WorkspaceState
                {
                    SquadGuid = squad.Guid.ToString(),
                    SquadDescription = squad.Description,
                };

                return new DatabaseAttribute
                {
                    NewSquad = squad,
                    WorkspaceState = state,
                    LegacyWorkspaceResult = legacyResult,
                };
            });

            result.ImportOperation = addin;

            return result;
        }
    }
}
