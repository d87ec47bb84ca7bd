/*
 * Handles the project panel's context-menu commands: relinking entries whose files are gone from
 * disk, adding HDL files and import sources, choosing a top module, toggling test, supported and
 * IP-component markings, and removing files from the project. Most mutating actions call a
 * ProjectService method ending in AndSave and pass its result to ReportProjectMutation, stopping
 * when that returns false. On success they invalidate the project hierarchy and then refresh the
 * panel, in that order. Menu builders pass string command ids to a dispatcher that maps each id
 * onto one of these actions. Removals also prune the cached project-check diagnostics for the
 * affected files, so the Problems panel stops listing them.
 */
using Microsoft.Win32;
using TalnoLor.Analysis;
using TalnoLor.ConsoleModel;
using TalnoLor.Files;
using TalnoLor.Logging;
using TalnoLor.Project;
using TalnoLor.ProjectImport;
using TalnoLor.WorkspaceCache;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TalnoLor
{
    /// <summary>
    /// Project panel context-menu actions: adding, relinking and removing files, choosing the
    /// top module, and test / supported / IP-component markings.
    /// </summary>
#pragma warning disable CA1707 // XAML-bound members on MainWindow keep the frontend's UpperCamelCase naming.
    public partial class MainWindow
    {
        #region Missing files

        /// <summary>
        /// Visits each missing entry in turn, asks the user where the file now lives, and relocates
        /// and saves that entry before moving to the next. Cancelling a dialog or a failed save
        /// ends the loop, but entries already relinked stay relinked. The hierarchy refresh runs
        /// once after the loop, and only if at least one entry changed.
        /// </summary>
        private void ProjectPanelCtx_LocateMissingFiles()
        {
            RtlProject project = ProjectService.Project;
            if (project == null)
                return;

            // Materialized up front so the set of entries to visit is fixed before any relocation
            // is saved inside the loop.
            List<RtlProjectFile> missing = project.RtlFiles.Where(f => f.IsMissing).ToList();
            if (missing.Count == 0)
            {
                ShowToolbarStatus("No project file is missing from disk.", null, 3.5);
                return;
            }

            int relinked = 0;
            foreach (RtlProjectFile file in missing)
            {
                string oldPath;
                try
                {
                    // Prefers the resolved path and falls back to the stored FilePath when
                    // resolution returns null. Malformed paths are logged and skipped, so one bad
                    // entry does not stop the others.
                    oldPath = ProjectService.ResolveFilePath(file) ?? file.FilePath;
                }
                catch (Exception ex) when (ex is ArgumentException || ex is PathTooLongException || ex is NotSupportedException)
                {
                    AppLog.Logger.Warning("Project", "A missing project entry could not be resolved to a path and was skipped.", ex);
                    continue;
                }

                string fileName = Path.GetFileName(oldPath);
                // The dialog is prefilled with the old file name, and CheckFileExists makes it
                // refuse a path that does not exist.
                var dialog = new OpenFileDialog
                {
                    Title = "Locate '" + fileName + "'",
                    Filter = ProjectAddFilesFilter,
                    FileName = fileName,
                    CheckFileExists = true
                };
                // Cancelling ends the whole pass, not just this entry. Earlier relinks are already
                // saved, so the refresh after the loop still runs for them.
                if (dialog.ShowDialog() != true)
                    break;

                // Each relink is saved on its own, so a later failure cannot undo an earlier one.
                ProjectMutationResult result = ProjectService.RelocateFileAndSave(oldPath, dialog.FileName);
                if (!ReportProjectMutation(result))
                    break;

                relinked++;
                ShowToolbarStatus($"'{fileName}' now points at {dialog.FileName}.", null, 3.5);
            }

            // Nothing changed, so the hierarchy is not rebuilt.
            if (relinked == 0)
                return;

            InvalidateProjectHierarchy();
            RefreshProjectPanelUI();
            // A single relink keeps its per-file status message. Only two or more get a summary,
            // for example three relinks show "3 missing project file(s) were relinked."
            if (relinked > 1)
                ShowToolbarStatus($"{relinked} missing project file(s) were relinked.", null, 3.5);
        }

        #endregion

        #region Project-wide context menus

        /// <summary>
        /// Shows the project-wide menu for a click on blank space in the tree, anchored to the tree
        /// itself.
        /// </summary>
        private void ShowProjectPanelEmptyAreaContextMenu()
        {
            if (!ProjectService.IsProjectOpen)
                return;
            ShowMenu(ProjectHierarchyTree, ProjectRowKind.EmptyArea, ProjectWideCapabilities(), RunProjectEmptyAreaCommand, null);
        }

        /// <summary>
        /// Selects and focuses the section header before showing the menu, so the highlighted row
        /// is the one the menu belongs to. It uses the same capabilities and command handler as the
        /// empty-area menu.
        /// </summary>
        private void ShowNotInActiveDesignSectionContextMenu(TreeViewItem header)
        {
            if (!ProjectService.IsProjectOpen)
                return;
            header.IsSelected = true;
            header.Focus();
            ShowMenu(header, ProjectRowKind.NotInActiveDesignSection, ProjectWideCapabilities(), RunProjectEmptyAreaCommand, null);
        }

        /// <summary>
        /// Every positional argument is false except four derived values: whether a top module is
        /// set, whether any entry fails the admissibility policy, whether any file lies outside the
        /// active design, and whether a refresh is running. It reads ProjectService.Project without
        /// a null check, so callers must first confirm a project is open.
        /// </summary>
        private ProjectRowCapabilities ProjectWideCapabilities()
        {
            bool hasTopModule = !string.IsNullOrEmpty(ProjectService.Project.TopModuleName);
            bool hasUnsupported = ProjectService.Project.RtlFiles.Any(f => !RtlProjectFilePolicy.IsAdmissibleProjectFile(f.FilePath));
            return new ProjectRowCapabilities(
                false, false, false, false, false, false, false, false, false,
                hasTopModule,
                hasUnsupported,
                false,
                _inactiveDesignFilePaths.Count > 0,
                false,
                ProjectRefreshInProgress,
                false, false, false, false, false);
        }

        /// <summary>
        /// Maps menu command ids to actions, and ids not listed here are ignored. "addFiles" passes
        /// a null owner, so the dialogs are parented to the main window.
        /// </summary>
        private void RunProjectEmptyAreaCommand(string id)
        {
            switch (id)
            {
                case "addFiles":
                    ProjectPanelCtx_AddFiles(null);
                    break;
                case "addFilesSetTop":
                    ProjectPanelCtx_AddFilesAndSetTop();
                    break;
                case "refresh":
                    StartProjectRefresh();
                    break;
                case "addIncludeDirectory":
                    ProjectIncludeCtx_Add();
                    break;
                case "saveProject":
                    SaveProject_Click(this, new RoutedEventArgs());
                    break;
                case "removeUnsupported":
                    ProjectPanelCtx_RemoveUnsupportedEntries();
                    break;
                case "removeAllFromProject":
                    ProjectPanelCtx_RemoveAllNotInActiveDesign();
                    break;
            }
        }

        #endregion

        #region Adding files

        /// <summary>
        /// Adds all paths in one save, then counts the per-file results. Any result other than
        /// Success or AlreadyExists counts as unsupported. If the save fails, it returns (0, 0, 0)
        /// and writes no console summary. For example, two successes and one duplicate log "2 HDL
        /// file(s) added. 1 duplicate file(s) skipped." as Info. Any unsupported file turns the
        /// message into a Warning.
        /// </summary>
        private (int Added, int Duplicates, int Unsupported) AddFilesWithSummary(IReadOnlyList<string> filePaths, string summaryPrefix = "")
        {
            int added = 0;
            int duplicates = 0;
            int unsupported = 0;

            // A single call covers the whole batch, so the project is saved once under one undo
            // label rather than once per file.
            var (results, mutation) = ProjectService.AddFilesAndSave(filePaths, "Add files to project");
            if (!ReportProjectMutation(mutation))
                return (0, 0, 0);

            foreach (RtlFileAdmissionResult result in results)
            {
                switch (result)
                {
                    case RtlFileAdmissionResult.Success:
                        added++;
                        break;
                    case RtlFileAdmissionResult.AlreadyExists:
                        duplicates++;
                        break;
                    default:
                        unsupported++;
                        break;
                }
            }

            var parts = new List<string>();
            if (added > 0)
                parts.Add($"{added} HDL file(s) added.");
            if (duplicates > 0)
                parts.Add($"{duplicates} duplicate file(s) skipped.");
            if (unsupported > 0)
                parts.Add($"{unsupported} unsupported file(s) skipped.");
            // Guarantees the console still gets a line when no result landed in any bucket.
            if (parts.Count == 0)
                parts.Add("No files added.");

            AddConsoleMessage(
                summaryPrefix + string.Join(" ", parts),
                unsupported > 0 ? ConsoleMessageType.Warning : ConsoleMessageType.Info,
                ConsoleSource.Project,
                ConsoleCategory.Import,
                null,
                null);
            return (added, duplicates, unsupported);
        }

        /// <summary>
        /// dialogOwner lets a caller running its own window parent the dialogs there. When it is
        /// null, the main window is used.
        /// </summary>
        private void ProjectPanelCtx_AddFiles(Window dialogOwner = null)
        {
            if (!ProjectService.IsProjectOpen)
                return;

            var dialog = new OpenFileDialog
            {
                Filter = ProjectAddFilesFilter,
                Multiselect = true
            };
            if (dialog.ShowDialog(dialogOwner ?? this) != true)
                return;

            // A single pick that the policy rejects gets a modal explanation and nothing is added.
            // When several files are picked, rejected ones are only counted as unsupported in the
            // console summary.
            if (dialog.FileNames.Length == 1)
            {
                string reason = RtlProjectFilePolicy.GetRejectionReason(dialog.FileNames[0]);
                if (reason != null)
                {
                    RtlMessageBox.Show(dialogOwner ?? this, reason, "Unsupported File", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
            }

            // Picks recognised as import sources go through ImportProjectFileLists, and the rest
            // are added directly as HDL files. Except splits them, so no pick is handled both
            // ways.
            List<string> importSources = dialog.FileNames.Where(ProjectImportSources.IsImportSource).ToList();
            List<string> hdlFiles = dialog.FileNames.Except(importSources).ToList();
            if (hdlFiles.Count > 0)
                AddFilesWithSummary(hdlFiles, "");
            if (importSources.Count > 0)
                ImportProjectFileLists(importSources);

            // Runs even when nothing was added or imported.
            InvalidateProjectHierarchy();
            RefreshProjectPanelUI();
        }

        #endregion

        #region Top module

        /// <summary>
        /// Gathers the settings, source overrides and cache choice on the calling thread. Only
        /// RunModuleIndex runs on the thread pool. The workspace cache is used only when it is
        /// enabled and a store exists. The index is always built in Full mode, and the token passed
        /// is CancellationToken.None, so nothing can cancel the work.
        /// </summary>
        private Task<RtlProjectModuleIndex> BuildTopModuleIndex(string projectDirectory)
        {
            Dictionary<string, string> sourceOverrides = BuildProjectSourceOverrides();
            bool useCache = EffectiveUseWorkspaceCache && _workspaceCache != null;
            RtlProjectIndexMode mode = RtlProjectIndexMode.Full;
            WorkspaceCacheStore cache = useCache ? _workspaceCache : null;
            ProjectAnalysisContext analysis = ProjectAnalysisGate.ForModuleIndex(
                AnalysisPolicyFactory.Create(_appSettings),
                ProjectService.Project,
                projectDirectory,
                _projectAnalysisCache,
                sourceOverrides,
                mode,
                cache);
            return Task.Run(() => ProjectAnalysisGate.RunModuleIndex(analysis, CancellationToken.None));
        }

        /// <summary>
        /// Offered only while no top module is set. When one already exists, the method returns
        /// silently. The top module is always taken from the first file picked.
        /// </summary>
        private void ProjectPanelCtx_AddFilesAndSetTop()
        {
            if (!ProjectService.IsProjectOpen)
                return;
            if (!string.IsNullOrEmpty(ProjectService.Project.TopModuleName))
                return;

            var dialog = new OpenFileDialog
            {
                Filter = ProjectAddFilesFilter,
                Multiselect = true
            };
            if (dialog.ShowDialog() != true)
                return;

            if (dialog.FileNames.Length == 1)
            {
                string reason = RtlProjectFilePolicy.GetRejectionReason(dialog.FileNames[0]);
                if (reason != null)
                {
                    RtlMessageBox.Show(reason, "Unsupported File", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
            }

            // All picked files are added before the first one is scanned for modules, whatever the
            // add outcome was.
            AddFilesWithSummary(dialog.FileNames, "");
            string firstFile = dialog.FileNames[0];
            List<string> moduleNames = DiscoverModuleNames(firstFile);
            if (moduleNames.Count == 0)
            {
                RtlMessageBox.Show(
                    "'" + Path.GetFileName(firstFile) + "' does not declare any modules, so it can't be set as the top module.",
                    "Set Top Module",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else
            {
                // A file declaring one module uses it directly, and several modules prompt the
                // user. A null answer means the user cancelled, so no top module is set.
                string moduleName = moduleNames.Count == 1 ? moduleNames[0] : PromptForTopModule(moduleNames);
                if (moduleName != null)
                {
                    ProjectMutationResult result = ProjectService.SetTopModuleAndSave(firstFile, moduleName);
                    // The result is reported, but the refresh below runs either way because files
                    // may already have been added.
                    ReportProjectMutation(result);
                }
            }

            InvalidateProjectHierarchy();
            RefreshProjectPanelUI();
        }

        /// <summary>
        /// Fire-and-forget wrapper for menu handlers. Failures while building the index are caught
        /// and logged inside the async method.
        /// </summary>
        private void ProjectPanelCtx_ChooseTopModule()
        {
            _ = ChooseTopModuleAsync();
        }

        /// <summary>
        /// Builds the module index off the UI thread, then lets the user pick among the candidates
        /// and saves the choice. A busy flag blocks a second run while one is awaiting. The project
        /// id captured before the await lets the method drop its result if the project was closed
        /// or switched.
        /// </summary>
        internal async Task ChooseTopModuleAsync()
        {
            if (!ProjectService.IsProjectOpen)
                return;
            string dir = ProjectService.ProjectDirectory;
            if (dir == null)
                return;

            // The flag is set before the await and cleared in finally, so a failed or thrown build
            // never leaves the picker locked.
            if (_topModulePickerBusy)
            {
                ShowToolbarStatus("Still finding the project's modules...", null, 3.5);
                return;
            }

            string projectAtStart = CurrentProjectId;
            _topModulePickerBusy = true;
            RtlProjectModuleIndex index;
            try
            {
                ShowToolbarStatus("Finding modules...", null, RefreshingStatusSeconds);
                index = await BuildTopModuleIndex(dir);
            }
            catch (Exception ex)
            {
                AppLog.Logger.Error("Project", "Building the top-module candidate index failed.", ex);
                ShowToolbarStatus("Could not find the project's modules - see logs.", StatusErrorBrush(), 3.5);
                return;
            }
            finally
            {
                _topModulePickerBusy = false;
                // Restores "Ready" only if the status still shows this method's own message. That
                // way the error status set in the catch, or any newer message, is not overwritten.
                if (string.Equals(ToolbarStatusText.Text, "Finding modules...", StringComparison.Ordinal))
                    ShowToolbarStatus("Ready", null, 0.1);
            }

            // The user may have closed or switched projects while the index was being built.
            if (!ProjectService.IsProjectOpen || !string.Equals(CurrentProjectId, projectAtStart, StringComparison.Ordinal))
                return;

            // No candidates means there is nothing to choose, so the user gets an explanation
            // built from the project and the index.
            IReadOnlyList<TopModuleCandidate> candidates = TopModuleCandidates.Build(index, dir);
            if (candidates.Count == 0)
            {
                RtlMessageBox.Show(
                    this,
                    TopModuleCandidates.DescribeNoCandidates(ProjectService.Project, index),
                    "Select Top Module",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            string currentName = ProjectService.Project.TopModuleName;
            string currentFile = ProjectService.Project.TopModuleFilePath;
            // The current name and file are passed so the picker can show the present choice. A
            // stored relative file path is resolved against the project directory first, and it
            // stays null when no top-module file is recorded.
            TopModuleCandidate chosen = PromptForTopModule(
                candidates,
                currentName,
                currentFile != null ? RtlProjectFileStore.ResolvePath(dir, currentFile) : null);
            if (chosen == null)
                return;

            bool hasDuplicates = index.DefinitionsByName.TryGetValue(chosen.ModuleName, out var definitions) && definitions.Count > 1;
            int line = definitions?.FirstOrDefault(d => ProjectPathPolicy.AreSameFile(d.FilePath, chosen.DeclaringFilePath))?.Line ?? 0;

            ProjectMutationResult result = ProjectService.SetTopModuleAndSave(chosen.DeclaringFilePath, chosen.ModuleName, hasDuplicates, line);
            if (!ReportProjectMutation(result))
                return;

            InvalidateProjectHierarchy();
            RefreshProjectPanelUI();
        }

        /// <summary>
        /// Hierarchy nodes without a file path are ignored. The module name is taken from the node
        /// as is.
        /// </summary>
        private void ProjectPanelCtx_SetAsTopModule(RtlProjectHierarchyNode node)
        {
            if (node.FilePath == null)
                return;

            ProjectMutationResult result = ProjectService.SetTopModuleAndSave(node.FilePath, node.ModuleName);
            if (!ReportProjectMutation(result))
                return;

            InvalidateProjectHierarchy();
            RefreshProjectPanelUI();
        }

        #endregion

        #region File markings

        /// <summary>
        /// An outcome of SuccessNoDiskChange ends the method without a console message or a
        /// refresh. Otherwise the steps run in order: invalidate the hierarchy, log, reclassify the
        /// file sections, then refresh.
        /// </summary>
        private void ProjectPanelCtx_SetTestFileMarking(RtlProjectHierarchyNode node, bool isTestFile)
        {
            if (node.FilePath == null)
                return;

            ProjectMutationResult result = ProjectService.SetTestFileMarkingAndSave(node.FilePath, isTestFile);
            if (!ReportProjectMutation(result))
                return;
            if (result.Outcome == ProjectMutationOutcome.SuccessNoDiskChange)
                return;

            InvalidateProjectHierarchy();
            string fileName = Path.GetFileName(node.FilePath);
            AddConsoleMessage(
                isTestFile
                    ? "'" + fileName + "' marked as a test file."
                    : "'" + fileName + "' is no longer marked as a test file.",
                ConsoleMessageType.Info,
                ConsoleSource.Project,
                ConsoleCategory.General,
                null,
                null);
            // Sections are reclassified before the refresh, so the panel is redrawn with the file
            // under its new section.
            ReclassifyProjectFileSections();
            RefreshProjectPanelUI();
        }

        /// <summary>
        /// Takes a bare path rather than a node, so definition rows, which have no hierarchy node,
        /// can use it too. It follows the same no-disk-change and refresh order as the test
        /// marking.
        /// </summary>
        private void ProjectPanelCtx_SetSupportedFileMarking(string filePath, bool isSupported)
        {
            if (filePath == null)
                return;

            ProjectMutationResult result = ProjectService.SetSupportedFileMarkingAndSave(filePath, isSupported);
            if (!ReportProjectMutation(result))
                return;
            if (result.Outcome == ProjectMutationOutcome.SuccessNoDiskChange)
                return;

            InvalidateProjectHierarchy();
            string fileName = Path.GetFileName(filePath);
            AddConsoleMessage(
                isSupported
                    ? "'" + fileName + "' marked as a supported file."
                    : "'" + fileName + "' is no longer a supported file.",
                ConsoleMessageType.Info,
                ConsoleSource.Project,
                ConsoleCategory.General,
                null,
                null);
            ReclassifyProjectFileSections();
            RefreshProjectPanelUI();
        }

        #endregion

        #region Duplicate definition rows

        /// <summary>
        /// The primary definition is the first entry in the index list for that name, matched by
        /// reference rather than by path. When the hierarchy has no module index, the duplicate and
        /// primary flags are both false. Several capabilities depend on whether the file exists on
        /// disk right now.
        /// </summary>
        private void ShowDefinitionLeafContextMenu(TreeViewItem item, RtlProjectModuleDefinition def)
        {
            bool fileExists = File.Exists(def.FilePath);
            Dictionary<string, List<RtlProjectModuleDefinition>> definitionsByName = CurrentHierarchy.ModuleIndex?.DefinitionsByName;
            List<RtlProjectModuleDefinition> definitions =
                definitionsByName != null && definitionsByName.TryGetValue(def.Name, out var found) ? found : null;
            bool hasDuplicates = definitions != null && definitions.Count > 1;
            bool isPrimary = definitions != null && definitions.Count > 0 && ReferenceEquals(definitions[0], def);
            // The pair from SupportedFileCapabilityOf is passed as Item2 then Item1 in the
            // capability list below.
            var supported = SupportedFileCapabilityOf(def.FilePath);

            var capabilities = new ProjectRowCapabilities(
                true, fileExists, false, true, hasDuplicates, true, false, false, false,
                fileExists,
                false, false, false,
                isPrimary,
                ProjectRefreshInProgress,
                false,
                supported.Item2,
                supported.Item1,
                false, false);

            // "open" and "goToDefinition" both navigate to this exact definition record, not just
            // to the name. "setTopModule" uses this definition's file, so when a name is
            // duplicated, the file that is set is the one on this row.
            ShowMenu(item, ProjectRowKind.DuplicateDefinition, capabilities, id =>
            {
                switch (id)
                {
                    case "open":
                    case "goToDefinition":
                        NavigateToDefinitionRecord(def.Name, def);
                        break;
                    case "setTopModule":
                        ProjectMutationResult result = ProjectService.SetTopModuleAndSave(def.FilePath, def.Name);
                        if (!ReportProjectMutation(result))
                            break;
                        InvalidateProjectHierarchy();
                        RefreshProjectPanelUI();
                        break;
                    case "useInActiveDesign":
                        ProjectPanelCtx_UseDefinitionInActiveDesign(def);
                        break;
                    case "markSupportedFile":
                        ProjectPanelCtx_SetSupportedFileMarking(def.FilePath, true);
                        break;
                    case "unmarkSupportedFile":
                        ProjectPanelCtx_SetSupportedFileMarking(def.FilePath, false);
                        break;
                    case "refresh":
                        StartProjectRefresh();
                        break;
                    case "openFilePath":
                        RevealProjectPathInExplorer(def.Name, def.FilePath);
                        break;
                    case "copyName":
                        TrySetClipboardText(def.Name);
                        break;
                    case "copyPath":
                        TrySetClipboardText(def.FilePath);
                        break;
                    case "removeFromProject":
                        ProjectPanelCtx_RemoveDefinitionFromProject(def);
                        break;
                }
            }, null);
        }

        #endregion

        #region IP components

        /// <summary>
        /// The IP marking is keyed by module name, not by file. Nodes without a module name are
        /// ignored.
        /// </summary>
        private void ProjectPanelCtx_SetIpComponent(RtlProjectHierarchyNode node, bool designated)
        {
            if (!ProjectService.IsProjectOpen)
                return;
            if (string.IsNullOrEmpty(node.ModuleName))
                return;

            string moduleName = node.ModuleName;
            ProjectMutationResult result = ProjectService.SetIpComponentAndSave(moduleName, designated);
            if (!ReportProjectMutation(result))
                return;

            InvalidateProjectHierarchy();
            RefreshProjectPanelUI();
            ReportIpDesignationChange(new[] { moduleName }, designated);
        }

        /// <summary>
        /// Builds the status text to match the count. For example, ["a"] marked gives "'a' is now
        /// an IP component.", and ["a","b"] unmarked gives "'a', 'b' are no longer IP components."
        /// The console then gets one explanatory message per module.
        /// </summary>
        private void ReportIpDesignationChange(IReadOnlyList<string> moduleNames, bool designated)
        {
            bool single = moduleNames.Count == 1;
            string names = single
                ? "'" + moduleNames[0] + "'"
                : string.Join(", ", moduleNames.Select(m => "'" + m + "'"));
            string verb = single ? "is" : "are";
            string noun = single ? "an IP component" : "IP components";
            string status = designated
                ? $"{names} {verb} now {noun}."
                : $"{names} {verb} no longer {noun}.";
            ShowToolbarStatus(status, null, 3.5);

            foreach (string moduleName in moduleNames)
            {
                AddConsoleMessage(
                    designated
                        ? "Module '" + moduleName + "' is marked as an IP component. It is listed under IP Components, any source the project has for it stays part of the design, it is not reported as missing, and errors and warnings inside it are ignored while Settings > Analysis > \"Ignore errors and warnings inside IP components\" is on."
                        : "Module '" + moduleName + "' is no longer marked as an IP component. Errors and warnings inside it are reported again, and it is reported as missing if no project file declares it.",
                    ConsoleMessageType.Info,
                    ConsoleSource.Project,
                    ConsoleCategory.General,
                    null,
                    null);
            }
        }

        #endregion

        #region Removing files

        /// <summary>
        /// Nodes without a file path are ignored. The confirmation uses the main window as owner.
        /// </summary>
        private void ProjectPanelCtx_RemoveFromProject(RtlProjectHierarchyNode node)
        {
            if (node.FilePath == null)
                return;
            RemoveProjectFileAndReport(node.FilePath, null);
        }

        private void ProjectPanelCtx_RemoveDefinitionFromProject(RtlProjectModuleDefinition def)
        {
            RemoveProjectFileAndReport(def.FilePath, null);
        }

        /// <summary>
        /// The confirmation warns that the top-module selection will be cleared when the file holds
        /// it. Removed prunes diagnostics and refreshes. SaveFailed only updates the dirty
        /// indicators and shows a warning. Any other outcome means the path was not a project
        /// member.
        /// </summary>
        private void RemoveProjectFileAndReport(string filePath, Window dialogOwner = null)
        {
            string fileName = Path.GetFileName(filePath);
            string prompt = ProjectService.IsTopModuleFile(filePath)
                ? $"Remove '{fileName}' from this RTLStation project?\n\n'{fileName}' contains the selected " +
                  $"top module '{ProjectService.Project?.TopModuleName}'. Removing it will clear the " +
                  "top-module selection.\n\nThe source file will remain on disk."
                : $"Remove '{fileName}' from this RTLStation project?\n\nThe source file will remain on disk.";

            if (RtlMessageBox.Show(dialogOwner ?? this, prompt, "Remove from Project", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            switch (ProjectService.RemoveFileAndSave(filePath))
            {
                case RemoveFileOutcome.Removed:
                    PruneProjectDiagnosticsForFile(filePath);
                    InvalidateProjectHierarchy();
                    RefreshProjectPanelUI();
                    ShowToolbarStatus("Removed '" + fileName + "' from the project (the file was kept on disk).", null, 3.5);
                    break;
                case RemoveFileOutcome.SaveFailed:
                    UpdateProjectDirtyIndicators();
                    RtlMessageBox.Show(
                        dialogOwner ?? this,
                        "Could not save the project after removing '" + fileName + "'. The change was rolled back and the project file on disk is unchanged.",
                        "Remove from Project",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    break;
                default:
                    ShowToolbarStatus("'" + fileName + "' was not a project member - nothing removed.", null, 3.5);
                    break;
            }
        }

        /// <summary>
        /// Removes every file currently outside the active design in one batch save, after a
        /// confirmation that states the count. The set is copied to a list first, so the count
        /// shown, the removal order and the outcome indexes all use the same snapshot.
        /// </summary>
        private void ProjectPanelCtx_RemoveAllNotInActiveDesign()
        {
            if (!ProjectService.IsProjectOpen)
                return;

            List<string> paths = _inactiveDesignFilePaths.ToList();
            if (paths.Count == 0)
            {
                ShowToolbarStatus("No project file is outside the active design.", null, 3.5);
                return;
            }

            if (RtlMessageBox.Show(
                    this,
                    $"Remove {paths.Count} file(s) that are not part of the active design from this RTLStation project?\n\nThe source files will remain on disk.",
                    "Remove from Project",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            var (outcomes, mutation) = ProjectService.RemoveFilesAndSave(paths, "Remove files from project");
            // On a failed batch save, the dirty indicators are updated and no diagnostics are
            // pruned.
            if (!ReportProjectMutation(mutation))
            {
                UpdateProjectDirtyIndicators();
                return;
            }

            int removed = 0;
            int index = 0;
            foreach (string path in paths)
            {
                // Outcomes are read by position, which relies on RemoveFilesAndSave returning one
                // outcome per path in the same order as paths.
                if (outcomes[index++] == RemoveFileOutcome.Removed)
                {
                    PruneProjectDiagnosticsForFile(path);
                    removed++;
                }
            }

            // When nothing was actually removed, there is no refresh, status or console message.
            if (removed > 0)
            {
                InvalidateProjectHierarchy();
                RefreshProjectPanelUI();
                ShowToolbarStatus($"Removed {removed} file(s) that are not part of the active design " + "(the files were kept on disk).", null, 3.5);
                AddConsoleMessage(
                    $"Removed {removed} project reference(s) to file(s) outside the active design. " + "The files themselves remain on disk.",
                    ConsoleMessageType.Info,
                    ConsoleSource.Project,
                    ConsoleCategory.Validation,
                    null,
                    null);
            }
        }

        /// <summary>
        /// Records which declaration of a duplicated name the active design should use, keyed by
        /// name, file and line. Definitions missing a name or a path are ignored.
        /// </summary>
        private void ProjectPanelCtx_UseDefinitionInActiveDesign(RtlProjectModuleDefinition def)
        {
            if (!ProjectService.IsProjectOpen)
                return;
            if (string.IsNullOrEmpty(def.Name) || string.IsNullOrEmpty(def.FilePath))
                return;

            ProjectMutationResult result = ProjectService.SetModuleDefinitionPreferenceAndSave(def.Name, def.FilePath, def.Line);
            if (!ReportProjectMutation(result))
                return;

            InvalidateProjectHierarchy();
            RefreshProjectPanelUI();
            string fileName = Path.GetFileName(def.FilePath);
            ShowToolbarStatus($"The active design now uses '{def.Name}' from {fileName}.", null, 3.5);
            AddConsoleMessage(
                $"Module '{def.Name}' now resolves to the declaration in {fileName} (line {def.Line}) " + "for the active design.",
                ConsoleMessageType.Info,
                ConsoleSource.Project,
                ConsoleCategory.General,
                null,
                null);
        }

        #endregion

        #region Diagnostics pruning

        /// <summary>
        /// Both sides are normalized and compared case-insensitively, so spelling differences in a
        /// path still match. The generation counter is bumped even when nothing was removed. The
        /// Problems panel is redrawn only while it shows the active-project session.
        /// </summary>
        private void PruneProjectDiagnosticsForFile(string filePath)
        {
            string norm = RtlProjectModuleIndexBuilder.NormalizePath(filePath);
            _projectCheckDiagnostics.RemoveAll(d =>
                string.Equals(RtlProjectModuleIndexBuilder.NormalizePath(d.FilePath), norm, StringComparison.OrdinalIgnoreCase));
            _projectDiagnosticsGeneration++;
            _projectCheckStructureByFile.Remove(norm);
            if (_diagnosticSession == DiagnosticSessionKind.ActiveProject)
                UpdateProblemsPanel();
        }

        /// <summary>
        /// Drops diagnostics and structure entries for every path under oldRoot. The generation is
        /// bumped, and the panel updated, only when at least one diagnostic went.
        /// </summary>
        private void PruneProjectDiagnosticsUnder(string oldRoot)
        {
            int removed = _projectCheckDiagnostics.RemoveAll(d => PathRemapper.IsUnderRoot(d.FilePath, oldRoot));
            if (removed > 0)
                _projectDiagnosticsGeneration++;

            // The matching keys are copied with ToList first, because removing entries from a
            // Dictionary while enumerating its Keys throws.
            foreach (string key in _projectCheckStructureByFile.Keys.Where(k => PathRemapper.IsUnderRoot(k, oldRoot)).ToList())
                _projectCheckStructureByFile.Remove(key);

            if (removed > 0 && _diagnosticSession == DiagnosticSessionKind.ActiveProject)
                UpdateProblemsPanel();
        }

        #endregion

        #region Reveal in Explorer

        /// <summary>
        /// Nodes with no resolvable target are ignored.
        /// </summary>
        private void ProjectPanelCtx_OpenFilePath(RtlProjectHierarchyNode node)
        {
            string target = ResolveExplorerTarget(node);
            if (target == null)
                return;
            RevealProjectPathInExplorer(node.ModuleName, target);
        }

        /// <summary>
        /// A FileNotFound result offers a refresh instead of an error box. Only LaunchFailed and
        /// InvalidPath show a warning, and every other result returns silently.
        /// </summary>
        private void RevealProjectPathInExplorer(string moduleName, string target)
        {
            FileExplorerResult result = WindowsFileExplorerService.RevealInExplorer(target, null, null);
            if (result == FileExplorerResult.FileNotFound)
            {
                OfferMissingFileRefresh(moduleName, target);
                return;
            }
            if (result != FileExplorerResult.LaunchFailed && result != FileExplorerResult.InvalidPath)
                return;

            RtlMessageBox.Show("Could not open Windows Explorer for:\n\n" + target, "Open File Path", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        #endregion
    }
#pragma warning restore CA1707
}
