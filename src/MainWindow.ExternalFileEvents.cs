/*
 * Runs the main window's file commands (new, open, save, save as, close, exit) and reacts to
 * file-system events reported by the file watch manager. Each event is matched case-insensitively
 * against open tabs to drive reload prompts, silent hex reloads or the missing-file bar, and is
 * then checked against the open project to decide whether project content is refreshed. Project
 * member paths are kept in a watch set, and a watch is released only when neither watch set nor
 * any open tab still needs that path. Encoding problems found while loading are stored on the tab,
 * so status text, accessible names and save confirmation can warn about lossy saves. It also
 * inserts HDL templates into untitled documents and cycles keyboard focus among the visible
 * regions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TalnoLor.CodeActions;
using TalnoLor.ConsoleModel;
using TalnoLor.Editor;
using TalnoLor.Files;
using TalnoLor.FileWatching;
using TalnoLor.Logging;
using Microsoft.Win32;

namespace TalnoLor;

public partial class MainWindow : Window
{
    internal void New_Click(object sender, RoutedEventArgs e)
    {
        OpenNewUntitledTab();
    }

    internal void Open_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = HdlFilter
        };

        // ShowDialog returns a nullable bool, so a cancelled dialog and a null result both leave
        // without opening anything.
        if (dlg.ShowDialog() != true)
            return;

        OpenOrSwitchTab(dlg.FileName, true);
    }

    internal void Save_Click(object sender, RoutedEventArgs e)
    {
        // Only text documents and hex views can be saved; any other tab kind, such as the welcome
        // tab, makes the command do nothing.
        if (_activeTab == null || (!_activeTab.IsTextDocument && !_activeTab.IsHexView))
            return;
        // A null target path is passed here, whereas Save As passes the path chosen by the user.
        SaveDocument(_activeTab, null);
    }

    internal void SaveAs_Click(object sender, RoutedEventArgs e)
    {
        if (_activeTab == null || (!_activeTab.IsTextDocument && !_activeTab.IsHexView))
            return;

        // Hex tabs take their target from AskHexSaveAsPath instead of the text dialog; a null
        // result is treated as cancel.
        if (_activeTab.IsHexView)
        {
            var hexSaveAsPath = AskHexSaveAsPath(_activeTab, null);
            if (hexSaveAsPath != null)
                SaveDocument(_activeTab, hexSaveAsPath);
            return;
        }

        var dlg = new SaveFileDialog
        {
            Filter = SaveFilterText
        };

        if (_activeTab.PendingFolderPath != null)
            dlg.InitialDirectory = _activeTab.PendingFolderPath;

        // For an untitled tab with a chosen language, the suggested name carries that language's
        // extension. WPF filter indices are 1-based, so only a positive index preselects the
        // matching filter; otherwise the dialog keeps its default.
        if (_activeTab.FilePath == null && _activeTab.UntitledLanguage != null)
        {
            dlg.FileName = SuggestedSaveName(_activeTab);
            var matchingFilterIndex = FileTypeCatalog.SaveFilterIndexFor(dlg.FileName);
            if (matchingFilterIndex > 0)
                dlg.FilterIndex = matchingFilterIndex;
        }

        if (dlg.ShowDialog() != true)
            return;

        SaveDocument(_activeTab, dlg.FileName);
    }

    /// <summary>
    /// Refreshes the folder tree only when the saved file's directory falls under the open folder.
    /// </summary>
    private void TryRefreshFolderTreeForFile(string filePath)
    {
        if (_currentFolderPath == null)
            return;

        var dir = Path.GetDirectoryName(filePath);
        // GetDirectoryName returns null for a root path, so there is nothing to compare.
        if (dir == null)
            return;

        // The test is a plain case-insensitive string prefix, e.g. open folder C:\Proj matches
        // directory c:\proj\rtl.
        if (dir.StartsWith(_currentFolderPath, StringComparison.OrdinalIgnoreCase))
            RefreshFolderTree();
    }

    internal void CloseTab_Click(object sender, RoutedEventArgs e)
    {
        if (_activeTab != null)
            CloseTab(_activeTab, false);
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Cancels both coordinators, then blocks the calling thread, polling every 25 ms until both
    /// active counts reach zero or 500 ms pass. That is about 20 polls at most. When the deadline
    /// passes, it logs a warning and returns anyway so the close is not held up.
    /// </summary>
    private void CancelAnalysisForShutdown()
    {
        _analysisCoordinator.CancelAll();
        _folderImportCoordinator.Cancel();

        var deadline = DateTime.UtcNow.AddMilliseconds(500);
        while ((_analysisCoordinator.ActiveOperationCount > 0 || _folderImportCoordinator.ActiveOperationCount > 0)
               && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(25);
        }

        if (_analysisCoordinator.ActiveOperationCount > 0 || _folderImportCoordinator.ActiveOperationCount > 0)
        {
            AppLog.Logger.Warning(
                "Analysis",
                $"Analysis shutdown timeout after {500} ms - proceeding with application close anyway.");
        }
    }

    /// <summary>
    /// Copies the load result's encoding metadata onto the tab. When the load is safe to
    /// round-trip, it stops there; otherwise it reports the problem once in the Console and once in
    /// the toolbar.
    /// </summary>
    private void ApplyLoadedEncodingToTab(EditorTab tab, in SourceFileLoadResult loaded)
    {
        tab.Encoding = loaded.Encoding;
        tab.DecodedExactly = loaded.DecodedExactly;
        tab.DecoderIntroducedReplacements = loaded.DecoderIntroducedReplacements;
        tab.ContainsNulCharacters = loaded.ContainsNul;
        tab.EncodingProblem = loaded.ProblemDescription;
        tab.OriginalNewline = loaded.Newline;

        if (loaded.IsSafeToRoundTrip)
            return;

        // Untitled tabs have no path, so the display name labels the message instead.
        var fileName = tab.FilePath != null ? Path.GetFileName(tab.FilePath) : tab.DisplayName;
        var detail = SourceFileService.DescribeLoadProblem(fileName, in loaded);
        // A null description means there is nothing worth reporting, so no message is shown.
        if (detail == null)
            return;

        AddConsoleMessage(detail, ConsoleMessageType.Warning, ConsoleSource.Application, ConsoleCategory.FileSystem,
            null,
            tab.FilePath is { Length: > 0 } filePath
                ? new ConsoleSourceLocation(filePath, 1, 0, 0)
                : null);

        ShowToolbarStatus(
            "'" + fileName + "' could not be read safely - see Console for details.",
            null, 3.5);
    }

    /// <summary>
    /// Returns true at once for tabs that need no warning. Otherwise it asks the user and returns
    /// true only on Yes; No is the default button.
    /// </summary>
    private bool ConfirmSaveDespiteDecodingProblem(EditorTab tab)
    {
        if (tab.IsSafeToSaveWithoutWarning)
            return true;

        var fileName = tab.FilePath != null ? Path.GetFileName(tab.FilePath) : tab.DisplayName;
        string detail;
        // When the decoder made no replacements, the unsafe state is put down to NUL characters;
        // otherwise the message blames undecodable bytes in the tab's encoding.
        if (!tab.DecoderIntroducedReplacements)
            detail = $"'{fileName}' contains NUL characters, which are never valid in source files. It was " +
                     "most likely saved as UTF-16 without a byte-order mark.";
        else
            detail = $"'{fileName}' could not be fully read as {tab.Encoding.DisplayName}. Characters " +
                     "RTLStation could not decode are shown in the editor as replacement characters.";
        var message = detail + "\n\nSaving now writes what you see on screen, which permanently replaces the " +
                      "parts RTLStation could not read. The file on disk has not been changed yet.\n\nSave anyway?";

        return RtlMessageBox.Show(this, message, "Save May Lose Content", MessageBoxButton.YesNo,
                   MessageBoxImage.Warning, MessageBoxResult.No,
                   RtlDialogKind.DestructiveConfirmation) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Returns an empty string for null or non-text tabs. Replacements are checked before NUL
    /// characters, so a tab with both shows "damaged characters".
    /// </summary>
    internal static string BuildEncodingStatusText(EditorTab? tab)
    {
        if (tab == null || !tab.IsTextDocument)
            return "";

        if (tab.DecoderIntroducedReplacements)
            return tab.Encoding.DisplayName + " - damaged characters";

        if (tab.ContainsNulCharacters)
            return tab.Encoding.DisplayName + " - invalid characters";

        return tab.Encoding.DisplayName;
    }

    /// <summary>
    /// Unlike the status text, this warns whenever the tab is not safe to save, whatever the
    /// reason.
    /// </summary>
    internal static string BuildEncodingAccessibleName(EditorTab? tab)
    {
        if (tab == null || !tab.IsTextDocument)
            return "File encoding";

        if (!tab.IsSafeToSaveWithoutWarning)
            return "File encoding: " + tab.Encoding.DisplayName + ". This file could not be read safely; " +
                   "saving it may lose content.";

        return "File encoding: " + tab.Encoding.DisplayName;
    }

    /// <summary>
    /// Builds one menu item per template, and each click handler captures its own template together
    /// with the target tab.
    /// </summary>
    internal MenuItem MakePrefillSubmenu(EditorTab tab)
    {
        var submenu = new MenuItem { Header = PrefillSubmenuHeader };
        foreach (var template in HdlFileTemplates.All)
        {
            var capturedTemplate = template;
            submenu.Items.Add(CreateMenuItem(capturedTemplate.MenuLabel, () => ApplyHdlFileTemplate(tab, capturedTemplate)));
        }

        return submenu;
    }

    /// <summary>
    /// Applies a template only to an untitled text document. It first switches to the tab, because
    /// the selection, scrolling and focus steps below act on the shared Editor.
    /// </summary>
    internal void ApplyHdlFileTemplate(EditorTab tab, HdlFileTemplate template)
    {
        if (!tab.IsTextDocument || tab.FilePath != null)
        {
            ShowToolbarStatus("Pre-fill applies to an Untitled document only.", null, 3.5);
            return;
        }

        if (!ReferenceEquals(_activeTab, tab))
            SwitchToTab(tab);

        var document = tab.Document;
        // Non-empty documents need the user's consent first; an empty document is filled without
        // asking.
        if (document.TextLength > 0)
        {
            if (RtlMessageBox.Show(this,
                    $"Replace the contents of '{tab.DisplayName}' with the {template.MenuLabel} template?\n\n" +
                    "The current text will be replaced. Undo (Ctrl+Z) restores it.",
                    "Replace Untitled Content", MessageBoxButton.YesNo, MessageBoxImage.Question,
                    MessageBoxResult.No, RtlDialogKind.Confirmation) != MessageBoxResult.Yes)
                return;
        }

        // The previous language is kept so the undo operation pushed below can restore it through
        // SetUntitledLanguage.
        var previousLanguage = tab.UntitledLanguage;
        tab.UntitledLanguage = template.Language;

        HdlFileTemplateText applied;
        // The language undo entry and the template insertion happen inside one update scope on the
        // document.
        using (document.RunUpdate())
        {
            document.UndoStack.Push(new UntitledLanguageUndoOperation(
                language => SetUntitledLanguage(tab, language), previousLanguage, template.Language));
            // Arguments are evaluated before Apply runs, so the newline style is taken from the
            // text being replaced.
            applied = HdlFileTemplateInserter.Apply(document, template,
                new SourceTextNavigator(document.Text).DominantNewline(), CodeHeaderInputsFromSettings());
        }

        ApplySyntaxHighlighting(tab.FilePath);
        UpdateStatusBar();

        // A negative offset means the template has no name to select.
        if (applied.NameOffset >= 0)
            Editor.Select(applied.NameOffset, applied.NameLength);

        Editor.ScrollToLine(1);
        CommitNavigationScroll(tab, 1);
        Editor.TextArea.Focus();

        ShowToolbarStatus($"Inserted the {template.MenuLabel} template.",
            StatusSuccessBrush(), 3.5);
        AddConsoleMessage(
            $"Inserted the {template.MenuLabel} template into '{tab.DisplayName}'.",
            ConsoleMessageType.Info,
            ConsoleSource.Application,
            ConsoleCategory.General);
    }

    /// <summary>
    /// Header fields come from app settings; the year is the current local year when the template
    /// is applied.
    /// </summary>
    private CodeHeaderInputs CodeHeaderInputsFromSettings()
    {
        return new CodeHeaderInputs(
            _appSettings.CodeHeaderCompanyName,
            _appSettings.CodeHeaderProjectName,
            _appSettings.CodeHeaderAuthor,
            DateTime.Now.Year);
    }

    /// <summary>
    /// Invoked by the undo operation as well as directly. It always stores the language, but
    /// refreshes highlighting and the status bar only for the active tab.
    /// </summary>
    private void SetUntitledLanguage(EditorTab tab, RtlLanguage? language)
    {
        tab.UntitledLanguage = language;
        if (!ReferenceEquals(tab, _activeTab))
            return;

        ApplySyntaxHighlighting(tab.FilePath);
        UpdateStatusBar();
    }

    /// <summary>
    /// For an untitled tab with a language, the default extension is appended to the display name
    /// with no separator. Example: "Untitled 2" plus ".v" gives "Untitled 2.v". Otherwise the bare
    /// display name is returned.
    /// </summary>
    internal static string SuggestedSaveName(EditorTab tab)
    {
        if (tab.FilePath == null && tab.UntitledLanguage is { } language)
        {
            var extension = FileTypeCatalog.DefaultExtension(language);
            if (extension != null)
                return tab.DisplayName + extension;
        }

        return tab.DisplayName;
    }

    /// <summary>
    /// Events arriving while no application is running are dropped. Otherwise the first tab whose
    /// path matches case-insensitively handles the event by kind, and the project check runs
    /// whether or not a tab matched.
    /// </summary>
    private void HandleExternalFileEvent(ExternalFileEvent evt)
    {
        if (Application.Current == null)
            return;

        var tab = _openTabs.Find(t => t.FilePath != null &&
                                       string.Equals(t.FilePath, evt.FilePath, StringComparison.OrdinalIgnoreCase));
        if (tab != null)
        {
            switch (evt.Kind)
            {
                case ExternalFileEventKind.Modified:
                    HandleExternalModification(tab, false);
                    break;
                case ExternalFileEventKind.Recreated:
                    HandleExternalModification(tab, true);
                    break;
                case ExternalFileEventKind.Deleted:
                    HandleExternalFileMissing(tab, null);
                    break;
                case ExternalFileEventKind.Renamed:
                    HandleExternalFileMissing(tab, evt.NewFilePath);
                    break;
            }
        }

        HandleProjectMemberFileEvent(evt);
    }

    /// <summary>
    /// Works out whether the event changes the open project; only a change triggers
    /// OnProjectContentChanged. Deleted and Renamed share one availability call, Recreated passes
    /// the opposite flag, and Modified counts only for watched member paths.
    /// </summary>
    private void HandleProjectMemberFileEvent(ExternalFileEvent evt)
    {
        if (!ProjectService.IsProjectOpen)
            return;

        bool changed;
        switch (evt.Kind)
        {
            case ExternalFileEventKind.Deleted:
            case ExternalFileEventKind.Renamed:
                // A rename removes the watched path, so it is treated exactly like a deletion.
                changed = ProjectService.SetFileAvailability(evt.FilePath, true);
                break;
            case ExternalFileEventKind.Recreated:
                changed = ProjectService.SetFileAvailability(evt.FilePath, false);
                break;
            case ExternalFileEventKind.Modified:
                changed = _watchedProjectMemberPaths.Contains(evt.FilePath);
                break;
            default:
                changed = false;
                break;
        }

        // A path relevant to the include graph counts as a change even when the member checks did
        // not flag one.
        if (!changed && IsIncludeGraphRelevant(evt.FilePath))
            changed = true;

        if (!changed)
            return;

        OnProjectContentChanged();
    }

    /// <summary>
    /// Rebuilds the set of resolved member paths. With no project open, the set stays empty, so
    /// every member watch is dropped.
    /// </summary>
    internal void SyncProjectMemberWatches()
    {
        var current = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var open = ProjectService.IsProjectOpen;
        if (open && ProjectService.Project != null)
        {
            foreach (var member in ProjectService.Project.RtlFiles)
            {
                string? resolved;
                try
                {
                    // A member whose path cannot be resolved, because resolving throws or returns
                    // null, is left out and not watched.
                    resolved = ProjectService.ResolveFilePath(member);
                }
                catch
                {
                    continue;
                }

                if (resolved != null)
                    current.Add(resolved);
            }
        }

        // ToList takes a snapshot so the set can be changed while stale entries are removed. Each
        // stale path is unwatched only if nothing else still needs it.
        foreach (var stale in _watchedProjectMemberPaths.Where(p => !current.Contains(p)).ToList())
        {
            _watchedProjectMemberPaths.Remove(stale);
            UnwatchFileUnlessStillNeeded(stale);
        }

        foreach (var path in current)
        {
            // Add returns false for paths already watched, so only new paths start a watch.
            if (_watchedProjectMemberPaths.Add(path))
                _fileWatchManager.WatchFile(path);
        }
    }

    /// <summary>
    /// A path stays watched while it is a project member, an include-graph path, or open in any tab
    /// (matched case-insensitively); only otherwise is the watch removed.
    /// </summary>
    internal void UnwatchFileUnlessStillNeeded(string filePath)
    {
        if (_watchedProjectMemberPaths.Contains(filePath))
            return;
        if (_watchedIncludeGraphPaths.Contains(filePath))
            return;

        var stillOpenInTab = _openTabs.Any(t => t.FilePath != null &&
                                                string.Equals(t.FilePath, filePath, StringComparison.OrdinalIgnoreCase));
        if (stillOpenInTab)
            return;

        _fileWatchManager.UnwatchFile(filePath);
    }

    /// <summary>
    /// Any health change re-evaluates the unavailable bar for the active tab's directory.
    /// </summary>
    private void HandleDirectoryHealthChanged(string normalizedDirectory, WatcherHealth health)
    {
        UpdateWatcherUnavailableBar();
    }

    /// <summary>
    /// Ignored while a reload prompt for this tab is already showing.
    /// </summary>
    private void HandleExternalModification(EditorTab tab, bool recreated)
    {
        if (tab.IsReloadPromptOpen)
            return;

        // Hex tabs never prompt. With unsaved byte edits they only log a warning; otherwise they
        // reload silently.
        if (tab.IsHexView)
        {
            if (tab.HasUnsavedChanges)
            {
                AddConsoleMessage(
                    "'" + tab.DisplayName + "' was changed on disk while you have unsaved byte edits. " +
                    "Your edits were kept - Save will ask before overwriting the newer file.",
                    ConsoleMessageType.Warning,
                    ConsoleSource.FileWatcher,
                    ConsoleCategory.FileSystem);
            }
            else
            {
                ReloadHexViewTab(tab);
            }

            return;
        }

        NotifyHexViewerFileChanged(tab.FilePath);

        // Unsaved text edits are never replaced automatically; the user is only told through the
        // Console.
        if (tab.HasUnsavedChanges)
        {
            var detail = recreated ? "recreated" : "changed";
            AddConsoleMessage(
                "'" + tab.DisplayName + "' was " + detail + " on disk while you have unsaved edits. " +
                "Your changes were not overwritten - use Save or Save As to keep them.",
                ConsoleMessageType.Warning,
                ConsoleSource.FileWatcher,
                ConsoleCategory.FileSystem,
                null,
                tab.FilePath is { Length: > 0 } filePath
                    ? new ConsoleSourceLocation(filePath, 1, 0, 0)
                    : null);
            return;
        }

        // Inactive tabs are only flagged, and CheckAndPromptForExternalModification prompts later
        // once the tab is active.
        if (!ReferenceEquals(tab, _activeTab))
        {
            tab.IsExternallyModified = true;
            return;
        }

        ShowExternalModifiedPrompt(tab, recreated);
    }

    /// <summary>
    /// Prompts only for the active tab that has a path and no prompt already open. If the file no
    /// longer exists, the flag is cleared without prompting.
    /// </summary>
    internal void CheckAndPromptForExternalModification(EditorTab tab)
    {
        if (!ReferenceEquals(tab, _activeTab) || tab.IsReloadPromptOpen)
            return;

        if (tab.FilePath == null)
            return;

        if (!File.Exists(tab.FilePath))
        {
            tab.IsExternallyModified = false;
            return;
        }

        ShowExternalModifiedPrompt(tab, false);
    }

    private void ShowExternalModifiedPrompt(EditorTab tab, bool recreated)
    {
        // The prompt-open flag is set before the modal dialog, so events arriving during it are
        // skipped by HandleExternalModification. The finally block clears it even if the dialog or
        // reload throws.
        tab.IsExternallyModified = false;
        tab.IsReloadPromptOpen = true;
        try
        {
            var fileName = Path.GetFileName(tab.FilePath);
            var message = recreated
                ? "'" + fileName + "' was deleted and a new version now exists at the same location.\n\n" +
                  "The new version may not have the same contents. Do you want to load it?"
                : "'" + fileName + "' has been modified by another program.\n\n" +
                  "Do you want to reload it?";

            if (RtlMessageBox.Show(this, message, recreated ? "File Recreated" : "File Modified",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                ReloadTabFromDisk(tab);
            else if (tab.FilePath != null)
            {
                // On No, the file's current write time and size are passed to NotifySelfWrite, the
                // same call used after a reload. Errors while reading file info are ignored.
                try
                {
                    var fi = new FileInfo(tab.FilePath);
                    if (fi.Exists)
                        _fileWatchManager.NotifySelfWrite(tab.FilePath, fi.LastWriteTimeUtc, fi.Length);
                }
                catch
                {
                }
            }
        }
        finally
        {
            tab.IsReloadPromptOpen = false;
        }
    }

    /// <summary>
    /// Records the missing state and any rename target on the tab. The bar is shown now only for
    /// the active tab with no prompt open; UpdateFileMissingBar shows it when the tab is activated
    /// later.
    /// </summary>
    private void HandleExternalFileMissing(EditorTab tab, string? renamedToPath)
    {
        tab.IsMissingOnDisk = true;
        tab.RenamedToPath = renamedToPath;

        if (!tab.IsReloadPromptOpen && ReferenceEquals(tab, _activeTab))
            ShowFileMissingBar(tab);
    }

    internal void ShowFileMissingBar(EditorTab tab)
    {
        // Untitled tabs fall back to "This file" in the message.
        var fileName = tab.FilePath != null ? Path.GetFileName(tab.FilePath) : "This file";
        FileMissingMessage.Text = tab.RenamedToPath != null
            ? $"'{fileName}' was renamed or moved to '{tab.RenamedToPath}'."
            : "'" + fileName + "' has been deleted or moved on disk.";
        FileMissingBar.Visibility = Visibility.Visible;
    }

    internal void HideFileMissingBar()
    {
        FileMissingBar.Visibility = Visibility.Collapsed;
    }

    internal void UpdateFileMissingBar()
    {
        // The welcome tab never shows the bar, even if it is flagged as missing.
        if (_activeTab is { IsWelcomeTab: false, IsMissingOnDisk: true })
            ShowFileMissingBar(_activeTab);
        else
            HideFileMissingBar();
    }

    /// <summary>
    /// Reuses the ordinary Save As path, so hex and text tabs behave as they do from the menu.
    /// </summary>
    private void FileMissingSaveAs_Click(object sender, RoutedEventArgs e)
    {
        SaveAs_Click(sender, e);
    }

    private void FileMissingClose_Click(object sender, RoutedEventArgs e)
    {
        if (_activeTab != null)
            CloseTab(_activeTab, false);
    }

    internal void UpdateWatcherUnavailableBar()
    {
        // GetDirectoryHealth may return null. GetValueOrDefault turns that into the enum's default
        // value, so the bar appears only on an explicit Unavailable.
        if (_activeTab is { IsWelcomeTab: false } &&
            _activeTab.FilePath != null &&
            _fileWatchManager.GetDirectoryHealth(_activeTab.FilePath).GetValueOrDefault() == WatcherHealth.Unavailable)
            ShowWatcherUnavailableBar(_activeTab.FilePath);
        else
            HideWatcherUnavailableBar();
    }

    private void ShowWatcherUnavailableBar(string filePath)
    {
        var directory = Path.GetDirectoryName(filePath);
        WatcherUnavailableMessage.Text =
            "RTLStation could not monitor '" + directory +
            "' for external file changes. Files can still be edited, but changes made by other programs may not be " +
            "detected automatically.";
        WatcherUnavailableBar.Visibility = Visibility.Visible;
    }

    private void HideWatcherUnavailableBar()
    {
        WatcherUnavailableBar.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Does nothing for untitled tabs. Otherwise it retries the active file's directory and then
    /// re-evaluates the bar from the new health.
    /// </summary>
    private void WatcherRetry_Click(object sender, RoutedEventArgs e)
    {
        var filePath = _activeTab?.FilePath;
        var directory = filePath != null ? Path.GetDirectoryName(filePath) : null;
        if (directory == null)
            return;

        _fileWatchManager.RetryDirectory(directory);
        UpdateWatcherUnavailableBar();
    }

    /// <summary>
    /// The bar stays hidden only until UpdateWatcherUnavailableBar next finds the directory
    /// unavailable.
    /// </summary>
    private void WatcherDismiss_Click(object sender, RoutedEventArgs e)
    {
        HideWatcherUnavailableBar();
    }

    /// <summary>
    /// Replaces the tab's text with the file on disk and makes that the new clean baseline. A file
    /// that has vanished marks the tab missing instead.
    /// </summary>
    private void ReloadTabFromDisk(EditorTab tab)
    {
        if (tab.FilePath == null)
            return;

        if (!File.Exists(tab.FilePath))
        {
            tab.IsMissingOnDisk = true;
            if (ReferenceEquals(tab, _activeTab))
                ShowFileMissingBar(tab);
            RefreshTabHeader(tab);
            return;
        }

        string text;
        DateTime writeTime;
        long fileSize;
        // Any failure while loading or reading file info is logged and shown to the user, and the
        // document text is left as it was.
        try
        {
            var loaded = SourceFileService.Load(tab.FilePath, null);
            text = loaded.Text;
            ApplyLoadedEncodingToTab(tab, loaded);

            var fileInfo = new FileInfo(tab.FilePath);
            writeTime = fileInfo.LastWriteTimeUtc;
            fileSize = fileInfo.Length;
            tab.LastKnownWriteTimeUtc = writeTime;
        }
        catch (Exception ex)
        {
            AppLog.Logger.Error("File", "Could not reload '" + tab.FilePath + "'.", ex);
            RtlMessageBox.Show(this, "Could not reload file:\n" + ex.Message, "Reload Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // The write time and size captured just after loading are passed to NotifySelfWrite.
        _fileWatchManager.NotifySelfWrite(tab.FilePath, writeTime, fileSize);

        tab.IsMissingOnDisk = false;
        tab.RenamedToPath = null;

        // After replacing the text, the unsaved flag is cleared and a fresh disk baseline is
        // captured, so the reloaded text counts as saved.
        ReplaceDocumentAsNewBaseline(tab, text);
        tab.HasUnsavedChanges = false;
        tab.DiskBaseline = DocumentDiskBaseline.Capture(tab.FilePath, null);

        // Window-level UI is refreshed only when the reloaded tab is active; the tab header is
        // refreshed in every case.
        if (ReferenceEquals(tab, _activeTab))
        {
            ApplySyntaxHighlighting(tab.FilePath);
            UpdateTitle();
            UpdateStatusBar();
            HideFileMissingBar();
        }

        RefreshTabHeader(tab);
    }

    /// <summary>
    /// Moves focus to the next region, or the previous one when direction is negative. With no
    /// region focused, a positive direction starts at the first region and anything else at the
    /// last.
    /// </summary>
    internal void CycleFocusRegion(int direction)
    {
        var regions = GetFocusRegions();
        if (regions.Count == 0)
            return;

        var current = -1;
        for (var i = 0; i < regions.Count; i++)
        {
            if (regions[i].IsKeyboardFocusWithin)
            {
                current = i;
                break;
            }
        }

        int nextIndex;
        if (current < 0)
            nextIndex = direction > 0 ? 0 : regions.Count - 1;
        else
            nextIndex = ((current + direction) % regions.Count + regions.Count) % regions.Count;

        regions[nextIndex].Focus();
    }

    /// <summary>
    /// Only visible regions are included, in this order: folder tree, project tree, editor or hex
    /// surface, the active right-panel target, then the active tab header.
    /// </summary>
    private List<UIElement> GetFocusRegions()
    {
        var regions = new List<UIElement>();

        if (FolderTree.IsVisible)
            regions.Add(FolderTree);

        if (ProjectHierarchyTree.IsVisible)
            regions.Add(ProjectHierarchyTree);

        // The editor and the in-editor hex surface are alternatives, so at most one of them is
        // added.
        if (Editor.IsVisible)
            regions.Add(Editor);
        else if (HexViewerPage.IsVisible && HexViewSurface.IsVisible && IsHexSurfaceInEditor)
            regions.Add(HexViewSurface);

        if (_rightPanelOpen)
        {
            // Panel names not listed here add no region.
            UIElement? focusTarget = _activePanelName switch
            {
                "Problems" => ProblemsAllListBox,
                "Console" => ConsoleList,
                "DesignInspector" => DesignInspectorTabs,
                "Fsm" => FsmScrollViewer,
                "HexViewer" => HexViewerFocusTarget(),
                _ => null
            };
            if (focusTarget != null)
                regions.Add(focusTarget);
        }

        if (_openTabs.Count > 0 && _activeTab?.Header != null)
            regions.Add(_activeTab.Header);

        return regions;
    }

    /// <summary>
    /// A right-click selects and focuses the item under the pointer before its context menu opens.
    /// Clicks that are not on an item are left to normal handling.
    /// </summary>
    private void FolderTree_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var item = GetTreeViewItemFromSource(e.OriginalSource as DependencyObject);
        if (item == null)
            return;

        item.IsSelected = true;
        item.Focus();
        ShowFolderContextMenu(item);
        e.Handled = true;
    }

    /// <summary>
    /// Walks up from the clicked element to the nearest TreeViewItem. It stops at the first
    /// TreeView, so a click on a tree's empty area yields null.
    /// </summary>
    internal static TreeViewItem? GetTreeViewItemFromSource(DependencyObject? source)
    {
        var current = source;
        while (current != null)
        {
            if (current is TreeViewItem item)
                return item;

            if (current is TreeView)
                return null;

            current = ParentOf(current);
        }

        return null;
    }

    internal static DependencyObject? ParentOf(DependencyObject source)
    {
        // VisualTreeHelper.GetParent accepts only Visual or Visual3D. Content elements such as
        // Run, and visuals without a visual parent, fall back to the logical parent.
        if (source is Visual or System.Windows.Media.Media3D.Visual3D)
        {
            var visualParent = VisualTreeHelper.GetParent(source);
            if (visualParent != null)
                return visualParent;
        }

        return System.Windows.LogicalTreeHelper.GetParent(source);
    }
}
