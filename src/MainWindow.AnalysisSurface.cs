using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using TalnoLor.Accessibility;
using TalnoLor.CodeActions;
using TalnoLor.Completion;
using TalnoLor.ConsoleModel;
using TalnoLor.Editor;
using TalnoLor.HdlEngine;
using TalnoLor.HdlEngine.Lexer;
using TalnoLor.Analysis;
using TalnoLor.Logging;
using TalnoLor.Project;
using TalnoLor.WorkspaceCache;
using TalnoLor.Snapshots;
namespace TalnoLor
{
    /// <summary>
    /// The main application shell. This part holds the analysis status
    /// surface, screen-reader announcements, the rebuildable cache command,
    /// clipboard helpers, code header insertion, compilation roles and
    /// autocomplete triggering.
    /// </summary>
    public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        // ------------------------------------------------------------------
        // Analysis controls and status
        //
        // The controls and the status bar are driven by the analysis
        // coordinator's effective presentation state, never by guessing from
        // the edit timer or a busy condition.
        // ------------------------------------------------------------------

        internal void RefreshAnalysisSurface()
        {
            // Sidebar buttons and menu items follow the same effective state.
            bool canFile = CanCheckActiveFile;
            bool canProject = CanCheckActiveProject;
            AnalysisCheckFileItem.IsEnabled = canFile;
            AnalysisCheckProjectItem.IsEnabled = canProject;
            bool cancelFile = CanCancelFileAnalysis;
            bool cancelProject = CanCancelProjectAnalysis;
            AnalysisCancelFileItem.IsEnabled = cancelFile;
            AnalysisCancelProjectItem.IsEnabled = cancelProject;
            AnalysisCancelItem.IsEnabled = cancelFile || cancelProject;
            AnalysisRerunItem.IsEnabled = CanRerunLastCheck;

            // Every command can be disabled independently, and that is never
            // silent: each one states why it is unavailable in its tooltip.
            string fileTip = canFile ? "Analyze the file in the editor (F7)" : DescribeWhyFileCheckUnavailable();
            // The tooltip and the automation help text share one string, so screen-reader users
            // hear the same reason.
            string projectTip = canProject ? "Analyze every HDL file in the open project (Shift+F7)" : DescribeWhyProjectCheckUnavailable();
            AnalysisCheckFileItem.ToolTip = fileTip;
            AnalysisCheckProjectItem.ToolTip = projectTip;
            AutomationProperties.SetHelpText(AnalysisCheckFileItem, fileTip);
            AutomationProperties.SetHelpText(AnalysisCheckProjectItem, projectTip);
            CheckSyntaxSidebarBtn.IsEnabled = canFile;
            CheckSyntaxSidebarBtn.ToolTip = fileTip;
            AutomationProperties.SetHelpText(CheckSyntaxSidebarBtn, fileTip);
            CheckProjectSyntaxSidebarBtn.IsEnabled = canProject;
            CheckProjectSyntaxSidebarBtn.ToolTip = projectTip;
            AutomationProperties.SetHelpText(CheckProjectSyntaxSidebarBtn, projectTip);
            var last = _analysisCoordinator.LastManualRequest;
            string rerunTip = last is { } l
                ? $"Run {(l.Scope == AnalysisScope.CurrentFile ? "the file check" : "the project check")} " +
                  $"for '{l.TargetDisplayName}' again"
                : "No previous check to re-run";
            AnalysisRerunItem.ToolTip = rerunTip;
            AutomationProperties.SetHelpText(AnalysisRerunItem, rerunTip);

            // The progress strips, their Cancel buttons and the tool rail bars
            // show the shown session's progress and withdraw the moment that
            // session stops being shown - never on a polling guess.
            RefreshFileAnalysisProgressBar();
            // The strips and rails are refreshed before the Problems label and the status bar,
            // which are drawn from the same coordinator state.
            RefreshProjectAnalysisProgressBar();
            RefreshAnalysisRailBars();

            // The Problems panel names the analysis behind the diagnostics it
            // is showing, and whether a result the visible source has outrun is
            // known to be stale.
            RefreshProblemsScopeLabel();

            UpdateStatusBar();
        }

        /// <summary>
        /// Names the analysis behind the Problems diagnostics. A result the
        /// visible source has outrun is flagged stale rather than hidden, so
        /// it is never mistaken for the file's current state.
        /// </summary>
        private void RefreshProblemsScopeLabel()
        {
            // Scope follows which diagnostics Problems currently shows, not which session happens
            // to be running.
            AnalysisScope scope = _diagnosticSession == DiagnosticSessionKind.ActiveProject
                ? AnalysisScope.ActiveProject : AnalysisScope.CurrentFile;
            if (scope == AnalysisScope.ActiveProject)
            {
                // A streaming manual project check labels what is coming in
                // now rather than describing the previous session.
                string? streaming = StreamingScopeLabel();
                // While results are still arriving, the stale icon is hidden and the muted brush
                // is kept.
                if (streaming != null)
                {
                    ProblemsScopeLabelText.Text = streaming;
                    AutomationProperties.SetName(ProblemsScopeLabelText, streaming);
                    ProblemsScopeLabelText.Visibility = Visibility.Visible;
                    ProblemsStaleIcon.Visibility = Visibility.Collapsed;
                    ProblemsScopeLabelText.SetResourceReference(
                        TextBlock.ForegroundProperty, "ThemeMutedTextBrush");
                    return;
                }
            }
            var session = _analysisCoordinator.CompletedSession(scope);
            if (session == null)
            {
                ProblemsScopeLabelText.Visibility = Visibility.Collapsed;
                ProblemsStaleIcon.Visibility = Visibility.Collapsed;
                return;
            }

            // The results belong to a different document - this one has none of
            // its own yet. Saying they belong to it again would mislabel results
            // that can no longer be corrected by editing this file.
            if (scope == AnalysisScope.CurrentFile
                && (_activeTab == null || !_activeTab.IsTextDocument
                    || _activeTab.DocumentId != session.TargetId))
            {
                ProblemsScopeLabelText.Visibility = Visibility.Collapsed;
                ProblemsStaleIcon.Visibility = Visibility.Collapsed;
                return;
            }

            // IsStaleFor receives both counters, and decides there which one applies to the
            // session's scope.
            bool stale = session.IsStaleFor(CurrentDocumentRevision, CurrentProjectRevision);
            var last = _analysisCoordinator.LastEndedSession(scope);
            string label = scope == AnalysisScope.CurrentFile
                ? "Active file results - " + session.TargetDisplayName
                : "Active project results";
            if (stale) label += " (stale - the source has changed since this check)";
            // A later ended session that is not the completed one ended without replacing the
            // results, so its outcome is appended. Completed adds nothing.
            if (last is { } ended && ended.SessionId != session.SessionId)
            {
                label += ended.Outcome switch
                {
                    AnalysisOutcome.Cancelled => "  ·  last check cancelled; previous results retained",
                    AnalysisOutcome.Failed => "  ·  last check failed; previous results retained",
                    _ => "",
                };
            }
            ProblemsScopeLabelText.Text = label;
            AutomationProperties.SetName(ProblemsScopeLabelText, label);
            ProblemsScopeLabelText.Visibility = Visibility.Visible;
            // Staleness is shown by both the icon and the warning brush, not by color alone.
            ProblemsStaleIcon.Visibility = stale ? Visibility.Visible : Visibility.Collapsed;
            ProblemsScopeLabelText.SetResourceReference(
                TextBlock.ForegroundProperty, stale ? "ThemeWarningStrongBrush" : "ThemeMutedTextBrush");
        }

        /// <summary>
        /// Shows the current file analysis as a full strip above the status
        /// line - name, activity, a progress bar and a Cancel button - rather
        /// than one word in the status bar. The session's own progress is used
        /// rather than the clock, so a stalled check stops moving instead of
        /// being faked forward.
        /// </summary>
        private void RefreshFileAnalysisProgressBar()
        {
            var session = VisibleFileSession;
            if (session == null)
            {
                FileAnalysisProgressBar.Visibility = Visibility.Collapsed;
                return;
            }
            string text = session.CancellationRequested
                ? "Cancelling file check - " + session.TargetDisplayName
                : "Checking " + session.TargetDisplayName + " - " + session.StageLabel;
            FileAnalysisProgressText.Text = text;
            // The button stays disabled after a request, and the strip reads "Cancelling" until
            // the session ends.
            CancelFileAnalysisButton.IsEnabled = !session.CancellationRequested;
            FileAnalysisProgressBar.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Shows the shown project analysis as a full strip above the status
        /// line - name, activity, file and diagnostic counts, a progress bar and
        /// a Cancel button - from the project session's own progress rather than
        /// a guess that can look hung.
        /// </summary>
        private void RefreshProjectAnalysisProgressBar()
        {
            var session = VisibleProjectSession;
            if (session == null)
            {
                ProjectAnalysisProgressBar.Visibility = Visibility.Collapsed;
                return;
            }
            // Counts appear only when both numbers are known, for example " (3 of 12 files)".
            string counts = session.CurrentItem is { } current && session.TotalItems is { } total
                ? $" ({current} of {total} files)" : "";
            string diagnostics = session.DiagnosticsSoFar is { } found
                ? $", {found:N0} diagnostics" : "";
            string text = session.CancellationRequested
                ? "Cancelling project check"
                : "Checking project - " + session.StageLabel + counts + diagnostics;
            ProjectAnalysisProgressText.Text = text;
            CancelProjectAnalysisButton.IsEnabled = !session.CancellationRequested;
            ProjectAnalysisProgressBar.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The two thin rail bars under the tool icons. Each one shows its
        /// analysis session's fraction while the session runs and holds at its
        /// final state briefly after it finishes, rather than vanishing the
        /// instant it does.
        ///
        /// Holding briefly is deliberate, but it is time-based, so it only ever
        /// outlasts a session while no continuation of that session arrives. A
        /// settled fraction always re-renders the bar, and a fresh session takes
        /// the rail over at once - neither is blocked by waiting out a finished
        /// one.
        /// </summary>
        private void RefreshAnalysisRailBars()
        {
            // A lambda cannot capture ref parameters, so the reset is passed in as a closure over
            // the fields themselves.
            var fileSession = RailFileSession;
            // The last rendered fraction is passed in so the view can hold the bar at it once the
            // session has settled.
            var fileView = AnalysisProgressModel.ForFile(fileSession, _fileRailFraction);
            RenderRailBar(fileView, fileSession?.SessionId ?? 0L, FileAnalysisRailBar,
                FileAnalysisRailFill, ref _fileRailSessionId, ref _fileRailFraction,
                ref _fileRailClearTimer, () =>
                {
                    _fileRailSessionId = 0;
                    _fileRailFraction = 0;
                    _fileRailClearTimer = null;
                });

            var projectSession = RailProjectSession;
            var projectView = AnalysisProgressModel.ForProject(projectSession, _projectRailFraction);
            RenderRailBar(projectView, projectSession?.SessionId ?? 0L, ProjectAnalysisRailBar,
                ProjectAnalysisRailFill, ref _projectRailSessionId, ref _projectRailFraction,
                ref _projectRailClearTimer, () =>
                {
                    _projectRailSessionId = 0;
                    _projectRailFraction = 0;
                    _projectRailClearTimer = null;
                });
        }

        /// <summary>
        /// The session whose fraction the file rail shows: one still running, or
        /// the one that just finished while the rail is still holding it. A
        /// long-settled session is not resurrected here - once the hold has been
        /// broken the rail trusts the coordinator again.
        /// </summary>
        private AnalysisSession? RailFileSession => RailSession(VisibleFileSession,
            _analysisCoordinator.CompletedFileSession, _fileRailSessionId);

        private AnalysisSession? RailProjectSession => RailSession(VisibleProjectSession,
            _analysisCoordinator.CompletedProjectSession, _projectRailSessionId);

        private static AnalysisSession? RailSession(AnalysisSession? running,
            AnalysisSession? completed, long shownSessionId)
        {
            if (running != null) return running;
            // A finished session is returned only while the rail still holds its id. Once the
            // clear timer's reset zeroes the id, finished sessions are ignored and only a running
            // one shows.
            return shownSessionId != 0 && completed != null && completed.SessionId == shownSessionId
                ? completed : null;
        }

        private void RenderRailBar(AnalysisProgressView view, long sessionId, Border track, Border fill,
            ref long lastSessionId, ref double lastFraction, ref DispatcherTimer? clearTimer, Action forget)
        {
            // A fresh check takes the rail over immediately, whatever a
            // previous check left it on.
            if (sessionId != lastSessionId)
            {
                lastSessionId = sessionId;
                lastFraction = 0;
                StopRailTimer(ref clearTimer);
            }

            // A hidden view collapses the bar at once and zeroes the remembered fraction.
            if (!view.Visible)
            {
                lastFraction = 0;
                fill.Width = 0;
                track.Visibility = Visibility.Collapsed;
                return;
            }

            lastFraction = view.Fraction;
            track.Visibility = Visibility.Visible;
            double trackWidth = track.ActualWidth;
            // ActualWidth is 0 before the first layout pass. The fill is then left alone until a
            // later refresh.
            if (trackWidth > 0)
            {
                // Snapping to each settled fraction keeps the bar in step with
                // the session's progress points; tiny changes are skipped.
                double target = trackWidth * view.Fraction;
                // Changes under half a pixel are skipped, but 0 and 1 are always written so the
                // ends are exact. With a 200-pixel track, moving from 0.500 to 0.501 gives 100.2
                // against 100 and is skipped.
                if (Math.Abs(fill.Width - target) >= 0.5 || view.Fraction >= 1.0 || view.Fraction <= 0.0)
                {
                    fill.Width = target;
                }
            }

            // The clearTimer check starts the hold timer once per resting session, not again on
            // every refresh.
            if (view.AtRest && clearTimer == null)
            {
                StartRailClearTimer(ref clearTimer, track, fill, forget);
            }
        }

        private void StartRailClearTimer(ref DispatcherTimer? clearTimer, Border track, Border fill, Action forget)
        {
            var timer = new DispatcherTimer { Interval = RailCompletionHold };
            // The local timer is captured because the ref parameter cannot be. The timer stops
            // itself on its first tick, so it acts as a one-shot.
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                track.Visibility = Visibility.Collapsed;
                fill.Width = 0;
                // The fields are reset before the refresh, so RailSession no longer returns the
                // finished session and only a running one can reappear.
                forget();
                RefreshAnalysisRailBars();
            };
            // Stored through the ref so the field owns the timer and StopRailTimer can stop it
            // later.
            clearTimer = timer;
            timer.Start();
        }

        private static void StopRailTimer(ref DispatcherTimer? clearTimer)
        {
            clearTimer?.Stop();
            clearTimer = null;
        }

        /// <summary>
        /// Withdraws the project rail bar immediately, so a cancelled project
        /// check does not leave a finished-looking bar on screen for the hold
        /// window to outlast.
        /// </summary>
        internal void ResetProjectRailBar()
        {
            StopRailTimer(ref _projectRailClearTimer);
            _projectRailFraction = 0;
            ProjectAnalysisRailFill.Width = 0;
            ProjectAnalysisRailBar.Visibility = Visibility.Collapsed;
        }

        private void CancelFileAnalysisButton_Click(object sender, RoutedEventArgs e) => CancelFileAnalysisCommand();

        // ------------------------------------------------------------------
        // Screen-reader announcements
        // ------------------------------------------------------------------

        /// <summary>
        /// The main window's announcer: a deduplicating wrapper over the WPF
        /// peer. Built on first use.
        /// </summary>
        private DeduplicatingAnnouncer Announcer => _announcer ??= new DeduplicatingAnnouncer(
            new AutomationAnnouncer(this));

        /// <summary>
        /// Announces the completion of an analysis. Identical consecutive
        /// announcements are suppressed by the dedup.
        /// </summary>
        internal void AnnounceAnalysisComplete(string scope, int errors, int warnings)
            => Announcer.Announce(AnnouncementText.AnalysisComplete(scope, errors, warnings));

        /// <summary>
        /// Announces an analysis that ended cancelled.
        /// </summary>
        internal void AnnounceAnalysisCancelled(string scope)
        {
            // Reset clears the dedup memory, so a cancellation identical to the last announcement
            // is still spoken.
            Announcer.Reset(); // an outcome always speaks, even after a repeat
            Announcer.Announce(AnnouncementText.AnalysisCancelled(scope));
        }

        /// <summary>
        /// Announces the result of crash-recovery restore/discard decisions.
        /// </summary>
        internal void AnnounceRecoveryComplete(int restored, int discarded)
            => Announcer.Announce(AnnouncementText.RecoveryComplete(restored, discarded),
                AnnouncementUrgency.Assertive);



        private void ClearRebuildableCache_Click(object sender, RoutedEventArgs e)
            => ClearRebuildableCacheCommand();

        /// <summary>
        /// Deletes the open project's rebuildable index and rebuilds it in place.
        /// Project files, source files, settings, sessions and recovery data are
        /// never part of this.
        /// </summary>
        internal void ClearRebuildableCacheCommand()
        {
            if (!ProjectService.IsProjectOpen || _workspaceCache is null)
            {
                ShowToolbarStatus("No project is open.", null, seconds: 3.5);
                return;
            }
            // Clearing is refused while a project analysis or refresh is running.
            if (_analysisCoordinator.IsProjectRunning || ProjectRefreshInProgress)
            {
                ShowToolbarStatus("Wait for the running analysis or refresh to finish, "
                    + "then clear the cache again.", null, seconds: 3.5);
                return;
            }

            string projectName = ProjectService.ProjectDisplayName;
            var answer = RtlMessageBox.Show(this,
                $"Clear the rebuildable index of '{projectName}'?\n\nThe structural index records in the "
                + "application's cache folder are deleted and rebuilt from the source files, so the next "
                + "project open or refresh takes longer.\n\nProject files, source files, settings, sessions "
                + "and recovery data are not touched.",
                "Clear Rebuildable Cache",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, RtlDialogKind.DestructiveConfirmation);
            if (answer != MessageBoxResult.Yes) return;

            // Whether the saved analysis results go too is asked separately.
            bool includeSnapshot = false;
            // The second question is asked only when a snapshot repository exists. Otherwise
            // nothing is discarded.
            if (_snapshotRepository != null)
            {
                includeSnapshot = RtlMessageBox.Show(this,
                    $"Also discard the saved analysis results of '{projectName}'?\n\n"
                    + "These are the Problems, hierarchy and navigation results that come back after a restart. "
                    + "They return after the next Check Project.",
                    "Discard Saved Analysis Results",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning,
                    RtlDialogKind.DestructiveConfirmation) == MessageBoxResult.Yes;
            }

            ClearRebuildableCacheCore(includeSnapshot);
        }

        /// <summary>
        /// The deletion and rebuild, after every decision has been made. Split
        /// out so the destructive path can be exercised without a dialog window.
        /// </summary>
        internal void ClearRebuildableCacheCore(bool includeSnapshot)
        {
            var cache = _workspaceCache;
            if (cache is null) return;

            // No project refresh may still be writing into the folder being
            // deleted.
            CancelProjectRefreshWork();
            // The in-memory project analysis cache is dropped along with the on-disk index.
            _projectAnalysisCache.Clear();

            cache.Clear();
            string what = "structural index";
            if (includeSnapshot)
                what = DiscardAnalysisSnapshot() >= 0
                    ? "structural index and saved analysis results"
                    : "structural index (the saved results could not be removed)";
            AppLog.Logger.Information("WorkspaceCache",
                $"Rebuildable cache cleared ({what}) for '{cache.ProjectFilePath}'.");
            ShowToolbarStatus($"Cleared the {what}. Rebuilding the project index from the files.", null,
                seconds: 3.5);
            // The hierarchy is invalidated so it is rebuilt from the files.
            InvalidateProjectHierarchy();
            RefreshProjectPanelUI();
        }

        /// <summary>
        /// Removes the open project's saved analysis results and reopens the
        /// repository for the project. Returns the file count removed, or -1
        /// when the files could not be removed.
        /// </summary>
        private int DiscardAnalysisSnapshot()
        {
            // No result write may still be aimed at a file being deleted.
            string? projectFilePath = ProjectService.ProjectFilePath;
            // A project with no saved file has nothing to remove. The 0 is treated as success by
            // the caller.
            if (string.IsNullOrEmpty(projectFilePath)) return 0;
            CloseAnalysisSnapshotRepository();
            int removed;
            try
            {
                removed = AnalysisSnapshotRepository.DeleteRepositoryFiles(projectFilePath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AppLog.Logger.Warning("Snapshots", "The saved analysis results could not be removed.", ex);
                removed = -1;
            }
            // The repository is reopened whether or not deletion succeeded, so later results still
            // have somewhere to go.
            OpenAnalysisSnapshotRepository();
            // The decision is made: there is nothing left to restore.
            _snapshotRestoreAttempted = true;
            return removed;
        }

        // ------------------------------------------------------------------
        // Clipboard
        // ------------------------------------------------------------------

        /// <summary>
        /// Puts text on the Windows clipboard, reporting a denied or busy
        /// clipboard as a status message rather than letting the exception
        /// surface as an unrelated crash.
        /// </summary>
        internal bool TrySetClipboardText(string text)
        {
            try
            {
                // WPF clipboard calls throw when another process holds the clipboard open. The
                // broad catch turns that into a status message.
                Clipboard.SetText(text);
                return true;
            }
            catch (Exception ex)
            {
                ReportClipboardFailure(ex);
                return false;
            }
        }

        /// <summary>
        /// Puts a file on the Windows clipboard as a file drop, so it can be
        /// pasted in Explorer.
        /// </summary>
        internal bool TrySetClipboardFileDrop(string path)
        {
            try
            {
                var files = new System.Collections.Specialized.StringCollection();
                files.Add(path);
                var data = new DataObject();
                data.SetFileDropList(files);
                // Passing true keeps the data on the clipboard after the application exits.
                Clipboard.SetDataObject(data, true);
                return true;
            }
            catch (Exception ex)
            {
                ReportClipboardFailure(ex);
                return false;
            }
        }

        private void ReportClipboardFailure(Exception ex)
        {
            AppLog.Logger.Warning("Clipboard", "Copying to the clipboard failed.", ex);
            ShowToolbarStatus("Could not copy to the clipboard - it may be in use by another program.",
                StatusWarningBrush(), seconds: 3.5);
        }

        // ------------------------------------------------------------------
        // Code Header
        // ------------------------------------------------------------------

        /// <summary>
        /// Sidebar glyph for inserting a code header into the active HDL file.
        /// </summary>
        internal void CodeHeaderSidebarBtn_Click(object sender, RoutedEventArgs e)
            => InsertCodeHeaderCommand();

        /// <summary>
        /// Inserts a generated code header at the top of the active HDL file.
        /// Refuses a non-HDL file and an existing header border.
        /// </summary>
        internal void InsertCodeHeaderCommand()
        {
            if (_activeTab == null || !_activeTab.IsTextDocument)
            {
                ShowToolbarStatus("No active file to insert a code header into.", null, seconds: 3.5);
                return;
            }
            var language = DetectLanguage(_activeTab.FilePath);
            if (language != RtlLanguage.Verilog && language != RtlLanguage.SystemVerilog)
            {
                ShowToolbarStatus("Code Header: file is not Verilog or SystemVerilog.", null,
                    seconds: 3.5);
                AddConsoleMessage("Code Header: file is not Verilog or SystemVerilog.",
                    ConsoleMessageType.Info);
                return;
            }

            var document = _activeTab.Document;
            // A file already starting with a header border is refused, so repeating the command
            // never stacks headers.
            if (CodeHeaderBuilder.StartsWithHeaderBorder(document.Text))
            {
                ShowToolbarStatus("Code Header: the file already begins with a code header.", null,
                    seconds: 3.5);
                AddConsoleMessage("Code Header: the file already begins with a code header.",
                    ConsoleMessageType.Info);
                return;
            }

            // The dominant newline is detected first, so a CRLF document gets a
            // CRLF header rather than one mismatched LF run.
            var navigator = new SourceTextNavigator(document.Text);
            var newline = navigator.DominantNewline();
            string header = CodeHeaderBuilder.Build(
                _activeTab.DisplayName,
                _appSettings.CodeHeaderCompanyName,
                _appSettings.CodeHeaderProjectName,
                _appSettings.CodeHeaderAuthor,
                DateTime.Now.Year,
                newline,
                "//");

            // AvalonEdit groups changes made inside one update, so the insertion is undone as a
            // single step.
            using (document.RunUpdate())
            {
                document.Insert(0, header);
            }
            Editor.CaretOffset = 0;
            Editor.ScrollToLine(1);
            CommitNavigationScroll(_activeTab, 1);
            ShowToolbarStatus("Inserted code header.", StatusSuccessBrush(), seconds: 3.5);
            AddConsoleMessage($"Inserted code header into '{_activeTab.DisplayName}'.",
                ConsoleMessageType.Info);
        }

        // ------------------------------------------------------------------
        // Compilation roles (Standalone Source /  Include Fragment)
        // ------------------------------------------------------------------

        /// <summary>True when the path's current role is an include fragment.</summary>
        internal bool IsIncludeFragment(string path)
            => RtlProjectCompilationUnits.IsIncludeFragment(ProjectService.Project, path);

        /// <summary>
        /// The project's root compilation units and its per-unit fragment
        /// reachability - what the explicit-include diagnostics need to know
        /// which compilation units, if any, can reach each fragment.
        /// </summary>
        internal RtlCompilationUnitModel? CurrentCompilationUnits
        {
            get
            {
                // An unsaved project has no folder to resolve units against, so there are none.
                if (!ProjectService.IsProjectOpen || ProjectService.ProjectDirectory == null)
                    return null;
                return RtlProjectCompilationUnits.Describe(ProjectService.Project,
                    ProjectService.ProjectDirectory, CurrentIncludeGraph);
            }
        }

        /// <summary>
        /// Every read model derived from the project's compilation roles is
        /// stale after a role mutation: the hierarchy, and - when live check is
        /// on - the diagnostics too.
        /// </summary>
        internal void NotifyCompilationUnitsChanged()
        {
            InvalidateProjectHierarchy();
            // With live check off, diagnostics stay as they are until the next manual check.
            if (_editorSettingsService.Current.EnableLiveSyntaxCheck)
            {
                ScheduleSyntaxCheck();
            }
        }

        /// <summary>
        /// Project Panel context-menu actions. A role change is mutation-first:
        /// the item is updated and saved before anything else happens.
        /// </summary>
        private void ProjectPanelCtx_SetCompilationRole(string? filePath, RtlCompilationRole role)
        {
            if (filePath == null) return;
            var result = ProjectService.SetCompilationRoleAndSave(filePath, role);
            if (!ReportProjectMutation(result))
            {
                return;
            }
            // A role that was already set changes nothing on disk, so nothing is refreshed.
            if (result.Outcome == ProjectMutationOutcome.SuccessNoDiskChange)
            {
                return; // already that role (menu is enabled-aware but guard anyway)
            }
            NotifyCompilationUnitsChanged();
            string name = Path.GetFileName(filePath);
            AddConsoleMessage(role == RtlCompilationRole.Standalone
                    ? $"'{name}' is now analyzed as a standalone source (its own compilation unit)."
                    : $"'{name}' is now an include fragment: analyzed inside each project source that includes it.",
                ConsoleMessageType.Info, ConsoleSource.Project, ConsoleCategory.General);
            // Reclassification runs after the save, so the panel sections reflect the stored role.
            ReclassifyProjectFileSections();
            RefreshProjectPanelUI();
        }

        /// <summary>True when <paramref name="path"/> is a file the project's include graph reads, or one an unresolved include could name.</summary>
        private bool IsIncludeGraphRelevant(string? path) =>
            !string.IsNullOrEmpty(path) && CurrentIncludeGraph is { } graph
            && (graph.ContainsFile(path) || graph.IsUnresolvedCandidate(path));

        /// <summary>The project's include graph was rebuilt or dropped: the watched included files follow it.</summary>
        private void OnIncludeGraphReplaced()
        {
            // The generation is incremented atomically.
            Interlocked.Increment(ref _includeGraphGeneration);
            SyncIncludeGraphWatches();
            OnInspectorIncludeGraphChanged();
        }

        /// <summary>
        /// Keeps the include graph's watchers current as a project is edited:
        /// armed for exactly the external files its files reach, so external
        /// edits refresh the project, and released when nothing needs them.
        /// </summary>
        internal void SyncIncludeGraphWatches()
        {
            // Paths are compared ignoring case, as Windows file paths are.
            var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (ProjectService.IsProjectOpen && CurrentIncludeGraph is { } graph)
            {
                foreach (string file in graph.Files)
                {
                    // Only files outside the project are armed here.
                    if (!IsFileInProject(file))
                        wanted.Add(file);
                }
            }

            // ToList takes a copy, because the set is modified inside the loop.
            foreach (string path in _watchedIncludeGraphPaths.Where(p => !wanted.Contains(p)).ToList())
            {
                _watchedIncludeGraphPaths.Remove(path);
                // The watch is released only if nothing else still needs it.
                UnwatchFileUnlessStillNeeded(path);
            }
            foreach (string path in wanted)
            {
                // Add returns false for a path already watched, so each file is watched once.
                if (_watchedIncludeGraphPaths.Add(path))
                    _fileWatchManager.WatchFile(path);
            }
        }

        // ------------------------------------------------------------------
        // Autocomplete (automatic triggering)
        // ------------------------------------------------------------------

        internal void InitializeCompletionTriggers()
        {
            Editor.TextArea.TextEntered += OnEditorTextEntered;
        }

        private void OnEditorTextEntered(object sender, TextCompositionEventArgs e)
        {
            if (!ShouldAutoTrigger(e.Text)) return;
            _ = ShowCompletionsAsync(automatic: true);
        }

        /// <summary>
        /// Trigger policy. A typed "." opens completion for member access.
        /// Plain typing triggers only once the word under the caret has at
        /// least two characters and is not the tail of a number. Both are
        /// refused while a window is already open.
        /// </summary>
        private bool ShouldAutoTrigger(string typed)
        {
            if (!_editorSettingsService.Current.AutomaticCompletion) return false;
            // Only single-character input can trigger, so pasted or multi-character composed text
            // never does.
            if (typed.Length != 1) return false;
            char c = typed[0];
            if (c == '.')
            {
                // A dot needs no prefix, only a completable tab and no open window.
                return _completionWindow == null && HasCompletableTab();
            }
            if (!char.IsLetter(c) && c != '_') return false;
            if (_completionWindow != null) return false;
            if (!HasCompletableTab()) return false;
            // The caret is clamped so GetCharAt never reads outside the document.
            int caret = Math.Clamp(Editor.CaretOffset, 0, Editor.Document.TextLength);
            int wordStart = caret;
            // The walk back covers letters, digits and underscores, the characters the word can
            // contain.
            while (wordStart > 0)
            {
                char prev = Editor.Document.GetCharAt(wordStart - 1);
                if (!char.IsLetterOrDigit(prev) && prev != '_') break;
                wordStart--;
            }
            if (caret - wordStart < AutoTriggerMinimumPrefix) return false;
            // A letter only reaching back over letters and digits is not an
            // identifier start but the tail of a number (the 'b' in 8'b1010).
            return !char.IsDigit(Editor.Document.GetCharAt(wordStart));
        }

        private bool HasCompletableTab()
        {
            if (!_editorSettingsService.Current.EnableAutocomplete) return false;
            if (_activeTab == null || !_activeTab.IsTextDocument || Editor.Document == null) return false;
            return EditorLanguageResolver.SupportsHdlStructure(ActiveEditorLanguage);
        }

        internal void CloseCompletionWindow()
        {
            // The request is superseded before the window closes, so a request in flight cannot
            // publish into the closing window.
            InvalidateCompletionRequest();
            var window = _completionWindow;
            // The field is cleared before Close, so code run during closing sees no open window.
            _completionWindow = null;
            if (window == null) return;
            window.Close();
        }

        /// <summary>
        /// Supersedes the current request and cancels its token, so nothing the
        /// earlier request was about to do - including publishing into a window
        /// that is closing - takes effect.
        /// </summary>
        internal void InvalidateCompletionRequest()
        {
            _completionGeneration++;
            var cts = _completionCts;
            _completionCts = null;
            if (cts != null)
            {
                // The token source may already be disposed. Cancelling it then throws, and that is
                // ignored.
                try { cts.Cancel(); }
                catch (ObjectDisposedException) { }
                cts.Dispose();
            }
        }

        private async Task ShowCompletionsAsync(bool automatic)
        {
            var tab = _activeTab;
            if (tab == null || !tab.IsTextDocument) return;
            if (Editor.Document == null) return;
            if (!HasCompletableTab()) return;

            // Closing first bumps the generation, so the one captured next is this request's own.
            CloseCompletionWindow();
            long generation = _completionGeneration;
            var documentId = tab.DocumentId;
            long documentRevision = tab.DocumentChangeCounter;
            // Captured at dispatch: the project may have moved on by the time
            // this resolves.
            string? projectId = CurrentProjectId;

            var cts = new CancellationTokenSource();
            _completionCts = cts;
            try
            {
                var tokens = await GetTokensForCompletionAsync(tab, documentRevision, cts.Token)
                    .ConfigureAwait(true);
                if (_completionGeneration != generation) return;
                if (_activeTab != tab) return;   // a tab switch while lexing ran
                // A change of document or revision while lexing ran makes these tokens stale.
                if (tab.DocumentId != documentId || tab.DocumentChangeCounter != documentRevision) return;

                var result = await CompletionService
                    .GetCompletionsAsync(BuildCompletionContext(tab, tokens, documentRevision),
                        generation, cts.Token)
                    .ConfigureAwait(true);
                // The verdict is rechecked against live state after both awaits: generation,
                // active document and revision, cancellation, project, and settings. An automatic
                // request also needs automatic completion still on.
                if (CompletionPublicationModel.Resolve(result, _completionGeneration,
                        _activeTab?.DocumentId ?? Guid.Empty,
                        _activeTab?.DocumentChangeCounter ?? -1,
                        cts.IsCancellationRequested,
                        string.Equals(CurrentProjectId, projectId, StringComparison.Ordinal),
                        _editorSettingsService.Current.EnableAutocomplete &&
                        (!automatic || _editorSettingsService.Current.AutomaticCompletion))
                    != CompletionPublicationVerdict.Publish)
                {
                    return;
                }
                if (_activeTab != tab) return;
                // An empty result opens no window.
                if (result.IsEmpty) return;
                ShowCompletionWindow(result);
            }
            catch (OperationCanceledException)
            {
                // Superseded by a newer request or a close: the token says so.
            }
            catch (Exception ex)
            {
                AppLog.Logger.Error("Completion", "Completion request failed.", ex);
            }
            finally
            {
                // The token source is disposed only if this request still owns it. Otherwise
                // InvalidateCompletionRequest has already disposed it.
                if (_completionCts == cts) { _completionCts = null; cts.Dispose(); }
            }
        }

        /// <summary>
        /// The tab's cached syntactic tokens when they match the current
        /// document revision, otherwise a background lex of a snapshot captured
        /// on the editor thread.
        /// </summary>
        private async Task<IReadOnlyList<TalnoLor.HdlEngine.Lexer.Token>> GetTokensForCompletionAsync(
            EditorTab tab, long documentRevision, CancellationToken cancellationToken)
        {
            var cached = tab.CachedTokens;
            // Cached tokens are reused only for the exact revision they were lexed from.
            if (cached != null && tab.CachedTokensRevision == documentRevision) return cached;

            // The snapshot is taken on the UI thread. An AvalonEdit snapshot can then be read on
            // the worker thread, which the live document cannot.
            string snapshot = Editor.Document.CreateSnapshot().Text;
            bool isSv = EditorLanguageResolver.IsSystemVerilog(ActiveEditorLanguage);
            return await Task.Run(
                    () => HdlAnalysisService.Tokenize(snapshot, isSv).Tokens, cancellationToken)
                .ConfigureAwait(true);
        }

    }
}
