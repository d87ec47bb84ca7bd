/*
 * Backs the folder browser's context menu and the file and project operations it starts.
 * ShowFolderContextMenu rebuilds the menu on each open from the item's path, enabling entries
 * through FolderCommandAvailability checks against one probed FolderItemContext. Rename moves the
 * item on disk first, then CoordinateRenameAfterDiskMove brings open tabs, the project file, the
 * design hierarchy and the tree's expansion state in line with the new path. Delete confirms with
 * the user, then hands dirty tabs to a FileDeletionCoordinator that drives saving, recovery,
 * Recycle Bin deletion and tab closing through callbacks. Tree, tab, status and project refreshes
 * run only after the disk change has succeeded.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using TalnoLor.ConsoleModel;
using TalnoLor.FileWatching;
using TalnoLor.Files;
using TalnoLor.Logging;
using TalnoLor.Project;

namespace TalnoLor;

public partial class MainWindow
{
    // ========================================================================
    //  FOLDER BROWSER CONTEXT MENU
    // ========================================================================

    private void ShowFolderContextMenu(TreeViewItem item)
    {
        // Tree items carry their full path in Tag; an item whose Tag is not a string gets no menu.
        if (item.Tag is not string path) return;

        var isFile = File.Exists(path);
        var isFolder = Directory.Exists(path);
        // The path can vanish after the tree was built; in that case no menu opens and nothing is
        // refreshed here.
        if (!isFile && !isFolder) return;

        var menu = new ContextMenu { PlacementTarget = item };
        // One probe feeds every availability check below, so all enable states come from the same
        // snapshot of the path.
        var ctx = FolderItemContext.Probe(path, isFile, _currentFolderPath);

        menu.Items.Add(CreateMenuItem("_Open",
            () => FolderCtx_Open(path, isFile),
            FolderCommandAvailability.CanOpen(ctx)));

        // Only files categorized as project files get this entry, which opens them as a plain tab
        // through OpenOrSwitchTab.
        if (isFile && FileTypeCatalog.Categorize(path) == FileTypeCategory.ProjectFile)
        {
            menu.Items.Add(CreateMenuItem("Open Ra_w RTLStation",
                () => FolderCtx_OpenRawProjectFile(path),
                FolderCommandAvailability.CanOpen(ctx)));
        }

        menu.Items.Add(CreateMenuItem("Re_veal in Explorer",
            () => FolderCtx_RevealInExplorer(path),
            FolderCommandAvailability.CanRevealInExplorer(ctx)));

        // Creating children only makes sense for a folder, so files skip this group.
        if (!isFile)
        {
            menu.Items.Add(CreateMenuSeparator());
            menu.Items.Add(CreateMenuItem("New _File",
                () => FolderCtx_NewFile(path),
                FolderCommandAvailability.CanCreateIn(ctx)));
            menu.Items.Add(CreateMenuItem("New Fol_der",
                () => FolderCtx_NewFolder(path),
                FolderCommandAvailability.CanCreateIn(ctx)));
        }

        menu.Items.Add(CreateMenuSeparator());
        menu.Items.Add(CreateMenuItem("_Rename",
            () => FolderCtx_Rename(path, isFile),
            FolderCommandAvailability.CanRename(ctx)));
        menu.Items.Add(CreateMenuItem("_Delete",
            () => FolderCtx_Delete(path, isFile),
            FolderCommandAvailability.CanDelete(ctx)));
        menu.Items.Add(CreateMenuSeparator());
        menu.Items.Add(CreateMenuItem("Re_fresh", RefreshFolderTree,
            FolderCommandAvailability.CanRefresh(_currentFolderPath != null)));
        menu.Items.Add(CreateMenuSeparator());
        // Copy carries no enable flag, so it stays enabled for every item that gets a menu.
        menu.Items.Add(CreateMenuItem("_Copy", () => FolderCtx_CopyFile(path)));
        menu.Items.Add(CreateMenuItem("Copy File _Name",
            () => TrySetClipboardText(Path.GetFileName(path)),
            !string.IsNullOrEmpty(path)));
        menu.Items.Add(CreateMenuItem("Copy Full _Path", () => TrySetClipboardText(path),
            FolderCommandAvailability.CanCopyFullPath(ctx)));
        menu.Items.Add(CreateMenuItem("Copy Relati_ve Path",
            () => FolderCtx_CopyRelativePath(path),
            FolderCommandAvailability.CanCopyRelativePath(ctx, _currentFolderPath)));

        // The project group appears only while a project is open; folders get their own recursive
        // entry further down.
        if (isFile && ProjectService.IsProjectOpen)
        {
            menu.Items.Add(CreateMenuSeparator());

            var addMenuItem = CreateMenuItem("Add to _Project", () => FolderCtx_AddToProject(path));
            // Disabled when the file is already listed, using the same resolved-path comparison as
            // FindProjectFile.
            addMenuItem.IsEnabled = !IsFileInProject(path);
            menu.Items.Add(addMenuItem);

            var addAndTopMenuItem = CreateMenuItem("Add to Project and Set as _Top Module", () => FolderCtx_AddToProjectAndSetTop(path));
            // Enabled only while no top module is set; the handler repeats this check before doing
            // anything.
            addAndTopMenuItem.IsEnabled = string.IsNullOrEmpty(ProjectService.Project.TopModuleName);
            menu.Items.Add(addAndTopMenuItem);

            var projectFile = FindProjectFile(path);
            if (projectFile != null)
            {
                // The label is fixed when the menu is built, while the handler flips whatever
                // state the file has when clicked.
                var libOnlyLabel = projectFile.IsLibraryOnly ? "Unmark as _Library-Only" : "Mark as _Library-Only";
                menu.Items.Add(CreateMenuItem(libOnlyLabel, () => FolderCtx_ToggleLibraryOnly(projectFile, path)));
            }
        }

        if (!isFile && ProjectService.IsProjectOpen)
        {
            menu.Items.Add(CreateMenuSeparator());
            menu.Items.Add(CreateMenuItem("Add Folder to Project (_Recursive)", () => FolderCtx_AddFolderToProject(path)));
        }

        // The menu is built fresh on each open, so labels and enable states follow the current
        // project.
        menu.IsOpen = true;
    }

    /// <summary>
    /// Resolves each project entry with ResolveFilePath and compares it to the argument's full
    /// path, ignoring case, so a relative and an absolute spelling of the same file match.
    /// </summary>
    private bool IsFileInProject(string absolutePath)
    {
        if (!ProjectService.IsProjectOpen) return false;
        var normalized = Path.GetFullPath(absolutePath);
        return ProjectService.Project.RtlFiles.Any(f =>
            string.Equals(ProjectService.ResolveFilePath(f), normalized, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Same matching rule as IsFileInProject, returning the first matching entry, or null when none
    /// matches or no project is open.
    /// </summary>
    private RtlProjectFile? FindProjectFile(string absolutePath)
    {
        if (!ProjectService.IsProjectOpen) return null;
        var normalized = Path.GetFullPath(absolutePath);
        return ProjectService.Project.RtlFiles.FirstOrDefault(f =>
            string.Equals(ProjectService.ResolveFilePath(f), normalized, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Flips the flag in memory and marks the project dirty; nothing is written to the project file
    /// here.
    /// </summary>
    private void FolderCtx_ToggleLibraryOnly(RtlProjectFile projectFile, string path)
    {
        projectFile.IsLibraryOnly = !projectFile.IsLibraryOnly;
        ProjectService.Project.IsDirty = true;
        var verb = projectFile.IsLibraryOnly ? "marked" : "unmarked";
        AddConsoleMessage($"'{Path.GetFileName(path)}' {verb} as library-only.", ConsoleMessageType.Info, ConsoleSource.Project,
            ConsoleCategory.General, null, new ConsoleSourceLocation(path, 1, 0, 0, 0));
        RefreshProjectPanelUI();
    }

    private void FolderCtx_AddToProject(string path)
    {
        // AlreadyExists is ignored silently; every other non-success outcome shows the policy's
        // rejection reason, or a generic message when that reason is null.
        var outcome = ProjectService.AddFile(path);
        if (outcome == RtlFileAdmissionResult.Success)
        {
            RefreshProjectPanelUI();
            AddConsoleMessage($"Added '{Path.GetFileName(path)}' to project.", ConsoleMessageType.Info, ConsoleSource.Project,
                ConsoleCategory.Import, null, new ConsoleSourceLocation(path, 1, 0, 0, 0));
        }
        else if (outcome != RtlFileAdmissionResult.AlreadyExists)
        {
            RtlMessageBox.Show(RtlProjectFilePolicy.GetRejectionReason(path)
                               ?? $"'{Path.GetFileName(path)}' was rejected.",
                               "Unsupported File", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void FolderCtx_AddToProjectAndSetTop(string path)
    {
        // Repeats the menu's enable check, returning without change if a top module is already
        // set.
        if (!string.IsNullOrEmpty(ProjectService.Project?.TopModuleName)) return;

        var outcome = ProjectService.AddFile(path);
        // AlreadyExists counts as success, so a file already in the project can still become the
        // top module.
        if (outcome != RtlFileAdmissionResult.Success && outcome != RtlFileAdmissionResult.AlreadyExists)
        {
            RtlMessageBox.Show(RtlProjectFilePolicy.GetRejectionReason(path)
                               ?? $"'{Path.GetFileName(path)}' was rejected.",
                               "Unsupported File", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var candidates = DiscoverModuleNames(path);
        // The file stays added even when it declares no modules, so the panel is refreshed to show
        // it.
        if (candidates.Count == 0)
        {
            RtlMessageBox.Show($"'{Path.GetFileName(path)}' does not declare any modules, so it can't be set as the top module.",
                               "Set Top Module", MessageBoxButton.OK, MessageBoxImage.Information);
            RefreshProjectPanelUI();
            return;
        }

        // One module is taken without asking; several open the selection dialog, and a cancel
        // leaves the top unset while the file stays added.
        string? picked = candidates.Count == 1 ? candidates[0] : PromptForTopModule(candidates);
        if (picked != null)
            ProjectService.SetTopModule(path, picked);

        RefreshProjectPanelUI();
    }

    /// <summary>
    /// Returns module names declared in a Verilog-family source, or an empty list for unanalyzable
    /// files, include fragments, VHDL, load failures, a missing AST or any exception.
    /// </summary>
    private List<string> DiscoverModuleNames(string path)
    {
        if (!RtlProjectFilePolicy.IsAnalyzableHdlSource(path)) return new List<string>();

        if (RtlProjectFilePolicy.IsIncludeOnlyFragment(path)) return new List<string>();

        if (IsIncludeFragment(path)) return new List<string>();
        try
        {
            var detected = RtlLanguageDetector.DetectFromExtension(path);
            // A failed detection falls back to the enum's default value rather than aborting.
            var language = detected.GetValueOrDefault();
            if (language == RtlLanguage.Vhdl) return new List<string>();

            // The text loader's status decides whether analysis runs at all; only a Loaded status
            // gives text to check.
            var loaded = TalnoLor.HdlEngine.Preprocessor.HdlSourceTextLoader.TryLoad(path);
            if (loaded.Status != TalnoLor.HdlEngine.Preprocessor.HdlSourceLoadStatus.Loaded) return new List<string>();
            var result = TalnoLor.HdlEngine.HdlAnalysisService.Check(path, loaded.Result!.Text, language);
            if (result.Ast == null) return new List<string>();
            return TalnoLor.HdlEngine.Ast.HdlAstQuery.FindModules(result.Ast).Select(m => m.Name).ToList();
        }
        catch
        {
            return new List<string>();
        }
    }

    /// <summary>
    /// Name-based overload used by the add-and-set-top flow; a cancelled or closed dialog returns
    /// null.
    /// </summary>
    private string? PromptForTopModule(List<string> moduleNames)
    {
        var dialog = new ModuleSelectionDialog(moduleNames) { Owner = this };
        return dialog.ShowDialog() == true ? dialog.SelectedModuleName : null;
    }

    /// <summary>
    /// Candidate-based overload that passes the current top module and its file to the dialog;
    /// returns null on cancel.
    /// </summary>
    private TopModuleCandidate? PromptForTopModule(IReadOnlyList<TopModuleCandidate> candidates,
                                                   string? currentModuleName, string? currentFilePath)
    {
        var dialog = new ModuleSelectionDialog(candidates, currentModuleName, currentFilePath) { Owner = this };
        return dialog.ShowDialog() == true ? dialog.SelectedCandidate : null;
    }

    /// <summary>
    /// Wraps a parameterless action so menu handlers need not take the sender or event arguments.
    /// </summary>
    private static MenuItem CreateMenuItem(string header, Action onClick)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => onClick();
        return item;
    }

    private static MenuItem CreateMenuItem(string header, Action onClick, bool isEnabled)
    {
        var item = CreateMenuItem(header, onClick);
        item.IsEnabled = isEnabled;
        return item;
    }

    private void FolderCtx_RevealInExplorer(string path)
    {
        // Failure is reported only as a transient toolbar warning with a duration of 3.5, not as a
        // dialog.
        if (WindowsFileExplorerService.RevealInExplorer(path) == FileExplorerResult.Success) return;
        ShowToolbarStatus("Could not open this location in File Explorer.",
                          StatusWarningBrush(), 3.5);
    }

    private void FolderCtx_CopyRelativePath(string path)
    {
        // BuildRelativePath yields null when no relative path can be built against the open
        // folder, and then nothing is copied.
        var relative = FolderCommandAvailability.BuildRelativePath(path, _currentFolderPath);
        if (relative == null) return;
        TrySetClipboardText(relative);
    }

    private static Separator CreateMenuSeparator() => new();

    private void FolderCtx_Open(string path, bool isFile)
    {
        // Open on a folder toggles its expansion instead of opening anything.
        if (isFile)
        {
            OpenFolderTreeFile(path);
        }
        else
        {
            var item = FindTreeViewItem(FolderTree.Items, path);
            if (item != null) item.IsExpanded = !item.IsExpanded;
        }
    }

    private void FolderCtx_OpenRawProjectFile(string path)
    {
        // The menu can be stale, so existence is checked again and the tree refreshed if the file
        // is gone.
        if (!File.Exists(path))
        {
            RtlMessageBox.Show($"'{Path.GetFileName(path)}' no longer exists. The folder view will be refreshed.",
                               "Open Raw", MessageBoxButton.OK, MessageBoxImage.Warning);
            RefreshFolderTree();
            return;
        }

        OpenOrSwitchTab(path, false);
    }

    private void FolderCtx_NewFile(string folderPath)
    {
        // No file is created on disk; the tab remembers the target folder and the tree shows a
        // pending item for it.
        var tab = new EditorTab
        {
            PendingFolderPath = folderPath,
            WordWrap = _editorSettingsService.Current.WordWrap,
        };
        AddTab(tab);
        SwitchToTab(tab);
        AddPendingTreeItem(tab, folderPath);
        SyncFolderTreeSelectionToActiveTab();
    }

    private void FolderCtx_NewFolder(string parentFolderPath)
    {
        // Picks the first free name: if "New Folder" and "New Folder 1" exist, the counter goes
        // through 1 and then 2, giving "New Folder 2".
        var baseName = "New Folder";
        var newPath = Path.Combine(parentFolderPath, baseName);
        int counter = 1;
        while (Directory.Exists(newPath))
        {
            baseName = $"New Folder {counter++}";
            newPath = Path.Combine(parentFolderPath, baseName);
        }

        try
        {
            Directory.CreateDirectory(newPath);
            // The tree must be refreshed before the lookups below, or the new node would not exist
            // yet.
            RefreshFolderTree();

            var parentItem = FindTreeViewItem(FolderTree.Items, parentFolderPath);
            if (parentItem != null && !parentItem.IsExpanded) parentItem.IsExpanded = true;

            var newItem = FindTreeViewItem(FolderTree.Items, newPath);
            if (newItem != null) newItem.IsSelected = true;

            // Enter rename mode so the user can type a name immediately
            FolderCtx_Rename(newPath, isFile: false);
        }
        catch (Exception ex)
        {
            RtlMessageBox.Show($"Could not create folder:\n{ex.Message}", "New Folder", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void FolderCtx_CopyFile(string path)
    {
        TrySetClipboardFileDrop(path);
    }

    /// <summary>
    /// Runs dialog, validation, trimming, no-op and case-only checks, then the existence checks,
    /// then the disk move, and coordinates the rest only when the move succeeded.
    /// </summary>
    private void FolderCtx_Rename(string path, bool isFile)
    {
        var dir = Path.GetDirectoryName(path)!;
        var currentName = Path.GetFileName(path);
        var result = ShowRenameDialog(currentName);
        if (result == null) return;

        // Validation gets allowDot set for folders and cleared for files; it checks the raw input,
        // which is trimmed afterwards.
        var validation = FileNameValidator.Validate(result, allowDot: !isFile);
        if (!validation.IsValid)
        {
            RtlMessageBox.Show(validation.Message, "Rename", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var newName = result.Trim();
        // Returns when the trimmed name counts as unchanged, so nothing is touched on disk.
        if (FileNameValidator.IsNoOp(currentName, newName)) return;
        var caseOnly = FileNameValidator.IsCaseOnlyChange(currentName, newName);
        var newPath = Path.Combine(dir, newName);
        // The source can disappear while the dialog is open, so it is checked after the user
        // answers.
        if (!(isFile ? File.Exists(path) : Directory.Exists(path)))
        {
            RtlMessageBox.Show($"'{currentName}' no longer exists. The folder view will be refreshed.",
                               "Rename", MessageBoxButton.OK, MessageBoxImage.Warning);
            RefreshFolderTree();
            return;
        }
        // A case-only change such as top.sv to Top.sv skips the collision check, because on a
        // case-insensitive volume the destination reports as existing as the source itself.
        if (!caseOnly && (isFile ? File.Exists(newPath) : Directory.Exists(newPath)))
        {
            RtlMessageBox.Show($"A {(isFile ? "file" : "folder")} named '{newName}' already exists.",
                               "Rename", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        try
        {
            RenameOnDisk(path, newPath, isFile, caseOnly);
        }
        catch (Exception ex)
        {
            AppLog.Logger.Warning("FolderRename", $"Rename '{path}' -> '{newPath}' failed.", ex);
            RtlMessageBox.Show($"Could not rename:\n{ex.Message}", "Rename Error", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Reached only after a successful move; a failed move returns above, leaving tabs and
        // project untouched.
        CoordinateRenameAfterDiskMove(path, newPath, isFile);
    }

    /// <summary>
    /// Performs the physical rename. A case-only change on a case-insensitive
    /// volume must go through an intermediate name: Windows otherwise reports the
    /// destination as already existing.
    /// </summary>
    private static void RenameOnDisk(string path, string newPath, bool isFile, bool caseOnly)
    {
        if (!caseOnly)
        {
            if (isFile) File.Move(path, newPath);
            else Directory.Move(path, newPath);
            return;
        }

        // The staging name sits in the same folder and carries a 32-hex-digit GUID, so no existing
        // entry is expected to share it.
        var staging = Path.Combine(Path.GetDirectoryName(path)!,
                                   $".dravilia-rename-{Guid.NewGuid():N}");
        if (isFile)
        {
            File.Move(path, staging);
            File.Move(staging, newPath);
        }
        else
        {
            Directory.Move(path, staging);
            Directory.Move(staging, newPath);
        }
    }

    /// <summary>
    /// Brings every other representation back in step with an already-completed
    /// rename on disk.
    /// </summary>
    private void CoordinateRenameAfterDiskMove(string oldPath, string newPath, bool isFile)
    {
        // Open editors and hex views follow the renamed path.
        var affected = 0;
        foreach (var tab in _openTabs)
        {
            // Untitled tabs have no path and cannot be affected by a rename.
            if (tab.FilePath is not { } filePath) continue;
            // IsUnderRoot matches the renamed item itself and anything inside a renamed folder.
            if (!PathRemapper.IsUnderRoot(filePath, oldPath)) continue;
            var remapped = PathRemapper.Remap(filePath, oldPath, newPath);
            if (remapped == null) continue;

            tab.FilePath = remapped;
            // A new identity gets a new baseline, and must recapture that
            // baseline from the renamed file so it is not flagged as changed.
            tab.DiskBaseline = TalnoLor.Files.DocumentDiskBaseline.Capture(remapped, null);
            // Keeps the previous write time when the remapped file cannot be found.
            tab.LastKnownWriteTimeUtc = File.Exists(remapped)
                ? File.GetLastWriteTimeUtc(remapped)
                : tab.LastKnownWriteTimeUtc;
            // Dirty text tabs re-register with recovery under the new path and their current text.
            if (tab.HasUnsavedChanges && tab.IsTextDocument)
            {
                _recoveryService.NotifyDirty(
                    tab.DocumentId, remapped, tab.DisplayName, isUntitled: false,
                    CaptureTextForRecovery(tab));
            }
            RefreshTabHeader(tab);
            _fileWatchManager.WatchFile(remapped);
            affected++;
        }
        // Title and status bar refresh once after the loop, and only when some tab was remapped.
        if (affected > 0 && _activeTab != null)
        {
            UpdateTitle();
            UpdateStatusBar();
        }

        // The project and the design both reference the path, so they must be
        // brought back in step or the next open will not find the file.
        var projectOpen = ProjectService.IsProjectOpen;
        // RemapFilePaths runs only with an open project; a count above zero means project entries
        // changed.
        var reorganized = projectOpen && ProjectService.RemapFilePaths(oldPath, newPath) > 0;
        if (reorganized)
        {
            // The remapped project is saved at once; a failed save is logged and reported, while
            // the in-memory remap stays.
            var persisted = ProjectService.SaveProject();
            if (!persisted.Succeeded)
            {
                AppLog.Logger.Warning(
                    "FolderRename",
                    $"The rename succeeded but the project file could not be saved " +
                    $"({persisted.Outcome}). {persisted.Detail}",
                    persisted.Error);
                RtlMessageBox.Show(
                    "The rename succeeded, but the project file could not be saved.\n\n" +
                    "The project still lists the previous path. Save the project again, " +
                    "or use Project > Save Project.",
                    "Project Not Saved", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // Diagnostics recorded under the old path are dropped before the hierarchy is rebuilt.
            PruneProjectDiagnosticsUnder(oldPath);
            InvalidateProjectHierarchy();
            RefreshProjectPanelUI();
        }
        else if (projectOpen)
        {
            // The project list need not have contained the path for the design
            // to have lost a file: a module declared there gets a fresh path.
            var designMoved = IsIncludeGraphRelevant(oldPath)
                              || IsIncludeGraphRelevant(newPath)
                              || (!isFile && CurrentIncludeGraph is { } graph
                                  && graph.Files.Any(f => PathRemapper.IsUnderRoot(f, oldPath)));
            if (designMoved)
            {
                InvalidateProjectHierarchy();
                OnProjectContentChanged();
            }
        }

        // Remap expansion and selection before the tree is rebuilt, so the
        // refresh below repopulates the renamed node and keeps it expanded.
        var state = CaptureFolderTreeState().Remap(oldPath, newPath);

        // Runs after the captured state was remapped, so the restore finds nodes under their new
        // paths.
        RefreshFolderTree();
        RestoreFolderTreeState(state);

        var newItem = FindTreeViewItem(FolderTree.Items, newPath);
        if (newItem != null) newItem.IsSelected = true;
    }

    private void FolderCtx_Delete(string path, bool isFile)
    {
        var name = Path.GetFileName(path);
        var message = isFile
            ? $"Delete file '{name}'?\n\nThe file will be moved to the Recycle Bin."
            : $"Delete folder '{name}' and all its contents?\n\nThe folder will be moved to the Recycle Bin.";
        // Anything but Yes, including closing the dialog, ends the delete with nothing changed.
        if (RtlMessageBox.Show(message, "Confirm Delete",
            MessageBoxButton.YesNo, MessageBoxImage.Warning, RtlDialogKind.DestructiveConfirmation) != MessageBoxResult.Yes)
            return;

        // Collects dirty text or hex tabs inside the delete scope; DocumentId must be unique
        // across them, since ToDictionary rejects duplicate keys.
        var tabsById = _openTabs
            .Where(t => (t.IsTextDocument || t.IsHexView) && t.HasUnsavedChanges)
            .Where(t => FileDeleteScope.IsAffected(t.FilePath, path, isFile))
            .ToDictionary(t => t.DocumentId);
        // Lightweight references go to the coordinator; the callbacks map them back to tabs
        // through tabsById.
        var affectedDirty = tabsById.Values
            .Select(t => new DirtyDocumentRef
            {
                DocumentId = t.DocumentId,
                DisplayName = t.DisplayName,
                FilePath = t.FilePath!
            })
            .ToList();

        var coordinator = new FileDeletionCoordinator(new FileDeletionCallbacks
        {
            Prompt = PromptForDirtyDelete,
            SaveDocument = doc => SaveDirtyTabBeforeDelete(tabsById[doc.DocumentId]),
            CaptureRecovery = doc => _recoveryService.CaptureNow(doc.DocumentId),
            RetainRecovery = doc => _recoveryService.Retain(doc.DocumentId),
            ReleaseRecovery = doc => _recoveryService.Release(doc.DocumentId),
            DeleteFromDisk = () => TryDeleteToRecycleBin(path, isFile),
            CloseDocument = doc => CloseTab(tabsById[doc.DocumentId], unsavedChangesAlreadyConfirmed: true),
        }, null);

        // The coordinator decides from the dirty list whether to prompt, save, keep recovery
        // copies, delete from disk and close tabs.
        var outcome = coordinator.Execute(affectedDirty);
        // Aborted, cancelled and failed outcomes return before any tab, tree or project change;
        // every other outcome falls through.
        switch (outcome)
        {
            case FileDeletionOutcome.AbortedRecoveryUnavailable:
                RtlMessageBox.Show(this,
                    "RTLStation could not save a recovery copy of your unsaved changes, so nothing was deleted. " +
                    "Save the file yourself first, then delete it.",
                    "Delete Cancelled", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            case FileDeletionOutcome.AbortedSaveFailed:
                AddConsoleMessage($"'{name}' was not deleted because the unsaved changes could not be saved first.",
                    ConsoleMessageType.Warning, ConsoleSource.Application, ConsoleCategory.FileSystem);
                return;
            case FileDeletionOutcome.CancelledByUser:
            case FileDeletionOutcome.DeleteFailed:
                return;
            default:
                break;
        }

        if (isFile)
        {
            // A clean tab showing the deleted file is closed here as well; Find closes only the
            // first match.
            var affectedTab = _openTabs.Find(t => FileDeleteScope.IsAffected(t.FilePath, path, isFile: true));
            if (affectedTab != null) CloseTab(affectedTab);
        }

        // Retention is checked on the first affected document, and the message counts every
        // affected dirty document.
        if (affectedDirty.Count > 0 && _recoveryService.IsRetained(affectedDirty[0].DocumentId))
        {
            // The unsaved content still exists in the recovery folder, so it
            // will be offered again on the next start. Say so now, rather than
            // leaving the user to discover file (1) re-appearing unexpectedly.
            AddConsoleMessage(
                $"Unsaved changes for {affectedDirty.Count} deleted file(s) were kept in crash recovery and " +
                $"will be offered the next time RTLStation starts.",
                ConsoleMessageType.Info, ConsoleSource.Recovery, ConsoleCategory.Recovery);
        }

        RefreshFolderTree();

        // Project refresh follows file deletes only.
        if (isFile && ProjectService.IsProjectOpen)
        {
            InvalidateProjectHierarchy();
            OnProjectContentChanged();
        }
    }

    /// <summary>
    /// Yes saves then deletes, No deletes without saving, and Cancel or closing the box cancels;
    /// Cancel is the default button.
    /// </summary>
    private DirtyDeleteDecision PromptForDirtyDelete(IReadOnlyList<DirtyDocumentRef> affectedDirty)
    {
        var message = FileDeletionCoordinator.BuildPromptMessage(affectedDirty);
        var result = RtlMessageBox.Show(this, message, "Unsaved Changes",
            MessageBoxButton.YesNoCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel);

        return result switch
        {
            MessageBoxResult.Yes => DirtyDeleteDecision.SaveAndDelete,
            MessageBoxResult.No => DirtyDeleteDecision.DeleteWithoutSaving,
            _ => DirtyDeleteDecision.Cancel,
        };
    }

    private bool SaveDirtyTabBeforeDelete(EditorTab tab)
    {
        // An untitled tab cannot be saved to its own path, so it reports failure without trying.
        if (tab.FilePath is null) return false;
        return SaveDocument(tab, explicitDestination: null).Succeeded;
    }

    /// <summary>
    /// Sends the item to the Recycle Bin, showing only error dialogs; a cancel in that dialog
    /// returns false silently, and other errors are logged and shown.
    /// </summary>
    private bool TryDeleteToRecycleBin(string path, bool isFile)
    {
        try
        {
            if (isFile)
            {
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(
                    path,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            }
            else
            {
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(
                    path,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            }
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex)
        {
            AppLog.Logger.Error("File", $"Could not delete '{path}'.", ex);
            RtlMessageBox.Show($"Could not delete:\n{ex.Message}", "Delete Error", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }
}
