/*
 * Builds the inspector snapshot for a selection and runs the whole-project syntax check. The
 * snapshot path picks a builder by target kind. For symbols it looks the key up in the matching
 * open tab's index, enriches a copy on the thread pool, then overlays project-wide references,
 * signal trace and design-unit data. The project check guards against a missing project or missing
 * files, registers one coordinator request and session, and runs the check off the UI thread. It
 * then publishes or discards the result; each outcome ends the diagnostic stream, the session and
 * the console run, and the finally block completes and disposes the request.
 */
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Rendering;
using Microsoft.Win32;
using TalnoLor.Analysis;
using TalnoLor.ConsoleModel;
using TalnoLor.Diagnostics;
using TalnoLor.HdlEngine.SymbolInfo;
using TalnoLor.HdlEngine.Symbols;
using TalnoLor.Inspector;
using TalnoLor.Logging;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media.Effects;
using System.Windows.Media.TextFormatting;

namespace TalnoLor
{
    public partial class MainWindow : Window, INotifyPropertyChanged, IComponentConnector, IStyleConnector
    {
        private async Task<InspectorSnapshot> BuildInspectorSnapshotAsync(
            InspectorSelectionRequest request,
            CancellationToken cancellationToken)
        {
            // The context is built once and shared by every branch, so each builder sees the same
            // view of the request.
            var context = BuildInspectorContext(request);
            switch (request.Kind)
            {
                case InspectorTargetKind.ModuleDefinition:
                case InspectorTargetKind.ModuleInstance:
                    return ProjectDesignUnitSnapshot(request, context, cancellationToken);
                case InspectorTargetKind.SourceLocation:
                    // The pending problem context is single-use: it is cleared before the builder
                    // runs, so a later location selection cannot pick up a stale one.
                    string? problemContext = _inspectorProblemContext;
                    _inspectorProblemContext = null;
                    return InspectorSnapshotBuilder.FromLocation(request, context, problemContext);
                case InspectorTargetKind.IncludeFile:
                    return ProjectIncludeSnapshot(request, context, cancellationToken);
                case InspectorTargetKind.Symbol:
                    // Only symbols fall through to the lookup below; an unknown kind yields the
                    // empty snapshot.
                    break;
                default:
                    return InspectorSnapshot.Empty;
            }

            // Tabs match on file path ignoring case and the first match wins. With no tab, the
            // index is null, the symbol is null and the Unavailable snapshot is returned.
            var tab = _openTabs.FirstOrDefault(t => string.Equals(t.FilePath, request.FilePath, StringComparison.OrdinalIgnoreCase));
            var index = tab?.SymbolIndex;
            var symbol = index?.GetSymbol(request.SymbolKey);
            if (symbol is null)
            {
                return InspectorSnapshot.Unavailable(request, "Symbol",
                    "This symbol is not in the current analysis of its file. Run Check File (F7).");
            }

            // The null-forgiving operator holds because a non-null symbol can only come from a
            // non-null index.
            var symbolReferences = index!.GetReferences(request.SymbolKey);
            // The elaboration context, hierarchy and constraints are read here on the calling
            // thread, so the background work and the steps after the await use these captured
            // values.
            var elaborationContext = CaptureElaborationContext();
            var hierarchy = CurrentHierarchy;
            var constraintIndex = hierarchy.Constraints;

            // Symbol enrichment and the local snapshot run off the UI thread.
            var (snapshot, resolvedSymbol) = await Task.Run(() =>
            {
                // The with expression yields a modified copy of the record, stamped with the
                // captured hierarchy revision and reference facts, leaving the indexed symbol as
                // it was.
                var info = symbol with
                {
                    ElaborationRevision = elaborationContext.HierarchyRevision,
                    ReferencesAvailable = index.HasReferences(request.SymbolKey),
                    ReferenceCount = symbolReferences.Count
                };
                // Only instance symbols are enriched, and that step alone inside the delegate
                // receives the cancellation token.
                if (info.Kind == HdlSymbolKind.Instance)
                    info = EnrichInstance(info, elaborationContext, cancellationToken);

                var built = InspectorSnapshotBuilder.FromSymbol(request, info, index, context, constraintIndex);
                var references = InspectorReferenceBuilder.Build(info, symbolReferences);
                string includeContextFilePath = index.IncludeContextFilePath;
                // The include context path is copied onto the references only when the index has a
                // non-empty one.
                if (!string.IsNullOrEmpty(includeContextFilePath))
                    references = references with { IncludeContextFilePath = includeContextFilePath };

                // The enriched symbol is returned alongside the snapshot so the project-wide steps
                // below work on it rather than on the raw indexed symbol.
                return (built with { References = references }, info);
            }, cancellationToken);

            // The delegate can finish even after cancellation was requested, so this check stops
            // before the project-wide search and trace.
            cancellationToken.ThrowIfCancellationRequested();
            var designUnit = ProjectSymbolDesignUnit(resolvedSymbol);
            // The per-file references built in the background are only an input here; the project
            // search result replaces them in the final snapshot.
            var projectReferences = ProjectReferenceSearch.Find(resolvedSymbol, snapshot.References, hierarchy.ModuleIndex, cancellationToken);
            // Design-unit values win when a unit exists, for example a null Unit keeps
            // snapshot.Parameters. PartialReason is reversed: the snapshot's own reason wins.
            // Connectivity and ModuleSummary always come from the design unit.
            return snapshot with
            {
                References = projectReferences,
                Trace = ProjectSignalTrace(resolvedSymbol, hierarchy, request),
                Parameters = designUnit.Unit?.Parameters ?? snapshot.Parameters,
                Ports = designUnit.Unit?.Ports ?? snapshot.Ports,
                ParametersNote = designUnit.Unit?.ParametersNote ?? snapshot.ParametersNote,
                PortsNote = designUnit.Unit?.PortsNote ?? snapshot.PortsNote,
                PartialReason = snapshot.PartialReason ?? designUnit.Unit?.PartialReason,
                Connectivity = designUnit.Connectivity,
                ModuleSummary = designUnit.ModuleSummary
            };
        }

        private async System.Threading.Tasks.Task RunProjectCheck(bool focusProblemsOnFailure = false,
            AnalysisTrigger trigger = AnalysisTrigger.Manual)
        {
            // Automatic triggers run quietly: no toolbar status, no console messages, no console
            // run, and no cancellation announcement.
            bool quiet = trigger == AnalysisTrigger.Automatic;
            if (!ProjectService.IsProjectOpen || ProjectService.ProjectDirectory == null)
            {
                if (!quiet)
                {
                    ShowToolbarStatus("No project is open.", null, 3.5);
                    AddConsoleMessage("Check Project Syntax: no active project to check.", ConsoleMessageType.Info, ConsoleModel.ConsoleSource.ProjectAnalysis, TalnoLor.ConsoleModel.ConsoleCategory.Analysis);
                }
                return;
            }

            var project = ProjectService.Project;
            string projectDirectory = ProjectService.ProjectDirectory;
            // Both early returns happen before any coordinator request exists, so they have
            // nothing to clean up.
            if (RtlProjectFilePolicy.CountAnalyzableHdlFiles(project.RtlFiles) == 0)
            {
                if (!quiet)
                {
                    ShowToolbarStatus("Project has no files.", null, 3.5);
                    AddConsoleMessage("Check Project Syntax: project has no HDL files to check.", ConsoleMessageType.Info, ConsoleModel.ConsoleSource.ProjectAnalysis, TalnoLor.ConsoleModel.ConsoleCategory.Analysis);
                }
                return;
            }

            if (!quiet)
                ShowToolbarStatus("Checking active project...", null, 3.5);
            var sourceOverrides = BuildProjectSourceOverrides();

            // One coordinator request covers the whole check: a newer trigger
            // cancels it through this request's token, and exactly one owner
            // ends the session in every path below.
            var policy = AnalysisPolicyFactory.Create(_appSettings);
            // The semantic capture is passed as the check's symbol index, and its AnalysisVersion
            // is handed to publication afterwards.
            var semanticCapture = BeginProjectSemanticCapture();
            var checkOptions = BuildProjectCheckOptions();
            var check = ProjectAnalysisGate.ForCheck(
                policy,
                project,
                projectDirectory,
                _scopeModuleIndex,
                ProjectRefreshInProgress || ProjectRefreshRequired,
                _projectAnalysisCache,
                sourceOverrides,
                symbolIndex: semanticCapture,
                syntaxOptions: checkOptions);
            // The workspace cache is attached only when it is effectively enabled; otherwise the
            // check runs with a null cache.
            check = check with
            {
                WorkspaceCache = EffectiveUseWorkspaceCache ? _workspaceCache : null
            };
            // Log the scope the user actually got.
            AppLog.Logger.Information("Analysis", $"Project check policy: {policy.Describe()}; scope: {check.Scope.Describe()}.");
            // Comparing this revision after the run shows whether the hierarchy changed meanwhile:
            // a start of 5 that became 6 makes hierarchyCurrent false.
            long hierarchyRevisionAtStart = _hierarchyRevision.Current;
            // The request id also serves as the session id, the console run id and the key of the
            // diagnostic stream.
            var request = _analysisCoordinator.BeginProjectRequest(project);
            long sessionId = request.RequestId;
            // A project-scope session has no single target, so TargetId is Guid.Empty.
            var session = new AnalysisSession
            {
                SessionId = sessionId,
                Scope = AnalysisScope.ActiveProject,
                Trigger = trigger,
                TargetId = Guid.Empty,
                TargetDisplayName = ProjectService.ProjectDisplayName,
                TargetPath = ProjectService.ProjectFilePath,
                ProjectId = CurrentProjectId,
                ProjectRevision = CurrentProjectRevision,
                StartedUtc = DateTimeOffset.UtcNow,
                Stage = AnalysisStage.Preparing
            };
            _analysisCoordinator.BeginSession(session);
            // Only displayable (non-quiet) runs get a console run.
            string projectDisplayName = ProjectService.ProjectDisplayName;
            ConsoleRunSession? consoleRun = quiet
                ? null
                : BeginConsoleRun(request.RequestId, "Check Syntax for Project",
                    "Project: " + projectDisplayName);
            ShowProjectAnalysisRunning();
            // Progress<T> posts callbacks through the synchronization context current at
            // construction, so reports from the worker arrive on that context.
            var projectProgress = new Progress<AnalysisProgress>(p => ReportProjectAnalysisProgress(p));
            var streamProgress = new Progress<AnalysisFileDiagnostics>(
                p => OnProjectFileDiagnostics(request.RequestId, project, p));
            var observer = new AnalysisProgressObserver(request.RequestId, projectProgress, streamProgress);
            try
            {
                // The request's token is given both to Task.Run and to the work itself, so a newer
                // trigger can stop the run before or during execution.
                var run = await Task.Run(
                    () => RunProjectCheckProduct(project, projectDirectory, check, observer, request.CancellationToken), request.CancellationToken);
                var result = run.Check;
                var panelHierarchy = run.PanelHierarchy;

                // Logged before any cancellation early return.
                AppLog.Logger.Information("Analysis", $"Project check scope: {run.Scope.Describe()}.");

                // A superseded or cancelled run publishes nothing: end the
                // stream, the session and the console run, touch nothing else.
                var publication = DiagnosticPublicationModel.ResolveProjectPublication(
                    _analysisCoordinator.IsProjectRequestCurrent(request.RequestId, project),
                    request.CancellationToken.IsCancellationRequested);
                // Any outcome other than Publish, whether superseded or cancelled, takes the
                // cancelled path and leaves results, project and hierarchy untouched.
                if (publication != DiagnosticPublicationOutcome.Publish)
                {
                    EndProjectDiagnosticStream(request.RequestId, cancelled: true);
                    _analysisCoordinator.EndSession(session.SessionId, AnalysisOutcome.Cancelled, 0, 0);
                    CancelConsoleRun(consoleRun, 0, 0, 0);
                    return;
                }

                // Passed to publication so a hierarchy built from an outdated revision can be
                // handled as not current.
                bool hierarchyCurrent = _hierarchyRevision.Current == hierarchyRevisionAtStart;
                AppLog.Logger.Information("Analysis", run.ReusedCheckHierarchy
                    ? "Project panel hierarchy reused from the check (no second whole-project build)."
                    : "Project panel hierarchy built separately (the check was restricted or used unsaved buffers).");

                // The stream is closed as completed before publishing, so the streamed per-file
                // diagnostics end ahead of the final result.
                EndProjectDiagnosticStream(request.RequestId, cancelled: false);
                PublishProjectCheckResult(
                    project, result, panelHierarchy, hierarchyCurrent, consoleRun, !quiet,
                    indexAnalysisVersion: semanticCapture.AnalysisVersion,
                    hierarchyRevisionAtStart: hierarchyRevisionAtStart,
                    coverage: run.Scope);

                // Keep the project's top module file in step with the one the
                // check resolved for the same top module; the project is flagged
                // dirty so a save persists it.
                if (!string.Equals(check.Project.TopModuleFilePath, project.TopModuleFilePath, StringComparison.Ordinal)
                    && string.Equals(check.Project.TopModuleName, project.TopModuleName, StringComparison.Ordinal))
                {
                    // Adopted only when the paths differ but the top module names match; if the
                    // names differ, the project is left as it was.
                    project.TopModuleFilePath = check.Project.TopModuleFilePath;
                    project.IsDirty = true;
                    UpdateProjectDirtyIndicators();
                }

                AppLog.Logger.Information("Analysis", result.Coverage.Describe());
                AppLog.Logger.Information("Analysis", DescribeCheckWork(result.Metrics, checkOptions, quiet));

                // A faulted coverage ends the session as Failed, otherwise Completed, with error
                // and warning counts; three errors and one warning give Completed, 3, 1.
                _analysisCoordinator.EndSession(session.SessionId,
                    result.Coverage.Faulted ? AnalysisOutcome.Failed : AnalysisOutcome.Completed,
                    result.Diagnostics.Count(d => d.Severity == HdlDiagnosticSeverity.Error),
                    result.Diagnostics.Count(d => d.Severity == HdlDiagnosticSeverity.Warning));
                if (result.Coverage.Faulted)
                {
                    AppLog.Logger.Error("Analysis",
                        "Project analysis did not complete: the engine reported an internal failure. The published results are not a usable picture of the project.");
                }
            }
            catch (OperationCanceledException)
            {
                // A superseded request stays silent here, so status and announcements belong to
                // the newer run.
                if (!quiet && _analysisCoordinator.IsProjectRequestCurrent(request.RequestId, project))
                {
                    ShowToolbarStatus("Project check canceled.");
                    AnnounceAnalysisCancelled("Project");
                }
                EndProjectDiagnosticStream(request.RequestId, cancelled: true);
                _analysisCoordinator.EndSession(session.SessionId, AnalysisOutcome.Cancelled, 0, 0);
                CancelConsoleRun(consoleRun, 0, 0, 0);
            }
            catch (ProjectAnalysisScopeException ex)
            {
                // A scope failure gets its own message and a Warning log with the inner exception,
                // unlike the general failure below.
                string message = "Project check stopped - the active design could not be determined. Refresh the project and try again.";
                AppLog.Logger.Warning("Analysis",
                    $"Project check for '{projectDisplayName}' stopped: the active design scope could not be determined.",
                    ex.InnerException);
                if (!quiet)
                    ShowToolbarStatus(message, StatusErrorBrush());

                if (consoleRun != null)
                    WriteConsoleRunLine(consoleRun, message, ConsoleMessageType.Error);
                EndProjectDiagnosticStream(request.RequestId, cancelled: true);
                _analysisCoordinator.EndSession(session.SessionId, AnalysisOutcome.Failed, 0, 0);
                // The failed console run records one error, matching the single message written to
                // it.
                FailConsoleRun(consoleRun, 1, 0, 0);
            }
            catch (Exception ex)
            {
                // Any other exception is logged as an error and surfaced as a generic failure,
                // with the exception message written to the console run.
                AppLog.Logger.Error("Analysis", $"Project check failed for '{projectDisplayName}'.", ex);
                if (!quiet)
                    ShowToolbarStatus("Project check failed - see logs.", StatusErrorBrush());

                if (consoleRun != null)
                    WriteConsoleRunLine(consoleRun, ex.Message, ConsoleMessageType.Error);
                EndProjectDiagnosticStream(request.RequestId, cancelled: true);
                _analysisCoordinator.EndSession(session.SessionId, AnalysisOutcome.Failed, 0, 0);
                FailConsoleRun(consoleRun, 1, 0, 0);
            }
            finally
            {
                // Disposal and tracking cleanup are unconditional.
                _analysisCoordinator.CompleteProjectRequest(request.RequestId);
                // The request is marked complete with the coordinator before it is disposed, on
                // every path including early returns from the try block.
                request.Dispose();
                // The bar is hidden only when no other project run is active, so an overlapping
                // newer run keeps its indicator.
                if (!_analysisCoordinator.IsProjectRunning)
                    HideProjectAnalysisBar();
            }
        }
    }
}
