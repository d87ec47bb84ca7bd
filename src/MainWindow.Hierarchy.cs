/*
 * Builds and redraws the project panel tree: the classified file sections, the hierarchy section
 * header, search filtering, and one tree item per hierarchy node. ReclassifyProjectFileSections
 * and TryAdoptHierarchySnapshot change the shared row list _projectTreeRows.
 * RequestProjectTreeRender batches requests into one background dispatcher call to
 * RenderProjectHierarchyTree, which clears ProjectHierarchyTree.Items and rebuilds them from that
 * list. Expansion is kept in two places: per section in _projectSectionExpansion, and per node by
 * path key in _projectTreeExpandedKeys. The adopted _hierarchySnapshot supplies the module index
 * and the header status that these methods read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace TalnoLor;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds the test, supported and not-in-active-design sections from the current snapshot's
    /// module index. It returns false and leaves every row alone when no project or directory is
    /// open, a refresh is running, or no index has been published yet. It returns true once the
    /// rows are rebuilt and a render is scheduled.
    /// </summary>
    bool ReclassifyProjectFileSections()
    {
        if (!ProjectService.IsProjectOpen
            || ProjectService.ProjectDirectory == null)
        {
            return false;
        }

        // A refresh might be replacing the project right now; classify only
        // once it has finished.
        if (ProjectRefreshInProgress)
            return false;

        // Classification uses the index in the adopted snapshot, so it reflects the last published
        // hierarchy rather than files changed since then.
        RtlProjectModuleIndex? index = CurrentHierarchy.ModuleIndex;
        if (index == null)
            return false;

        RtlActiveDesignResult result = RtlActiveDesignAnalyzer.Classify(
            ProjectService.Project!,
            ProjectService.ProjectDirectory!,
            index);

        // Files the project cannot find are passed along so the file sections
        // can account for them.
        var missingFilePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each missing file is resolved through the project service; if resolution throws or
        // yields null, the stored FilePath is used, so every missing file still adds an entry. The
        // set ignores case, so two paths that differ only in case count as one.
        foreach (RtlProjectFile file in ProjectService.Project.RtlFiles.Where(f => f.IsMissing))
        {
            string resolvedPath;
            try { resolvedPath = ProjectService.ResolveFilePath(file) ?? file.FilePath; }
            catch { resolvedPath = file.FilePath; }
            missingFilePaths.Add(resolvedPath);
        }

        // Only the three classified sections are removed, headers included; the hierarchy and
        // other sections stay, so repeated calls do not duplicate rows.
        _projectTreeRows.RemoveAll(r =>
            r.Section is ProjectPanelSection.TestFiles
                      or ProjectPanelSection.SupportedFiles
                      or ProjectPanelSection.NotInActiveDesign);
        // Cleared and then refilled from the files just emitted, so the list always matches the
        // rows now in the tree.
        _inactiveDesignFilePaths.Clear();

        List<RtlInactiveDesignFile> emittedAll =
            EmitClassifiedFileSections(result, missingFilePaths);
        _inactiveDesignFilePaths.AddRange(emittedAll.Select(f => f.FilePath));

        // The emitted rows were appended at the end of the list, so sorting puts them back into
        // section order before the render.
        SortProjectTreeRowsIntoSectionOrder();
        RequestProjectTreeRender();
        return true;
    }

    /// <summary>
    /// Adds a section header row and then one node row per file, with toNode mapping each file to
    /// its node. When EmitSectionHeader returns false, no file rows are added. Each row is tagged
    /// with its section, which is what lets ReclassifyProjectFileSections remove them again later.
    /// </summary>
    void EmitFileSection(
        ProjectPanelSection section,
        IReadOnlyList<RtlInactiveDesignFile> files,
        Func<RtlInactiveDesignFile, RtlProjectHierarchyNode> toNode)
    {
        if (!EmitSectionHeader(
                section,
                files.Count,
                showCount: true))
        {
            return;
        }

        foreach (RtlInactiveDesignFile file in files)
            _projectTreeRows.Add(
                ProjectTreeRow.ForNode(toNode(file), isTopModule: false, section));
    }

    /// <summary>
    /// Text for the top-module chip: a null or empty name gives "Set top module", and "cpu" gives
    /// "top: cpu".
    /// </summary>
    internal static string TopModuleChipText(string? topModuleName)
    {
        return string.IsNullOrEmpty(topModuleName)
            ? "Set top module"
            : "top: " + topModuleName;
    }

    /// <summary>
    /// Counts the root and all of its descendants by depth-first traversal with an explicit stack,
    /// so deep hierarchies do not deepen the call stack. Children are pushed in reverse so they pop
    /// in their original order. Example: a root with two children, one of which has a child, gives
    /// 4. A null root gives 0.
    /// </summary>
    internal static int CountHierarchyNodes(RtlProjectHierarchyNode? root)
    {
        if (root is null)
            return 0;

        int count = 0;
        var stack = new Stack<RtlProjectHierarchyNode>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            RtlProjectHierarchyNode node = stack.Pop();
            count++;
            for (int i = node.Children.Count - 1; i >= 0; i--)
                stack.Push(node.Children[i]);
        }

        return count;
    }

    /// <summary>
    /// A suppression index is built fresh on each call, and a new list is returned holding the
    /// diagnostics it does not ignore, in their original order.
    /// </summary>
    IReadOnlyList<HdlSyntaxError> ApplyProjectWarningSuppression(
        IReadOnlyList<HdlSyntaxError> diagnostics)
    {
        DiagnosticSuppressionIndex suppression = BuildSuppressionIndexForSession();
        return diagnostics.Where(d => !suppression.IsIgnored(d)).ToList();
    }

    /// <summary>
    /// The sorted rows go into a new list and are then copied back into _projectTreeRows in place,
    /// so code holding that list reference sees the new order.
    /// </summary>
    void SortProjectTreeRowsIntoSectionOrder()
    {
        List<ProjectTreeRow> sorted = ProjectPanelSectionOrder.Sort(
            _projectTreeRows,
            static row => row.Section);

        _projectTreeRows.Clear();
        _projectTreeRows.AddRange(sorted);
    }

    /// <summary>
    /// Recursive: true if this node or any descendant is unresolved or circular. Any stops at the
    /// first hit.
    /// </summary>
    static bool HasUnresolvedOrCircular(RtlProjectHierarchyNode node)
    {
        if (node.IsUnresolved || node.IsCircular)
            return true;

        return node.Children.Any(HasUnresolvedOrCircular);
    }

    /// <summary>
    /// Returns true only on success. A cancel logs at information level and shows no dialog. A
    /// Reload choice reloads the project from disk without a dialog. Any other failure logs a
    /// warning with the outcome and the disk/rollback flags, then shows a message box; the icon is
    /// Error when the rollback itself failed and Warning otherwise.
    /// </summary>
    internal bool ReportProjectMutation(TalnoLor.Project.ProjectMutationResult result)
    {
        if (result.Succeeded)
            return true;

        if (result.Outcome == TalnoLor.Project.ProjectMutationOutcome.Canceled)
        {
            TalnoLor.Logging.AppLog.Logger.Information(
                "Project",
                $"{result.Operation} was cancelled. {result.Detail}");
            return false;
        }

        // Choice is read with GetValueOrDefault, so a missing choice is compared as the enum's
        // default value.
        if (result.Choice.GetValueOrDefault() == TalnoLor.Project.ProjectConflictChoice.Reload)
        {
            ReloadProjectFromDisk();
            return false;
        }

        TalnoLor.Logging.AppLog.Logger.Warning(
            "Project",
            $"{result.Operation} failed ({result.Outcome}); diskChanged={result.DiskChanged} "
                + $"rolledBack={result.RolledBack}. {result.Detail}",
            result.Error);
        MessageBoxImage icon = result.Outcome == TalnoLor.Project.ProjectMutationOutcome.RollbackFailed
            ? MessageBoxImage.Error
            : MessageBoxImage.Warning;
        RtlMessageBox.Show(result.BuildUserMessage(), result.Operation, MessageBoxButton.OK, icon);
        return false;
    }

    // --- hierarchy snapshot publication ---------------------------------

    internal bool ProjectRefreshRequired => _projectRefresh.RefreshRequired;

    /// <summary>
    /// TryAdoptHierarchySnapshot swaps this snapshot after the current one agrees to be replaced.
    /// </summary>
    internal TalnoLor.Project.ProjectHierarchySnapshot CurrentHierarchy =>
        _hierarchySnapshot;

    /// <summary>
    /// Uses the scope module index when one is set and falls back to the snapshot's index
    /// otherwise; it is null when neither exists.
    /// </summary>
    internal RtlProjectModuleIndex? ProjectScopeModuleIndex =>
        _scopeModuleIndex ?? CurrentHierarchy.ModuleIndex;

    /// <summary>The include graph of the open project's module index, or null before the project was indexed.</summary>
    internal RtlIncludeGraph? CurrentIncludeGraph => ProjectScopeModuleIndex?.IncludeGraph;

    /// <summary>
    /// Bumps the hierarchy revision and drops the state derived from the old hierarchy: cached
    /// symbol info, the hover, and the inspector's view. The snapshot itself is not changed here.
    /// </summary>
    internal void InvalidateProjectHierarchy()
    {
        _hierarchyRevision.Bump();

        // Symbol cache, hover candidates and inspector source.
        _symbolInfoCache.Clear();
        InvalidateSymbolHover();
        OnInspectorHierarchyChanged();
    }

    /// <summary>
    /// The current snapshot decides through ShouldBeReplacedBy whether the candidate wins. If it
    /// does not, nothing changes and false is returned. If it does, the hierarchy header and the
    /// inspector are updated from the new snapshot.
    /// </summary>
    internal bool TryAdoptHierarchySnapshot(
        TalnoLor.Project.ProjectHierarchySnapshot candidate)
    {
        if (!_hierarchySnapshot.ShouldBeReplacedBy(candidate))
            return false;

        _hierarchySnapshot = candidate;
        UpdateHierarchySectionHeader();
        OnInspectorProjectAnalysisPublished();
        return true;
    }

    /// <summary>
    /// The status word and description follow the same priority: a refresh in progress first, then
    /// "refresh required", then the snapshot's own status. Both the stored row and the live header
    /// control are updated.
    /// </summary>
    void UpdateHierarchySectionHeader()
    {
        bool refreshRequired = ProjectRefreshRequired;
        string word = ProjectRefreshInProgress
            ? RefreshingHeaderWord
            : refreshRequired
                ? "refresh required"
                : _hierarchySnapshot.HeaderStatusWord;
        string description = ProjectRefreshInProgress
            ? RefreshingHeaderDescription
            : refreshRequired
                ? "The project has changed since this hierarchy was built. Press Refresh to rebuild it."
                : _hierarchySnapshot.DescribeState;

        // Keep the persisted row in sync so item-generator refreshes (which
        // rebuild header controls from _projectTreeRows) show current status.
        for (int i = 0; i < _projectTreeRows.Count; i++)
        {
            // The row is replaced with a copy whose fields match it except for the new word and
            // description. Only the first hierarchy header row is updated, because of the break.
            ProjectTreeRow row = _projectTreeRows[i];
            if (!row.IsSectionHeader || row.Section != ProjectPanelSection.Hierarchy)
                continue;

            _projectTreeRows[i] = ProjectTreeRow.SectionHeader(
                ProjectPanelSection.Hierarchy,
                row.ItemCount,
                row.AccessibleName ?? "",
                row.IsExpandedLabel,
                row.ShowCount,
                word,
                description,
                row.TopModuleText,
                row.IsTopModuleUnresolved);
            break;
        }

        // When no hierarchy header control is rendered, for example when search hides the section,
        // only the stored row is updated and the next render shows it.
        ProjectSectionHeader? header = FindSectionHeaderControl(ProjectPanelSection.Hierarchy);
        if (header is null)
            return;

        header.StatusText = word;
        header.ToolTip = description;
        AutomationProperties.SetHelpText(header, description);
    }

    /// <summary>
    /// Looks only at the top-level items of ProjectHierarchyTree, where section headers are placed
    /// with their section as the Tag. Returns the first match, or null.
    /// </summary>
    ProjectSectionHeader? FindSectionHeaderControl(ProjectPanelSection section)
    {
        foreach (object? item in ProjectHierarchyTree.Items)
        {
            if (item is not TreeViewItem wrapper)
                continue;

            if (wrapper.Header is not ProjectSectionHeader header
                || header.Tag is not ProjectPanelSection tagged)
            {
                continue;
            }

            if (tagged == section)
                return header;
        }

        return null;
    }

    /// <summary>
    /// The recorded value overrides the row's default in IsSectionExpanded. A render is then
    /// scheduled so the section's rows appear or disappear.
    /// </summary>
    void OnSectionHeaderExpandedChanged(ProjectPanelSection section, bool isExpanded)
    {
        _projectSectionExpansion[section] = isExpanded;
        RequestProjectTreeRender();
    }

    /// <summary>
    /// Rebuilds the whole tree from _projectTreeRows. While a file-contents search has a non-blank
    /// query, it returns early and leaves the tree as it is.
    /// </summary>
    void RenderProjectHierarchyTree()
    {
        if (_projectSearchMode == TalnoLor.Files.PanelSearchMode.FileContents
            && ProjectSearchBar.IsOpen
            && !string.IsNullOrWhiteSpace(ProjectSearchBar.Query))
        {
            return;
        }

        // Expansion is captured only when the previous render was not in search mode, so
        // expansions made by search never overwrite the recorded state.
        if (!_projectTreeInSearchMode)
            CaptureProjectTreeExpansionState();

        string? query = ProjectSearchBar.Query;
        bool inSearch = ProjectSearchBar.IsOpen
            && !string.IsNullOrWhiteSpace(query);
        _projectTreeInSearchMode = inSearch;

        ProjectHierarchyTree.Items.Clear();
        // visible is computed once over all node rows and limits which nodes are built; outside
        // search it is null, which means no filtering.
        HashSet<RtlProjectHierarchyNode>? visible = inSearch
            ? ProjectHierarchySearch.CollectVisible(
                _projectTreeRows.Where(r => r.Node is not null).Select(r => r.Node!),
                query!,
                _projectSearchWholeWord)
            : null;
        // One sibling-count dictionary is shared by all top-level rows, so two top-level rows with
        // the same base key still get distinct path keys.
        Dictionary<string, int> baseKeySiblingCounts = new(StringComparer.Ordinal);
        int visibleRowCount = 0;
        int searchMatchCount = 0;
        // During search, a section header is shown only if at least one of its node rows is in the
        // visible set.
        HashSet<ProjectPanelSection>? sectionsWithRows = inSearch
            ? SectionsWithVisibleRows(visible!)
            : null;
        bool skippingCollapsedSection = false;

        foreach (ProjectTreeRow row in _projectTreeRows)
        {
            if (row.IsSectionHeader)
            {
                ProjectPanelSection rowSection = row.Section;
                // The collapsed flag is reset at every header, even one skipped during search, and
                // applies to the rows that follow until the next header.
                skippingCollapsedSection = !IsSectionExpanded(row);
                if (inSearch && !sectionsWithRows!.Contains(rowSection))
                    continue;

                ProjectHierarchyTree.Items.Add(BuildSectionHeaderTreeViewItem(row));
                visibleRowCount++;
                continue;
            }

            // Rows under a collapsed section are hidden unless a search is
            // active.
            if (skippingCollapsedSection && !inSearch)
                continue;

            // BuildHierarchyTreeViewItem returns null for a node outside the visible set, so the
            // null check drops that row and its whole subtree.
            if (row.Node is RtlProjectHierarchyNode rowNode)
            {
                TreeViewItem? rowItem = BuildHierarchyTreeViewItem(
                    rowNode,
                    row.IsTopModule,
                    parentKey: "",
                    siblingKeyCounts: baseKeySiblingCounts,
                    searchQuery: inSearch ? query : null,
                    visible: visible);
                if (rowItem != null)
                {
                    ProjectHierarchyTree.Items.Add(rowItem);
                    visibleRowCount++;
                    // Adds the flagged matches in the built subtree, descendants included; this
                    // total decides whether the no-match message is shown.
                    searchMatchCount += CountSearchMatches(rowItem);
                }
            }
            else if (!inSearch)
            {
                if (row.EmptyState is ProjectPanelEmptyState state)
                {
                    // Empty state and include-directory rows are not filtered
                    // through the hierarchy search; the search only applies to
                    // project files, modules, instantiations and definitions.
                    ProjectHierarchyTree.Items.Add(BuildEmptyStateTreeViewItem(state));
                    visibleRowCount++;
                }
                else if (row.IncludeDirectory is TalnoLor.Project.ProjectIncludeDirectory includeDirectory)
                {
                    ProjectHierarchyTree.Items.Add(
                        BuildIncludeDirectoryTreeViewItem(includeDirectory));
                    visibleRowCount++;
                }
                else
                {
                    // Rows with neither a node, an empty state nor an include directory are shown
                    // as a muted label built from row.Label and IsExpandedLabel.
                    TreeViewItem emptyItem = new()
                    {
                        Header = row.Label,
                        IsExpanded = row.IsExpandedLabel
                    };
                    emptyItem.SetResourceReference(FrameworkElement.StyleProperty, "ProjectHierarchyNodeItem");
                    emptyItem.SetResourceReference(
                        Control.ForegroundProperty,
                        "ThemeMutedTextBrush");
                    if (row.AccessibleName != null)
                        AutomationProperties.SetName(emptyItem, row.AccessibleName);
                    ProjectHierarchyTree.Items.Add(emptyItem);
                    visibleRowCount++;
                }
            }
        }

        // A search publishes its result count; a normal render resets the search result state
        // instead.
        if (inSearch)
        {
            PublishProjectNameResultCount();
        }
        else
        {
            ResetProjectSearchResultState();
        }

        // The no-match message is added after any items already built and is not counted in
        // visibleRowCount.
        if (inSearch && searchMatchCount == 0)
        {
            string message =
                $"No project files, modules or instantiations match “{query}”.";
            TreeViewItem noMatch = new();
            noMatch.Header = message;
            noMatch.SetResourceReference(FrameworkElement.StyleProperty, "ProjectHierarchyNodeItem");
            noMatch.SetResourceReference(
                Control.ForegroundProperty,
                "ThemeMutedTextBrush");
            ProjectHierarchyTree.Items.Add(noMatch);
        }
    }

    /// <summary>
    /// Batches renders: further calls before the dispatcher runs add no work. The flag is cleared
    /// before rendering, so a request made during the render schedules one more. Background
    /// priority lets higher-priority dispatcher work, such as input and layout, run first.
    /// </summary>
    void RequestProjectTreeRender()
    {
        if (_projectTreeRenderPending)
            return;

        _projectTreeRenderPending = true;
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            new Action(() =>
            {
                _projectTreeRenderPending = false;
                RenderProjectHierarchyTree();
            }));
    }

    /// <summary>
    /// Collects each section that has at least one node row in the visible set.
    /// </summary>
    HashSet<ProjectPanelSection> SectionsWithVisibleRows(
        HashSet<RtlProjectHierarchyNode> visible)
    {
        HashSet<ProjectPanelSection> result = new();
        foreach (ProjectTreeRow row in _projectTreeRows)
        {
            if (row.Node is not null && visible.Contains(row.Node))
                result.Add(row.Section);
        }

        return result;
    }

    /// <summary>
    /// Counts the items in the subtree flagged as search matches, including the given item itself.
    /// Non-TreeViewItem children are not followed.
    /// </summary>
    static int CountSearchMatches(TreeViewItem item)
    {
        int count = 0;
        Stack<TreeViewItem> stack = new();
        stack.Push(item);
        while (stack.Count > 0)
        {
            TreeViewItem current = stack.Pop();
            if (ProjectRowMarker.GetIsSearchMatch(current))
                count++;

            foreach (object? child in current.Items)
            {
                if (child is TreeViewItem childItem)
                    stack.Push(childItem);
            }
        }

        return count;
    }

    /// <summary>
    /// A toggle recorded through the header wins; until one exists, the row's own default applies.
    /// </summary>
    bool IsSectionExpanded(ProjectTreeRow row)
    {
        return _projectSectionExpansion.TryGetValue(row.Section, out bool expanded)
            ? expanded
            : row.IsExpandedLabel;
    }

    /// <summary>
    /// Builds the header control and its tree item. The title falls back to the catalog title when
    /// the row has no label. Tag = section is what FindSectionHeaderControl matches on. The
    /// accessible name is set on both the control and the item.
    /// </summary>
    TreeViewItem BuildSectionHeaderTreeViewItem(ProjectTreeRow row)
    {
        bool isExpanded = IsSectionExpanded(row);

        ProjectSectionHeader header = new()
        {
            Title = row.Label ?? ProjectPanelSectionCatalog.Title(row.Section),
            ItemCount = row.ItemCount,
            ShowCount = row.ShowCount,
            StatusText = row.StatusText,
            TopModuleText = row.TopModuleText,
            IsTopModuleUnresolved = row.IsTopModuleUnresolved,
            IsExpanded = isExpanded,
            Tag = row.Section
        };
        header.SetResourceReference(FrameworkElement.StyleProperty, "ProjectSectionHeaderControl");

        string accessibleName = ProjectPanelAccessibility.SectionName(
            row.Section,
            isExpanded,
            row.ItemCount);
        AutomationProperties.SetName(header, accessibleName);
        if (row.StatusDescription is not null)
        {
            header.ToolTip = row.StatusDescription;
            AutomationProperties.SetHelpText(header, row.StatusDescription);
        }

        // The section is copied into a local so the handler captures this row's value.
        ProjectPanelSection section = row.Section;
        header.ExpandedChanged += (sender, _) =>
        {
            OnSectionHeaderExpandedChanged(section, ((ProjectSectionHeader)sender!).IsExpanded);
        };
        header.TopModuleClicked += (_, _) => ProjectPanelCtx_ChooseTopModule();

        TreeViewItem item = new() { Header = header };
        item.Tag = section;
        item.SetResourceReference(FrameworkElement.StyleProperty, "ProjectSectionHeaderItem");
        AutomationProperties.SetName(item, accessibleName);
        if (row.StatusDescription is not null)
            AutomationProperties.SetHelpText(item, row.StatusDescription);
        return item;
    }

    TreeViewItem BuildEmptyStateTreeViewItem(ProjectPanelEmptyState state)
    {
        // The action button is docked right before the text so the message
        // fills the remaining width.
        DockPanel content = new() { LastChildFill = true };
        content.Margin = (Thickness)FindResource("ProjectPanelEmptyStatePadding");

        // The action button is created only when both an id and a label are present.
        if (state.ActionId is not null && state.ActionLabel is not null)
        {
            Button action = new();
            action.Content = state.ActionLabel;
            action.Margin = new Thickness(Metrics.Space8, 0, 0, 0);
            action.Cursor = Cursors.Arrow;
            action.ToolTip = state.ActionLabel;
            action.SetResourceReference(FrameworkElement.StyleProperty, "SearchModeToggle");
            AutomationProperties.SetName(action, state.ActionLabel);
            // The id is copied into a local so the click runs the action that was current when the
            // item was built.
            string actionId = state.ActionId;
            action.Click += (_, _) => RunProjectPanelEmptyStateAction(actionId);
            DockPanel.SetDock(action, Dock.Right);
            content.Children.Add(action);
        }

        // MinWidth 0 with character trimming lets the message shrink and end in an ellipsis in a
        // narrow panel; the full text stays available in the tooltip.
        TextBlock text = new()
        {
            Text = state.Message,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MinWidth = 0,
            FontSize = Typography.Body,
            ToolTip = state.Message
        };
        text.SetResourceReference(
            TextBlock.ForegroundProperty,
            ProjectPanelEmptyStates.ForegroundKeyFor(state.Severity));
        content.Children.Add(text);

        TreeViewItem item = new() { Header = content, Focusable = true };
        item.SetResourceReference(FrameworkElement.StyleProperty, "ProjectHierarchyNodeItem");
        AutomationProperties.SetName(
            item,
            ProjectPanelAccessibility.EmptyStateName(state.Message, state.ActionLabel));
        return item;
    }

    /// <summary>
    /// Maps an empty-state action id to its command: both top-module ids open the same chooser, and
    /// unknown ids do nothing.
    /// </summary>
    void RunProjectPanelEmptyStateAction(string actionId)
    {
        switch (actionId)
        {
            case "selectTopModule":
            case "changeTopModule":
                ProjectPanelCtx_ChooseTopModule();
                break;
            case "addProjectFile":
                ProjectPanelCtx_AddFiles(null);
                break;
        }
    }

    /// <summary>
    /// Opening sets the mode to file-name search and clears old results before the bar toggles, so
    /// the option buttons synced next show that mode; the tree is then re-rendered at once. Closing
    /// clears the search instead.
    /// </summary>
    void ProjectSearchToggleBtn_Click(object sender, RoutedEventArgs e)
    {
        bool opening = !ProjectSearchBar.IsOpen;
        if (opening)
        {
            _projectSearchMode = TalnoLor.Files.PanelSearchMode.FileName;
            ResetProjectSearchResultState();
        }

        ProjectSearchBar.Toggle();
        SyncProjectSearchOptionButtons();
        if (opening)
        {
            RenderProjectHierarchyTree();
            return;
        }

        ClearProjectSearch();
    }

    /// <summary>
    /// Connects query changes to RunProjectSearch and returns focus to the toggle button when the
    /// bar is dismissed. Each call adds another pair of handlers.
    /// </summary>
    internal void InitProjectSearch()
    {
        ProjectSearchBar.QueryChanged += (_, _) => RunProjectSearch();
        ProjectSearchBar.Dismissed +=
            (_, _) => ProjectSearchToggleBtn.Focus();
        InitProjectSearchOptions();
    }

    /// <summary>
    /// Compares the open project's file path with the last one recorded, ignoring case. Two null
    /// paths count as equal and cause no reset. On any change, including opening or closing a
    /// project, the new path is stored, search state is invalidated and the bar closes.
    /// </summary>
    void ResetProjectSearchIfProjectChanged()
    {
        string? projectFilePath = ProjectService.Project?.ProjectFilePath;
        if (string.Equals(
                projectFilePath,
                _projectSearchProjectPath,
                StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _projectSearchProjectPath = projectFilePath;
        InvalidateProjectSearchForProjectChange();
        ProjectSearchBar.Close();
    }

    /// <summary>
    /// Recursively builds the tree item for a node and its children. It returns null when the node
    /// is outside the visible set. Each node's path key comes from its parent's key and its own
    /// base key, made unique among siblings through siblingKeyCounts. That key is what the recorded
    /// expansion state is stored under.
    /// </summary>
    TreeViewItem BuildHierarchyTreeViewItem(
        RtlProjectHierarchyNode node,
        bool isTopModule = false,
        string parentKey = "",
        Dictionary<string, int>? siblingKeyCounts = null,
        string? searchQuery = null,
        HashSet<RtlProjectHierarchyNode>? visible = null)
    {
        // Returning here skips the node's whole subtree, because its children are never visited.
        if (visible != null && !visible.Contains(node))
            return null!;

        // Callers that pass no sibling scope get a new, empty one.
        siblingKeyCounts ??= new Dictionary<string, int>(StringComparer.Ordinal);
        string currentKey = NextProjectTreeKey(siblingKeyCounts, ProjectTreeNodeBaseKey(parentKey, node));

        // The support role is described only for support-role files that have a path. The
        // compilation role is looked up only for support-role files that are analyzable HDL
        // sources; otherwise both stay null.
        ProjectRowPresentation presentation = ProjectRowPresentationBuilder.Build(
            node,
            isTopModule: isTopModule,
            topModuleName: ProjectService.Project?.TopModuleName,
            supportRole: node.FilePath is not null && node.IsSupportFileByRole
                ? RtlProjectFilePolicy.DescribeSupportRole(
                    RtlProjectFilePolicy.ClassifyFile(node.FilePath))
                : null,
            includeOnlyFragment: node.IsSupportFileByRole
                && RtlProjectFilePolicy.IsIncludeOnlyFragment(node.FilePath),
            compilationRole: node.IsSupportFileByRole && RtlProjectFilePolicy.IsAnalyzableHdlSource(node.FilePath ?? "")
                ? CompilationRoleOf(node.FilePath)
                : null);
        ProjectSearchMatchKind matchKind = searchQuery is null
            ? ProjectSearchMatchKind.None
            : ProjectHierarchySearch.MatchKind(node, searchQuery, _projectSearchWholeWord);
        bool isSearchMatch = matchKind != ProjectSearchMatchKind.None;
        bool isDuplicateDefinition = presentation.State.HasFlag(ProjectRowState.DuplicateDefinition);

        // Checks only direct children against the visible set; in search mode this alone decides
        // whether the row is expanded.
        bool hasVisibleDescendant = visible != null
            && node.Children.Any(visible.Contains);
        TreeViewItem item = new()
        {
            Header =
                BuildHierarchyRowHeader(presentation, searchQuery),
            Tag = node,
            // Rendered hierarchies start collapsed except for the Top Module
            // row. Search mode expands rows that lead to matching
            // descendants. Once expansion state has been recorded by unique
            // path key in _projectTreeExpandedKeys, it wins on every later
            // render.
            IsExpanded = visible != null
                ? hasVisibleDescendant
                : _projectTreeHasRecordedState
                    ? _projectTreeExpandedKeys.Contains(currentKey)
                    : isTopModule,
            ToolTip = presentation.Tooltip
        };
        item.SetResourceReference(FrameworkElement.StyleProperty, "ProjectHierarchyNodeItem");
        item.SetResourceReference(Control.ForegroundProperty, presentation.ForegroundKey);
        string rowName = ProjectPanelAccessibility.WithMatchSuffix(
            ProjectPanelAccessibility.RowName(presentation),
            ProjectHierarchySearch.MatchAccessibleSuffix(matchKind));
        AutomationProperties.SetName(item, rowName);
        string? rowDescription = ProjectPanelAccessibility.RowHelpText(presentation);
        if (rowDescription is not null)
            AutomationProperties.SetHelpText(item, rowDescription);
        ProjectRowMarker.SetIsSearchMatch(item, isSearchMatch);
        // MouseLeftButtonUp bubbles up through nested tree items. The source check ensures that
        // only the item actually clicked activates its node, not each of its ancestors.
        item.MouseLeftButtonUp += (_, e) =>
        {
            // A click on the expander arrow toggles the node but must not
            // also activate it.
            if (GetTreeViewItemFromSource(e.OriginalSource as DependencyObject) != item)
                return;
            if (IsWithinToggleButton(e.OriginalSource as DependencyObject))
                return;
            e.Handled = true;
            ActivateHierarchyNode(node);
        };
        // Enter activates the node. Marking the event handled keeps enclosing items' KeyDown
        // handlers from also activating their nodes.
        item.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter)
                return;
            e.Handled = true;
            ActivateHierarchyNode(node);
        };

        // A resolved-and-selected duplicate definition shows the definition
        // actually used for hierarchy resolution first under a
        // "Selected definition" group, then the rest under "Additional
        // definitions".
        if (isDuplicateDefinition && visible is null)
        {
            // The first definition is treated as the selected one and the rest as additional; for
            // example, three definitions give one selected leaf plus "Additional definitions (2)".
            // These groups are not built in search mode.
            IReadOnlyList<RtlProjectModuleDefinition> defs = node.AllDefinitions;
            TreeViewItem selectedGroup = new()
            {
                Header = "Selected definition",
                IsExpanded = true
            };
            selectedGroup.SetResourceReference(FrameworkElement.StyleProperty, "ProjectHierarchyNodeItem");
            selectedGroup.SetResourceReference(
                Control.ForegroundProperty,
                "ThemeMutedTextBrush");
            AutomationProperties.SetName(
                selectedGroup,
                "Selected definition, used for hierarchy resolution");
            selectedGroup.Items.Add(BuildDefinitionLeafTreeViewItem(defs[0], node.ModuleName, true));
            item.Items.Add(selectedGroup);

            TreeViewItem otherGroup = new()
            {
                Header = $"Additional definitions ({defs.Count - 1})",
                IsExpanded = true
            };
            otherGroup.SetResourceReference(FrameworkElement.StyleProperty, "ProjectHierarchyNodeItem");
            otherGroup.SetResourceReference(
                Control.ForegroundProperty,
                "ThemeMutedTextBrush");
            AutomationProperties.SetName(
                otherGroup,
                $"Additional definitions, {defs.Count - 1} not used for hierarchy resolution");
            for (int i = 1; i < defs.Count; i++)
                otherGroup.Items.Add(BuildDefinitionLeafTreeViewItem(defs[i], node.ModuleName, false));
            item.Items.Add(otherGroup);
        }

        // Instance-indexed sibling scope for child nodes.
        var childKeyCounts = new Dictionary<string, int>(StringComparer.Ordinal);

        foreach (RtlProjectHierarchyNode child in node.Children)
        {
            // Children are built with isTopModule left false; search and visibility settings pass
            // down unchanged.
            TreeViewItem? childItem = BuildHierarchyTreeViewItem(
                child,
                visible: visible,
                parentKey: currentKey,
                siblingKeyCounts: childKeyCounts,
                searchQuery: searchQuery);
            if (childItem != null)
                item.Items.Add(childItem);
        }


        return item;
    }
}
