/*
 * Runs the project panel's hierarchy refresh and rebuilds the panel's rows from its result.
 * RunProjectRefreshAsync claims a ticket from _projectRefresh and runs hierarchy analysis on a
 * background task under its own cancellation source. If the hierarchy revision and project id are
 * unchanged when the task returns, it passes the result through _precomputedHierarchy to
 * RebuildProjectHierarchyTree. RebuildProjectHierarchyTree takes that result, or computes one
 * synchronously, refills _projectTreeRows section by section, sorts the rows and renders them.
 * Progress reports, filtered by ticket, update the header and toolbar text, and
 * UpdateProjectRefreshIndicator keeps the toolbar button's colour, tooltip and spin in step. A
 * provisional result queues a Verify pass, which the finally block starts once this pass's ticket
 * has ended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalnoLor.Project;
using TalnoLor.Diagnostics;
using TalnoLor.Logging;
using TalnoLor.Analysis;
using TalnoLor.WorkspaceCache;
using TalnoLor.ConsoleModel;

namespace TalnoLor
{
    public partial class MainWindow
    {
        /// <summary>
        /// Header status word. A verify pass shows its progress if known, else "verifying".
        /// Otherwise it shows progress if known, then "restoring" while descriptor placeholder rows
        /// stand in, then "refreshing". _projectRefreshProgress is the (current, total) pair stored
        /// by OnProjectRefreshProgress.
        /// </summary>
        private string RefreshingHeaderWord => _projectRefreshPassIsVerify
            ? (_projectRefreshProgress is { } v ? ProjectRefreshProgressText.VerifyingHeader(v.current, v.total) : "verifying")
            : (_projectRefreshProgress is { } p ? ProjectRefreshProgressText.Header(p.current, p.total)
               : _descriptorPlaceholderActive ? "restoring" : "refreshing");

        /// <summary>
        /// Follows RefreshingHeaderWord case for case and gives the longer description, so a new
        /// state must be added to both properties.
        /// </summary>
        private string RefreshingHeaderDescription => _projectRefreshPassIsVerify
            ? (_projectRefreshProgress is { } v ? ProjectRefreshProgressText.VerifyingDescription(v.current, v.total) : "The workspace index is being verified against the files on disk.")
            : (_projectRefreshProgress is { } p ? ProjectRefreshProgressText.Description(p.current, p.total)
               : _descriptorPlaceholderActive ? "Files are listed from the project file's last verified metadata while the hierarchy is rebuilt."
               : "The project hierarchy is being rebuilt.");

        /// <summary>
        /// Runs through the Progress&lt;T&gt; created in RunProjectRefreshAsync, so reports arrive
        /// on the thread whose synchronization context was current when that object was built.
        /// </summary>
        private void OnProjectRefreshProgress(long ticket, AnalysisProgress progress)
        {
            // Reports from an earlier pass can still be queued after a new pass has begun; the
            // ticket comparison drops them.
            if (!_projectRefresh.IsRefreshing || ticket != _projectRefresh.CurrentTicket)
            {
                return; // stale progress from a cancelled pass
            }

            // A report without both counts has no position to show, so the last stored progress
            // stays in place.
            if (progress.CurrentItem is not { } current || progress.TotalItems is not { } total)
            {
                return;
            }

            _projectRefreshProgress = (current, total);
            // The toolbar is overwritten only while it still shows a refresh message, so any other
            // status shown in the meantime is left alone.
            if (ProjectRefreshProgressText.IsRefreshStatus(ToolbarStatusText.Text))
            {
                var text = _projectRefreshPassIsVerify
                    ? ProjectRefreshProgressText.VerifyingToolbar(current, total)
                    : ProjectRefreshProgressText.Toolbar(current, total);
                ToolbarStatusText.Text = text;
                ToolbarStatusText.ToolTip = text;
            }

            // The section header reads _projectRefreshProgress through RefreshingHeaderWord, so it
            // is updated after that field changes.
            UpdateHierarchySectionHeader();
        }

        /// <summary>Hands the precomputed hierarchy to one rebuild, then forgets it.</summary>
        private RtlProjectHierarchyResult? TakePrecomputedHierarchy()
        {
            var result = _precomputedHierarchy;
            // The field is cleared as it is read, so a later rebuild that was not fed by a refresh
            // computes its own hierarchy instead of reusing this result.
            _precomputedHierarchy = null;
            return result;
        }

        /// <summary>
        /// Clears the rerun flag so a cancelled pass's finally block does not start another pass.
        /// Clearing the field before Cancel makes that pass's ReferenceEquals check fail, so its
        /// finally block never nulls a source installed later; disposing the source is still left
        /// to that finally block.
        /// </summary>
        internal void CancelProjectRefreshWork()
        {
            _projectRefreshRerunRequested = false;
            var cts = _projectRefreshCts;
            _projectRefreshCts = null;
            if (cts == null)
            {
                return;
            }

            try
            {
                cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // The refresh's finally block already disposed it.
            }
        }

        private void StartProjectRefresh()
        {
            // The returned task is discarded; RunProjectRefreshAsync catches cancellation and
            // other exceptions from its own body.
            _ = RunProjectRefreshAsync();
        }

        private async Task RunProjectRefreshAsync()
        {
            // When no ticket is granted, the request is dropped with a status message and
            // _pendingRefreshPass stays as it was.
            if (!_projectRefresh.TryBeginRefresh(out var ticket))
            {
                ShowToolbarStatus("A project refresh is already running.", seconds: 3.5);
                return;
            }

            // Cancels any source left from an earlier pass before this pass installs its own.
            CancelProjectRefreshWork();
            var cts = new System.Threading.CancellationTokenSource();
            _projectRefreshCts = cts;
            var token = cts.Token;

            // Read and reset: this run uses the requested pass, and the next start falls back to
            // Rebuild unless something sets the field again, as the provisional branch below does.
            var pass = _pendingRefreshPass;
            _pendingRefreshPass = ProjectRefreshPass.Rebuild;
            var canUseCache = EffectiveUseWorkspaceCache && _workspaceCache != null;
            // Warm and Verify passes depend on the workspace cache, so without it the pass becomes
            // a Rebuild and writeCache stays null.
            if (!canUseCache)
            {
                pass = ProjectRefreshPass.Rebuild;
            }

            _projectRefreshPassIsVerify = pass == ProjectRefreshPass.Verify;
            var mode = RtlProjectIndexMode.Full;
            // Warm checks freshness by file stat only, while Verify and Rebuild compare content.
            // Only Verify supplies a priority from BuildVerificationPriority.
            var freshness = pass == ProjectRefreshPass.Warm
                ? WorkspaceCacheFreshness.StatOnly
                : WorkspaceCacheFreshness.Content;
            var writeCache = canUseCache ? _workspaceCache : null;
            var priority = pass == ProjectRefreshPass.Verify ? BuildVerificationPriority() : null;
            // Capture revision and project before any await; a change during
            // the background run discards the result.
            var revisionAtStart = _hierarchyRevision.Current;
            var projectAtStart = CurrentProjectId;

            try
            {
                string projectDir;
                RtlProject project;
                // With no open project, the synchronous rebuild takes its not-open branch, clears
                // the tree and marks it up to date. The return still runs the finally block, which
                // ends the ticket.
                if (!ProjectService.IsProjectOpen || ProjectService.ProjectDirectory is not { } dir ||
                    ProjectService.Project is not { } openProject)
                {
                    RebuildProjectHierarchyTree();
                    return;
                }

                project = openProject;
                projectDir = dir;

                // The ticket is already held, so the indicator spins and the tree renders its
                // refreshing state before the background work starts.
                UpdateProjectRefreshIndicator();
                RequestProjectTreeRender(); // renders the refreshing state
                if (_projectRefreshPassIsVerify)
                {
                    ShowToolbarStatus("Verifying project...", seconds: RefreshingStatusSeconds);
                }
                else
                {
                    ShowToolbarStatus("Refreshing project...", seconds: RefreshingStatusSeconds);
                }

                // Built on the calling thread; analysis.Project is later compared with the live
                // project to pick up a changed top-module file path.
                var analysis = ProjectAnalysisGate.ForHierarchy(
                    AnalysisPolicyFactory.Create(_appSettings), project, projectDir,
                    _projectAnalysisCache, mode, writeCache, freshness, priority, true);
                var projectCopy = analysis.Project;
                // The Progress object captures the current synchronization context here. Each
                // report is tagged with this pass's ticket for the staleness check in
                // OnProjectRefreshProgress.
                var progress = new Progress<AnalysisProgress>(p => OnProjectRefreshProgress(ticket, p));
                var observer = new AnalysisProgressObserver(ticket, progress);
                // The token goes both to Task.Run and to RunHierarchy. Cancellation either throws
                // OperationCanceledException into the catch below or is seen by the
                // IsCancellationRequested check.
                var result = await Task.Run(() => ProjectAnalysisGate.RunHierarchy(
                    analysis, observer, token), token);
                if (token.IsCancellationRequested)
                {
                    return;
                }

                // A result from an outdated state is not published. For example, if the revision
                // was 7 at start and an edit moved it to 8, the pass is closed as stale, no
                // rebuild happens, and the user is asked to refresh again.
                if (_hierarchyRevision.Current != revisionAtStart
                    || !string.Equals(CurrentProjectId, projectAtStart, StringComparison.Ordinal))
                {
                    _projectRefresh.CompleteRefreshAsStale(ticket);
                    UpdateProjectRefreshIndicator();
                    RequestProjectTreeRender();
                    ShowToolbarStatus("The project changed while it was refreshing - press Refresh again.",
                        seconds: 3.5);
                    return;
                }

                // The rebuild picks up this result through TakePrecomputedHierarchy instead of
                // running the analysis again synchronously.
                _precomputedHierarchy = result;
                RebuildProjectHierarchyTree();
                // The new top-module file path is adopted only when the top-module name is
                // unchanged. Marking the project dirty then shows that the project file has
                // unsaved changes.
                if (!string.Equals(projectCopy.TopModuleFilePath, project.TopModuleFilePath, StringComparison.Ordinal) &&
                    string.Equals(projectCopy.TopModuleName, project.TopModuleName, StringComparison.Ordinal))
                {
                    project.TopModuleFilePath = projectCopy.TopModuleFilePath;
                    project.IsDirty = true;
                    UpdateProjectDirtyIndicators();
                }

                // RebuildProjectHierarchyTree has already marked the tree up to date; this call
                // closes the ticket.
                _projectRefresh.CompleteRefresh(ticket);
                MemoryTelemetry.Log(
                    result.IsProvisional ? "Hierarchy published (warm)" : "Hierarchy published (verified)",
                    _projectAnalysisCache);
                if (result.IsProvisional)
                {
                    // A provisional result is followed by an immediate verify pass.
                    _pendingRefreshPass = ProjectRefreshPass.Verify;
                    // The finally block reads this flag and starts the Verify pass after this
                    // pass's ticket has ended, when TryBeginRefresh can grant a new ticket.
                    _projectRefreshRerunRequested = true;
                }
                else
                {
                    // Only verified results refresh the project-file descriptors.
                    UpdateProjectDescriptorMetadata(result);
                    // Restoring the analysis snapshot and refreshing snapshot-stale files also
                    // happen only for verified results.
                    TryRestoreAnalysisSnapshot(result);
                    RefreshSnapshotStaleFiles();
                }
            }
            catch (OperationCanceledException)
            {
                // Superseded by a project reload or a workspace-policy change.
            }
            catch (Exception ex)
            {
                // Any other failure is logged, reported in the Console and shown in the toolbar;
                // the tree is not marked up to date.
                ReportProjectRefreshFailure(ex);
            }
            finally
            {
                // Cleared here in case the rebuild never took the result, such as after a stale
                // return or an exception, so a later rebuild cannot pick it up.
                _precomputedHierarchy = null;
                // The field is cleared only if it still holds this pass's source; a pass started
                // later may have installed its own.
                if (ReferenceEquals(_projectRefreshCts, cts))
                {
                    _projectRefreshCts = null;
                }

                cts.Dispose();
                // Ends the ticket on paths that called neither CompleteRefresh nor
                // CompleteRefreshAsStale, such as the early return, cancellation or failure.
                _projectRefresh.EndRefreshIfUnfinished(ticket);
                // Progress and the verify flag are reset only once no pass is refreshing, so the
                // header keeps its state while a pass still runs.
                if (!_projectRefresh.IsRefreshing)
                {
                    _projectRefreshProgress = null;
                }

                if (!_projectRefresh.IsRefreshing)
                {
                    _projectRefreshPassIsVerify = false;
                }

                UpdateProjectRefreshIndicator();
                // The flag is read and cleared before restarting, so it cannot carry over into the
                // pass it starts.
                var rerun = _projectRefreshRerunRequested;
                _projectRefreshRerunRequested = false;
                if (rerun && ProjectService.IsProjectOpen)
                {
                    StartProjectRefresh();
                }
                else if (!_projectRefresh.IsRefreshing &&
                    (ToolbarStatusText.Text.StartsWith("Refreshing project...", StringComparison.Ordinal)
                     || ToolbarStatusText.Text.StartsWith("Verifying project...", StringComparison.Ordinal)))
                {
                    ToolbarStatusText.Text = "Ready";
                    ToolbarStatusText.ToolTip = "Ready";
                }
            }
        }

        /// <summary>Flags the section headers with the HDL project's drift, reports an in-progress
        /// refresh in the header, and drives the toolbar refresh button's icon and spin.</summary>
        private void UpdateProjectRefreshIndicator()
        {
            if (ProjectToolbarRefreshIcon == null || ProjectToolbarRefreshBtn == null)
            {
                return; // toolbar not built yet
            }

            // Both states are read once, so the spin, icon colour and tooltip below all reflect
            // the same moment.
            var refreshRequired = ProjectRefreshRequired;
            var refreshing = ProjectRefreshInProgress;
            ApplyProjectRefreshSpin(refreshing);
            // The warning brush marks a required refresh. SetResourceReference keeps the stroke
            // linked to the theme resource, so a theme change recolours the icon.
            ProjectToolbarRefreshIcon.SetResourceReference(System.Windows.Shapes.Path.StrokeProperty,
                refreshRequired ? "ThemeWarningStrongBrush" : "ThemeMutedTextBrush");
            // Refreshing takes precedence over refresh-required; the same text is then set as
            // automation help text for screen readers.
            var tip = refreshing
                ? "Refreshing the project hierarchy."
                : refreshRequired
                ? "The project has changed. Rebuild the project hierarchy to catch up."
                : "Rebuild the project hierarchy";
            ProjectToolbarRefreshBtn.ToolTip = tip;
            System.Windows.Automation.AutomationProperties.SetHelpText(ProjectToolbarRefreshBtn, tip);
            UpdateHierarchySectionHeader();
        }

        private void ApplyProjectRefreshSpin(bool refreshing)
        {
            if (ProjectToolbarRefreshSpin == null)
            {
                return;
            }

            // Passing null to BeginAnimation removes the running animation, and the angle is reset
            // to 0. With ReduceMotion on, the icon never spins.
            if (!refreshing || _appSettings.ReduceMotion)
            {
                ProjectToolbarRefreshSpin.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, null);
                ProjectToolbarRefreshSpin.Angle = 0;
                _projectRefreshSpinRunning = false;
                return;
            }
            // Restarting the animation on every indicator update would snap the icon back to 0
            // degrees, because the animation starts From 0; the flag stops that.
            if (_projectRefreshSpinRunning)
            {
                return;
            }

            _projectRefreshSpinRunning = true;
            // One full turn every 1.4 seconds, repeated until the stop branch above removes it.
            ProjectToolbarRefreshSpin.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty,
                new System.Windows.Media.Animation.DoubleAnimation
                {
                    From = 0,
                    To = 360,
                    Duration = new System.Windows.Duration(TimeSpan.FromMilliseconds(1400)),
                    RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                });
        }

        internal void RebuildProjectHierarchyTree()
        {
            // Any descriptor placeholder is being replaced, so the header stops saying
            // "restoring"; the rows and inactive-file paths are rebuilt from scratch.
            _descriptorPlaceholderActive = false;
            _projectTreeRows.Clear();
            _inactiveDesignFilePaths.Clear();
            // With no open project, the scope index is cleared and the empty tree is rendered and
            // marked up to date.
            if (!ProjectService.IsProjectOpen || ProjectService.ProjectDirectory == null)
            {
                _scopeModuleIndex = null;
                OnIncludeGraphReplaced();
                RenderProjectHierarchyTree();
                _projectRefresh.MarkUpToDate();
                UpdateProjectRefreshIndicator();
                return;
            }

            var projectDir = ProjectService.ProjectDirectory;
            RtlProjectHierarchyResult hierarchy;
            try
            {
                // Consume the precomputed hierarchy, or compute one synchronously.
                var precomputed = TakePrecomputedHierarchy();
                // Without a precomputed result, the full analysis runs on the calling thread with
                // no progress observer and a token that cannot be cancelled.
                hierarchy = precomputed ?? ProjectAnalysisGate.RunHierarchy(
                    ProjectAnalysisGate.ForHierarchy(
                        AnalysisPolicyFactory.Create(_appSettings),
                        ProjectService.Project!,
                        projectDir!,
                        _projectAnalysisCache,
                        RtlProjectIndexMode.Full),
                    null,
                    default);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is passed on, not reported as a failure.
                throw;
            }
            catch (Exception ex)
            {
                // The rows were cleared above, so the rendered tree is empty, as the failure
                // message says. The tree is not marked up to date, so it still needs refreshing.
                RenderProjectHierarchyTree();
                ReportProjectRefreshFailure(ex);
                return;
            }
            // The structural snapshot records the current revision and the resolved analysis
            // scope; the with-expression copies IsProvisional from the result onto it.
            TryAdoptHierarchySnapshot(ProjectHierarchySnapshot.Structural(
                _hierarchyRevision.Current,
                hierarchy.Root,
                hierarchy.ModuleIndex,
                RtlProjectAnalysisScope.Resolve(AnalysisPolicyFactory.Create(_appSettings),
                    ProjectService.Project!, projectDir!, hierarchy.ModuleIndex, hierarchy.IsProvisional)) with
            { IsProvisional = hierarchy.IsProvisional });
            // The module index is stored before OnIncludeGraphReplaced runs, so that handler can
            // use the new index.
            _scopeModuleIndex = hierarchy.ModuleIndex;
            OnIncludeGraphReplaced();
            // Copying into a new list lets the membership checks be appended without changing the
            // result's own diagnostics. Suppression is applied before classification.
            var hierarchyDiagnostics = new List<HdlSyntaxError>(hierarchy.Diagnostics);
            // Project checks that read the co-compiled set (not per-document).
            hierarchyDiagnostics.AddRange(RtlProjectLintAnalyzer.AnalyzeProjectMembership(
                hierarchy.ModuleIndex, ProjectService.Project!, projectDir!));
            UpdateProjectWarningIndicator(RtlProjectWarningClassifier.Classify(
                ApplyProjectWarningSuppression(hierarchyDiagnostics)));
            ReportStaleModulePreferences(hierarchy.ModuleIndex);
            ReportUninstantiatedIpComponents(hierarchy.ModuleIndex);
            // Called before the IsMissing scan below reads the project's files.
            ProjectService.RefreshFileAvailability();

            // Track paths already emitted as missing file nodes in the hierarchy tree so the three
            // groups (Test Files, Supported Files, Not in Active Design) and the hierarchy section are all mutually exclusive.
            var missingProjectFiles = ProjectService.Project.RtlFiles.Where(f => f.IsMissing).ToList();
            var missingResolvedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var missingFileNodes = new List<RtlProjectHierarchyNode>(missingProjectFiles.Count);
            foreach (var file in missingProjectFiles)
            {
                string missingPath;
                // If resolution returns null or throws, the raw FilePath is used, so a file with a
                // bad path still appears as a missing-file row.
                try { missingPath = ProjectService.ResolveFilePath(file) ?? file.FilePath; }
                catch { missingPath = file.FilePath; }
                // The set ignores case, so two paths that differ only in case count as one missing
                // path when the file sections are filtered.
                missingResolvedPaths.Add(missingPath);
                missingFileNodes.Add(new RtlProjectHierarchyNode { FilePath = missingPath, IsMissingFile = true });
            }

            var activeDesign = RtlActiveDesignAnalyzer.Classify(
                ProjectService.Project!, ProjectService.ProjectDirectory!, hierarchy.ModuleIndex);
            // Missing files are left out of the classified file sections.
            var inactiveFiles = EmitClassifiedFileSections(activeDesign, missingResolvedPaths);
            // Paths are kept in the order the classifier returned them, with missing files already
            // removed.
            _inactiveDesignFilePaths.AddRange(inactiveFiles.Select(f => f.FilePath));

            // Modules and IP references the module index couldn't resolve,
            // grouped by module name.
            var unresolvedModuleGroups = RtlProjectModuleIndexBuilder.CollectUnresolvedModuleReferences(hierarchy.ModuleIndex);
            var ipReferenceGroups = RtlProjectModuleIndexBuilder.CollectIpComponentReferences(hierarchy.ModuleIndex);
            // Four flags: the project has files, a top-module name is set, a hierarchy root was
            // found, and at least one file is analyzable HDL.
            var context = new ProjectPanelEmptyContext(
                ProjectService.Project!.RtlFiles.Count > 0,
                !string.IsNullOrEmpty(ProjectService.Project!.TopModuleName),
                hierarchy.Root != null,
                RtlProjectFilePolicy.CountAnalyzableHdlFiles(ProjectService.Project!.RtlFiles) > 0);
            // The hierarchy header takes its node count, status word and description from the
            // adopted snapshot, plus a chip naming the top module.
            if (EmitSectionHeader(ProjectPanelSection.Hierarchy,
                    CountHierarchyNodes(hierarchy.Root),
                    _hierarchySnapshot.HeaderStatusWord, _hierarchySnapshot.DescribeState,
                    true, TopModuleChipText(ProjectService.Project!.TopModuleName), !context.TopModuleResolved))
            {
                // The tree root row wraps the whole hierarchy.
                _projectTreeRows.Add(ProjectTreeRow.ForNode(hierarchy.Root, isTopModule: true, section: ProjectPanelSection.Hierarchy));
            }

            EmitIncludeDirectoryRows();

            // Disconnected modules that are defined only in library files.
            var disconnectedModules = RtlProjectModuleIndexBuilder.FindDisconnectedModules(
                ProjectService.Project, hierarchy.ModuleIndex, ProjectService.ProjectDirectory);
            var libraryOnlyPaths = RtlProjectModuleIndexBuilder.LibraryOnlyFilePaths(ProjectService.Project, ProjectService.ProjectDirectory!);
            foreach (var module in disconnectedModules)
            {
                if (libraryOnlyPaths.Contains(module.FilePath))
                {
                    var disconnectedNode = new RtlProjectHierarchyNode
                    {
                        ModuleName = module.Name,
                        FilePath = module.FilePath,
                        Line = module.Line,
                        Column = module.Column,
                        IsDisconnected = true,
                        IsLibraryOnly = true,
                    };
                    // All definitions of the module are attached. When there are several, the node
                    // also records whether the selection was explicit and the reason the builder
                    // gives for it.
                    if (hierarchy.ModuleIndex.DefinitionsByName.TryGetValue(module.Name, out var definitions))
                    {
                        disconnectedNode.AllDefinitions = definitions;
                        if (definitions.Count > 1)
                        {
                            disconnectedNode.SelectionWasExplicit =
                                hierarchy.ModuleIndex.ExplicitlySelectedModules.Contains(module.Name);
                            disconnectedNode.SelectionReason = RtlProjectHierarchyBuilder.SelectionReasonFor(
                                disconnectedNode.SelectionWasExplicit);
                        }
                    }

                    _projectTreeRows.Add(ProjectTreeRow.ForNode(disconnectedNode, false, ProjectPanelSection.LibraryOnly));
                }
            }

            // Missing-file rows are added only when the section header is emitted; otherwise the
            // section and its rows are left out.
            if (EmitSectionHeader(ProjectPanelSection.MissingFiles, missingFileNodes.Count))
            {
                foreach (var missing in missingFileNodes)
                {
                    _projectTreeRows.Add(ProjectTreeRow.ForNode(missing, false, ProjectPanelSection.MissingFiles));
                }
            }

            if (EmitSectionHeader(ProjectPanelSection.IpComponents, ipReferenceGroups.Count))
            {
                // One group node per module name, with one child per reference; the group's count
                // is the number of references.
                foreach (var group in ipReferenceGroups)
                {
                    var groupNode = new RtlProjectHierarchyNode
                    {
                        ModuleName = group.ModuleName,
                        IsIpComponentGroup = true,
                        UnresolvedReferenceCount = group.References.Count,
                        Classification = RtlModuleClassification.IpComponent,
                    };
                    foreach (var reference in group.References)
                    {
                        groupNode.Children.Add(new RtlProjectHierarchyNode
                        {
                            ModuleName = group.ModuleName,
                            InstanceName = reference.DisplayName,
                            IsIpComponentReference = true,
                            Classification = RtlModuleClassification.IpComponent,
                            InstanceFilePath = reference.FilePath,
                            InstanceLine = reference.TypeLine > 0 ? reference.TypeLine : reference.Line,
                            InstanceColumn = reference.TypeLine > 0 ? reference.TypeColumn : reference.Column
                        });
                    }
                    _projectTreeRows.Add(ProjectTreeRow.ForNode(groupNode, false, ProjectPanelSection.IpComponents));
                }
            }

            if (EmitSectionHeader(ProjectPanelSection.ModulesNotFound, unresolvedModuleGroups.Count))
            {
                // Same shape as the IP groups, but for modules the index could not resolve.
                foreach (var group in unresolvedModuleGroups)
                {
                    var groupNode = new RtlProjectHierarchyNode
                    {
                        ModuleName = group.ModuleName,
                        IsUnresolvedModuleGroup = true,
                        UnresolvedReferenceCount = group.References.Count,
                        Classification = RtlModuleClassification.Unresolved,
                    };
                    foreach (var reference in group.References)
                    {
                        groupNode.Children.Add(new RtlProjectHierarchyNode
                        {
                            ModuleName = group.ModuleName,
                            InstanceName = reference.DisplayName,
                            IsUnresolvedReference = true,
                            Classification = RtlModuleClassification.Unresolved,
                            InstanceFilePath = reference.FilePath,
                            InstanceLine = reference.TypeLine > 0 ? reference.TypeLine : reference.Line,
                            InstanceColumn = reference.TypeLine > 0 ? reference.TypeColumn : reference.Column,
                        });
                    }
                    _projectTreeRows.Add(ProjectTreeRow.ForNode(groupNode, false, ProjectPanelSection.ModulesNotFound));
                }
            }

            // Without a hierarchy root, the hierarchy section shows the
            // empty state that matches the project's top-module situation.
            if (hierarchy.Root == null)
            {
                // The empty-state row is added only when TopModuleState returns a state for this
                // context.
                if (ProjectPanelEmptyStates.TopModuleState(context) is { } emptyState)
                {
                    _projectTreeRows.Add(ProjectTreeRow.Empty(ProjectPanelSection.Hierarchy, emptyState));
                }
            }

            // Rows were appended in build order; sorting puts them into the panel's section order,
            // so the order of emission above does not affect display.
            SortProjectTreeRowsIntoSectionOrder();

            var hasNotInScope = inactiveFiles.Count > 0;
            // Status checks run in order: no root (no files, then no top name, then top not
            // found), then missing files, then unresolved or circular modules, then files outside
            // the active design. For example, a resolved root with missing files and unresolved
            // modules reports missing files.
            ShowToolbarStatus(hierarchy.Root == null
                    ? !context.ProjectHasFiles
                        ? "Project hierarchy refreshed - project has no files."
                        : !context.HasTopModuleName
                            ? "Project hierarchy refreshed - no top module selected."
                            : "Project hierarchy refreshed - top module not found."
                    : missingFileNodes.Count > 0
                        ? "Project hierarchy refreshed - has missing files."
                    : unresolvedModuleGroups.Count > 0 || HasUnresolvedOrCircular(hierarchy.Root)
                            ? "Project hierarchy refreshed - has unresolved modules."
                            : hasNotInScope
                                ? "Project hierarchy refreshed - has files not in the active design."
                                : "Project hierarchy refreshed.",
                seconds: 3.5);
            RenderProjectHierarchyTree();
            // Marked up to date only after a successful render.
            _projectRefresh.MarkUpToDate();
            UpdateProjectRefreshIndicator();
        }

        private void ReportProjectRefreshFailure(Exception ex)
        {
            // The exception goes to the log, and only its message goes to the Console.
            AppLog.Logger.Error("Project",
                $"Reconstructing the project hierarchy for '{ProjectService.ProjectFilePath}' failed.", ex);
            var description = $"Project refresh failed: {ex.Message} " +
                "The project still needs refreshing - the tree is empty until a refresh succeeds.";
            AddConsoleMessage(description,
                ConsoleMessageType.Error, ConsoleSource.Project, ConsoleCategory.Validation);
            ShowToolbarStatus("Project refresh failed - see the Console.", seconds: 3.5);
            UpdateProjectRefreshIndicator();
        }

        /// <summary>Shows the hierarchy section as refreshing, followed by the
        /// file rows already known from the project file's descriptors.</summary>
        private void ShowRefreshingPlaceholder()
        {
            // Placeholder layout: a hierarchy header without a count and with refresh status text,
            // a "refreshing" empty row, then rows from the project file's descriptors, all sorted
            // into section order.
            _projectTreeRows.Clear();
            _inactiveDesignFilePaths.Clear();
            _projectTreeRows.Add(ProjectTreeRow.SectionHeader(ProjectPanelSection.Hierarchy, 0,
                ProjectPanelAccessibility.SectionName(ProjectPanelSection.Hierarchy, true, 0),
                isExpanded: true, showCount: false,
                statusText: RefreshingHeaderWord, statusDescription: RefreshingHeaderDescription));
            _projectTreeRows.Add(ProjectTreeRow.Empty(ProjectPanelSection.Hierarchy,
                ProjectPanelEmptyStates.Refreshing));
            EmitDescriptorPlaceholderRows();
            SortProjectTreeRowsIntoSectionOrder();
            RenderProjectHierarchyTree();
        }

        /// <summary>Emits a header for a section unless it is empty and policy hides empty sections; folded by default only when empty.</summary>
        private bool EmitSectionHeader(ProjectPanelSection section, int itemCount,
            string? statusText = null, string? statusDescription = null,
            bool showCount = true, string? topModuleText = null, bool isTopModuleUnresolved = false)
        {
            // Returns false when nothing was added, so callers skip that section's rows.
            if (itemCount == 0 && !ProjectPanelSectionCatalog.ShowWhenEmpty(section))
            {
                return false;
            }

            // Example: a section that is collapsed by default opens when it has 3 items and stays
            // closed with 0. A remembered user choice overrides both.
            var isExpanded = ProjectPanelSectionCatalog.DefaultExpanded(section) || itemCount > 0;
            if (_projectSectionExpansion.TryGetValue(section, out var remembered))
            {
                isExpanded = remembered;
            }

            // The accessible name is built from the final expansion state and count.
            _projectTreeRows.Add(ProjectTreeRow.SectionHeader(section, itemCount,
                ProjectPanelAccessibility.SectionName(section, isExpanded, itemCount), isExpanded,
                showCount, statusText, statusDescription, topModuleText, isTopModuleUnresolved));
            return true;
        }

        /// <summary>
        /// Emits the Project Files groups: every active design member
        /// carries its badged section; Not in Active Design is the quiet
        /// remainder. Returns that remainder (design-file order) for the
        /// toolbar status.
        /// </summary>
        private List<RtlInactiveDesignFile> EmitClassifiedFileSections(
            RtlActiveDesignResult activeDesign, IReadOnlySet<string> missingResolvedPaths)
        {
            // Paths already listed as missing are removed from all three groups, matched
            // case-insensitively through the caller's set.
            var inactiveFiles = activeDesign.InactiveFiles.Where(f => !missingResolvedPaths.Contains(f.FilePath)).ToList();
            var testFileNodes = activeDesign.TestFiles.Where(f => !missingResolvedPaths.Contains(f.FilePath)).ToList();
            var supportedFileNodes = activeDesign.SupportedFiles.Where(f => !missingResolvedPaths.Contains(f.FilePath)).ToList();

            // These three sections leave out files already listed as missing.
            EmitFileSection(ProjectPanelSection.TestFiles, testFileNodes,
                file => new RtlProjectHierarchyNode { FilePath = file.FilePath, ModuleName = file.ModuleNames.Count > 0 ? file.ModuleNames[0] : "", IsTestFile = true });

            // Files marked as supported may also be offered for conversion into test files; the
            // others are support files by role only.
            EmitFileSection(ProjectPanelSection.SupportedFiles, supportedFileNodes,
                file => file.IsMarkedSupported
                    ? new RtlProjectHierarchyNode
                      {
                          FilePath = file.FilePath,
                          ModuleName = file.ModuleNames.Count > 0 ? file.ModuleNames[0] : "",
                          IsSupportedFile = true,
                          SupportedCanBecomeTestFile = file.CanBecomeTestFile
                      }
                    : new RtlProjectHierarchyNode { FilePath = file.FilePath, ModuleName = file.ModuleNames.Count > 0 ? file.ModuleNames[0] : "", IsSupportFileByRole = true });

            EmitFileSection(ProjectPanelSection.NotInActiveDesign, inactiveFiles,
                file => new RtlProjectHierarchyNode { FilePath = file.FilePath, ModuleName = file.ModuleNames.Count > 0 ? file.ModuleNames[0] : "", IsInactiveDesign = true });

            // The filtered list is returned, so missing files do not count toward the toolbar's
            // not-in-active-design status.
            return inactiveFiles;
        }
    }
}
