/*
 * Manages the open project's lifecycle in the main window: restoring the last project at startup,
 * reloading it from disk, clearing project-bound caches and analysis state when it is replaced,
 * and keeping the project panel header and buttons in step. Restore and reload both go through
 * OpenProjectChecked, report any path migration, clear the analysis cache and semantic indexes,
 * reset the refresh state and then redraw the panel. It also streams partial project-check
 * diagnostics into the Problems lists, coalescing flushes onto the dispatcher and restoring the
 * earlier diagnostics when a current run is cancelled. Descriptor rows let a restored project list
 * its files before the hierarchy is rebuilt, and descriptor metadata is saved back after a
 * verified build.
 */
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Rendering;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Automation;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Windows.Media.Animation;
using TalnoLor;
using TalnoLor.Analysis;
using TalnoLor.ConsoleModel;
using TalnoLor.Diagnostics;
using TalnoLor.Logging;
using TalnoLor.Project;
using TalnoLor.WorkspaceCache;

namespace TalnoLor
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        // Per-tab listbox lookup. Each Problems tab has its own listbox;
        // this finds the one matching _problemsState.ActiveTab.
        internal ListBox CurrentProblemsListBox()
        {
            // Any tab value not matched here falls back to the All list box.
            return _problemsState.ActiveTab switch
            {
                ProblemsTab.Errors => ProblemsErrorsListBox,
                ProblemsTab.Warnings => ProblemsWarningsListBox,
                ProblemsTab.Info => ProblemsInfoListBox,
                ProblemsTab.Ignored => ProblemsIgnoredListBox,
                _ => ProblemsAllListBox,
            };
        }

        // Per-tab placeholder TextBlock. Mirrors CurrentProblemsListBox.
        private TextBlock CurrentProblemsPlaceholder()
        {
            // The mapping must stay in step with CurrentProblemsListBox so that a tab's list and
            // its placeholder belong together.
            return _problemsState.ActiveTab switch
            {
                ProblemsTab.Errors => ProblemsErrorsPlaceholder,
                ProblemsTab.Warnings => ProblemsWarningsPlaceholder,
                ProblemsTab.Info => ProblemsInfoPlaceholder,
                ProblemsTab.Ignored => ProblemsIgnoredPlaceholder,
                _ => ProblemsAllPlaceholder,
            };
        }

        /// <summary>
        /// Yields the five Problems list boxes lazily in a fixed order, All first, so the fields
        /// are read only when the sequence is enumerated.
        /// </summary>
        private IEnumerable<ListBox> AllProblemsListBoxes()
        {
            yield return ProblemsAllListBox;
            yield return ProblemsErrorsListBox;
            yield return ProblemsWarningsListBox;
            yield return ProblemsInfoListBox;
            yield return ProblemsIgnoredListBox;
        }

        /// <summary>
        /// Uses the same order as AllProblemsListBoxes, so the nth placeholder belongs to the nth
        /// list box.
        /// </summary>
        private IEnumerable<TextBlock> AllProblemsPlaceholders()
        {
            yield return ProblemsAllPlaceholder;
            yield return ProblemsErrorsPlaceholder;
            yield return ProblemsWarningsPlaceholder;
            yield return ProblemsInfoPlaceholder;
            yield return ProblemsIgnoredPlaceholder;
        }

        /// <summary>
        /// Depth-first search for the first visual descendant of type T; the root itself is never
        /// tested and a null root gives null. Each child is tested, then its whole subtree is
        /// searched before the next sibling. For example, if the root has children A and then C, A
        /// contains a T named B, and C is itself a T, the result is B.
        /// </summary>
        internal static T? FindDescendant<T>(DependencyObject? root) where T : DependencyObject
        {
            if (root == null)
            {
                return null;
            }
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                if (child is T direct)
                {
                    return direct;
                }

                T? nested = FindDescendant<T>(child);
                if (nested != null)
                {
                    return nested;
                }
            }
            return null;
        }

        /// <summary>
        /// Walks upward through ParentOf until it yields null, starting with the source itself, so
        /// a source that is already a T is returned as is.
        /// </summary>
        internal static T? FindAncestor<T>(DependencyObject? source) where T : DependencyObject
        {
            for (DependencyObject? current = source; current != null; current = ParentOf(current))
            {
                if (current is T typed)
                {
                    return typed;
                }
            }
            return null;
        }

        /// <summary>
        /// When no project is open, the workspace cache counts as on.
        /// </summary>
        internal bool EffectiveUseWorkspaceCache =>
            ProjectService.Project?.UseWorkspaceCache ?? true;

        /// <summary>
        /// Nothing is logged when AnyChange is false. The property pattern matches only a non-null
        /// PersistResult with Succeeded false, so a missing result takes the success branch. The
        /// noun follows the count: 1 gives "path", while 0 or 3 give "paths".
        /// </summary>
        private void ReportProjectPathMigration(ProjectPathMigrationReport report)
        {
            if (!report.AnyChange)
            {
                return;
            }

            // The noun follows the count: 1 gives "path", while 0 or 3 give "paths".
            string noun = report.Count == 1 ? "path" : "paths";
            var persistResult = report.PersistResult;
            if (persistResult is { Succeeded: false })
            {
                AppLog.Logger.Warning(
                    "Project",
                    $"Canonicalized {report.Count} stored project {noun} in memory, but the rewrite " +
                    $"could not be saved to '{ProjectService.ProjectFilePath}' ({persistResult.Outcome}). " +
                    persistResult.Detail,
                    persistResult.Error);
                AddConsoleMessage(
                    $"Updated {report.Count} stored file {noun} for this session so RTLStation can read " +
                    "them again, but the project file could not be rewritten. The update will be retried the " +
                    "next time this project is opened or saved.",
                    ConsoleMessageType.Warning,
                    ConsoleSource.Project,
                    ConsoleCategory.Persistence);
                return;
            }

            AppLog.Logger.Information(
                "Project",
                $"Canonicalized {report.Count} stored project {noun} in '{ProjectService.ProjectFilePath}'.");
            AddConsoleMessage(
                $"Updated {report.Count} stored file {noun} in this project so RTLStation can read " +
                "them again. Files outside the project folder are now recorded as full paths.",
                ConsoleMessageType.Info,
                ConsoleSource.Project,
                ConsoleCategory.Persistence);
        }

        /// <summary>
        /// Startup restore. The panel is hidden when no path is saved, when the file is gone or
        /// when the open fails. The folder import is cancelled only after the file is known to
        /// exist.
        /// </summary>
        internal void RestoreLastProject()
        {
            string? lastProject = _appSettings.LastOpenedProjectFile;
            if (lastProject == null)
            {
                EnsureProjectPanelHiddenWithoutProject();
                return;
            }

            if (!System.IO.File.Exists(lastProject))
            {
                AppLog.Logger.Warning("Project", $"Last opened project '{lastProject}' no longer exists.");
                AddConsoleMessage(
                    $"Session restore: the last opened project no longer exists at '{lastProject}'.",
                    ConsoleMessageType.Warning,
                    ConsoleSource.Project,
                    ConsoleCategory.Persistence);
                EnsureProjectPanelHiddenWithoutProject();
                return;
            }
            // A cold-start restore supersedes any still-draining background import.
            _folderImportCoordinator.Cancel();

            // Taken before the open so the reset receives the id as it stood before the new
            // project loaded.
            string? outgoingProjectId = CurrentProjectId;
            ProjectLoadResult result = ProjectService.OpenProjectChecked(
                lastProject,
                out ProjectPathMigrationReport migration);
            if (!result.Succeeded)
            {
                AppLog.Logger.Warning("Project", $"Could not restore last project '{lastProject}' ({result.Status}).", result.Exception);
                AddConsoleMessage(
                    "Could not restore last project: " + result.UserMessage,
                    ConsoleMessageType.Warning,
                    ConsoleSource.Project,
                    ConsoleCategory.Persistence);
                EnsureProjectPanelHiddenWithoutProject();
                return;
            }

            // Migration is reported only after a successful open. The panel refresh comes last so
            // it draws from the cleared, project-bound state.
            ReportProjectPathMigration(migration);
            _projectAnalysisCache.Clear();
            ClearProjectSemanticIndexes();
            ResetProjectBoundState(outgoingProjectId);
            OnLeftWorkspaceContextChanged();
            _projectRefresh.ResetForProjectChange();
            RefreshProjectPanelUI();
        }

        // Everything tied to the project that was just replaced. The cache store is recreated rather than
        // swapped underneath a handle that may still be reading it.
        private void ResetProjectBoundState(string? outgoingProjectId)
        {
            // The in-flight project request is cancelled first, so its results no longer pass
            // IsProjectRequestCurrent while the stores below are being cleared.
            _analysisCoordinator.CancelProjectRequest();
            _analysisCoordinator.ForgetTarget(AnalysisScope.ActiveProject, Guid.Empty);
            // A null or empty outgoing id, as for the first project after startup, leaves the
            // inspector untouched.
            if (!string.IsNullOrEmpty(outgoingProjectId))
            {
                ClearInspectorForProject(outgoingProjectId);
            }
            CancelProjectRefreshWork();
            Diagnostics.MemoryTelemetry.Log(
                "Project state reset (peak working set " + Diagnostics.MemorySnapshot.Mb(Diagnostics.MemoryTelemetry.PeakWorkingSetBytes) + ")",
                _projectAnalysisCache,
                null);
            _projectCheckDiagnostics.Clear();
            // The generation is bumped so anything keyed on the previous generation sees the
            // diagnostics set as changed.
            _projectDiagnosticsGeneration++;
            _projectCheckStructureByFile.Clear();
            ClearProjectSemanticIndexes();
            _projectAnalysisCache.Clear();
            // Null when no .rtlstation path is available; never fabricate a global cache location.
            _workspaceCache = ProjectService.ProjectFilePath is { Length: > 0 } resetProjectFile
                ? new WorkspaceCacheStore(resetProjectFile)
                : null;
            OpenAnalysisSnapshotRepository();
            _scopeModuleIndex = null;
            InvalidateProjectHierarchy();
            // Built after InvalidateProjectHierarchy, so the empty snapshot carries the revision
            // as it stands after invalidation.
            _hierarchySnapshot = ProjectHierarchySnapshot.None(_hierarchyRevision.Current);
        }

        /// <summary>
        /// This method only ever hides the panel, and it leaves the panel alone while a project is
        /// open.
        /// </summary>
        private void EnsureProjectPanelHiddenWithoutProject()
        {
            if (ProjectService.IsProjectOpen)
            {
                return;
            }

            SetProjectPanelVisible(false);
        }

        internal void RefreshProjectPanelUI()
        {
            RefreshLeftWorkspaceLayout();
            UpdateProjectDirtyIndicators();
            ResetProjectSearchIfProjectChanged();
            // The warning summary starts at None until a new check reports one.
            UpdateProjectWarningIndicator(RtlProjectWarningSummary.None);
            RebuildProjectHierarchyTreeOrDefer();
            SyncProjectMemberWatches();
        }

        /// <summary>
        /// A stored height above 10 wins. Otherwise the height is half of what the split grid has
        /// left after the splitter row; for example, a 410 grid with a 10 splitter gives 200.
        /// </summary>
        private double GetProjectPanelOpenHeight()
        {
            double? stored = _appSettings.ProjectPanelHeight;
            if (stored.HasValue && stored.Value > 10.0) return stored.Value;
            double available = FolderProjectSplitGrid.ActualHeight;
            if (available <= 40) return ToolbarAnimationDurationMs;
            return (available - ProjectPanelSplitterRow.ActualHeight) / 2.0;
        }

        /// <summary>
        /// Stores the live height on every drag step. Heights of 10 or less are not stored,
        /// matching the threshold that GetProjectPanelOpenHeight uses when reading it back.
        /// </summary>
        private void ProjectPanelSplitter_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            double height = ProjectPanelRow.ActualHeight;
            if (height > 10.0)
            {
                _appSettings.ProjectPanelHeight = height;
            }
        }

        internal void UpdateProjectDirtyIndicators()
        {
            bool open = ProjectService.IsProjectOpen;
            // Project is dereferenced only once IsProjectOpen is true; dirty is false whenever no
            // project is open.
            bool dirty = open && ProjectService.Project!.IsDirty;
            // For example, an open dirty project named Core shows "Project: Core *", and with no
            // project open the header reads just "Project".
            ProjectPanelHeader.Text = open
                ? "Project: " + ProjectService.ProjectDisplayName + (dirty ? " *" : "")
                : "Project";
            ProjectOpenIndicator.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            AutomationProperties.SetName(ProjectMenuItem, open ? "Project, project open" : "Project");
            // Save is enabled only when the project is dirty, while the remaining buttons follow
            // whether a project is open.
            ProjectSaveHeaderBtn.IsEnabled = dirty;
            RefreshAnalysisSurface();
            ProjectAddFileHeaderBtn.IsEnabled = open;
            ProjectToolbarRefreshBtn.IsEnabled = open;
            ProjectCloseHeaderBtn.IsEnabled = open;
            ProjectSearchToggleBtn.IsEnabled = open;
            ProjectFilesHeaderBtn.IsEnabled = open;
            UpdateProjectRefreshIndicator();
        }

        /// <summary>
        /// A change triggers a refresh only when the file is a project member or matters to the
        /// include graph; any other file is ignored.
        /// </summary>
        internal void RefreshProjectHierarchyIfMember(string filePath)
        {
            if (!ProjectService.IsProjectOpen)
            {
                return;
            }

            bool member = IsFileInProject(filePath);
            if (!member && !IsIncludeGraphRelevant(filePath))
            {
                return;
            }

            OnProjectContentChanged();
        }

        /// <summary>
        /// Returns true when closing may proceed. Cancel blocks the close and No discards the
        /// changes. Yes returns whatever ReportProjectMutation reports for the save.
        /// </summary>
        internal bool ConfirmCloseDirtyProjectIfNeeded()
        {
            if (!ProjectService.IsProjectOpen || !ProjectService.Project!.IsDirty)
            {
                return true;
            }

            MessageBoxResult result = RtlMessageBox.Show(
                "Save changes to project '" + ProjectService.ProjectDisplayName + "' before closing?",
                "Unsaved Project Changes",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Cancel)
            {
                return false;
            }

            if (result == MessageBoxResult.Yes)
            {
                return ReportProjectMutation(ProjectService.SaveProject());
            }

            return true;
        }

        /// <summary>
        /// Created on first access and cached in the field; its callback writes messages to the
        /// Project log.
        /// </summary>
        internal IProjectConflictPrompt ProjectConflictPrompt =>
            _projectConflictPrompt ??= new WpfProjectConflictPrompt(
                this,
                message => AppLog.Logger.Information("Project", message));

        /// <summary>
        /// Routes ProjectService's interactive conflict prompts through this window.
        /// </summary>
        internal void InstallProjectConflictPrompt() =>
            ProjectService.InteractiveConflictPrompt = ProjectConflictPrompt;

        // Explicit command: re-read the open project from its .rtlstation file, discarding unsaved
        // in-memory changes. Rebuilds the project tree and drops the per-file analysis memo so nothing
        // classified off the replaced project survives.
        internal void ReloadProjectFromDisk()
        {
            // This is a no-op when the project has no file path. The method leaves the folder
            // import, the analysis coordinator and the workspace cache store untouched. After
            // clearing, it re-parses structure with TriggerStructureParse.
            string? path = ProjectService.ProjectFilePath;
            if (path == null)
            {
                return;
            }

            ProjectLoadResult result = ProjectService.OpenProjectChecked(
                path,
                out ProjectPathMigrationReport migration);
            if (!result.Succeeded)
            {
                // The current project stays open as it was; surface why instead of closing.
                AppLog.Logger.Error("Project", $"Could not reload '{path}' ({result.Status}).", result.Exception);
                RtlMessageBox.Show(this,
                    $"'{System.IO.Path.GetFileName(path)}' could not be reloaded.\n\n{result.UserMessage}\n\n" +
                    "The project is still open with your current changes.",
                    "Reload Project", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            ReportProjectPathMigration(migration);
            // The hierarchy and diagnostic stores are cleared before RefreshProjectPanelUI and
            // UpdateProblemsPanel, so the rebuilt tree and the Problems lists start empty rather
            // than showing entries from the replaced project.
            InvalidateProjectHierarchy();
            _projectAnalysisCache?.Clear();
            ClearProjectSemanticIndexes();
            _projectCheckDiagnostics.Clear();
            _projectDiagnosticsGeneration++;
            _projectCheckStructureByFile.Clear();
            _projectRefresh.ResetForProjectChange();
            RefreshProjectPanelUI();
            UpdateProblemsPanel();
            TriggerStructureParse();
            AddConsoleMessage(
                "Reloaded '" + ProjectService.ProjectDisplayName + "' from disk.",
                ConsoleMessageType.Info,
                ConsoleSource.Project,
                ConsoleCategory.Persistence);
        }

        /// <summary>
        /// Rows that already describe the project before any index record has been read or a check has
        /// run, so a restored project draws its rows immediately from the project file's last verified
        /// metadata.
        /// </summary>
        private void EmitDescriptorPlaceholderRows()
        {
            // The flag is cleared first, so every early return leaves it false; it becomes true
            // only after rows have been added.
            _descriptorPlaceholderActive = false;
            if (!ProjectService.IsProjectOpen || ProjectService.Project is not { } project)
            {
                return;
            }

            var timer = Stopwatch.StartNew();
            // When the project yields no rows, nothing is emitted and the flag stays false.
            var rows = ProjectDescriptorPlaceholder.Rows(project, ProjectService.ProjectDirectory);
            if (rows.Count == 0)
            {
                return;
            }

            // Sections are emitted in this fixed order. Each one is a header carrying its row
            // count, followed by its rows. A section with no rows gets no header, and rows in any
            // section other than these three and Hierarchy are not added.
            foreach (ProjectPanelSection section in new[]
                { ProjectPanelSection.TestFiles, ProjectPanelSection.SupportedFiles, ProjectPanelSection.NotInActiveDesign })
            {
                var bucket = rows.Where(r => r.Section == section).ToList();
                if (bucket.Count == 0)
                {
                    continue;
                }

                _projectTreeRows.Add(ProjectTreeRow.SectionHeader(
                    section,
                    bucket.Count,
                    ProjectPanelAccessibility.SectionName(section, true, bucket.Count),
                    true,
                    true,
                    "restoring",
                    "Files are listed from the project file's last verified metadata while the hierarchy is rebuilt.",
                    null));
                foreach (ProjectDescriptorPlaceholder.Row row in bucket)
                {
                    _projectTreeRows.Add(ProjectTreeRow.ForNode(row.Node, false, row.Section));
                }
            }

            // Hierarchy rows are listed now so the hierarchy never sits visibly empty while it is rebuilt.
            foreach (ProjectDescriptorPlaceholder.Row row in rows.Where(r => r.Section == ProjectPanelSection.Hierarchy))
            {
                // Hierarchy rows are added after the three sections and get no header of their
                // own.
                _projectTreeRows.Add(ProjectTreeRow.ForNode(row.Node, false, ProjectPanelSection.Hierarchy));
            }

            _descriptorPlaceholderActive = true;
            AppLog.Logger.Information(
                "Project",
                $"Descriptor rows shown: {rows.Count} file(s), {ProjectDescriptorPlaceholder.ClassifiedCount(project)} classified, {timer.ElapsedMilliseconds} ms, before any index record was read.");
        }
        /// <summary>
        /// Stamps the files of the project with their class and a content fingerprint, so the next project
        /// open can classify locally. Skipped for provisional hierarchy results. Writing the updates is a
        /// normal project mutation rather than a write of its own.
        /// </summary>
        private void UpdateProjectDescriptorMetadata(RtlProjectHierarchyResult built)
        {
            // Provisional results, a closed project and a missing project directory all return
            // before any work. They also skip the dirty-indicator update at the end.
            if (built.IsProvisional)
            {
                return;
            }
            if (!ProjectService.IsProjectOpen || ProjectService.Project is not { } project ||
                ProjectService.ProjectDirectory is not { } resolveDirectory)
            {
                return;
            }

            RtlActiveDesignResult descriptor;
            try
            {
                // A classification failure is logged and the metadata is left as it was.
                descriptor = RtlActiveDesignAnalyzer.Classify(project, resolveDirectory, built.ModuleIndex);
            }
            catch (Exception ex)
            {
                AppLog.Logger.Warning("Project", "Descriptor metadata not updated: the classification failed.", ex);
                return;
            }

            var cacheStore = _workspaceCache;
            var computed = ProjectDescriptorMetadata.Compute(
                project,
                resolveDirectory,
                built.ModuleIndex,
                descriptor,
                cacheStore is null ? null : new Func<string, string>(cacheStore.ManifestFingerprintFor));
            // Dry run on a clone: when Apply returns false there is nothing to change, so no
            // mutation is recorded and the project is not marked dirty.
            if (!ProjectDescriptorMetadata.Apply(RtlProjectFileStore.Clone(project), computed))
            {
                return;
            }

            // The same computed updates are then applied through Mutate, so they follow the normal
            // mutation path.
            ProjectMutationResult result = ProjectService.Mutate(
                "Update project metadata",
                candidate => ProjectDescriptorMetadata.Apply(candidate, computed));
            if (result.Succeeded)
            {
                AppLog.Logger.Information("Project", $"Descriptor metadata updated for {computed.Count} file(s) after a verified build.");
            }
            else
            {
                AppLog.Logger.Warning("Project", $"Descriptor metadata could not be saved ({result.Outcome}); the next verified build tries again.");
            }

            // Runs after both success and failure, since a successful mutation can change the
            // dirty state.
            UpdateProjectDirtyIndicators();
        }

        /// <summary>
        /// True while an all-source check is streaming partial results into the Problems lists. The
        /// diagnostics held before the stream began are saved in <see cref="_streamSavedStore"/> and
        /// restored when a run ends without covering the whole project.
        /// </summary>
        internal bool ProjectDiagnosticsStreaming => _streamRequestId >= 0 && _streamSavedStore != null;

        /// <summary>
        /// Handles one file's batch from a streaming check. Batches from a request that is no
        /// longer current are dropped. A new request id resets the per-file map and the progress. A
        /// later batch for the same file replaces the earlier one.
        /// </summary>
        private void OnProjectFileDiagnostics(long requestId, RtlProject project, AnalysisFileDiagnostics batch)
        {
            if (!_analysisCoordinator.IsProjectRequestCurrent(requestId, project))
            {
                return;
            }

            if (_streamRequestId != requestId)
            {
                _streamRequestId = requestId;
                _streamProject = project;
                _streamedByFile.Clear();
                _streamProgress = null;
            }

            _streamedByFile[batch.NormalizedPath] = batch.Diagnostics;
            _streamProgress = (batch.CompletedFiles, batch.TotalFiles);

            // At most one flush is pending at a time; batches that arrive meanwhile are picked up
            // by that flush.
            if (_streamFlushPending)
            {
                return;
            }

            _streamFlushPending = true;
            // Spaces flushes at least StreamFlushIntervalMs apart. If the last flush was 50 ms ago
            // the delay is the interval minus 50; if it was longer ago than the interval, Math.Max
            // clamps the delay to 0.
            double sinceFlushMs = (DateTime.UtcNow - _streamLastFlushUtc).TotalMilliseconds;
            int delayMs = Math.Max(0, (int)(StreamFlushIntervalMs - sinceFlushMs));
            // Started without awaiting; the task's result is discarded.
            _ = FlushProjectDiagnosticStreamAsync(requestId, delayMs);
        }

        private async Task FlushProjectDiagnosticStreamAsync(long requestId, int delayMs)
        {
            if (delayMs > 0)
            {
                await Task.Delay(delayMs);
            }

            // Background priority runs the flush after higher-priority dispatcher work such as
            // input and rendering.
            await Dispatcher.InvokeAsync(() => FlushProjectDiagnosticStream(requestId),
                DispatcherPriority.Background);
        }

        private void FlushProjectDiagnosticStream(long requestId)
        {
            // Cleared before the staleness check, so a later batch can schedule a new flush even
            // when this one returns early.
            _streamFlushPending = false;
            if (requestId != _streamRequestId || _streamProject is not { } project ||
                !_analysisCoordinator.IsProjectRequestCurrent(requestId, project))
            {
                return;
            }

            var stopwatch = Stopwatch.StartNew();
            // Captured on the first flush of a stream, so it keeps the diagnostics from before any
            // partial result was published.
            _streamSavedStore ??= _projectCheckDiagnostics.ToList();

            // Files are ordered case-insensitively by path, so the published list does not depend
            // on the order in which batches arrived.
            List<HdlSyntaxError> complete = _streamedByFile
                .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                .SelectMany(kv => kv.Value)
                .ToList();

            // Replaces the whole project snapshot with every file streamed so far, deduplicated
            // and sorted.
            DiagnosticPublicationModel.ReplaceProjectSnapshot(
                _projectCheckDiagnostics,
                HdlDiagnosticOrdering.DedupeAndSort(complete));
            _projectDiagnosticsGeneration++;
            _diagnosticSession = DiagnosticSessionKind.ActiveProject;
            _streamLastFlushUtc = DateTime.UtcNow;

            UpdateProblemsPanel();
            ApplyErrorMarkersForActiveTab();
            RefreshProblemsScopeLabel();

            // These totals feed the summary log in EndProjectDiagnosticStream.
            _streamFlushMs += stopwatch.ElapsedMilliseconds;
            _streamFlushCount++;
        }

        // Ends a progressive stream. When the run did not cover the whole project the store returns to
        // exactly what it was before (cancelled = true), so a superseded or cancelled run never leaves a
        // half-complete picture of the project behind.
        private void EndProjectDiagnosticStream(long requestId, bool cancelled)
        {
            // An end for any request other than the one being streamed is ignored.
            if (requestId != _streamRequestId)
            {
                return;
            }

            RtlProject? requestProject = _streamProject;
            bool current = requestProject is not null &&
                           _analysisCoordinator.IsProjectRequestCurrent(requestId, requestProject);
            // The saved store is restored only for a cancelled run whose request is still current
            // and that flushed at least once, since the store is captured on the first flush.
            if (cancelled && current && _streamSavedStore is { } saved)
            {
                DiagnosticPublicationModel.ReplaceProjectSnapshot(_projectCheckDiagnostics, saved);
                _projectDiagnosticsGeneration++;
                UpdateProblemsPanel();
                ApplyErrorMarkersForActiveTab();
            }

            if (_streamFlushCount > 0)
            {
                AppLog.Logger.Information(
                    "Analysis",
                    $"Progressive diagnostics: {_streamFlushCount} batch(es), {_streamFlushMs} ms on the UI thread" +
                    (cancelled ? ", run did not complete - previous results restored." : "."));
            }

            // The saved store is dropped after a completed run or a current one. A cancelled run
            // that is no longer current leaves it in place.
            if (!cancelled || current)
            {
                _streamSavedStore = null;
            }

            // A request id of -1 makes ProjectDiagnosticsStreaming false.
            _streamRequestId = -1;
            _streamProject = null;
            _streamedByFile.Clear();
            _streamProgress = null;
            _streamFlushMs = 0;
            _streamFlushCount = 0;
            RefreshProblemsScopeLabel();
        }

        /// <summary>
        /// Returns null unless a stream is active and has reported progress. For example, 3 of 40
        /// files gives "checking, 3 of 40 files so far (partial)".
        /// </summary>
        private string? StreamingScopeLabel()
        {
            if (!ProjectDiagnosticsStreaming || _streamProgress is not { } progress)
            {
                return null;
            }

            return $"Active project results - checking, {progress.Item1} of {progress.Item2} files so far (partial)";
        }

        // One diagnostics line per project check: how much work it did and how much it reused.
        private string DescribeCheckWork(HdlProjectAnalysisMetrics m, RtlProjectCheckOptions options, bool automatic)
        {
            // Invalidation reasons are sorted by key and written as "key=count", or "none" when
            // there are none. Slowest files lists the first five entries as given, by file name.
            // Byte counts use integer division, so 157,286,400 bytes shows as 150 MB.
            var memory = Diagnostics.MemoryTelemetry.Read("check", _projectAnalysisCache);
            string reasons = m.FileResultInvalidations.Count == 0
                ? "none"
                : string.Join(", ", m.FileResultInvalidations
                    .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                    .Select(kv => $"{kv.Key}={kv.Value}"));
            string slowest = string.Join(", ", m.SlowestFiles
                .Take(5)
                .Select(f => $"{Path.GetFileName(f.Item1)} {f.Item2} ms"));
            return $"Project check work ({(automatic ? "automatic" : "manual")}, reuse {(options.ReuseFileResults ? "on" : "off")}): " +
                $"workers={m.WorkerCount} analyzed={m.FileResultsAnalyzed} reused={m.FileResultsReused} " +
                $"early-cutoff={m.EarlyCutoffCount} dependents-invalidated={m.DependentsInvalidated} reasons=[{reasons}] " +
                $"parse={m.ParallelParseMs} ms analysis={m.ParallelAnalysisMs} ms merge={m.MergeMs} ms " +
                $"total={m.TotalElapsedMilliseconds} ms workingSet={Environment.WorkingSet / (1024 * 1024)} MB " +
                $"heap={memory.HeapTotalBytes / (1024 * 1024)} MB committed={memory.HeapCommittedBytes / (1024 * 1024)} MB " +
                $"parseCache=[{memory.Cache?.Describe()}] slowest=[{slowest}]";
        }

        // Request-priority paths for checks: the active tab first, then the other open tabs.
        private RtlProjectCheckOptions BuildProjectCheckOptions()
        {
            // The active tab comes first, then the other open tabs in _openTabs order. Tabs with
            // no path are skipped, and paths are deduplicated case-insensitively after
            // normalization. For example, an active tab B with open tabs A and B gives [B, A].
            var priority = new List<string>();
            string? activeTabPath = _activeTab?.FilePath;
            if (!string.IsNullOrEmpty(activeTabPath))
            {
                priority.Add(RtlProjectModuleIndexBuilder.NormalizePath(activeTabPath));
            }
            foreach (var tab in _openTabs)
            {
                if (string.IsNullOrEmpty(tab.FilePath))
                {
                    continue;
                }
                string normalized = RtlProjectModuleIndexBuilder.NormalizePath(tab.FilePath);
                if (!priority.Contains(normalized, StringComparer.OrdinalIgnoreCase))
                {
                    priority.Add(normalized);
                }
            }
            return new RtlProjectCheckOptions
            {
                ReuseFileResults = EffectiveUseWorkspaceCache,
                PriorityPaths = priority,
            };
        }

        // Include directories are configuration, not sources: they get a section of their own.
        private void EmitIncludeDirectoryRows()
        {
            // When there are no include directories, neither a section header nor any rows are
            // added.
            var entries = ProjectIncludeDirectoryService.Describe(
                ProjectService.Project!.IncludeDirectories, ProjectService.ProjectDirectory, null);
            if (entries.Count == 0)
            {
                return;
            }

            EmitSectionHeader(ProjectPanelSection.IncludeDirectories, entries.Count, null, null, true);
            foreach (var entry in entries)
            {
                // One row per described entry follows the header.
                _projectTreeRows.Add(ProjectTreeRow.ForIncludeDirectory(entry));
            }
        }

    }
}
