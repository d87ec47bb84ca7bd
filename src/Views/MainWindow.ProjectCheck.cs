/*
 * Turns a project check into window state in two stages. RunProjectCheckProduct is static and
 * reads no window fields. It settles the design scope, runs the check within that scope, folds in
 * the diagnostics the scope kept back, and picks a hierarchy for the project panel.
 * PublishProjectCheckResult then works on the window's fields. It replaces the Problems lists and
 * the four per-file index dictionaries, reattaches the open tabs, and drives the hierarchy tree,
 * console run, toolbar status and saved snapshot. Its parameters take a check result, a panel
 * hierarchy, a scope snapshot and a flag, the same kinds of values a ProjectCheckRun is built
 * from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TalnoLor.Analysis;
using TalnoLor.ConsoleModel;
using TalnoLor.Diagnostics;
using TalnoLor.Project;

namespace TalnoLor
{
    public partial class MainWindow
    {
        /// <summary>
        /// The work of a project check, off the UI thread: scopes the check (building the design index
        /// first when none was current), runs it, and gives the project panel its hierarchy - the
        /// check's own when the check read the whole project from disk, otherwise a separate build.
        /// </summary>
        private static ProjectCheckRun RunProjectCheckProduct(
            RtlProject project,
            string projectDirectory,
            ProjectAnalysisContext check,
            IAnalysisStageObserver observer,
            CancellationToken cancellationToken)
        {
            ProjectAnalysisScopeSnapshot scope = check.Scope;
            // A Pending scope cannot be used yet. A module index is built first from the check's
            // policy, cache, source overrides, index mode and workspace cache, and Resolve derives
            // the scope from that index. Any other state is used as it stands.
            if (scope.State == ProjectAnalysisScopeState.Pending)
            {
                try
                {
                    RtlProjectModuleIndex designIndex = ProjectAnalysisGate.RunModuleIndex(
                        ProjectAnalysisGate.ForModuleIndex(check.Policy, project, projectDirectory, check.Cache,
                            check.SourceOverrides, check.IndexMode, check.WorkspaceCache),
                        cancellationToken);
                    scope = RtlProjectAnalysisScope.Resolve(check.Policy, project, projectDirectory, designIndex, false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Cancellation passes through unwrapped, so the caller sees an ordinary
                    // cancel. Any other failure while indexing or resolving becomes a
                    // ProjectAnalysisScopeException with the original as its inner exception.
                    throw new ProjectAnalysisScopeException(
                        "The active design scope of the project check could not be determined.", ex);
                }
            }

            // Only a Restricted scope hands its ExcludedPaths to CheckProject. Every other state
            // passes null in that argument.
            bool restricted = scope.State == ProjectAnalysisScopeState.Restricted;
            RtlProjectCheckResult result = RtlProjectAnalysisService.CheckProject(
                project,
                projectDirectory,
                check.Cache,
                check.SourceOverrides,
                observer,
                cancellationToken,
                check.SymbolIndexRequest,
                restricted ? scope.ExcludedPaths : null,
                check.Policy.IgnoreIpComponentDiagnostics,
                check.CheckOptions);

            // Duplicate definitions only partly inside the scope are reported with the check.
            if (scope.RetainedDiagnostics.Count > 0)
            {
                // The retained diagnostics are appended after the check's own, and the combined
                // list goes through HdlDiagnosticOrdering.DedupeAndSort before the result is
                // rebuilt.
                var merged = new List<HdlSyntaxError>(result.Diagnostics);
                merged.AddRange(scope.RetainedDiagnostics);
                // IpBlackBoxModuleCount is set through an initializer rather than the constructor,
                // so it must be copied here. Without that, the rebuilt result would carry the
                // property's default.
                result = new RtlProjectCheckResult(
                    HdlDiagnosticOrdering.DedupeAndSort(merged, cancellationToken),
                    result.Hierarchy!,
                    result.ModuleIndex,
                    result.Elaboration,
                    result.Metrics,
                    result.ConstraintIndex,
                    result.Coverage)
                {
                    IpBlackBoxModuleCount = result.IpBlackBoxModuleCount
                };
            }

            // SourceOverrides counts as absent when it is null or empty. With a Restricted scope
            // or even one override, the panel gets a separate build, and ForHierarchy is given no
            // source overrides. So that tree comes from the project without the overrides.
            bool reuseHierarchy = !restricted && check.SourceOverrides is not { Count: > 0 };
            RtlProjectHierarchyResult panelHierarchy = reuseHierarchy
                ? RtlProjectHierarchyBuilder.FromCheckResult(result)
                : ProjectAnalysisGate.RunHierarchy(
                    ProjectAnalysisGate.ForHierarchy(check.Policy, project, projectDirectory, check.Cache,
                        check.IndexMode, check.WorkspaceCache),
                    null,
                    cancellationToken);
            return new ProjectCheckRun(result, panelHierarchy, scope, reuseHierarchy);
        }

        /// <summary>
        /// Publishes a finished project check: the Problems lists, the per-file structure and symbol
        /// indexes, the elaborated hierarchy and the panel tree (when the project did not change while
        /// it ran), the console summary, and the saved snapshot of the results.
        /// </summary>
        private void PublishProjectCheckResult(
            RtlProject project,
            RtlProjectCheckResult result,
            RtlProjectHierarchyResult panelHierarchy,
            bool hierarchyCurrent,
            ConsoleRunSession? consoleRun,
            bool announce,
            long indexAnalysisVersion,
            long hierarchyRevisionAtStart,
            ProjectAnalysisScopeSnapshot coverage)
        {
            // The project diagnostics are replaced as a whole, and _projectDiagnosticsGeneration
            // is incremented on every publish.
            DiagnosticPublicationModel.ReplaceProjectSnapshot(_projectCheckDiagnostics, result.Diagnostics);
            _projectDiagnosticsGeneration++;
            _diagnosticSession = DiagnosticSessionKind.ActiveProject;

            // Each of the four per-file dictionaries is cleared before it is refilled. A file
            // missing from the new module index therefore loses its old entry instead of keeping a
            // stale one.
            _projectCheckStructureByFile.Clear();
            foreach (var (path, items) in result.ModuleIndex.StructureByFile)
                _projectCheckStructureByFile[path] = items;
            _projectSemanticIndexes.Clear();
            foreach (var (path, semantics) in result.ModuleIndex.SymbolIndexByFile)
                _projectSemanticIndexes[path] = semantics;
            _projectContextArtifacts.Clear();
            foreach (var (path, artifacts) in result.ModuleIndex.ContextArtifactsByFile)
                _projectContextArtifacts[path] = artifacts;
            _projectFragmentContexts.Clear();
            foreach (var (path, context) in result.ModuleIndex.FragmentContextByFile)
                _projectFragmentContexts[path] = context;
            // This runs only after all four dictionaries hold the new entries, so each open tab
            // attaches to this check's indexes.
            foreach (var tab in _openTabs)
                TryAttachProjectSemanticIndex(tab);

            // Fresh results: nothing is left to restore and nothing shown is stale.
            _snapshotRestoreAttempted = true;
            _activeSnapshotId = -1;
            _activeSnapshotFiles = null;
            _snapshotStaleFiles.Clear();

            // When hierarchyCurrent is false, the hierarchy snapshot, the panel tree and the saved
            // snapshot at the end are all skipped. The Problems lists, counts and console output
            // are still updated.
            if (hierarchyCurrent)
            {
                TryAdoptHierarchySnapshot(ProjectHierarchySnapshot.FromElaboration(
                    hierarchyRevisionAtStart, result.Hierarchy, result.ModuleIndex, result.Elaboration,
                    result.ConstraintIndex, indexAnalysisVersion, coverage));
                _precomputedHierarchy = panelHierarchy;
                RebuildProjectHierarchyTree();
            }

            var suppression = BuildSuppressionIndexForSession();
            // Suppressed diagnostics are dropped before counting, so the console, toolbar and
            // completion summary all report only what stays visible.
            var visible = result.Diagnostics.Where(d => !suppression.IsIgnored(d)).ToList();
            int errors = visible.Count(d => d.Severity == HdlDiagnosticSeverity.Error);
            int warnings = visible.Count(d => d.Severity == HdlDiagnosticSeverity.Warning);
            // Info is the remainder, so any severity other than Error or Warning counts as info.
            // For example, 10 visible with 2 errors and 3 warnings gives 5 info.
            int info = visible.Count - errors - warnings;

            // Coverage that is not complete marks the summary Incomplete. The analyzed and
            // expected counts are passed separately so both can be reported.
            _lastAnalysisCompletionSummary = HdlAnalysisCompletionSummary.Build(
                result.Coverage.IsComplete ? HdlAnalysisCompletionState.Completed : HdlAnalysisCompletionState.Incomplete,
                result.Coverage.AnalyzedCount, visible, HdlEngineStatusInfo.EngineVersion, result.Coverage.ExpectedCount);
            UpdateProblemsPanel();
            ApplyErrorMarkersForActiveTab();
            RefreshProblemsScopeLabel();

            // Without a console run, no summary lines are written and CompleteConsoleRun is not
            // called.
            if (consoleRun != null)
            {
                foreach (string line in RtlProjectCheckSummaryBuilder.Build(project, result, _lastProjectWarningSummary))
                    WriteConsoleRunLine(consoleRun, line);
                // Incomplete coverage adds one warning line with the coverage's own description
                // after the summary.
                if (!result.Coverage.IsComplete)
                    WriteConsoleRunLine(consoleRun, result.Coverage.Describe(), ConsoleMessageType.Warning);
                CompleteConsoleRun(consoleRun, errors, warnings, info);
            }

            // With no visible problems the status shows success and the Problems panel is not
            // revealed. Otherwise the brush follows the worst severity: errors give the error
            // brush, warnings alone give the warning brush, and info alone still gives success.
            if (announce)
            {
                if (visible.Count == 0)
                {
                    ShowToolbarStatus("Project check complete - no problems found.", StatusSuccessBrush(), 3.5);
                }
                else
                {
                    ShowToolbarStatus($"Project check complete - {ProblemsPanelOrganizer.CheckSummaryCounts(errors, warnings, info)}.",
                        errors > 0 ? StatusErrorBrush() : (warnings > 0 ? StatusWarningBrush() : StatusSuccessBrush()),
                        3.5);
                    RevealProblemsPanelIfEnabled();
                }
                AnnounceAnalysisComplete("Project", errors, warnings);
            }

            // The snapshot is saved last, after every panel has been updated, and only when
            // hierarchyCurrent is true.
            if (hierarchyCurrent)
                PublishAnalysisSnapshot(project, result, indexAnalysisVersion, hierarchyRevisionAtStart);
        }
    }
}
