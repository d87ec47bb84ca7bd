/*
 * Builds and drives the project panel: row headers with search highlighting, leaf items for module
 * definitions, navigation from rows to source, and the right-click and keyboard context menus. A
 * hierarchy row's header comes from a ProjectRowPresentation; its text runs are split into
 * highlighted and plain segments. Activating a row or choosing a menu command goes through one of
 * the navigation methods into NavigateToSource, and a FileNotFound result offers a project
 * refresh. Expansion state is saved into shared fields keyed by each node's structural position,
 * and is reset whenever the open project's file path changes. Menus are built from
 * ProjectPanelContextMenuModel entries using capabilities computed per node, and the chosen entry
 * id is dispatched to RunProjectRowCommand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using TalnoLor.Files;
using TalnoLor.Project;

namespace TalnoLor
{
    public partial class MainWindow
    {
        /// <summary>
        /// Builds the header as a DockPanel. The optional status group is added first and docked
        /// right, and the name TextBlock is added last. Because LastChildFill is set, that last
        /// child takes whatever width the status group leaves. Only the primary and type text
        /// receive the query, so the " : " separator and the detail text are never highlighted.
        /// </summary>
        private FrameworkElement BuildHierarchyRowHeader(ProjectRowPresentation presentation, string query)
        {
            DockPanel header = new DockPanel { LastChildFill = true };

            // Status glyph + label column with its own fixed width, docked
            // right so it stays outside any horizontal scroll region. The
            // label/detail group is the only thing that fills the remaining
            // space and scrolls horizontally.
            if (presentation.StatusGlyphKey != null || presentation.StatusLabel != null)
            {
                // The status panel is created when either a glyph key or a label is present.
                // FindResource throws if the margin, size or font-size resources are missing, so
                // those resource keys must exist in the theme.
                StackPanel statusPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = (Thickness)FindResource("ProjectPanelStatusMargin")
                };
                DockPanel.SetDock(statusPanel, Dock.Right);

                // TryFindResource returns null for an unknown key, and the pattern also rejects a
                // resource that is not a Geometry. In either case the glyph is left out while the
                // label can still show.
                if (presentation.StatusGlyphKey != null
                    && TryFindResource(presentation.StatusGlyphKey) is System.Windows.Media.Geometry glyphGeometry)
                {
                    // One size resource sets both width and height, and Stretch.Uniform scales the
                    // geometry to fit that square without distortion.
                    double glyphSize = (double)FindResource("ProjectPanelStatusGlyphSize");
                    System.Windows.Shapes.Path glyph = new System.Windows.Shapes.Path
                    {
                        Data = glyphGeometry,
                        Width = glyphSize,
                        Height = glyphSize,
                        Stretch = System.Windows.Media.Stretch.Uniform,
                        StrokeThickness = Icons.StrokeThickness,
                        StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                        StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                        StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                        Fill = System.Windows.Media.Brushes.Transparent,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, Metrics.Space4, 0),
                        Focusable = false
                    };
                    // SetResourceReference resolves the brush like a dynamic resource, so the
                    // stroke follows a theme switch without the row being rebuilt.
                    glyph.SetResourceReference(System.Windows.Shapes.Path.StrokeProperty, presentation.ForegroundKey);
                    statusPanel.Children.Add(glyph);
                }

                if (presentation.StatusLabel != null)
                {
                    TextBlock label = new TextBlock
                    {
                        Text = presentation.StatusLabel,
                        VerticalAlignment = VerticalAlignment.Center,
                        FontSize = (double)FindResource("ProjectPanelStatusFontSize")
                    };
                    // The label uses the same ForegroundKey as the glyph, so both parts of the
                    // status share one color.
                    label.SetResourceReference(TextBlock.ForegroundProperty, presentation.ForegroundKey);
                    statusPanel.Children.Add(label);
                }

                header.Children.Add(statusPanel);
            }

            // MinWidth 0 together with CharacterEllipsis lets the name shrink below its natural
            // width and end in an ellipsis instead of being clipped. The tooltip falls back to
            // DisplayLine when no Tooltip is set.
            TextBlock nameBlock = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MinWidth = 0,
                ToolTip = presentation.Tooltip ?? presentation.DisplayLine
            };
            // Runs are appended in order: primary, then " : " and the type, then the detail. For
            // PrimaryText "u0", TypeText "fifo" and DetailText "x" the block reads "u0 : fifo
            // x", and only "u0" and "fifo" can carry match highlighting.
            AppendRowRuns(nameBlock, presentation.PrimaryText, query, muted: false, bold: false);
            if (presentation.TypeText != null)
            {
                AppendRowRuns(nameBlock, " : ", null, muted: true, bold: false);
                AppendRowRuns(nameBlock, presentation.TypeText, query, muted: true, bold: false);
            }
            if (presentation.DetailText != null)
            {
                // Three spaces separate the detail from the name. A null query here means the
                // detail is always rendered as a single muted run.
                AppendRowRuns(nameBlock, "   " + presentation.DetailText, null, muted: true, bold: false);
            }

            // This must stay the last child added, because LastChildFill gives the remaining width
            // only to the final child.
            header.Children.Add(nameBlock);
            return header;
        }

        /// <summary>
        /// Appends one run per search-match/non-match segment of <paramref name="text"/>
        /// (bolded + theme-tinted where it matches the active query). With no active
        /// query the whole string is a single run.
        /// </summary>
        private static void AppendRowRuns(TextBlock block, string text, string query, bool muted, bool bold)
        {
            // Fast path: with no query, or a query that does not occur in the text, the whole
            // string becomes one run carrying the caller's bold and muted styling.
            if (query == null || !SearchHighlight.HasMatch(text, query))
            {
                Run plainRun = new Run(text);
                if (bold)
                {
                    plainRun.FontWeight = FontWeights.SemiBold;
                }

                if (muted)
                {
                    plainRun.SetResourceReference(TextElement.ForegroundProperty, "ThemeMutedTextBrush");
                }

                block.Inlines.Add(plainRun);
                return;
            }

            // Each segment's Start and Length index into text. For example, a match segment with
            // Start 2 and Length 3 over "counter" yields the run "unt". Match runs ignore the
            // muted and bold arguments and use the search theme colors; non-match runs keep the
            // caller's styling.
            foreach (HighlightSegment segment in SearchHighlight.Segment(text, query))
            {
                Run run = new Run(text.Substring(segment.Start, segment.Length));
                if (segment.IsMatch)
                {
                    // Matches use Bold, which is heavier than the SemiBold used for bold non-match
                    // text, so a match still stands out inside a bold row.
                    run.FontWeight = FontWeights.Bold;
                    run.SetResourceReference(TextElement.BackgroundProperty, "ThemeSearchMatchBg");
                    run.SetResourceReference(TextElement.ForegroundProperty, "ThemeSearchMatchFg");
                }
                else
                {
                    if (bold)
                    {
                        run.FontWeight = FontWeights.SemiBold;
                    }

                    if (muted)
                    {
                        run.SetResourceReference(TextElement.ForegroundProperty, "ThemeMutedTextBrush");
                    }
                }

                block.Inlines.Add(run);
            }
        }

        // ----------------------------------------------------------------------
        // Tree expansion state preservation.
        //
        // Keys identify a node by its structural position in the tree, so the
        // state survives a filesystem refresh that produces new node instances.
        // Kept internal (not private) so it can be unit tested directly.
        // ----------------------------------------------------------------------

        internal static string ProjectTreeNodeBaseKey(string parentKey, RtlProjectHierarchyNode node)
        {
            // The base key depends only on the parent key and the node. CaptureExpansionRecursive
            // chains it level by level, so a key encodes the node's path from the root.
            return ProjectTreeNodeKey.BaseKey(parentKey, node);
        }

        /// <summary>
        /// Returns a unique key for one tree node among same-base-key siblings,
        /// using the per-level sibling counts.
        /// </summary>
        internal static string NextProjectTreeKey(Dictionary<string, int> siblingKeyCounts, string baseKey)
        {
            // The counts dictionary must hold only one sibling level. CaptureExpansionRecursive
            // passes a fresh dictionary for each item's children, so duplicate base keys are
            // numbered among siblings only.
            return ProjectTreeNodeKey.Next(siblingKeyCounts, baseKey);
        }

        /// <summary>
        /// Persists the current disclosure state so a rebuild or a manual refresh
        /// keeps the user's collapsed/expanded choices.
        /// </summary>
        private void CaptureProjectTreeExpansionState()
        {
            // With no project open this is null. string.Equals treats two nulls as equal, so
            // repeated captures while no project is open do not trigger the reset below.
            string currentProjectPath = ProjectService.Project?.ProjectFilePath;
            // The comparison is case-insensitive. On a path change, the expanded keys, the
            // recorded flag and the section state are all reset, and the method returns without
            // walking the tree. The next capture for the same path is the first one to record
            // anything.
            if (!string.Equals(currentProjectPath, _projectTreeStatePath, StringComparison.OrdinalIgnoreCase))
            {
                _projectTreeExpandedKeys.Clear();
                _projectTreeHasRecordedState = false;
                _projectTreeStatePath = currentProjectPath;
                // Section disclosure is per project file, too - it does not leak
                // into an unrelated project.
                _projectSectionExpansion.Clear();
                return;
            }

            // Never capture from an empty tree: doing so would wipe the recorded
            // state without ever recording this project's real layout.
            if (!ProjectHierarchyTree.Items.OfType<TreeViewItem>().Any(i => i.Tag is RtlProjectHierarchyNode))
            {
                return;
            }

            // Clearing before the walk makes the set hold exactly the expanded nodes of the
            // current tree. Nodes that were collapsed since the last capture drop out.
            _projectTreeExpandedKeys.Clear();

            // A single counts dictionary is shared by all top-level items, so root-level siblings
            // with equal base keys receive distinct keys. The Ordinal comparer means keys match
            // only when exactly equal.
            Dictionary<string, int> siblingKeyCounts = new(StringComparer.Ordinal);
            foreach (TreeViewItem item in ProjectHierarchyTree.Items.OfType<TreeViewItem>())
            {
                // Root items use the empty string as their parent key.
                CaptureExpansionRecursive(item, "", siblingKeyCounts);
            }

            // The flag stays false after a reset until a non-empty tree for the current path has
            // been walked at least once.
            _projectTreeHasRecordedState = true;
        }

        /// <summary>
        /// Items whose Tag is not a hierarchy node are skipped together with their whole subtree.
        /// Each counted item consumes one sibling slot, even when it is collapsed.
        /// </summary>
        private void CaptureExpansionRecursive(TreeViewItem item, string parentKey, Dictionary<string, int> siblingKeyCounts)
        {
            if (item.Tag is not RtlProjectHierarchyNode node)
            {
                return;
            }

            string baseKey = ProjectTreeNodeBaseKey(parentKey, node);
            string key = NextProjectTreeKey(siblingKeyCounts, baseKey);

            // An item is recorded only when it is expanded and has children; an expanded leaf adds
            // nothing.
            if (item.IsExpanded && item.HasItems)
            {
                _projectTreeExpandedKeys.Add(key);
            }

            // Each level gets its own counts dictionary, and the children recurse with this item's
            // key as their parent key.
            Dictionary<string, int> childCounts = new(StringComparer.Ordinal);
            foreach (TreeViewItem child in item.Items.OfType<TreeViewItem>())
            {
                // The walk also descends into collapsed items, so an expanded descendant of a
                // collapsed item still has its state recorded.
                CaptureExpansionRecursive(child, key, childCounts);
            }
        }

        /// <summary>
        /// Returns the path used for display of one module definition: the
        /// project's stored form of the path, or just the file name when no
        /// project directory is known.
        /// </summary>
        private string DefinitionDisplayPath(string filePath)
        {
            string projectDirectory = ProjectService.ProjectDirectory;
            // Without a project directory, or with an empty path, only the file name is shown.
            // Path.GetFileName returns null for a null path and an empty string for an empty one.
            if (projectDirectory == null || string.IsNullOrEmpty(filePath))
            {
                return Path.GetFileName(filePath);
            }

            return ProjectPathPolicy.ToStoredPath(projectDirectory, filePath);
        }

        private TreeViewItem BuildDefinitionLeafTreeViewItem(RtlProjectModuleDefinition def, string moduleName, bool isSelected)
        {
            // Each definition is its own leaf node; clicking one navigates
            // directly to that exact record.
            string displayPath = DefinitionDisplayPath(def.FilePath);
            string roleText = isSelected ? "used for hierarchy" : "not used for hierarchy";
            TreeViewItem leafItem = new TreeViewItem
            {
                Header = $"{displayPath} : {def.Line}   ({roleText})",
                Tag = def,
                ToolTip = $"{def.FilePath}\nLine {def.Line}, Column {def.Column}\n" + (isSelected ? "Used for hierarchy resolution." : "Not used for hierarchy resolution.")
            };
            leafItem.SetResourceReference(StyleProperty, "ProjectHierarchyNodeItem");
            leafItem.SetResourceReference(ForegroundProperty, isSelected ? "ThemeTextBrush" : "ThemeMutedTextBrush");
            // The automation name spells out module, path, line and role, so assistive tools get
            // the same information as the header and the tooltip.
            AutomationProperties.SetName(leafItem, $"{moduleName} definition, {displayPath} line {def.Line}, {roleText}");

            // Navigation happens only when the nearest TreeViewItem around the click source is
            // this leaf. Marking the event handled keeps handlers further up the bubble route from
            // acting on the same click.
            leafItem.MouseLeftButtonUp += (_, e) =>
            {
                if (GetTreeViewItemFromSource(e.OriginalSource as DependencyObject) != leafItem)
                {
                    return;
                }

                e.Handled = true;
                NavigateToDefinitionRecord(moduleName, def);
            };
            // Only Enter is handled and consumed here. All other keys bubble on to the tree's own
            // key handler.
            leafItem.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Enter)
                {
                    return;
                }

                e.Handled = true;
                NavigateToDefinitionRecord(moduleName, def);
            };

            return leafItem;
        }

        /// <summary>
        /// True if <paramref name="source"/> is, or is nested inside,
        /// a toggle button, without crossing into another TreeViewItem.
        /// </summary>
        internal static bool IsWithinToggleButton(DependencyObject source)
        {
            // Walks upward from the source with ParentOf. It returns true at the first
            // ToggleButton, returns false at the first TreeViewItem reached before any toggle, and
            // returns false if it runs out of parents.
            for (DependencyObject current = source; current != null; current = ParentOf(current))
            {
                if (current is System.Windows.Controls.Primitives.ToggleButton)
                {
                    return true;
                }

                if (current is TreeViewItem)
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Nodes without a file path, and missing, circular or unresolved-group nodes, take the
        /// instance route, which shows a status message or falls back to the definition. All other
        /// nodes open their definition directly.
        /// </summary>
        private void ActivateHierarchyNode(RtlProjectHierarchyNode node)
        {
            if (node.FilePath == null)
            {
                NavigateHierarchyNodeInstance(node);
                return;
            }

            if (node.IsMissingFile || node.IsCircular || node.IsUnresolvedModuleGroup)
            {
                NavigateHierarchyNodeInstance(node);
            }
            else
            {
                NavigateToModuleDefinition(node);
            }
        }

        /// <summary>
        /// "Go to Instance": navigates to the parent instantiation file/line this
        /// node was reached through (falling back to its own definition when it
        /// has no instance location).
        /// </summary>
        private void NavigateHierarchyNodeInstance(RtlProjectHierarchyNode node)
        {
            // Each status-only case shows a toolbar message and returns without navigating. These
            // checks run before the instance-path check, so a flagged node never navigates.
            if (node.IsMissingFile)
            {
                string fileName = node.FilePath != null ? Path.GetFileName(node.FilePath) : "(unknown)";
                ShowToolbarStatus($"'{fileName}' - file was moved or no longer exists.", null, 3.5);
                return;
            }

            if (node.IsCircular)
            {
                ShowToolbarStatus($"'{node.ModuleName}' is part of a circular instantiation chain.", null, 3.5);
                return;
            }

            if (node.IsUnresolvedModuleGroup)
            {
                ShowToolbarStatus($"'{node.ModuleName}' is not declared in any project file - expand this entry to see where it is instantiated.", null, 3.5);
                return;
            }

            // With no instance location recorded, the node falls back to its own definition. That
            // call reports an unresolved module if the node has no file path either.
            if (node.InstanceFilePath == null)
            {
                NavigateToModuleDefinition(node);
                return;
            }

            // Only a FileNotFound result leads to the refresh prompt; any other result is left to
            // NavigateToSource.
            if (NavigateToSource(new SourceNavigationRequest
            {
                FilePath = node.InstanceFilePath,
                Line = node.InstanceLine,
                Column = node.InstanceColumn,
                TargetKind = SourceNavigationTargetKind.ModuleInstance
            }) == SourceNavigationResult.FileNotFound)
            {
                OfferMissingFileRefresh(node.ModuleName, node.InstanceFilePath);
            }
        }

        /// <summary>
        /// "Go to Module Definition": navigates to this module's own definition location.
        /// </summary>
        private void NavigateToModuleDefinition(RtlProjectHierarchyNode node)
        {
            if (node.FilePath == null)
            {
                // With no file path there is nothing to open. IP components get their own
                // explanation, and every other module gets the generic unresolved message.
                ShowToolbarStatus(node.Classification == RtlModuleClassification.IpComponent
                    ? $"'{node.ModuleName}' is an IP component, implemented outside this project, so it has no source to open."
                    : $"Module '{node.ModuleName}' could not be resolved to a file.", null, 3.5);
                return;
            }

            if (NavigateToSource(new SourceNavigationRequest
            {
                FilePath = node.FilePath,
                Line = node.Line,
                Column = node.Column,
                TargetKind = SourceNavigationTargetKind.ModuleDefinition
            }) == SourceNavigationResult.FileNotFound)
            {
                OfferMissingFileRefresh(node.ModuleName, node.FilePath);
            }
        }

        private void NavigateToDefinitionRecord(string moduleName, RtlProjectModuleDefinition def)
        {
            // Navigates to the exact record passed in, which may be an additional definition
            // rather than the one used for the hierarchy.
            if (NavigateToSource(new SourceNavigationRequest
            {
                FilePath = def.FilePath,
                Line = def.Line,
                Column = def.Column,
                TargetKind = SourceNavigationTargetKind.ModuleDefinition
            }) == SourceNavigationResult.FileNotFound)
            {
                OfferMissingFileRefresh(moduleName, def.FilePath);
            }
        }

        private void OfferMissingFileRefresh(string moduleName, string filePath)
        {
            // The dialog is modal. Only Yes starts a refresh; No leaves the tree as it is.
            if (RtlMessageBox.Show(
                    $"The source file for module '{moduleName}' could not be found:\n\n{filePath}\n\nThe file may have been moved, renamed, or deleted.\n\nRefresh the project hierarchy now?",
                    "File Not Found",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                StartProjectRefresh();
            }
        }

        private static string ResolveExplorerTarget(RtlProjectHierarchyNode node)
        {
            // Prefers the definition file and falls back to the instance file. The result is null
            // when neither is known, and callers treat null as having no target: copyPath copies
            // nothing and the target capabilities are false.
            return node.FilePath ?? node.InstanceFilePath;
        }

        // ----------------------------------------------------------------------
        // Project-panel context menu and keyboard affordance. Right-click selects
        // and focuses the right-clicked row before showing its menu.
        // ----------------------------------------------------------------------

        private void ProjectHierarchyTree_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // As a Preview (tunneling) handler this runs before the items see the click. The
            // NotInActiveDesign section header is checked first because its ProjectPanelSection
            // tag would otherwise fail IsProjectPanelRowWithOwnMenu and get the empty-area menu.
            TreeViewItem item = GetTreeViewItemFromSource(e.OriginalSource as DependencyObject);
            if (IsNotInActiveDesignSectionHeader(item))
            {
                ShowNotInActiveDesignSectionContextMenu(item);
                e.Handled = true;
                return;
            }

            if (item == null || !IsProjectPanelRowWithOwnMenu(item))
            {
                // Empty area, or a row without its own menu: still handled,
                // never falling through to WPF's stock menu.
                ShowProjectPanelEmptyAreaContextMenu();
                e.Handled = true;
                return;
            }

            // The row is selected and focused before the menu opens, so selection and keyboard
            // focus match the row the menu acts on.
            item.IsSelected = true;
            item.Focus();
            ShowProjectPanelContextMenu(item);
            e.Handled = true;
        }

        /// <summary>
        /// The project panel header is not part of the tree - right-clicking it
        /// shows the empty-area menu while a project is open.
        /// </summary>
        private void ProjectPanelHeader_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // With no project open, the event is left unhandled.
            if (!ProjectService.IsProjectOpen)
            {
                return;
            }

            ShowProjectPanelEmptyAreaContextMenu();
            e.Handled = true;
        }

        private void ProjectHierarchyTree_KeyDown(object sender, KeyEventArgs e)
        {
            // F3 / Shift+F3 navigation and Esc close apply only while focus is
            // not in a text box; Apps / Shift+F10 open the context menu for the
            // currently selected tree item.
            if (Keyboard.FocusedElement is not TextBox and not TextBoxBase)
            {
                if (e.Key == Key.F3)
                {
                    // Without search results, F3 is left unhandled. Only exactly Shift moves
                    // backward; Ctrl+F3, for example, moves forward.
                    if (!_projectNavigator.HasResults)
                    {
                        return;
                    }

                    e.Handled = true;
                    this.MoveToProjectSearchResult(Keyboard.Modifiers != ModifierKeys.Shift);
                    return;
                }

                if (e.Key == Key.Escape)
                {
                    // Esc is consumed only while the search bar is open.
                    if (!ProjectSearchBar.IsOpen)
                    {
                        return;
                    }

                    e.Handled = true;
                    this.ClearProjectSearch();
                    return;
                }
            }

            // WPF reports F10 as Key.System with the real key in SystemKey, so both fields are
            // checked. The menu opens for Apps, or for F10 with exactly Shift held.
            if (e.Key != Key.Apps && !((e.Key == Key.F10 || e.SystemKey == Key.F10) && Keyboard.Modifiers == ModifierKeys.Shift))
            {
                return;
            }

            // Uses the selected item when there is one, otherwise the nearest item around the
            // keyboard focus.
            TreeViewItem item = ProjectHierarchyTree.SelectedItem as TreeViewItem
                ?? GetTreeViewItemFromSource(Keyboard.FocusedElement as DependencyObject);
            if (IsNotInActiveDesignSectionHeader(item))
            {
                e.Handled = true;
                ShowNotInActiveDesignSectionContextMenu(item);
                return;
            }

            // Unlike the mouse path, there is no empty-area menu from the keyboard; the key is
            // simply left unhandled.
            if (item == null || !IsProjectPanelRowWithOwnMenu(item))
            {
                return;
            }

            e.Handled = true;
            ShowProjectPanelContextMenu(item);
        }

        /// <summary>
        /// Rows whose Tag carries its own kind of menu model: hierarchy rows,
        /// Definitions-tab leaves, and Files-tab include directories.
        /// </summary>
        private static bool IsProjectPanelRowWithOwnMenu(TreeViewItem item)
        {
            return item.Tag is RtlProjectHierarchyNode or RtlProjectModuleDefinition or ProjectIncludeDirectory;
        }

        private static bool IsNotInActiveDesignSectionHeader(TreeViewItem item)
        {
            // The null-conditional makes a null item return false.
            return item?.Tag is ProjectPanelSection section && section == ProjectPanelSection.NotInActiveDesign;
        }

        private void ShowProjectPanelContextMenu(TreeViewItem item)
        {
            // Definition leaves and include directories have their own dedicated menus. Hierarchy
            // nodes use the model-driven menu, and any other tag shows nothing.
            if (item.Tag is RtlProjectModuleDefinition definition)
            {
                ShowDefinitionLeafContextMenu(item, definition);
                return;
            }

            if (item.Tag is ProjectIncludeDirectory includeDirectory)
            {
                ShowIncludeDirectoryContextMenu(item, includeDirectory);
                return;
            }

            if (item.Tag is not RtlProjectHierarchyNode node)
            {
                return;
            }

            // The "goToDefinition" entry is replaced by a submenu of all definitions only when the
            // node has more than one; otherwise the model's ordinary item is built.
            ShowMenu(item, ProjectPanelContextMenuModel.KindOf(node), CapabilitiesOf(node),
                invoke: id => RunProjectRowCommand(id, node),
                customItem: id => id == "goToDefinition" && node.AllDefinitions is { Count: > 1 }
                    ? BuildDefinitionChooser(node)
                    : null);
        }

        private void ShowMenu(
            UIElement placementTarget,
            ProjectRowKind kind,
            ProjectRowCapabilities capabilities,
            Action<string> invoke,
            Func<string, MenuItem> customItem = null)
        {
            // The menu is opened directly rather than assigned to the row's ContextMenu property;
            // PlacementTarget anchors it to the row.
            ContextMenu menu = new ContextMenu { PlacementTarget = placementTarget };

            IReadOnlyList<ProjectMenuEntry> entries = ProjectPanelContextMenuModel.For(kind, capabilities);
            for (int index = 0; index < entries.Count; index++)
            {
                ProjectMenuEntry entry = entries[index];
                // Whether a separator is needed is decided from each adjacent pair of entries, so
                // none ever appears before the first entry.
                if (index > 0 && ProjectPanelContextMenuModel.NeedsSeparatorBetween(entries[index - 1], entry))
                {
                    menu.Items.Add(CreateMenuSeparator());
                }

                // A custom item keeps its own header and action and takes only the entry's enabled
                // state; the entry's DisabledReason tooltip is not applied to it.
                MenuItem builtCustom = customItem?.Invoke(entry.Id);
                if (builtCustom != null)
                {
                    builtCustom.IsEnabled = entry.IsEnabled;
                    menu.Items.Add(builtCustom);
                    continue;
                }

                // The id is copied into a local captured by the lambda, so each menu item invokes
                // the command for its own entry.
                string entryId = entry.Id;
                MenuItem menuItem = CreateMenuItem(entry.Header, () => invoke(entryId));
                menuItem.IsEnabled = entry.IsEnabled;
                if (entry.DisabledReason != null)
                {
                    menuItem.ToolTip = entry.DisabledReason;
                }

                menu.Items.Add(menuItem);
            }

            menu.IsOpen = true;
        }

        /// <summary>
        /// Derives the row's capabilities at the moment the menu opens. File existence, missing
        /// project files and refresh progress are all read live. Rows with no file path get no
        /// supported-file options, and a compilation role is looked up only for support-by-role
        /// files that are analyzable HDL sources.
        /// </summary>
        private ProjectRowCapabilities CapabilitiesOf(RtlProjectHierarchyNode node)
        {
            string target = ResolveExplorerTarget(node);
            // File.Exists is checked against disk now, so a file deleted after the tree was built
            // shows as not existing.
            bool fileExists = target != null && File.Exists(target);

            // Test-file marking needs a file path and one of three cases: an inactive-design row,
            // a row that is already a test file, or a supported file that is allowed to become
            // one.
            bool canMarkTestFile = node.FilePath != null
                && (node.IsInactiveDesign || node.IsTestFile || (node.IsSupportedFile && node.SupportedCanBecomeTestFile));

            bool eligibleForTopModule = !node.IsMissingFile
                && !node.IsUnresolvedModuleGroup
                && !node.IsUnresolvedReference
                && !node.IsIpComponentGroup
                && !node.IsIpComponentReference;

            (bool canMarkSupportedFile, bool canUnmarkSupportedFile) = SupportedFileCapabilityOf(eligibleForTopModule ? node.FilePath : null);
            (RtlCompilationRole, bool, int)? compilation = node.IsSupportFileByRole
                && node.FilePath != null
                && RtlProjectFilePolicy.IsAnalyzableHdlSource(node.FilePath)
                ? CompilationRoleOf(node.FilePath)
                : null;

            return new ProjectRowCapabilities(
                target != null,
                fileExists,
                node.InstanceFilePath != null,
                node.FilePath != null,
                node.AllDefinitions?.Count > 1,
                node.FilePath != null,
                node.IsTestFile,
                canMarkTestFile,
                true,
                node.FilePath != null && !node.IsUnresolvedModuleGroup && !node.IsUnresolvedReference && !node.IsMissingFile,
                false,
                ProjectHasMissingFiles(),
                false,
                false,
                ProjectRefreshInProgress,
                IsDesignatedIpComponent(node.ModuleName),
                canUnmarkSupportedFile,
                canMarkSupportedFile,
                compilation?.Item1 == RtlCompilationRole.IncludeFragment,
                compilation != null && node.FilePath != null
                    && !RtlProjectFilePolicy.IsIncludeOnlyFragment(node.FilePath));
        }

        /// <summary>
        /// Supported-file eligibility: <c>canMark</c> is allowed for any project
        /// file; <c>canUnmark</c> reflects whether the file is already a
        /// supported file. The current active top file cannot be marked.
        /// </summary>
        private (bool canMark, bool canUnmark) SupportedFileCapabilityOf(string filePath)
        {
            // A null path, or a path that is not a project file, allows neither action.
            if (filePath == null || FindProjectFile(filePath) is not { } file)
            {
                return (false, false);
            }

            // The active-top-file check needs the module index; when the index is null the check
            // is skipped and marking is allowed.
            RtlProjectModuleIndex index = this.CurrentHierarchy.ModuleIndex;
            if (index != null)
            {
                string activeTopFile = RtlActiveDesignAnalyzer.TopFilePathOf(this.ProjectService.Project, index);
                if (activeTopFile != null && RtlProjectFilePolicy.AreSameFile(activeTopFile, filePath))
                {
                    // The active top file cannot be marked, but it can still be unmarked if it is
                    // already a supported file.
                    return (false, file.IsSupportedFile);
                }
            }

            return (true, file.IsSupportedFile);
        }

        // The file's effective compilation role, whether that role is set explicitly, and how many files include it.
        private (RtlCompilationRole, bool, int) CompilationRoleOf(string filePath)
        {
            // entry is null for a file that is not in the project, and in that case the
            // explicit-override flag comes back false.
            RtlProjectFile entry = FindProjectFile(filePath);
            RtlCompilationRole role = RtlProjectCompilationUnits.EffectiveRole(entry, filePath, this.ProjectService.Project);
            // Includers are counted as distinct paths, ignoring case. For includes from a.v, A.V
            // and b.v the count is 2; with no include graph it is 0.
            int includers = CurrentIncludeGraph?.GetFilesIncluding(filePath)
                .Select(e => e.IncluderPath).Distinct(StringComparer.OrdinalIgnoreCase).Count() ?? 0;
            return (role, entry?.CompilationRoleOverride is not null, includers);
        }

        private void RunProjectRowCommand(string id, RtlProjectHierarchyNode node)
        {
            // Dispatches on the entry ids produced by ProjectPanelContextMenuModel; an id that
            // matches no case does nothing.
            switch (id)
            {
                case "open":
                case "goToDefinition":
                    this.NavigateToModuleDefinition(node);
                    break;
                case "goToInstance":
                    this.NavigateHierarchyNodeInstance(node);
                    break;
                case "inspect":
                    this.InspectProjectRow(node);
                    break;
                case "setTopModule":
                    ProjectPanelCtx_SetAsTopModule(node);
                    break;
                case "refresh":
                    this.StartProjectRefresh();
                    break;
                case "openFilePath":
                    ProjectPanelCtx_OpenFilePath(node);
                    break;
                case "locateMissing":
                    ProjectPanelCtx_LocateMissingFiles();
                    break;
                case "markTestFile":
                    this.ProjectPanelCtx_SetTestFileMarking(node, true);
                    break;
                case "unmarkTestFile":
                    this.ProjectPanelCtx_SetTestFileMarking(node, false);
                    break;
                case "markSupportedFile":
                    this.ProjectPanelCtx_SetSupportedFileMarking(node.FilePath, true);
                    break;
                case "unmarkSupportedFile":
                    this.ProjectPanelCtx_SetSupportedFileMarking(node.FilePath, false);
                    break;
                case "analyzeStandalone":
                    this.ProjectPanelCtx_SetCompilationRole(node.FilePath, RtlCompilationRole.Standalone);
                    break;
                case "analyzeIncludeFragment":
                    this.ProjectPanelCtx_SetCompilationRole(node.FilePath, RtlCompilationRole.IncludeFragment);
                    break;
                case "copyName":
                    // Builds a fresh presentation for the node and copies its PrimaryText, the
                    // same field used as the row's main name.
                    TrySetClipboardText(ProjectRowPresentationBuilder.Build(
                        node, false, null, null, false, null).PrimaryText);
                    break;
                case "copyPath":
                    // Copies the definition path, or the instance path when there is no definition
                    // path; copies nothing when neither exists.
                    var target = ResolveExplorerTarget(node);
                    if (target != null)
                    {
                        TrySetClipboardText(target);
                    }

                    break;
                case "copyDetails":
                    // Copies the presentation's tooltip text, and skips the copy when that tooltip
                    // is null.
                    var tooltip = ProjectRowPresentationBuilder.Build(
                        node, false, null, null, false, null).Tooltip;
                    if (tooltip != null)
                    {
                        TrySetClipboardText(tooltip);
                    }

                    break;
                case "markIpComponent":
                    ProjectPanelCtx_SetIpComponent(node, true);
                    break;
                case "removeIpComponent":
                    ProjectPanelCtx_SetIpComponent(node, false);
                    break;
                case "removeFromProject":
                    ProjectPanelCtx_RemoveFromProject(node);
                    break;
            }
        }

        private bool IsDesignatedIpComponent(string moduleName)
        {
            if (string.IsNullOrEmpty(moduleName))
            {
                return false;
            }

            RtlProject project = this.ProjectService.Project;
            if (project == null)
            {
                return false;
            }

            // The match is Ordinal and therefore case-sensitive against the project's IpComponents
            // names.
            return project.IpComponents.Any(n => string.Equals(n, moduleName, System.StringComparison.Ordinal));
        }

        private MenuItem BuildDefinitionChooser(RtlProjectHierarchyNode node)
        {
            var goTo = new MenuItem { Header = "Go to _Module Definition" };

            IReadOnlyList<RtlProjectModuleDefinition> definitions = node.AllDefinitions;
            for (int i = 0; i < definitions.Count; i++)
            {
                RtlProjectModuleDefinition def = definitions[i];
                // Index 0 is labeled as the definition used for hierarchy, consistent with the
                // isSelected role on the definition leaves.
                string role = i == 0 ? "Selected, used for hierarchy" : "Additional, not used for hierarchy";
                string header = $"{this.DefinitionDisplayPath(def.FilePath)} : {def.Line}   ({role})";

                // def is declared inside the loop, so each closure navigates to its own record.
                var item = CreateMenuItem(header, () =>
                        this.NavigateToDefinitionRecord(node.ModuleName, def));
                // An item is disabled when its file is not on disk at the time the menu is built;
                // File.Exists returns false for a null path.
                item.IsEnabled = File.Exists(def.FilePath);

                goTo.Items.Add(item);
            }

            return goTo;
        }

        private bool ProjectHasMissingFiles()
        {
            RtlProject project = this.ProjectService.Project;
            if (project == null)
            {
                return false;
            }

            // True when any RTL file entry is flagged missing; with no project open it is false.
            return project.RtlFiles.Any(f => f.IsMissing);
        }
    }
}
