/*
 * Handles the project panel's actions: pruning unsupported references, exporting a Tcl file list,
 * the Project Files window, project search, and the baseline capture for cross-file analysis.
 * Search runs in one of two modes. Name mode re-renders the tree synchronously. Content mode
 * snapshots its inputs, takes a generation and token from _projectSearch, scans on the thread
 * pool, and publishes only if that generation is still current. Either mode fills
 * _projectContentMatches in display order, and _projectNavigator steps through it by index.
 * BeginProjectSemanticCapture records each open document's identity and change counter, and
 * TryAttachProjectSemanticIndex later requires an exact match before reusing an index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using TalnoLor.Diagnostics;
using TalnoLor.Files;
using TalnoLor.Logging;
using TalnoLor.Project;
using TalnoLor.ProjectExport;

namespace TalnoLor;

// MainWindow — project-panel search, exports, project-file mutations, and the live-diagnostics
// baseline capture feeding the cross-file project analysis.
public partial class MainWindow
{
    /// <summary>
    /// Lists the references that fail the admissibility check and asks for confirmation, showing
    /// each path. It then removes them through ProjectService and prunes diagnostics for every
    /// removed file whose path resolves. The console count uses the list the service returns, not
    /// the previewed list.
    /// </summary>
    private void ProjectPanelCtx_RemoveUnsupportedEntries()
    {
        if (!ProjectService.IsProjectOpen) return;

        // Select references whose extension is not admissible as a design source.
        var unsupported = ProjectService.Project.RtlFiles
            .Where(f => !RtlProjectFilePolicy.IsAdmissibleProjectFile(f.FilePath))
            .ToList();

        // With nothing to remove, the method shows a notice and returns without touching the
        // project.
        if (unsupported.Count == 0)
        {
            RtlMessageBox.Show("No unsupported entries were found in this project.", "Remove Unsupported Entries",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var listed = string.Join("\n", unsupported.Select(f => "  • " + f.FilePath));
        var confirm = RtlMessageBox.Show(
            $"The following {unsupported.Count} project reference(s) are not supported HDL " +
            "sources and will be removed from the project. The files themselves will not be deleted.\n\n" +
            listed + "\n\n" +
            "Remove these references?",
            "Remove Unsupported Entries",
            MessageBoxButton.YesNo, MessageBoxImage.Warning);
        // Any answer other than Yes leaves the project unchanged.
        if (confirm != MessageBoxResult.Yes) return;

        var removed = ProjectService.RemoveUnsupportedEntries();
        foreach (var rtlFile in removed)
        {
            // A removed entry whose path throws one of these three exception types, or resolves to
            // null, only misses diagnostic pruning; its reference is already gone. Other exception
            // types propagate.
            string resolved;
            try { resolved = ProjectService.ResolveFilePath(rtlFile); }
            catch (Exception ex) when (ex is ArgumentException or PathTooLongException or NotSupportedException) { continue; }
            if (resolved != null)
                PruneProjectDiagnosticsForFile(resolved);
        }
        // Runs once after all pruning, not once per removed file.
        InvalidateProjectHierarchy();

        RefreshProjectPanelUI();
        AddConsoleMessage(
            $"Removed {removed.Count} unsupported project reference(s).",
            ConsoleMessageType.Warning,
            ConsoleModel.ConsoleSource.Project,
            ConsoleModel.ConsoleCategory.Validation);
    }

    private void ProjectToolbarRefresh_Click(object sender, RoutedEventArgs e) => StartProjectRefresh();

    /// <summary>
    /// Collects resolved paths in fileset order, asks for a destination, builds the Tcl text and
    /// writes it. A write failure is reported on the toolbar and nothing is logged to the console.
    /// </summary>
    private void ProjectPanelCtx_ExportTcl()
    {
        if (!ProjectService.IsProjectOpen) return;
        var projectDir = ProjectService.ProjectDirectory;
        if (projectDir is null) return;

        // Resolved design units in fileset order; unresolvable entries are skipped, not invented.
        var sources = new List<string>();
        foreach (var rtlFile in ProjectService.Project.RtlFiles)
        {
            string resolved;
            // A null resolution falls back to the stored path, so the entry is still exported.
            // Only the three listed exceptions drop an entry, and each drop is logged.
            try { resolved = ProjectService.ResolveFilePath(rtlFile) ?? rtlFile.FilePath; }
            catch (Exception ex) when (ex is ArgumentException or PathTooLongException or NotSupportedException)
            {
                AppLog.Logger.Warning("Export",
                    "A project entry could not be resolved to a path and was left out of the Tcl export.", ex);
                continue;
            }
            sources.Add(resolved);
        }

        // An empty list ends the action before any dialog is shown.
        if (sources.Count == 0)
        {
            ShowToolbarStatus("This project has no files to export.");
            return;
        }

        var dest = _userDecisions.AskExportPath(
            ProjectTclExporter.SuggestedFileName(ProjectService.ProjectDisplayName),
            "Tcl file list (*.tcl)|*.tcl|All files (*.*)|*.*",
            projectDir);
        // A null or empty answer from the dialog counts as cancelled.
        if (string.IsNullOrEmpty(dest)) return;

        var content = ProjectTclExporter.Build(
            ProjectService.ProjectDisplayName, ProjectService.Project.TopModuleName, projectDir, sources);

        var write = DiagnosticExportFileWriter.Write(dest!, content);
        if (!write.Succeeded)
        {
            // Uses the writer's own message when it has one, else a generic one.
            ShowToolbarStatus(write.UserMessage ?? "The Tcl file list could not be written.",
                StatusErrorBrush(), 3.5);
            return;
        }

        // The count includes entries exported under their fallback stored path.
        ShowToolbarStatus($"Exported {sources.Count} file(s) to {System.IO.Path.GetFileName(dest)}.",
            StatusSuccessBrush());
        AddConsoleMessage(
            $"Wrote a Tcl file list of {sources.Count} project file(s) to {dest}.",
            ConsoleMessageType.Info,
            ConsoleModel.ConsoleSource.Project,
            ConsoleModel.ConsoleCategory.Import);
    }

    private void ProjectSaveHeaderBtn_Click(object sender, RoutedEventArgs e) => SaveProject_Click(sender, e);

    /// <summary>
    /// A null owner here, while the Project Files window passes itself as the owner of the
    /// add-files flow.
    /// </summary>
    private void ProjectAddFileHeaderBtn_Click(object sender, RoutedEventArgs e) =>
        ProjectPanelCtx_AddFiles(null);

    // Opens the Project Files window as a non-modal companion for inspecting and removing project
    // entries. Removal goes through the same report path the panel uses.
    private void ProjectFilesHeaderBtn_Click(object sender, RoutedEventArgs e)
    {
        if (!ProjectService.IsProjectOpen) return;
        var dir = ProjectService.ProjectDirectory;
        if (dir is null) return;

        // Re-check disk presence when the window opens so a file deleted meanwhile is reported
        // missing now.
        ProjectService.RefreshFileAvailability();

        // The view model is rebuilt from the live project on every request.
        ProjectFilesWindow.Show(this,
            rows: () =>
            {
                // The active-design classification needs a module index; without one, null is
                // passed and the model is built without it.
                var index = CurrentHierarchy.ModuleIndex;
                var active = index != null ? RtlActiveDesignAnalyzer.Classify(ProjectService.Project, dir, index) : null;
                return ProjectFilesWindowModel.Build(ProjectService.Project, dir, active, index);
            },
            removeFile: (owner, path) => RemoveProjectFileAndReport(path, owner),
            addFiles: owner => ProjectPanelCtx_AddFiles(owner),
            exportTcl: ProjectPanelCtx_ExportTcl,
            refresh: () =>
            {
                // Same disk-presence recheck the open path runs, followed by a project refresh.
                ProjectService.RefreshFileAvailability();
                StartProjectRefresh();
            },
            setIp: (owner, row, designated) =>
            {
                // Null IpModules is treated as empty, and an empty set makes the toggle a no-op.
                var components = row.IpModules ?? Array.Empty<string>();
                if (components.Count == 0) return;
                var result = ProjectService.SetIpComponentsAndSave(components, designated);
                // Stops when ReportProjectMutation returns false or when the save changed nothing
                // on disk. Only a real change invalidates the hierarchy, refreshes the panel and
                // reports the new designation.
                if (!ReportProjectMutation(result) ||
                    result.Outcome == ProjectMutationOutcome.SuccessNoDiskChange) return;
                InvalidateProjectHierarchy();
                RefreshProjectPanelUI();
                ReportIpDesignationChange(components, designated);
            },
            setSupported: (owner, path, isSupported) =>
            {
                // Identical to the project-panel context-menu action.
                ProjectPanelCtx_SetSupportedFileMarking(path, isSupported);
            });
    }

    internal PanelSearchMode CurrentProjectSearchMode => _projectSearchMode;

    internal void InitProjectSearchOptions()
    {
        // Clears the guard first so the pressed states can be written from the current fields.
        _syncingProjectSearchOptions = false;
        SyncProjectSearchOptionButtons();
    }

    private void ProjectSearchModeName_Checked(object sender, RoutedEventArgs e)
    {
        // Ignores the Checked event that SyncProjectSearchOptionButtons raises when it sets
        // IsChecked.
        if (_syncingProjectSearchOptions) return;
        SetProjectSearchMode(PanelSearchMode.FileName);
    }

    private void ProjectSearchModeContents_Checked(object sender, RoutedEventArgs e)
    {
        if (_syncingProjectSearchOptions) return;
        SetProjectSearchMode(PanelSearchMode.FileContents);
    }

    /// <summary>
    /// Both handlers go through SetProjectSearchWholeWord, which applies the sync guard itself.
    /// </summary>
    private void ProjectSearchWholeWord_Checked(object sender, RoutedEventArgs e) =>
        SetProjectSearchWholeWord(true);
    private void ProjectSearchWholeWord_Unchecked(object sender, RoutedEventArgs e) =>
        SetProjectSearchWholeWord(false);

    // Changing a search option invalidates every outstanding request first (a worker can be past
    // its last cancellation check), re-searches, and re-syncs the pressed states.
    internal void SetProjectSearchWholeWord(bool wholeWord)
    {
        if (_syncingProjectSearchOptions) return;
        // An unchanged value is a no-op: no cancellation, reset or re-search.
        if (_projectSearchWholeWord == wholeWord) return;
        _projectSearch.CancelOutstanding();
        _projectContentSearchRunning = false;
        _projectSearchWholeWord = wholeWord;
        // The order matters: the running flag is cleared before the sync, so the cancel button is
        // hidden until the new search sets it again.
        ResetProjectSearchResultState();
        SyncProjectSearchOptionButtons();
        RunProjectSearch();
    }

    internal void SetProjectSearchMode(PanelSearchMode mode)
    {
        // Even an unchanged mode re-syncs, so the pressed states always reflect the field.
        if (_projectSearchMode == mode)
        {
            SyncProjectSearchOptionButtons();
            return;
        }

        // Set before RunProjectSearch so a fast completion never races a stale mode flag. The
        // name mode is a synchronous tree filter and does not need project state; content search
        // checks the mode, project path, and live token before publishing anything.
        _projectSearch.CancelOutstanding();
        _projectContentSearchRunning = false;
        _projectSearchMode = mode;
        ResetProjectSearchResultState();
        SyncProjectSearchOptionButtons();
        RunProjectSearch();
    }

    // The guard keeps the Checked handlers from reacting while the pressed states are set.
    internal void SyncProjectSearchOptionButtons()
    {
        // The finally block clears the guard even if a setter throws, so later user clicks are not
        // swallowed.
        _syncingProjectSearchOptions = true;
        try
        {
            var content = _projectSearchMode == PanelSearchMode.FileContents;
            ProjectSearchModeNameBtn.IsChecked = !content;
            ProjectSearchModeContentsBtn.IsChecked = content;
            ProjectSearchWholeWordBtn.IsChecked = _projectSearchWholeWord;
        }
        finally { _syncingProjectSearchOptions = false; }

        // The options bar is shown only while the search bar is open. The cancel button is shown
        // only while a content search is running.
        ProjectSearchOptionsBar.Visibility = ProjectSearchBar.IsOpen ? Visibility.Visible : Visibility.Collapsed;
        ProjectSearchCancelBtn.Visibility = _projectContentSearchRunning ? Visibility.Visible : Visibility.Collapsed;
    }

    // Re-runs a search for the current mode: re-filters the tree for name mode, or re-runs the
    // content search on the current query and options.
    internal void RunProjectSearch()
    {
        if (_projectSearchMode == PanelSearchMode.FileName)
        {
            RequestProjectTreeRender();
            return;
        }
        // Fire and forget. The continuation runs only on a fault, on the UI context, and logs
        // whatever escaped the async method.
        _ = RunProjectContentSearchAsync().ContinueWith(task =>
                AppLog.Logger.Warning("ProjectContentSearch", "The project content search failed unexpectedly.", task.Exception),
            CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private async Task RunProjectContentSearchAsync()
    {
        var query = ProjectSearchBar.Query;
        // A blank query restores the full tree instead of searching.
        if (string.IsNullOrWhiteSpace(query))
        {
            RestoreProjectTreeAfterSearch();
            return;
        }
        if (!ProjectService.IsProjectOpen)
        {
            ShowTreeMessage(ProjectHierarchyTree, "No project is open.");
            return;
        }

        // Everything the matches are computed from is captured now; the searched set is a snapshot
        // for this request. Closing the project mid-flight therefore publishes nothing.
        var wholeWord = _projectSearchWholeWord;
        // The path, directory and candidate set are read once here. The later currency check
        // compares against this captured project path.
        var projectPath = ProjectService.ProjectFilePath;
        var projectDirectory = ProjectService.ProjectDirectory;
        var entries = ProjectSearchScope.Resolve(ProjectService.Project?.RtlFiles, ProjectService.ProjectDirectory);
        var candidates = ProjectSearchScope.ContentCandidates(entries);

        // Every exit after this point calls CompleteRequest with this generation.
        var (generation, token) = _projectSearch.BeginRequest();
        // Set before the sync so the cancel button appears for this run.
        _projectContentSearchRunning = true;
        SyncProjectSearchOptionButtons();
        ShowTreeMessage(ProjectHierarchyTree, FolderPanelMessages.For(FolderPanelState.SearchingContents));

        // Progress<T> posts its callback to the context captured when it is created, here the UI
        // thread. Updates are dropped once the generation is superseded or the run is marked
        // stopped, so a late update cannot overwrite the canceled message.
        var progress = new Progress<ContentSearchProgress>(p =>
        {
            if (!_projectSearch.MayPublish(generation) || !_projectContentSearchRunning) return;
            ShowTreeMessage(ProjectHierarchyTree,
                FolderPanelMessages.ContentSearchProgressText(p.FilesScanned, p.MatchesFound));
        });

        ContentSearchReport? report = null;
        Exception? failure = null;
        try
        {
            // The token goes to both Task.Run and the engine. A cancellation or any other
            // exception lands in failure instead of escaping.
            report = await Task.Run(() => ContentSearchEngine.Search(
                candidates, null, projectDirectory, query, wholeWord, ContentSearchLimits.Default,
                RealContentSearchFileSystem.Instance, progress, token), token);
        }
        catch (Exception ex)
        {
            failure = ex;
        }

        // Switching to name mode, closing the project, or opening one with a different file path
        // (compared case-insensitively) makes the result stale.
        var stillCurrent = _projectSearchMode == PanelSearchMode.FileContents &&
                           ProjectService.IsProjectOpen &&
                           string.Equals(ProjectService.ProjectFilePath, projectPath, StringComparison.OrdinalIgnoreCase);
        var outcome = _projectSearch.Classify(generation, failure, stillCurrent);

        // Cleared and synced before the outcome branches, so every completion path hides the
        // cancel button.
        _projectContentSearchRunning = false;
        SyncProjectSearchOptionButtons();
        // A superseded or canceled run returns quietly and leaves the tree to whatever replaced or
        // canceled it.
        if (outcome is FolderSearchOutcome.Superseded or FolderSearchOutcome.Canceled)
        {
            _projectSearch.CompleteRequest(generation);
            return;
        }
        // Every other non-completed outcome is logged with the failure and shown as a message in
        // the tree.
        if (outcome != FolderSearchOutcome.Completed)
        {
            AppLog.Logger.Warning("ProjectContentSearch",
                $"Content search of '{projectPath}' failed ({outcome}).", failure);
            ShowTreeMessage(ProjectHierarchyTree,
                FolderSearchCoordinator.MessageFor(outcome, null));
            _projectSearch.CompleteRequest(generation);
            return;
        }
        // A last generation check just before the tree is replaced.
        if (!_projectSearch.MayPublish(generation))
        {
            _projectSearch.CompleteRequest(generation);
            return;
        }
        PublishProjectContentResults(report!, query, entries);
        _projectSearch.CompleteRequest(generation);
    }

    private void PublishProjectContentResults(ContentSearchReport report, string query,
                                              IReadOnlyList<ProjectSearchEntry> entries)
    {
        // The tree, the match list and the navigator are cleared together so their indices stay
        // aligned.
        ProjectHierarchyTree.Items.Clear();
        _projectContentMatches.Clear();
        _projectNavigator.Clear();
        ProjectSearchResultCount.Text = FolderPanelMessages.ContentResultSummary(report.FilesWithMatches, report.TotalMatches);
        SetResultCountAccessibleName(ProjectSearchResultCount);

        // The zero-result message names the condition; the count is reset to zero.
        if (report.Groups.Count == 0)
        {
            // With no groups, the message names the query, the summary is forced to zero, and any
            // partial-results note still follows.
            ShowTreeMessage(ProjectHierarchyTree, FolderPanelMessages.For(FolderPanelState.NoContentResults, query));
            ProjectSearchResultCount.Text = FolderPanelMessages.ContentResultSummary(0, 0);
            SetResultCountAccessibleName(ProjectSearchResultCount);
            AppendProjectPartialNote(report);
            UpdateProjectSearchResultCount();
            return;
        }

        // Each group appends its match rows to _projectContentMatches while it is built.
        foreach (var group in report.Groups)
            ProjectHierarchyTree.Items.Add(BuildProjectContentGroup(group, entries));

        AppendProjectPartialNote(report);
        // Reset after the groups are built, because only then does the list hold its final count.
        _projectNavigator.Reset(_projectContentMatches.Count);
        UpdateProjectSearchResultCount();
    }

    private void AppendProjectPartialNote(ContentSearchReport report)
    {
        var note = FolderPanelMessages.PartialSummary(report);
        // The note is added only when PartialSummary returns one, and it always goes after the
        // result groups.
        if (note is null) return;
        AppLog.Logger.Information("ProjectContentSearch",
            $"Partial results: limit={report.HitResultLimit} tooLarge={report.SkippedTooLarge} " +
            $"binary={report.SkippedBinary} unreadable={report.Unreadable}");
        ProjectHierarchyTree.Items.Add(BuildSearchNote(note));
    }

    private TreeViewItem BuildProjectContentGroup(ContentFileGroup group, IReadOnlyList<ProjectSearchEntry> entries)
    {
        var header = BuildTreeItemHeader(group.FileName, false, Path.GetExtension(group.DisplayPath));
        // A truncated group reads like "3 of 10" when it holds 3 of 10 matches; otherwise it shows
        // only the total.
        var matchesText = group.Truncated ? $"   {group.Matches.Count} of {group.TotalMatches}" : $"   {group.TotalMatches}";
        header.Children.Add(MutedRunText(matchesText, small: true));
        // Takes the first entry with a known absolute path that is the same file as the group. If
        // none matches, the location reads "(project root)".
        var locationEntry = entries.FirstOrDefault(e => e.AbsolutePath is not null &&
                                                        RtlProjectFilePolicy.AreSameFile(e.AbsolutePath, group.CanonicalPath));
        header.Children.Add(MutedRunText("   " + (locationEntry?.DisplayPath ?? "(project root)"), small: false));
        if (!group.Openable) header.Children.Add(MutedRunText("   (not opened in the editor)", small: false));

        header.ToolTip = group.Openable
            ? group.CanonicalPath
            : group.CanonicalPath + "\n" + TextFilePolicy.DescribeWhyNotOpenable(group.DisplayPath);

        var groupItem = new TreeViewItem { Header = header, Tag = group.CanonicalPath, IsExpanded = true };
        AutomationProperties.SetName(groupItem,
            $"{group.FileName}, {group.TotalMatches} match{(group.TotalMatches == 1 ? "" : "es")}");

        // Rows go into the group and into the flat list in the same order, so navigator indices
        // follow display order.
        foreach (var match in group.Matches)
        {
            var item = BuildProjectContentMatch(group, match);
            groupItem.Items.Add(item);
            _projectContentMatches.Add(item);
        }
        return groupItem;
    }

    private TreeViewItem BuildProjectContentMatch(ContentFileGroup group, ContentMatch match)
    {
        // Place → preview, with the position a constant-width number and the matched text carrying
        // the ordinary search-match highlight.
        var header = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // The right-aligned column, at least 34 wide, keeps line numbers of different lengths
        // aligned.
        var lineText = new TextBlock
        {
            Text = match.Line.ToString(), MinWidth = 34, TextAlignment = TextAlignment.Right,
            Margin = new Thickness(0, 0, Metrics.Space8, 0), VerticalAlignment = VerticalAlignment.Center,
            FontFamily = Typography.CodeFont, FontSize = Typography.Body
        };
        lineText.SetResourceReference(TextBlock.ForegroundProperty, "ThemeMutedTextBrush");
        header.Children.Add(lineText);

        var preview = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center, FontFamily = Typography.CodeFont,
            FontSize = Typography.Body, TextTrimming = TextTrimming.CharacterEllipsis
        };
        AppendHighlightedRuns(preview, match.Preview, match.PreviewMatchStart, match.PreviewMatchLength);
        header.Children.Add(preview);

        var item = new TreeViewItem
        {
            Header = header,
            Tag = group.CanonicalPath,
            ToolTip = $"{group.CanonicalPath}\nLine {match.Line}, column {match.Column}"
        };
        AutomationProperties.SetName(item, $"Line {match.Line}: {match.Preview}");
        // This help text is replaced with the not-openable reason when the file cannot be opened.
        AutomationProperties.SetHelpText(item, $"{group.FileName}, line {match.Line}, column {match.Column}");

        if (group.Openable)
        {
            // Only openable files get activation handlers. Other rows can still be selected by
            // Next/Previous but do nothing when activated.
            AttachProjectMatchActivation(item, group.CanonicalPath, match);
        }
        else
        {
            // A retained match in a file the editor cannot open says why in its help text.
            AutomationProperties.SetHelpText(item,
                TextFilePolicy.DescribeWhyNotOpenable(group.DisplayPath) ?? "");
        }
        return item;
    }

    // Activation handlers on the row itself cover the mouse and Enter paths.
    private void AttachProjectMatchActivation(TreeViewItem item, string path, ContentMatch match)
    {
        item.MouseLeftButtonUp += (_, e) =>
        {
            // The mouse handler acts only when the nearest TreeViewItem above the clicked element
            // is this row.
            if (GetTreeViewItemFromSource(e.OriginalSource as DependencyObject) != item) return;
            e.Handled = true;
            NavigateToProjectMatch(path, match);
        };
        item.KeyDown += (_, e) =>
        {
            // Only Enter activates; other keys keep their normal tree behaviour.
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            NavigateToProjectMatch(path, match);
        };
    }

    private void NavigateToProjectMatch(string path, ContentMatch match)
    {
        // A deleted file is reported before any editor navigation is attempted.
        if (!File.Exists(path))
        {
            ShowToolbarStatus($"'{System.IO.Path.GetFileName(path)}' is no longer available.");
            return;
        }

        // Select the exact match span.
        var failure = NavigateEditorToSpan(path, match.Line, match.Column,
            null, null, match.MatchLength);
        if (failure != TalnoLor.Diagnostics.NavigationFailureKind.None)
        {
            // The report carries the file, position and feature name and an empty module name, and
            // feeds both the log and the status bar.
            var report = TalnoLor.Diagnostics.NavigationFailureReport.For(failure,
                System.IO.Path.GetFileName(path), path, match.Line, match.Column,
                queriedModule: "", feature: "ProjectContentSearch");
            AppLog.Logger.Warning("ProjectContentSearch", report.BuildLogMessage());
            ShowToolbarStatus(report.UserMessage);
            return;
        }

        // A changed file lands on the line with a stated reason, never on coincidentally
        // matching text.
        if (match.MatchedText.Length > 0 &&
            !string.Equals(Editor.SelectedText, match.MatchedText, StringComparison.Ordinal))
            ShowToolbarStatus($"'{System.IO.Path.GetFileName(path)}' has changed since the search - " +
                "the exact location of '" + match.MatchedText + "' could not be restored.");
    }

    private void ProjectSearchNext_Click(object sender, RoutedEventArgs e) => MoveToProjectSearchResult(true);
    private void ProjectSearchPrev_Click(object sender, RoutedEventArgs e) => MoveToProjectSearchResult(false);

    internal void MoveToProjectSearchResult(bool forward)
    {
        if (!_projectNavigator.HasResults) return;
        // The navigator returns an index into _projectContentMatches. An index outside the list is
        // ignored rather than dereferenced.
        var nextIndex = forward ? _projectNavigator.Next() : _projectNavigator.Previous();
        if (nextIndex < 0 || nextIndex >= _projectContentMatches.Count) return;

        var item = _projectContentMatches[nextIndex];
        // The selected row is scrolled into view, then the count shows the new position.
        item.IsSelected = true;
        item.BringIntoView();
        UpdateProjectSearchResultCount();
    }

    internal void UpdateProjectSearchResultCount()
    {
        // Only a valid position replaces the summary count.
        if (_projectNavigator.HasResults && _projectNavigator.CurrentIndex >= 0)
            ProjectSearchResultCount.Text = _projectNavigator.PositionText;
        SetResultCountAccessibleName(ProjectSearchResultCount);
        ProjectSearchNextBtn.IsEnabled = _projectNavigator.HasResults;
        ProjectSearchPrevBtn.IsEnabled = _projectNavigator.HasResults;
    }

    // Name mode: the matches are the rows marked as search matches, in display order.
    internal void PublishProjectNameResultCount()
    {
        // Rebuilds the match list from the rendered tree rather than from any search data.
        _projectContentMatches.Clear();
        CollectProjectMatchRows(ProjectHierarchyTree.Items);
        _projectNavigator.Reset(_projectContentMatches.Count);
        ProjectSearchResultCount.Text = FolderPanelMessages.NameResultSummary(_projectContentMatches.Count);
        SetResultCountAccessibleName(ProjectSearchResultCount);
        ProjectSearchNextBtn.IsEnabled = _projectNavigator.HasResults;
        ProjectSearchPrevBtn.IsEnabled = _projectNavigator.HasResults;
    }

    // Preorder walk over the tree. Children are pushed in reverse so they pop — and number — in
    // display order.
    private void CollectProjectMatchRows(ItemCollection items)
    {
        // Example: roots A and B, where A has children A1 and A2. Push B, A; pop A and push A2,
        // A1; then pop A1, A2, B. The result is A, A1, A2, B.
        var stack = new Stack<TreeViewItem>();
        for (var i = items.Count - 1; i >= 0; i--)
            if (items[i] is TreeViewItem root) stack.Push(root);

        while (stack.Count > 0)
        {
            var node = stack.Pop();
            // Any row marked as a search match counts, at any depth.
            if (ProjectRowMarker.GetIsSearchMatch(node)) _projectContentMatches.Add(node);
            for (var i = node.Items.Count - 1; i >= 0; i--)
                if (node.Items[i] is TreeViewItem child) stack.Push(child);
        }
    }

    internal void ResetProjectSearchResultState()
    {
        _projectContentMatches.Clear();
        _projectNavigator.Clear();
        // Neutral, named reset.
        ProjectSearchResultCount.Text = FolderPanelMessages.NameResultSummary(0);
        SetResultCountAccessibleName(ProjectSearchResultCount);
        ProjectSearchNextBtn.IsEnabled = false;
        ProjectSearchPrevBtn.IsEnabled = false;
    }

    private void ProjectSearchCancel_Click(object sender, RoutedEventArgs e) => CancelProjectSearch();

    // Cancel keeps the query, returns results and navigation to search ready, and the tree says
    // what happened.
    internal void CancelProjectSearch()
    {
        // The order lets the canceled message stick: the late progress callback and the completion
        // path both drop output once the generation is canceled and the running flag is cleared.
        _projectSearch.CancelOutstanding();
        _projectContentSearchRunning = false;
        ResetProjectSearchResultState();
        ShowTreeMessage(ProjectHierarchyTree, FolderPanelMessages.For(FolderPanelState.SearchCanceled));
        SyncProjectSearchOptionButtons();
    }

    internal void ClearProjectSearch()
    {
        _projectSearch.CancelOutstanding();
        _projectContentSearchRunning = false;
        ResetProjectSearchResultState();
        // The bar is closed before the sync, so the options bar collapses with it.
        ProjectSearchBar.Close();
        SyncProjectSearchOptionButtons();
        RestoreProjectTreeAfterSearch();
    }

    private void RestoreProjectTreeAfterSearch()
    {
        // A worker past its last cancellation check would otherwise wipe the tree after it was
        // handed the empty-query state.
        _projectSearch.CancelOutstanding();
        // Also reached from the blank-query path of RunProjectContentSearchAsync.
        RenderProjectHierarchyTree();
    }

    // Project open/close/replace: every outstanding request is cancelled and publishes nothing.
    // The options return to their cold defaults, so the next query starts from file-name search.
    internal void InvalidateProjectSearchForProjectChange()
    {
        // Unlike cancel or clear, this also resets the mode and whole-word option.
        _projectSearch.CancelOutstanding();
        _projectContentSearchRunning = false;
        _projectSearchMode = PanelSearchMode.FileName;
        _projectSearchWholeWord = false;
        ResetProjectSearchResultState();
        SyncProjectSearchOptionButtons();
    }

    internal void DisposeProjectSearch() => _projectSearch.Dispose();

    /// <summary>Forgets the project check's per-file indexes and contexts (the project closed or was replaced).</summary>
    private void ClearProjectSemanticIndexes()
    {
        _projectSemanticIndexes.Clear();
        _projectContextArtifacts.Clear();
        _projectFragmentContexts.Clear();
        // The capture records go too, so TryAttachProjectSemanticIndex cannot match a document
        // from the previous project.
        _projectSemanticCapture.Clear();
    }

    /// <summary>
    /// Gives a tab without a symbol index the one the project check built for its file, when the
    /// check read this very text (same document, same change count, same length).
    /// </summary>
    private void TryAttachProjectSemanticIndex(EditorTab tab)
    {
        // Skips non-text tabs, tabs that already have an index, and tabs with a null or empty
        // path.
        if (!tab.IsTextDocument || tab.SymbolIndex != null || tab.FilePath is not { Length: > 0 } path) return;
        string canonical;
        // Any normalization failure means the tab gets no index.
        try { canonical = RtlProjectModuleIndexBuilder.NormalizePath(path); }
        catch { return; }
        if (!_projectSemanticIndexes.TryGetValue(canonical, out RtlProjectFileSemantics? semantics)) return;
        // All three must match. Example: a capture taken at change counter 5 no longer matches
        // once the tab reaches 6, so the index is not reused. A length different from the analyzed
        // length also rejects it.
        if (!_projectSemanticCapture.TryGetValue(canonical, out var captured)
            || captured.DocumentId != tab.DocumentId || captured.Revision != tab.DocumentChangeCounter
            || semantics.AnalyzedTextLength != tab.Document.TextLength) return;
        tab.SymbolIndex = semantics.Index;
    }

    // The cross-file side of a capture pass: open text documents under a known path are recorded
    // by canonical path with their identity and change counter, and get a fresh baseline.
    private RtlSymbolIndexRequest BeginProjectSemanticCapture()
    {
        // Cleared first so tabs closed since the last pass leave no record.
        _projectSemanticCapture.Clear();
        foreach (var tab in _openTabs)
        {
            if (!tab.IsTextDocument) continue;
            var path = tab.FilePath;
            if (path is null || path.Length == 0) continue;
            string canonical;
            // A path that cannot be normalized is skipped, with no record and no new baseline.
            try { canonical = RtlProjectModuleIndexBuilder.NormalizePath(path); }
            catch { continue; }
            // If two tabs normalize to the same path, the one later in _openTabs wins the record.
            _projectSemanticCapture[canonical] = (tab.DocumentId, tab.DocumentChangeCounter);
            // The baseline pairs the document version with a snapshot taken at capture time.
            tab.ProjectBaseline = DiagnosticBaseline.Of(tab.Document.Version, tab.Document.CreateSnapshot());
        }
        _projectDiagnosticsRestoredFromSnapshot = false;
        // The request carries the current project id and a newly issued analysis version.
        return new RtlSymbolIndexRequest(CurrentProjectId, NextSemanticAnalysisVersion());
    }
}
