using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit.Document;
using TalnoLor.Analysis;
using TalnoLor.Diagnostics;
using TalnoLor.Editor;
using TalnoLor.Files.Binary;
using TalnoLor.HdlEngine;
using TalnoLor.HdlEngine.FileStructure;
using TalnoLor.Logging;
using TalnoLor.Recovery;
using TalnoLor.Snapshots;
using TalnoLor.Storage;
using TalnoLor.WorkspaceCache;

namespace TalnoLor
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Only a window in the Normal state records its bounds, so a maximized or minimized window
        /// keeps the last restored size and position in the settings.
        /// </summary>
        private void CaptureWindowStateIntoSettings()
        {
            _appSettings.ThemeMode = ThemeManager.ToSetting(ThemeManager.CurrentMode); _appSettings.IsDarkTheme = ThemeManager.IsDark();
            _appSettings.OpenedFolder = _currentFolderPath;
            _appSettings.LastOpenedProjectFile = ProjectSessionPointer.AtShutdown(ProjectService.ProjectFilePath, _appSettings.ReopenLastProject, _appSettings.LastOpenedProjectFile);
            _appSettings.IsWindowMaximized = WindowState == WindowState.Maximized;
            // Left, Top, Width and Height describe the restored window only in the Normal state;
            // while maximized or minimized they are skipped so the previously saved bounds
            // survive.
            if (WindowState == WindowState.Normal) { _appSettings.WindowWidth = Width; _appSettings.WindowHeight = Height; _appSettings.WindowLeft = Left; _appSettings.WindowTop = Top; }
            _appSettings.RightPanelOpen = _rightPanelOpen;
            _appSettings.RightPanelName = _activePanelName;
            // Column 6 is the right panel. A width of 10 or less is treated as collapsed, so the
            // last remembered width is saved instead and the panel does not reopen as a sliver.
            _appSettings.RightPanelWidth = (_rightPanelOpen && MainLayoutGrid.ColumnDefinitions[6].ActualWidth > 10) ? MainLayoutGrid.ColumnDefinitions[6].ActualWidth : _rightPanelLastWidth; _appSettings.IsHdlFileStructurePanelOpen = _structurePanelOpen; _appSettings.IsTodoPanelOpen = _todoPanelOpen;
            _appSettings.ToolbarVisible = ToolbarVisible;
            CaptureLeftWorkspaceIntoSettings();
            // Column 0 is the left workspace, with the same 10-pixel collapsed rule as the right
            // panel.
            _appSettings.LeftWorkspaceWidth = MainLayoutGrid.ColumnDefinitions[0].ActualWidth > 10 ? (double?)MainLayoutGrid.ColumnDefinitions[0].ActualWidth : _leftWorkspaceLastWidth;
        }
        /// <summary>
        /// Handles a launch forwarded from another instance. The window is restored and activated
        /// before the request is examined, so even an empty request brings this window to the
        /// front.
        /// </summary>
        internal void HandleForwardedOpenRequest(string[] args)
        {
            var request = StartupOpenRequest.Parse(args);
            AppLog.Logger.Information("SingleInstance", $"Forwarded open request: {request.Kind} '{request.Path}'.");
            // A minimized window is restored first; calling Activate on a minimized window would
            // not show it.
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
            if (request.Kind == StartupOpenKind.None) return;
            if (request.IgnoredArgumentCount > 0)
                AddConsoleMessage(
                    $"Ignored {request.IgnoredArgumentCount} additional argument(s) from another " +
                    "launch - RTLStation opens one project or file per launch.",
                    ConsoleMessageType.Warning);
            switch (request.Kind)
            {
                // A forwarded project open goes through the replacement check, unlike the startup
                // path, because a project may already be open here.
                case StartupOpenKind.Project: OpenProjectWithReplacementCheck(request.Path); break;
                case StartupOpenKind.EditorFile: OpenOrSwitchTab(request.Path); Editor.Focus(); break;
                case StartupOpenKind.Unsupported:
                    // The message box is owned by this window so it appears in front of the window
                    // that was just activated.
                    RtlMessageBox.Show(this,
                        $"RTLStation cannot open '{request.Path}'.\n\n{request.Reason}\n\n" +
                        $"Supported source extensions: {SupportedTextExtensionList()}. " +
                        "Projects use .rtlstation.",
                        "Unsupported File Type", MessageBoxButton.OK, MessageBoxImage.Information);
                    break;
            }
        }

        /// <summary>
        /// Failures are classified in order: no path gives NoLocation, a path that cannot be
        /// normalized gives InvalidPath, an I/O or access error on the existence check gives
        /// OpenFailed, and a missing file gives FileNotFound. Only after all of these pass is the
        /// editor asked to navigate.
        /// </summary>
        internal SourceNavigationResult NavigateToSource(SourceNavigationRequest request)
        {
            if (string.IsNullOrEmpty(request.FilePath)) return SourceNavigationResult.NoLocation;
            string normalized;
            try { normalized = NormalizeFilePath(request.FilePath); }
            catch (Exception ex) when (ex is ArgumentException or PathTooLongException or NotSupportedException) { return SourceNavigationResult.InvalidPath; }
            try { if (!File.Exists(normalized)) return SourceNavigationResult.FileNotFound; }
            catch (UnauthorizedAccessException) { return SourceNavigationResult.OpenFailed; }
            catch (IOException) { return SourceNavigationResult.OpenFailed; }
            // This must run before NavigateEditorToSpan because it rewrites request.Line and
            // request.EndLine, which the navigation then reads.
            RelocateTrackedDiagnostic(request, normalized);
            var failure = NavigateEditorToSpan(
                normalized, request.Line, request.Column,
                request.EndLine, request.EndColumn, request.Length);
            // InvalidSpan maps to EditorUnavailable, and ClassifyNavigationResult maps it back.
            // FileInaccessible and EditorOpenFailure both become OpenFailed, so mapping back
            // always yields EditorOpenFailure. The round trip is not lossless.
            return failure switch
            {
                NavigationFailureKind.None => SourceNavigationResult.Success,
                NavigationFailureKind.FileMissing => SourceNavigationResult.FileNotFound,
                NavigationFailureKind.FileInaccessible => SourceNavigationResult.OpenFailed,
                NavigationFailureKind.InvalidPath => SourceNavigationResult.InvalidPath,
                NavigationFailureKind.EditorOpenFailure => SourceNavigationResult.OpenFailed,
                NavigationFailureKind.InvalidSpan => SourceNavigationResult.EditorUnavailable,
                _ => SourceNavigationResult.OpenFailed,
            };
        }

        private void RelocateTrackedDiagnostic(SourceNavigationRequest request, string normalizedPath)
        {
            var trackedError = request.TrackedDiagnostic;
            if (trackedError == null) return;
            var tab = _openTabs.Find(t => t.MatchesPath(normalizedPath));
            if (tab == null) return;
            // Only an open tab tracks diagnostics. For a file with no open tab, or an untracked
            // diagnostic, the reported lines are used as given.
            if (!tab.DiagnosticTracking.TryGetCurrentLine(trackedError, out int currentLine, out _)) return;
            if (currentLine == request.Line) return;
            int delta = currentLine - request.Line;
            request.Line = currentLine;
            if (request.EndLine.HasValue) request.EndLine = request.EndLine.Value + delta;
        }

        /// <summary>
        /// Inverse of the mapping in NavigateToSource. Any value not listed maps to Unknown.
        /// </summary>
        internal static NavigationFailureKind ClassifyNavigationResult(SourceNavigationResult result)
        {
            return result switch
            {
                SourceNavigationResult.Success => NavigationFailureKind.None,
                SourceNavigationResult.FileNotFound => NavigationFailureKind.FileMissing,
                SourceNavigationResult.InvalidPath => NavigationFailureKind.InvalidPath,
                SourceNavigationResult.NoLocation => NavigationFailureKind.NoLocation,
                SourceNavigationResult.UnsupportedTarget => NavigationFailureKind.UnsupportedGeneratedLocation,
                SourceNavigationResult.OpenFailed => NavigationFailureKind.EditorOpenFailure,
                SourceNavigationResult.EditorUnavailable => NavigationFailureKind.InvalidSpan,
                SourceNavigationResult.Canceled => NavigationFailureKind.NavigationCancelled,
                _ => NavigationFailureKind.Unknown,
            };
        }

        internal StartupOpenRequest? StartupOpen { get; set; }

        /// <summary>
        /// Unlike the forwarded path, this does not activate the window and asks only about a dirty
        /// project before opening another.
        /// </summary>
        private void HandleStartupOpenRequest()
        {
            var request = StartupOpen;
            if (request == null || request.Kind == StartupOpenKind.None) return;

            AppLog.Logger.Information("Startup", $"Command-line open request: {request.Kind} '{request.Path}'.");

            if (request.IgnoredArgumentCount > 0)
                AddConsoleMessage(
                    $"Ignored {request.IgnoredArgumentCount} additional command-line argument(s) - " +
                    "RTLStation opens one project or file per launch.",
                    ConsoleMessageType.Warning);

            switch (request.Kind)
            {
                case StartupOpenKind.Project:
                    // If the user declines to close the dirty project, the requested project is
                    // not opened and nothing is reported.
                    if (ConfirmCloseDirtyProjectIfNeeded())
                        OpenProjectFromPath(request.Path);
                    break;
                case StartupOpenKind.EditorFile:
                    OpenOrSwitchTab(request.Path);
                    break;
                case StartupOpenKind.Unsupported:
                    RtlMessageBox.Show(
                        $"RTLStation cannot open '{request.Path}'.\n\n{request.Reason}\n\n" +
                        $"Supported source extensions: {SupportedTextExtensionList()}. " +
                        "Projects use .rtlstation.",
                        "Unsupported File Type", MessageBoxButton.OK, MessageBoxImage.Information);
                    break;
            }
        }

        // ---- Title / Status ----
        private void UpdateTitle()
        {
            if (_activeTab?.IsWelcomeTab == true) { Title = AppTitle + " - Welcome"; return; }
            if (_activeTab?.FilePath is string fp)
            {
                var dirty = _activeTab.HasUnsavedChanges ? " *" : "";
                Title = AppTitle + " - " + fp + dirty;
            }
            else Title = AppTitle;
        }
        /// <summary>
        /// The hex and welcome branches return early, but each still calls the same four Update*
        /// helpers as the text path. All three branches must stay in step, or a field keeps stale
        /// text from the previous tab.
        /// </summary>
        private void UpdateStatusBar()
        {
            UpdateEditorCommandButtons();

            var tab = _activeTab;
            if (tab != null && tab.IsHexView)
            {
                StatusFileName.Text = "File: " + tab.DisplayName;
                StatusLines.Text    = tab.BinaryInfo?.SizeText ?? "";
                StatusCharCount.Text = tab.HexDocument is { IsReadOnly: false } ? "Binary" : "Binary - read-only";
                StatusPosition.Text  = "";
                UpdateEncodingStatus();
                UpdateRecoveryStatus();
                UpdateEditorStatus();
                UpdateScopeTrail();
                return;
            }
            if (_activeTab?.IsWelcomeTab == true)
            {
                StatusFileName.Text = "Welcome";
                StatusLines.Text     = "";
                StatusCharCount.Text = "";
                StatusPosition.Text  = "";
                UpdateEncodingStatus();
                UpdateRecoveryStatus();
                UpdateEditorStatus();
                UpdateScopeTrail();
                return;
            }
            StatusFileName.Text = _activeTab?.FilePath != null ? "File: " + Path.GetFileName(_activeTab.FilePath)
                                                               : (_activeTab != null ? "File: Untitled" : "");
            // N0 adds group separators using the current culture, so 12345 lines shows as "Lines:
            // 12,345" under en-US.
            StatusLines.Text     = $"Lines: {Editor.Document.LineCount:N0}";
            StatusCharCount.Text = $"Chars: {Editor.Text.Length:N0}";
            // If the caret cannot be read, the position shows "Ln 1, Col 1" instead of throwing
            // out of the status update.
            try
            {
                var caret = Editor.TextArea.Caret;
                StatusPosition.Text = $"Ln {caret.Line}, Col {caret.Column}";
            }
            catch { StatusPosition.Text = "Ln 1, Col 1"; }
            UpdateEncodingStatus();
            UpdateRecoveryStatus();
            UpdateEditorStatus();
            UpdateScopeTrail();
        }

        private void UpdateEncodingStatus()
        {
            StatusEncoding.Text = BuildEncodingStatusText(_activeTab);
            System.Windows.Automation.AutomationProperties.SetName(StatusEncoding, BuildEncodingAccessibleName(_activeTab));
        }

        private void UpdateRecoveryStatus()
        {
            var tab = _activeTab;
            // Show ONLY when a genuine text tab is explicitly over the snapshot cap. A null tab (Welcome or
            // no tabs open) and a binary/hex tab leave this false, so the indicator is suppressed - no warning.
            bool unavailable = tab is { IsTextDocument: true, RecoverySnapshotUnavailable: true };
            StatusRecoveryItem.Visibility = unavailable ? Visibility.Visible : Visibility.Collapsed;
            if (!unavailable)
            {
                StatusRecoveryText.Text = "";
                return;
            }
            // The limit is in bytes. The accessible name converts it to whole MiB.
            long limit = _recoveryService.Limits.MaxSnapshotBytes;
            // Short passive phrasing only. The "size limit (NN MiB)" context lives in
            // the tooltip and accessible name, never the visible text.
            StatusRecoveryText.Text = BuildRecoveryStatusText();
            string description = BuildRecoveryAccessibleName(limit);
            StatusRecoveryText.ToolTip = description;
            System.Windows.Automation.AutomationProperties.SetName(StatusRecoveryItem, description);
        }

        /// <summary>Short, passive status-bar copy for the unavailable-recovery state - "No crash recovery - file too
        /// large". Carries no limit number - that context lives in the tooltip/accessible name.</summary>
        internal static string BuildRecoveryStatusText()
        {
            return "No crash recovery - file too large";
        }

        /// <summary>Screen-reader/tooltip description of the unavailable-recovery state: names "crash recovery", that it
        /// is unavailable for this file and why (the snapshot size limit, in MiB), and that normal saving still works.
        /// The tooltip and the accessible name carry the same text.</summary>
        internal static string BuildRecoveryAccessibleName(long limitBytes)
        {
            // Integer division floors the value: 52428800 bytes shows as 50 MiB, and 1572864 bytes
            // (1.5 MiB) shows as 1 MiB.
            return "Crash recovery is unavailable for this file because it exceeds the recovery snapshot "
                + $"size limit ({limitBytes / (1024L * 1024L)} MiB). Saving the file normally is unaffected.";
        }
        /// <summary>Recompute the language / line-ending / indentation / diagnostics / analysis / project fields from
        /// the active tab and current state, and apply them through one path so the AutomationProperties name can
        /// never lag the visible text.</summary>
        private void UpdateEditorStatus()
        {
            var inputs = BuildEditorStatusInputs();
            var status = EditorStatusModel.Build(in inputs);

            SetStatusField(StatusLanguage, status.Language, status.LanguageTooltip);
            SetStatusField(StatusLineEndings, status.LineEndings, status.LineEndingsTooltip);
            SetStatusField(StatusIndentation, status.Indentation, status.IndentationTooltip);
            SetStatusField(StatusProblems, status.Diagnostics, status.DiagnosticsTooltip);
            SetStatusField(StatusAnalysis, status.AnalysisState, status.AnalysisTooltip);
            // Without a project, the context is empty and the tooltip is null, so the accessible
            // name is the empty text alone.
            string context = status.Project.Length == 0
                ? "" : status.Project + " \u25b8 " + status.TopModule;
            SetStatusField(StatusProject, context, context.Length == 0 ? null : "The open project and its configured top module.");
        }

        /// <summary>Apply one status-bar field's text, tooltip and AutomationProperties name together - the single
        /// place that keeps those three in lock-step. The name is "text. tooltip", or the text alone when there is
        /// no tooltip.</summary>
        private static void SetStatusField(TextBlock field, string text, string? tooltip)
        {
            field.Text = text;
            field.ToolTip = tooltip;
            System.Windows.Automation.AutomationProperties.SetName(
                field, tooltip == null ? text : text + ". " + tooltip);
        }

        private EditorStatusInputs BuildEditorStatusInputs()
        {
            var tab = _activeTab;
            // With no active text document, fixed placeholder inputs are used. Every argument is
            // positional, so the order must match the EditorStatusInputs constructor exactly.
            if (tab == null || !tab.IsTextDocument)
            {
                return new EditorStatusInputs(
                    false, true, EditorLanguage.PlainText, Files.SourceTextEncoding.Default, true,
                    Files.NewlineStyle.None, IndentationInfo.Unknown, true, 4,
                    null, null, false, EditorDiagnosticScope.None, 0, 0,
                    false, false, false, false, 0, 0, null, false, 0);
            }

            var suppression = BuildSuppressionIndexForSession();
            // Suppressed diagnostics are excluded before counting, so the status-bar counts match
            // what the problem list shows.
            var filtered = GetSessionDiagnostics().Where(d => !suppression.IsIgnored(d)).ToList();
            EditorSettings s = _editorSettingsService.Current;
            var lang = ActiveEditorLanguage;

            string? filePath = tab.FilePath;
            var scope = _diagnosticSession switch
            {
                DiagnosticSessionKind.ActiveFile => EditorDiagnosticScope.ActiveFile,
                DiagnosticSessionKind.ActiveProject => EditorDiagnosticScope.ActiveProject,
                _ => EditorDiagnosticScope.None,
            };

            // The final argument counts every diagnostic whose severity is neither the default
            // value nor Warning, so errors are included in it as well as in the error count.
            return new EditorStatusInputs(
                true,
                false,
                lang,
                tab.Encoding,
                tab.DecodedExactly,
                tab.DetectedNewline,
                tab.Indentation,
                s.InsertSpacesInsteadOfTabs,
                s.IndentWidth,
                ProjectService.IsProjectOpen ? ProjectService.ProjectDisplayName : null,
                ProjectService.Project?.TopModuleName,
                filePath != null && IsFileInProject(filePath),
                scope,
                filtered.Count(d => d.Severity == HdlDiagnosticSeverity.Error),
                filtered.Count(d => d.Severity == HdlDiagnosticSeverity.Warning),
                _analysisCoordinator.IsActiveFileRequestRunning(tab.DocumentId),
                tab.AnalysisEverRan,
                tab.AnalysisFailed,
                tab.AnalysisCancelled,
                tab.DocumentChangeCounter,
                tab.AnalyzedChangeCounter,
                BuildStatusSession(),
                // An include-only fragment that no analysed file includes is deliberately left unanalysed.
                (RtlProjectFilePolicy.IsIncludeOnlyFragment(tab.FilePath) || IsIncludeFragment(tab.FilePath))
                    && tab.FragmentIncluders is not { Count: > 0 },
                filtered.Count(d => d.Severity != default && d.Severity != HdlDiagnosticSeverity.Warning));
        }

        /// <summary>The state of the current diagnostic session, or <see langword="null"/> when there is nothing to
        /// report. A running session takes precedence over a completed one's ending: a running project session first,
        /// otherwise a running user-requested file session. An ended session is reported only when it was cancelled or
        /// failed, and a file session only while its own document is the active text tab.</summary>
        private EditorAnalysisSession? BuildStatusSession()
        {
            // A running automatic file session is ignored here. Only a manually triggered file
            // session is reported while running, and only when no project session is running.
            var running = _analysisCoordinator.CurrentProjectSession;
            if (running is not { IsRunning: true })
            {
                var file = _analysisCoordinator.CurrentFileSession;
                running = file is { IsRunning: true, Trigger: AnalysisTrigger.Manual } ? file : null;
            }
            if (running is not null)
            {
                return new EditorAnalysisSession(running.ScopeLabel, running.StageLabel, true,
                    running.CancellationRequested, running.CurrentItem, running.TotalItems, EditorSessionEnding.None);
            }

            var scope = _diagnosticSession == DiagnosticSessionKind.ActiveProject
                ? AnalysisScope.ActiveProject : AnalysisScope.CurrentFile;
            var last = _analysisCoordinator.LastEndedSession(scope);
            // Returns null both when no session has ended and when the last one completed; only
            // cancelled or failed endings are shown.
            if (last is not { Outcome: not AnalysisOutcome.Completed }) return null;
            if (scope == AnalysisScope.CurrentFile)
            {
                // A file session survives only as long as the tab whose text it analysed; its TargetId is that
                // document id.
                var open = _activeTab;
                // Switching to another tab, or closing the analysed one, hides the ended file
                // session's outcome.
                if (open is not { IsTextDocument: true } || open.DocumentId != last.TargetId) return null;
            }
            return new EditorAnalysisSession(last.ScopeLabel, last.StageLabel, false, false,
                null, null, last.Outcome == AnalysisOutcome.Cancelled ? EditorSessionEnding.Cancelled : EditorSessionEnding.Failed);
        }

        /// <summary>Re-detect the active text tab's newline style and indentation from the editor text and store
        /// the result on the tab.</summary>
        internal void RefreshDocumentTextMetrics()
        {
            var tab = _activeTab;
            if (tab == null || !tab.IsTextDocument) return;
            string text = Editor.Document.Text;
            tab.DetectedNewline = Files.NewlineStyleDetector.Detect(text);
            // Both detectors read the full editor text, so this costs a copy of the whole document
            // per call.
            tab.Indentation = IndentationDetector.Detect(text, 500);
        }

        private void OpenLogFolder_Click(object sender, RoutedEventArgs e)
        {
            string logDir = AppLog.Logger.LogDirectory;
            // A failure to create the folder is ignored here. It then surfaces through
            // RevealInExplorer failing and the warning box below.
            try { Directory.CreateDirectory(logDir); } catch { }
            if (WindowsFileExplorerService.RevealInExplorer(logDir, null, null) != FileExplorerResult.Success)
                RtlMessageBox.Show("Could not open the log folder:\n" + logDir, "Open Log Folder",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void ReportProblem_Click(object sender, RoutedEventArgs e)
        {
            new ReportProblemWindow(this) { Owner = this }.ShowDialog();
        }
        private void About_Click(object sender, RoutedEventArgs e)
        {
            new AboutWindow { Owner = this }.ShowDialog();
        }

        private void StartStorageMaintenance()
        {
            // While a token source is set, further calls are no-ops, so maintenance starts at most
            // once.
            if (_storageMaintenanceCts != null) return;
            var cts = new CancellationTokenSource();
            _storageMaintenanceCts = cts;

            // The positional paths are captured now. The two providers are evaluated when
            // maintenance asks for them, so they see a cache or snapshot directory set after this
            // call.
            var options = new StorageMaintenanceOptions(
                AppDataLocation.RootDirectory,
                SettingsService.CanonicalSettingsPath,
                DocumentRecoveryService.DefaultRecoveryRoot,
                AppLog.Logger.LogDirectory,
                WorkspaceCacheLocation.RootDirectory,
                _workspaceCache?.Directory,
                _recoveryService.SessionStarted,
                _recoveryService.SessionStarted ? _recoveryService.SessionId : (Guid?)null,
                SnapshotLocation.RootDirectory,
                _snapshotRepository is null ? null : Path.GetDirectoryName(_snapshotRepository.RepositoryPath))
            {
                ActiveCacheDirectoryProvider = () => _workspaceCache?.Directory
                    ?? WorkspaceCacheLocation.ProjectDirectory(ProjectService.ProjectFilePath),
                ActiveSnapshotDirectoryProvider = () => Path.GetDirectoryName(_snapshotRepository?.RepositoryPath)
                    ?? SnapshotLocation.RootDirectory
            };
            // Fire-and-forget. Every exception is caught inside the delegate, so the discarded
            // task never faults unobserved. Passing the token also means the delegate never runs
            // if cancellation comes before the task starts.
            _ = Task.Run(() =>
            {
                var logger = AppLog.Logger;
                StorageMaintenanceReport summary;
                try
                {
                    summary = StorageMaintenance.Run(options, cancellationToken: cts.Token);
                }
                catch (OperationCanceledException)
                {
                    logger.Information("StorageMaintenance", "Storage maintenance canceled before completion.");
                    return;
                }
                catch (Exception ex)
                {
                    // Maintenance is best-effort; never make startup visibly fail over it.
                    logger.Warning("StorageMaintenance", "Storage maintenance failed unexpectedly.", ex);
                    return;
                }

                // The summary is logged only when the run finished. Cancellation and failure log
                // their own message and return.
                logger.Information("StorageMaintenance", summary.ToString());
            }, cts.Token);
        }

        /// <summary>
        /// Cancel can meet an already-disposed source. That case is swallowed so shutdown does not
        /// throw.
        /// </summary>
        private void CancelStorageMaintenanceWork()
        {
            CancellationTokenSource? cts = _storageMaintenanceCts;
            if (cts is null) return;
            try { cts.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Runs on caret movement. The cheap gates come first, and the caret position is compared
        /// with the last synced one so repeated events on the same spot do no work.
        /// </summary>
        internal void SyncStructureToCaret()
        {
            if (!_appSettings.StructurePanelFollowsEditorCursor) return;
            if (!_structurePanelOpen) return;
            if (_structureModel.IsEmpty) return;
            var tab = _activeTab;
            if (tab == null || !tab.IsTextDocument) return;

            if (TryReadCaretLine() is not int line) return;

            int column = TryReadCaretColumn();

            // A new caret line releases the user's claim, BEFORE the unchanged-position early-return.
            if (line != _structureSyncedCaretLine) _structureUserBrowsing = false;
            if (_structureUserBrowsing) return;   // they clicked a structure row; don't fight them

            // The column takes part in the comparison, so moving along one line can still select a
            // different nested structure.
            if (line == _structureSyncedCaretLine && column == _structureSyncedCaretColumn) return;
            _structureSyncedCaretLine = line;
            _structureSyncedCaretColumn = column;

            // Only visible identities are candidates, so structures under collapsed categories are
            // never selected by automatic sync.
            var match = HdlOutlineCaretResolver.Resolve(_structureModel, line, column,
                _structureProjection.VisibleIdentities);
            if (match == null) return;
            // Already highlighting the same visible structure (e.g. typing edits in one always-block) - skipping
            // the walk avoids a selection flicker on every keystroke.
            if (IsStructureRowCurrent(match)) return;
            _structureSyncedIdentity = match.Identity;
            SelectStructureItem(match, scrollIntoView: true, fromCaretSync: true);
        }

        /// <summary>Record that the user just clicked a structure row: live sync stops following the caret until
        /// the caret moves to a different line.</summary>
        internal void NoteStructureUserInteraction() => _structureUserBrowsing = true;

        /// <summary>Drop the cached sync identity and immediately re-match the caret against the (already
        /// replaced) model. A no-op when structure sync is disabled, the panel is closed, or the user is in the
        /// middle of browsing a chosen row.</summary>
        internal void ResyncStructureToCaret()
        {
            // The cached identity is cleared before any gate, so the next sync reselects even when
            // this call returns early.
            _structureSyncedIdentity = null;
            if (!_appSettings.StructurePanelFollowsEditorCursor) return;
            if (!_structurePanelOpen) return;
            if (_structureModel.IsEmpty) return;
            var tab = _activeTab;
            if (tab == null || !tab.IsTextDocument) return;
            if (_structureUserBrowsing) return;   // they clicked a structure row; don't fight them
            if (TryReadCaretLine() is not int line) return;
            // Only the line is recorded here. The stored column stays as it was, so the next
            // caret-sync on this line compares against the older column.
            _structureSyncedCaretLine = line;
            var match = HdlOutlineCaretResolver.Resolve(_structureModel, line, TryReadCaretColumn(),
                _structureProjection.VisibleIdentities);
            if (match == null) return;
            _structureSyncedIdentity = match.Identity;
            SelectStructureItem(match, scrollIntoView: true, fromCaretSync: true);
        }

        /// <summary>Manually jump the Structure Browser selection to the structure the editor caret is on, using
        /// the same resolver as caret sync but deliberately NOT gated on the caret-sync setting. When the caret is
        /// inside a currently-collapsed structure, expands its category first so the matched item is visible for
        /// the highlight to land on.</summary>
        internal void RevealCurrentStructureLocation()
        {
            // Not gated on StructurePanelFollowsEditorCursor or on _structureUserBrowsing, because
            // this is an explicit user command.
            if (!_structurePanelOpen) return;
            var tab = _activeTab;
            if (tab == null || !tab.IsTextDocument) return;
            var model = _structureModel;
            if (model == null || model.IsEmpty) return;

            if (TryReadCaretLine() is not int line) return;

            // Collapsed structures join the visible ones as candidates, so the caret can land inside them.
            var collapsedIdentities = _structureProjection.CollapsedIdentities;
            var candidates = _structureProjection.VisibleIdentities;
            if (collapsedIdentities.Count > 0)
            {
                // A copy is built so the projection's own visible set is not modified. Ordinal
                // matches the comparisons used on identities elsewhere.
                var ids = new HashSet<string>(candidates, StringComparer.Ordinal);
                ids.UnionWith(collapsedIdentities);
                candidates = ids;
            }

            var match = HdlOutlineCaretResolver.Resolve(model, line, TryReadCaretColumn(), candidates);
            if (match == null)
            {
                ShowToolbarStatus("The caret is not inside any structure in this file.", null, 3.5);
                return;
            }

            // The category is expanded before selection so the row exists for SelectStructureItem
            // to highlight.
            if (collapsedIdentities.Contains(match.Identity))
                SetStructureCategoryCollapsed(match.Category, false);

            // Clearing the browsing claim lets automatic caret sync resume from this position.
            _structureUserBrowsing = false;
            _structureSyncedCaretLine = line;
            _structureSyncedIdentity = match.Identity;
            SelectStructureItem(match, scrollIntoView: true, fromCaretSync: false);
        }

        /// <summary>The editor caret's 1-based line, or <see langword="null"/> (logged) when it cannot be read.</summary>
        private int? TryReadCaretLine()
        {
            // A null result makes every caller skip its work instead of resolving against a bogus
            // line.
            try { return Editor.TextArea.Caret.Line; }
            catch (Exception ex)
            {
                AppLog.Logger.Warning("Structure", "Could not read the caret position.", ex);
                return null;
            }
        }

        /// <summary>The Structure Browser's caret column (the editor caret's 1-based Column), falling back to 0
        /// when it cannot be read so resolution still works from the line alone.</summary>
        private int TryReadCaretColumn()
        {
            // Column 0 lets the resolver fall back to matching on the line alone.
            try { return Editor.TextArea.Caret.Column; }
            catch { return 0; }
        }

        /// <summary>True when the given row is already the selected one, so re-applying it would be pointless churn.</summary>
        private bool IsStructureRowCurrent(HdlOutlineItem match)
            => string.Equals(match.Identity, _structureSyncedIdentity, StringComparison.Ordinal)
               && SelectedStructureItem() is { } selected
               && string.Equals(selected.Identity, match.Identity, StringComparison.Ordinal);

        /// <summary>The <see cref="HdlOutlineItem"/> the structure tree currently has selected, or <see langword="null"/>.</summary>
        internal HdlOutlineItem? SelectedStructureItem()
            => StructureTree.SelectedItem is TreeViewItem { Tag: HdlOutlineItem item } ? item : null;
    }
}
