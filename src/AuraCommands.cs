/*
 * Keeps a hub client informed about what the user is doing in Visual Studio, and registers a menu
 * command that opens the panel. DTE window, solution, document and editor events all lead into
 * RefreshActiveProjectAsync. That method reads the active file, cursor line, project and unsaved
 * documents, then posts a context update when the state changed or 150 ms have passed. Edits and
 * saves bump a shared revision and schedule a refresh 150 ms later. While unsaved documents
 * remain, each post schedules another refresh 5 seconds later. Generation counters make each
 * delayed refresh return unless it is the latest, and Dispose sets a flag, bumps both counters and
 * unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using EnvDTE;
using Microsoft.VisualStudio.Shell;

namespace AuraVS
{
    internal sealed class AuraCommands : IDisposable
    {
        private readonly AsyncPackage _package;
        /// <summary>
        /// May be null; when it is, the event fields below stay null and no context tracking
        /// happens.
        /// </summary>
        private readonly DTE _dte;
        /// <summary>
        /// The event source objects are kept in fields so Dispose can detach the handlers from the
        /// same instances they were attached to.
        /// </summary>
        private readonly WindowEvents _windowEvents;
        private readonly SolutionEvents _solutionEvents;
        private readonly BuildEvents _buildEvents;
        private readonly DocumentEvents _documentEvents;
        private readonly TextEditorEvents _textEditorEvents;
        /// <summary>
        /// Combined project, file, cursor and dirty-document state last posted; cleared when a
        /// solution closes.
        /// </summary>
        private string _lastContextIdentity = "";
        private DateTime _lastContextSentUtc = DateTime.MinValue;
        /// <summary>
        /// Each scheduled refresh captures the incremented value and runs only if no newer schedule
        /// has happened since. For example, three keystrokes within 150 ms create generations 1, 2
        /// and 3, and only the task holding 3 refreshes.
        /// </summary>
        private int _contextRefreshGeneration;
        private int _dirtyHeartbeatGeneration;
        /// <summary>
        /// Bumped on every line change or save and used as the version string of every dirty
        /// document, so any edit changes the posted identity.
        /// </summary>
        private long _dirtyRevision;
        private bool _disposed;

        private AuraCommands(AsyncPackage package, OleMenuCommandService commandService, DTE dte)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            _package = package;
            _dte = dte;

            var menuCommandId = new CommandID(PackageGuids.guidAuraCommandSet, PackageIds.OpenPanelCommandId);
            var menuItem = new MenuCommand((sender, args) => _ = ThreadHelper.JoinableTaskFactory.RunAsync(OpenPanelAsync), menuCommandId);
            commandService.AddCommand(menuItem);

            if (_dte != null)
            {
                _windowEvents = _dte.Events.WindowEvents;
                _solutionEvents = _dte.Events.SolutionEvents;
                _buildEvents = _dte.Events.BuildEvents;
                _documentEvents = _dte.Events.DocumentEvents;
                _textEditorEvents = _dte.Events.TextEditorEvents;
                _windowEvents.WindowActivated += OnWindowActivated;
                _solutionEvents.Opened += OnSolutionOpened;
                _solutionEvents.AfterClosing += OnSolutionClosed;
                _buildEvents.OnBuildDone += OnBuildDone;
                _documentEvents.DocumentSaved += OnDocumentSaved;
                _textEditorEvents.LineChanged += OnTextChanged;
                // Publishes the initial context without waiting for the first event.
                _ = ThreadHelper.JoinableTaskFactory.RunAsync(RefreshActiveProjectAsync);
            }
        }

        public static async Task<AuraCommands> InitializeAsync(AsyncPackage package)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(package.DisposalToken);

            var commandService = await package.GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
            var dte = await package.GetServiceAsync(typeof(DTE)) as DTE;
            // A missing command service yields null. A missing DTE still yields an instance that
            // only serves the menu command.
            return commandService == null ? null : new AuraCommands(package, commandService, dte);
        }

        private void OnWindowActivated(Window gotFocus, Window lostFocus)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // Activations of windows without a document, such as tool windows, do not trigger a
            // refresh.
            if (gotFocus?.Document == null)
            {
                return;
            }

            _ = ThreadHelper.JoinableTaskFactory.RunAsync(RefreshActiveProjectAsync);
        }

        private void OnSolutionOpened()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            _ = ThreadHelper.JoinableTaskFactory.RunAsync(RefreshActiveProjectAsync);
        }

        private void OnSolutionClosed()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // Clearing the identity makes the first context after the next solution opens differ
            // from it, so it is posted. Bumping the generation cancels any pending heartbeat.
            _lastContextIdentity = "";
            _dirtyHeartbeatGeneration++;
            AuraHubClient.StopActionStream();
        }

        private void OnBuildDone(vsBuildScope scope, vsBuildAction action)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // Diagnostics are posted after every build, whatever its scope or action.
            _ = ThreadHelper.JoinableTaskFactory.RunAsync(async () => await AuraHubClient.PostDiagnosticsAsync(_dte));
        }

        private void OnDocumentSaved(Document document)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            _dirtyRevision++;
            ScheduleContextRefresh();
        }

        private void OnTextChanged(TextPoint startPoint, TextPoint endPoint, int hint)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            _dirtyRevision++;
            ScheduleContextRefresh();
        }

        private void ScheduleContextRefresh()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var generation = ++_contextRefreshGeneration;
            _ = ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await Task.Delay(150);
                // Returns if a newer edit has rescheduled in the meantime or the object was
                // disposed during the delay.
                if (_disposed || generation != _contextRefreshGeneration)
                {
                    return;
                }

                await RefreshActiveProjectAsync();
            });
        }

        private List<AuraHubClient.DirtyDocument> CollectDirtyDocuments(string projectPath)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var documents = new List<AuraHubClient.DirtyDocument>();
            if (_dte?.Documents == null || string.IsNullOrWhiteSpace(projectPath))
            {
                return documents;
            }

            foreach (Document document in _dte.Documents)
            {
                // At most 40 unsaved documents are reported per refresh.
                if (documents.Count >= 40)
                {
                    break;
                }

                try
                {
                    if (document == null || document.Saved || string.IsNullOrWhiteSpace(document.FullName))
                    {
                        continue;
                    }

                    var documentPath = Path.GetFullPath(document.FullName);
                    // The trailing separator stops sibling folders from matching. For example, a
                    // project at C:\Proj gives C:\Proj\, which C:\Project2\a.cs does not start
                    // with.
                    var normalizedProject = Path.GetFullPath(projectPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    if (!documentPath.StartsWith(normalizedProject, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Every document gets the same revision number, not a per-document counter.
                    documents.Add(AuraHubClient.CreateDirtyDocument(documentPath, _dirtyRevision.ToString()));
                }
                catch
                {
                    // Some Visual Studio documents may not expose a file-system path.
                }
            }

            return documents;
        }

        private void ScheduleDirtyHeartbeat(bool hasDirtyDocuments)
        {
            // The increment happens before the checks, so a refresh that finds no dirty documents
            // also cancels any pending heartbeat.
            var generation = ++_dirtyHeartbeatGeneration;
            if (!hasDirtyDocuments || _disposed)
            {
                return;
            }

            _ = ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                // While unsaved documents exist, this keeps re-posting context every 5 seconds.
                // Each refresh that posts schedules the next one.
                await Task.Delay(5000);
                if (_disposed || generation != _dirtyHeartbeatGeneration)
                {
                    return;
                }

                await RefreshActiveProjectAsync();
            });
        }

        private async Task RefreshActiveProjectAsync()
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(_package.DisposalToken);
            var activeFile = _dte?.ActiveDocument?.FullName ?? "";
            var solutionPath = _dte?.Solution?.FullName ?? "";
            // Defaults to 0 when there is no active text selection.
            var cursorLine = (_dte?.ActiveDocument?.Selection as TextSelection)?.CurrentLine ?? 0;
            var projectPath = AuraHubClient.ResolveProjectPath(activeFile, solutionPath);
            var dirtyDocuments = CollectDirtyDocuments(projectPath);
            // The active project is updated even when no file is open. Context is posted only when
            // both the project and the active file are known.
            await AuraHubClient.UpdateActiveProjectAsync(projectPath);
            if (!string.IsNullOrEmpty(projectPath) && !string.IsNullOrEmpty(activeFile))
            {
                var dirtyIdentity = string.Join("\n", dirtyDocuments.Select(item => item.Path + ":" + item.Version));
                // The identity is compared without regard to case. A change in the dirty set or in
                // any document's revision counts as new state.
                var contextIdentity = projectPath + "\n" + activeFile + "\n" + cursorLine + "\n" + dirtyIdentity;
                // VS can report selection or dirty-buffer movement many times per presented frame.
                // Coalesce repeated identical state so passive context sync never competes with input.
                if (!string.Equals(contextIdentity, _lastContextIdentity, StringComparison.OrdinalIgnoreCase) ||
                    (DateTime.UtcNow - _lastContextSentUtc).TotalMilliseconds >= 150)
                {
                    // Stored before the awaited post, so a refresh that starts during the post
                    // compares against this state. Identical state is re-posted only once 150 ms
                    // have passed since the last send.
                    _lastContextIdentity = contextIdentity;
                    _lastContextSentUtc = DateTime.UtcNow;
                    await AuraHubClient.PostContextUpdateAsync(activeFile, cursorLine, projectPath, dirtyDocuments);
                    // Passing false cancels the heartbeat chain once no unsaved documents remain.
                    ScheduleDirtyHeartbeat(dirtyDocuments.Count > 0);
                }
            }
        }

        private async Task OpenPanelAsync()
        {
            // Refreshing first means the panel opens with the current file and project already
            // sent.
            await RefreshActiveProjectAsync();
            await AuraHubClient.OpenPanelAsync();
        }

        public void Dispose()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            _disposed = true;
            // Together with the disposed flag, bumping both counters makes every pending delayed
            // refresh return instead of running.
            _contextRefreshGeneration++;
            _dirtyHeartbeatGeneration++;
            if (_windowEvents != null)
            {
                _windowEvents.WindowActivated -= OnWindowActivated;
            }
            if (_solutionEvents != null)
            {
                _solutionEvents.Opened -= OnSolutionOpened;
                _solutionEvents.AfterClosing -= OnSolutionClosed;
            }
            if (_buildEvents != null)
            {
                _buildEvents.OnBuildDone -= OnBuildDone;
            }
            if (_documentEvents != null)
            {
                _documentEvents.DocumentSaved -= OnDocumentSaved;
            }
            if (_textEditorEvents != null)
            {
                _textEditorEvents.LineChanged -= OnTextChanged;
            }
            AuraHubClient.StopActionStream();
        }
    }
}
