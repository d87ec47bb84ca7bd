/*
 * Runs the window's file and project checks through the analysis coordinator and derives the
 * analysis commands' enabled state and tooltips from its sessions. A file check copies the tab's
 * text, revision, snapshot and settings on the UI thread, runs the pipeline on a worker via
 * Task.Run, and publishes only if the coordinator still names its request current. Every path ends
 * the session with an outcome and releases the request in finally. The revision counters let other
 * code tell whether a stored result belongs to the current text. Cancel commands mark the scope on
 * the coordinator before cancelling, so the strip can show the pending request.
 */
using System.IO;
using System.Windows;
using ICSharpCode.AvalonEdit.Document;
using TalnoLor.Analysis;
using TalnoLor.Diagnostics;
using TalnoLor.Project;
using TalnoLor.ConsoleModel;
using TalnoLor.Editor;
using TalnoLor.HdlEngine.Diagnostics;
using TalnoLor.Logging;

namespace TalnoLor
{
    public partial class MainWindow
    {
        // The analysis commands (F7, Shift+F7, the Analysis menu, the sidebar and progress-strip
        // buttons) and the state that enables them.

        /// <summary>The active document's edit count: a file check computed for another count is stale.</summary>
        internal long CurrentDocumentRevision => _activeTab?.DocumentChangeCounter ?? -1;

        /// <summary>Counts the changes of the project's sources: a project check computed for another count is stale.</summary>
        internal long CurrentProjectRevision => _projectSourceRevision;

        /// <summary>
        /// Each bump makes a project check recorded under the previous count differ from
        /// CurrentProjectRevision and so read as stale.
        /// </summary>
        private void BumpProjectSourceRevision() => _projectSourceRevision++;

        /// <summary>The running file check of the tab in the editor, the one its progress strip shows.</summary>
        private AnalysisSession? VisibleFileSession =>
            _analysisCoordinator.CurrentFileSession is { IsRunning: true } session
            && _activeTab != null && session.TargetId == _activeTab.DocumentId ? session : null;

        /// <summary>The running check of the open project.</summary>
        private AnalysisSession? VisibleProjectSession =>
            ProjectService.IsProjectOpen && _analysisCoordinator.CurrentProjectSession is { IsRunning: true } session
            && session.ProjectId == CurrentProjectId ? session : null;

        /// <summary>
        /// Requires a text tab whose effective language has a supported check, and a coordinator
        /// that accepts a manual file request for that document. DescribeWhyFileCheckUnavailable
        /// gives the tooltip text for the failing condition.
        /// </summary>
        private bool CanCheckActiveFile =>
            _activeTab is { IsTextDocument: true } tab
            && EffectiveHdlLanguage(tab.FilePath) is { } language && IsLanguageCheckSupported(language)
            && _analysisCoordinator.CanStartManual(AnalysisScope.CurrentFile, tab.DocumentId);

        /// <summary>
        /// Guid.Empty stands in for the target: a project check names no document.
        /// </summary>
        private bool CanCheckActiveProject =>
            ProjectService.IsProjectOpen && ProjectService.ProjectDirectory != null
            && _analysisCoordinator.CanStartManual(AnalysisScope.ActiveProject, Guid.Empty);

        /// <summary>
        /// Once a cancellation request is recorded on the session, Cancel disables until the check
        /// ends, so it is offered only once per run.
        /// </summary>
        private bool CanCancelFileAnalysis => VisibleFileSession is { CancellationRequested: false };

        private bool CanCancelProjectAnalysis => VisibleProjectSession is { CancellationRequested: false };

        /// <summary>
        /// A file rerun is enabled only when the active tab is the document last checked by hand.
        /// CanCheckActiveFile being true already means _activeTab is non-null here.
        /// </summary>
        private bool CanRerunLastCheck => _analysisCoordinator.LastManualRequest is { } last
            && (last.Scope == AnalysisScope.CurrentFile
                ? CanCheckActiveFile && _activeTab!.DocumentId == last.TargetId
                : CanCheckActiveProject);

        /// <summary>Why Check File is disabled, for its tooltip.</summary>
        private string DescribeWhyFileCheckUnavailable()
        {
            // Conditions are tested in order and the first that fails gives the text. When all
            // pass, the remaining message is the running check.
            if (_activeTab == null || _activeTab.IsWelcomeTab) return "Open an HDL file to check it.";
            if (!_activeTab.IsTextDocument) return "Binary files are not checked.";
            if (EffectiveHdlLanguage(_activeTab.FilePath) is not { } language || !IsLanguageCheckSupported(language))
                return "This file type is not checked. Choose its language or open a Verilog, SystemVerilog, VHDL or constraint file.";
            return "The check of this file is running.";
        }

        /// <summary>Why Check Project is disabled, for its tooltip.</summary>
        private string DescribeWhyProjectCheckUnavailable()
        {
            if (!ProjectService.IsProjectOpen) return "Open or create a project to check it.";
            // An unsaved project has no folder, and its files are found from that folder.
            if (ProjectService.ProjectDirectory == null) return "Save the project first: its files are found from its folder.";
            return "The project check is running.";
        }

        /// <summary>Keeps the analysis controls, strips and status following the coordinator's sessions.</summary>
        private void InitAnalysisSurface()
        {
            // The refresh is posted to the window's dispatcher, so controls are touched on the UI
            // thread whatever thread raises SessionsChanged.
            _analysisCoordinator.SessionsChanged += () => Dispatcher.BeginInvoke(new Action(RefreshAnalysisSurface));
            // One refresh now makes the controls right before any session event arrives.
            RefreshAnalysisSurface();
        }

        /// <summary>
        /// Both of these only redraw from the coordinator's sessions, so starting and ending a
        /// project check keep no state of their own here.
        /// </summary>
        private void ShowProjectAnalysisRunning() => RefreshAnalysisSurface();

        private void HideProjectAnalysisBar() => RefreshAnalysisSurface();

        /// <summary>Moves the running project check's session to the stage, file and counts the pipeline reported.</summary>
        private void ReportProjectAnalysisProgress(AnalysisProgress progress) =>
            _analysisCoordinator.UpdateSession(progress.RequestId, session => session with
            {
                Stage = AnalysisSession.MapPipelineStage(progress.Stage, session.Stage),
                CurrentFile = progress.CurrentFile ?? session.CurrentFile,
                CurrentItem = progress.CurrentItem ?? session.CurrentItem,
                TotalItems = progress.TotalItems ?? session.TotalItems,
                DiagnosticsSoFar = progress.DiagnosticsSoFar ?? session.DiagnosticsSoFar,
            });

        /// <summary>
        /// Checks <paramref name="tab"/>'s text off the UI thread as one file-check session and
        /// publishes the outcome if the request is still current. A run started by the user
        /// (<paramref name="useConsoleRunSession"/>) also reports to the console and may start the
        /// automatic project refresh.
        /// </summary>
        private async Task RunSyntaxCheckAsync(EditorTab tab, bool useConsoleRunSession = false)
        {
            // Nothing is checked before the error marker renderer is set up.
            if (_errorMarkerRenderer == null)
                return;

            string? filePath = tab.FilePath;
            // The active tab's live text is in the editor. Other tabs use their stored content.
            string content = tab == _activeTab ? Editor.Text : tab.Content;
            RtlLanguage? language = EffectiveHdlLanguage(filePath);
            bool supported = language.HasValue && IsLanguageCheckSupported(language.Value);
            // For an include fragment, the files that include it are captured now, on the UI
            // thread. Other files pass null.
            IReadOnlyList<IncludeContextHost>? includeContextHosts =
                RtlProjectFilePolicy.IsIncludeOnlyFragment(filePath) || IsIncludeFragment(filePath)
                    ? CaptureIncludeFragmentHosts(filePath) : null;
            // Revision, version and snapshot are taken before the await, so the result stays tied
            // to exactly this text even if typing continues.
            long documentRevision = tab.DocumentChangeCounter;
            ITextSourceVersion? version = tab.Document.Version;
            ITextSource snapshot = tab.Document.CreateSnapshot();
            long analysisVersion = NextSemanticAnalysisVersion();
            AnalysisPolicy policy = AnalysisPolicyFactory.Create(_appSettings);
            RtlProject? project = ProjectService.Project;
            // Everything the worker needs is copied into one input, so the background run reads no
            // window state.
            var input = new ActiveFileCheckInput(default(AnalysisKind), filePath, content, language, supported,
                ProjectService.ProjectDirectory, project?.IncludeDirectories, CurrentProjectId, documentRevision,
                analysisVersion, tab.DocumentId, CurrentHierarchy.Constraints, policy.VhdlStructuralCheckEnabled,
                ProjectSourceAccess.BuildMemberIncludeRoots(ProjectService.ProjectDirectory, project?.RtlFiles.Select(f => f.FilePath)),
                includeContextHosts);

            // The request's id doubles as the session id and the console run id. Its token cancels
            // both the worker and the Task.Run.
            var request = _analysisCoordinator.BeginActiveFileRequest(tab.DocumentId);
            // A run with a console session is recorded as Manual, any other as Automatic.
            var session = new AnalysisSession
            {
                SessionId = request.RequestId,
                Scope = AnalysisScope.CurrentFile,
                Trigger = useConsoleRunSession ? AnalysisTrigger.Manual : AnalysisTrigger.Automatic,
                TargetId = tab.DocumentId,
                TargetDisplayName = tab.DisplayName,
                TargetPath = filePath,
                ProjectId = CurrentProjectId,
                DocumentRevision = documentRevision,
                StartedUtc = DateTimeOffset.UtcNow,
                Stage = AnalysisStage.Preparing
            };
            _analysisCoordinator.BeginSession(session);
            ConsoleRunSession? consoleRun = useConsoleRunSession
                ? BeginConsoleRun(request.RequestId, "Check Syntax for Active File", "File: " + Path.GetFileName(filePath ?? "Untitled"))
                : null;

            try
            {
                // The stage callback updates the session from the worker thread. The UI follows
                // through the dispatcher-posted handler installed in InitAnalysisSurface.
                ActiveFileCheckOutcome result = await Task.Run(
                    () => ExecuteActiveFileCheck(input, request.CancellationToken,
                        stage => _analysisCoordinator.UpdateSession(session.SessionId,
                            s => s with { Stage = AnalysisSession.MapPipelineStage(stage, s.Stage) })),
                    request.CancellationToken);

                // The request may have been replaced or cancelled while the worker ran. A result
                // that may not be published ends as Cancelled with zero counts and is dropped.
                bool isCurrent = _analysisCoordinator.IsActiveFileRequestCurrent(tab.DocumentId, request.RequestId);
                if (DiagnosticPublicationModel.ResolveActiveFilePublication(isCurrent, request.CancellationToken.IsCancellationRequested)
                    != DiagnosticPublicationOutcome.Publish)
                {
                    _analysisCoordinator.EndSession(session.SessionId, AnalysisOutcome.Cancelled, 0, 0);
                    CancelConsoleRun(consoleRun, 0, 0, 0);
                    return;
                }

                // The baseline pairs the diagnostics with the version and snapshot taken before
                // the run, not with the current text.
                result.Baseline = DiagnosticBaseline.Of(version, snapshot);
                ApplyActiveFileCheckResult(tab, result, documentRevision);
                // Only a hand-started check whose result was not disabled may go on to refresh the
                // project.
                if (useConsoleRunSession && !result.Disabled)
                    MaybeStartAutomaticProjectRefresh(tab, language);

                // A limited structural check is reported as a warning in the console, and any
                // notice as info.
                if (consoleRun != null && result.Capability is { Level: HdlAnalysisLevel.LimitedStructural } capability)
                    WriteConsoleRunLine(consoleRun, capability.StatusText, ConsoleMessageType.Warning);
                if (consoleRun != null && result.Notice is { Length: > 0 } notice)
                    WriteConsoleRunLine(consoleRun, notice, ConsoleMessageType.Info);

                // Suppressed diagnostics are left out, so the totals match what the user sees.
                // Errors and warnings go to the session, and info counts only to the console.
                var suppression = BuildSuppressionIndexForTab(tab);
                List<HdlSyntaxError> visible = tab.SyntaxErrors.Where(d => !suppression.IsIgnored(d)).ToList();
                int errorCount = visible.Count(d => d.Severity == HdlDiagnosticSeverity.Error);
                int warningCount = visible.Count(d => d.Severity == HdlDiagnosticSeverity.Warning);
                int infoCount = visible.Count(d => d.Severity == HdlDiagnosticSeverity.Info);
                _analysisCoordinator.EndSession(session.SessionId, AnalysisOutcome.Completed, errorCount, warningCount);
                CompleteConsoleRun(consoleRun, errorCount, warningCount, infoCount);
            }
            catch (OperationCanceledException)
            {
                // The cancelled flag stays on the tab, but only the active tab's status bar is
                // redrawn now.
                tab.AnalysisCancelled = true;
                _analysisCoordinator.EndSession(session.SessionId, AnalysisOutcome.Cancelled, 0, 0);
                if (tab == _activeTab)
                    UpdateStatusBar();
                CancelConsoleRun(consoleRun, 0, 0, 0);
            }
            catch (Exception ex)
            {
                AppLog.Logger.Error("Analysis", $"Syntax check failed for '{filePath ?? "(untitled)"}' ({language}).", ex);
                if (consoleRun != null)
                    WriteConsoleRunLine(consoleRun, ex.Message, ConsoleMessageType.Error);
                // Only the current request may clear the tab's diagnostics, so a stale failed run
                // leaves newer results alone. AnalysisFailed with an empty list tells a failed
                // check from a clean one.
                if (_analysisCoordinator.IsActiveFileRequestCurrent(tab.DocumentId, request.RequestId))
                {
                    tab.SyntaxErrors.Clear();
                    tab.LastRuleStats = null;
                    tab.AnalysisEverRan = true;
                    tab.AnalysisFailed = true;
                    if (tab == _activeTab)
                    {
                        // When the failed tab is in the editor, its markers, Problems panel and
                        // status are redrawn as a file session.
                        _diagnosticSession = DiagnosticSessionKind.ActiveFile;
                        ApplyErrorMarkersForActiveTab();
                        UpdateProblemsPanel();
                        UpdateStatusBar();
                    }
                }
                _analysisCoordinator.EndSession(session.SessionId, AnalysisOutcome.Failed, 0, 0);
                // In the console the failure counts as one error.
                FailConsoleRun(consoleRun, 1, 0, 0);
            }
            finally
            {
                // Runs on every path, the early return included, so the coordinator forgets this
                // request and the request object is disposed.
                _analysisCoordinator.CompleteActiveFileRequest(tab.DocumentId, request.RequestId);
                request.Dispose();
            }
        }

        /// <summary>
        /// After the user checked a project file, brings the project's analysis up to date too when the
        /// project refreshes after changes.
        /// </summary>
        private void MaybeStartAutomaticProjectRefresh(EditorTab tab, RtlLanguage? language)
        {
            // The refresh is queued only for a file inside the open project with a known language,
            // and only when refresh after changes is in effect.
            if (!ProjectService.IsProjectOpen || tab.FilePath is not { } path || language is null
                || !EffectiveRefreshAfterChanges || !IsFileInProject(path))
                return;
            QueueProjectRefresh();
        }

        /// <summary>
        /// Both commands discard the returned task, so they return at once while the check runs.
        /// </summary>
        internal void CheckFileCommand() => _ = CheckSyntaxForActiveFileAsync();

        internal void CheckProjectCommand() => _ = RunProjectCheck(focusProblemsOnFailure: true);

        /// <summary>Requests cancellation of the shown file check; its strip shows the request until the check ends.</summary>
        internal void CancelFileAnalysisCommand()
        {
            // Only the session shown in the editor is cancelled, so a check of a tab that is not
            // in view keeps running.
            if (VisibleFileSession is not { } session) return;
            // Marking before cancelling lets the strip show the pending request until the check
            // ends.
            _analysisCoordinator.MarkCancellationRequested(AnalysisScope.CurrentFile);
            _analysisCoordinator.CancelActiveFileRequest(session.TargetId);
        }

        /// <summary>Requests cancellation of the running project check; its strip shows the request until the check ends.</summary>
        internal void CancelProjectAnalysisCommand()
        {
            // Unlike the file command, this cancels without first looking for a visible session.
            _analysisCoordinator.MarkCancellationRequested(AnalysisScope.ActiveProject);
            _analysisCoordinator.CancelProjectRequest();
        }

        private void CheckProjectSyntaxSidebarBtn_Click(object sender, RoutedEventArgs e) => CheckProjectCommand();

        private void CancelProjectAnalysisButton_Click(object sender, RoutedEventArgs e) => CancelProjectAnalysisCommand();

        private void AnalysisCancelItem_Click(object sender, RoutedEventArgs e)
        {
            // A file check and a project check can both be running, so the item cancels each one
            // that allows it.
            if (CanCancelFileAnalysis) CancelFileAnalysisCommand();
            if (CanCancelProjectAnalysis) CancelProjectAnalysisCommand();
        }

        private void AnalysisRerunItem_Click(object sender, RoutedEventArgs e)
        {
            // Only the last request's scope is used here. CanRerunLastCheck keeps a file rerun to
            // the same document while the item is enabled.
            if (_analysisCoordinator.LastManualRequest is not { } last) return;
            if (last.Scope == AnalysisScope.CurrentFile) CheckFileCommand();
            else CheckProjectCommand();
        }
    }
}
