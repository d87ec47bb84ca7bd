using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Rendering;
using TalnoLor.Analysis;
using TalnoLor.Editor;
using TalnoLor.HdlEngine.Analysis;
using TalnoLor.HdlEngine.FileStructure;
using TalnoLor.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace TalnoLor
{
    public partial class MainWindow
    {
        // HDL file structure panel rendering. The panel itself is XAML - this holds its build from the
        // active tab's outline projection: the category sections, the empty/placeholder states, the
        // navigation code, and the structure search.

        // Re-render the outline for the active tab. The render methods below decide which variant to show:
        // the normal HDL tree, the constraint-command tree, or a placeholder for everything else.
        private void RenderStructurePanelCore()
        {
            EditorTab? tab = _activeTab;
            if (tab == null || !tab.IsTextDocument)
            {
                ShowStructurePlaceholder("Open an HDL file to see its structure.");
                return;
            }
            EditorLanguage language = EditorLanguageResolver.Resolve(tab.FilePath);
            if (language == EditorLanguage.Constraint)
            {
                RenderConstraintStructure(tab);
                return;
            }
            if (language == EditorLanguage.Vhdl)
            {
                ShowStructurePlaceholder("Limited VHDL structure. RTLStation analyses VHDL for syntax balance only - it does not build a symbol model, so no outline is available for this file.");
                return;
            }
            if (!EditorLanguageResolver.SupportsHdlStructure(language))
            {
                ShowStructurePlaceholder("No HDL structure available for this file type.");
                return;
            }
            // Include-only fragments are `included by the design and analysed inside the file that
            // includes them, so they have no outline of their own.
            if (RtlProjectFilePolicy.IsIncludeOnlyFragment(tab.FilePath) || IsIncludeFragment(tab.FilePath))
            {
                ShowStructurePlaceholder("An include fragment is analysed inside the file that `includes it, so it has no outline of its own. Open the including file to see its structure.");
                return;
            }
            // Derive the model from the SAME structurally validated index Check syntax produces.
            if (!TryRebuildStructureModel() && tab.DocumentId != _structureModelDocumentId)
            {
                ShowStructurePlaceholder("Click \"Check syntax for active file\" to generate HDL file structure.");
                return;
            }
            if (_structureModel.IsEmpty)
            {
                ShowStructurePlaceholder(IsDocumentEffectivelyEmpty() ? "This file is empty." : "No HDL constructs found in this file.");
                return;
            }
            HdlOutlineSearchResult search = CurrentStructureSearch();
            _structureProjection = HdlOutlineViewProjection.Project(_structureModel, _appSettings.HdlFileStructure, search, _collapsedStructureCategories);
            RenderStructureStateBar(search);
            RenderStructureHiddenFooter();
            if (_structureProjection.Rows.Count == 0)
            {
                // keepChrome keeps the search toggle, bar and state rows in place, so the user can
                // edit the query that matched nothing.
                ShowStructurePlaceholder(search.IsActive ? "No structure items match the search." : "All HDL File Structure categories are hidden - enable some in Settings ▸ HDL File Structure.", keepChrome: true);
                return;
            }
            StructurePlaceholder.Visibility = Visibility.Collapsed;
            StructureTree.Visibility = Visibility.Visible;
            StructureSearchToggleBtn.IsEnabled = true;
            // The tree is built before AfterStructureRender so the navigator is sized from the
            // projection just drawn.
            BuildStructureTree();
            AfterStructureRender(search);
        }

        // Constraint-file outline: the same panel with a smaller contract - one lane of constraint commands.
        private void RenderConstraintStructure(EditorTab tab)
        {
            List<HdlStructureItem>? items = GetStructureItemsForActiveTab();
            if (items == null)
            {
                // Null items with a model already built for this document fall through, so the
                // previous constraint outline stays on screen instead of the prompt.
                if (tab.DocumentId != _structureModelDocumentId)
                {
                    ShowStructurePlaceholder("Click \"Check syntax for active file\" to generate the constraint file structure.");
                    return;
                }
            }
            else
            {
                // A tab without a path builds its model under an empty path rather than null.
                _structureModel = ConstraintOutlineProjection.BuildModel(items, tab.FilePath ?? "", tab.AnalyzedChangeCounter);
                _structureModelDocumentId = tab.DocumentId;
            }
            if (_structureModel.IsEmpty)
            {
                ShowStructurePlaceholder(IsDocumentEffectivelyEmpty() ? "This file is empty." : "No constraint commands found in this file.");
                return;
            }
            HdlOutlineSearchResult search = CurrentStructureSearch();
            _structureProjection = ConstraintOutlineProjection.Project(_structureModel, search);
            RenderStructureStateBar(search);
            RenderStructureHiddenFooter();
            if (_structureProjection.Rows.Count == 0)
            {
                ShowStructurePlaceholder("No constraint commands match the search.", keepChrome: true);
                return;
            }
            StructurePlaceholder.Visibility = Visibility.Collapsed;
            StructureTree.Visibility = Visibility.Visible;
            StructureSearchToggleBtn.IsEnabled = true;
            BuildStructureTree();
            AfterStructureRender(search);
        }

        // A document counts as effectively empty only when it is genuinely blank - not merely a file that
        // yielded no declarations. Empty or whitespace-only text is the one case routed to a distinct message.
        private bool IsDocumentEffectivelyEmpty()
        {
            try
            {
                int length = Editor.Document.TextLength;
                if (length == 0)
                {
                    return true;
                }

                // Past the probe limit the text is never fetched into one string, so a very long
                // all-whitespace document counts as not empty and gets the "no constructs"
                // message.
                if (length > StructureEmptyProbeLimit)
                {
                    return false;
                }
                return string.IsNullOrWhiteSpace(Editor.Document.Text);
            }
            catch (Exception ex)
            {
                // On failure the document counts as not empty, so the caller shows the "no
                // constructs" wording rather than "empty".
                AppLog.Logger.Warning("Structure", "Could not read the document length.", ex);
                return false;
            }
        }

        private void ShowStructurePlaceholder(string message, bool keepChrome = false)
        {
            StructurePlaceholder.Text = message;
            AutomationProperties.SetName(StructurePlaceholder, message);
            StructurePlaceholder.Visibility = Visibility.Visible;
            StructureTree.Items.Clear();
            StructureTree.Visibility = Visibility.Collapsed;
            if (keepChrome)
            {
                // Mid-search empty only: the toolbar and status row carry the question and the matches
                // number, so the note under them never restates the search.
                return;
            }
            // Nothing to search: reset the chrome so a stale row or count never lingers behind the note.
            _structureProjection = HdlOutlineProjection.Empty;
            // Disabled here and turned back on only by a successful render, so the toggle is off
            // whenever a full placeholder shows.
            StructureSearchToggleBtn.IsEnabled = false;
            StructureStateBar.Visibility = Visibility.Collapsed;
            StructureHiddenFooter.Visibility = Visibility.Collapsed;
        }

        // The one-line chrome below the toolbar: the previous-analysis note while the open document is
        // ahead of its model (not during a search), and the outline-only line when the model has no
        // semantic side.
        private void RenderStructureStateBar(HdlOutlineSearchResult search)
        {
            string? text = null;
            bool stale = false;
            if (IsStructureModelStale())
            {
                // During a search the stale note is suppressed, and because stale follows text the
                // warning icon and colour are dropped with it.
                text = search.IsActive ? null : "Showing the previous analysis - the file has changed since it ran.";
                stale = text != null;
            }
            else if (!_structureModel.HasSemanticModel)
            {
                text = "Outline only - run Check File (F7) for types and widths.";
            }
            if (text == null)
            {
                StructureStateBar.Visibility = Visibility.Collapsed;
                return;
            }

            StructureStateText.Text = text;
            AutomationProperties.SetName(StructureStateText, text);
            StructureStateIcon.Visibility = stale ? Visibility.Visible : Visibility.Collapsed;
            // Stale states read in the warning colour (never colour alone - it carries the explanation).
            StructureStateText.SetResourceReference(TextBlock.ForegroundProperty,
                stale ? "ThemeWarningStrongBrush" : "ThemeMutedTextBrush");
            StructureStateBar.Visibility = Visibility.Visible;
        }

        // One footer row under the tree: how many categories are hidden and a button that clears every one.
        private void RenderStructureHiddenFooter()
        {
            int hidden = CountHiddenCategories();
            if (hidden == 0)
            {
                StructureHiddenFooter.Visibility = Visibility.Collapsed;
                return;
            }
            string label = hidden == 1 ? "1 category hidden - show all" : string.Format(CultureInfo.CurrentCulture, "{0} categories hidden - show all", hidden);
            StructureHiddenLabel.Text = label;
            AutomationProperties.SetName(StructureHiddenText, label + ". Activate to make every category visible again.");
            StructureHiddenFooter.ToolTip = "Some categories are hidden by your settings. Activate to show every category again.";
            StructureHiddenFooter.Visibility = Visibility.Visible;
        }

        private int CountHiddenCategories()
        {
            int hidden = 0;
            foreach (HdlStructureCategory category in HdlStructureCategories.AllInOrder)
            {
                if (!HdlStructureCategories.IsVisible(category, _appSettings.HdlFileStructure))
                {
                    hidden++;
                }
            }
            return hidden;
        }

        private void StructureHiddenFooter_Click(object sender, RoutedEventArgs e) => ShowAllStructureCategories();

        private void BuildStructureTree()
        {
            StructureTree.Items.Clear();
            string query = StructureSearchBar.Query;
            TreeViewItem? categoryNode = null;
            TreeViewItem? parentNode = null;
            foreach (HdlOutlineRow row in _structureProjection.Rows)
            {
                switch (row.RowKind)
                {
                    case HdlOutlineRowKind.CategoryHeader:
                        categoryNode = BuildCategoryHeaderNode(row);
                        // A new header drops the previous parent, so a depth-2 row straight after
                        // a header lands in the category, not in the last category's item.
                        parentNode = null;
                        StructureTree.Items.Add(categoryNode);
                        break;
                    case HdlOutlineRowKind.EmptyCategoryNote:
                        // A note that arrives before any category node is dropped.
                        categoryNode?.Items.Add(BuildEmptyCategoryNode(row));
                        break;
                    case HdlOutlineRowKind.Item:
                        // Item rows without an item are skipped rather than drawn empty.
                        if (row.Item is not { } item)
                        {
                            break;
                        }
                        TreeViewItem node = BuildStructureNode(item, query);
                        // Depth 2 or more nests under the last depth-1 node and expands it. Depth
                        // 1 goes under the current category and becomes that parent. Example:
                        // Header A, x (1), y (2), z (1) gives A > x > y and A > z.
                        if (row.Depth >= 2 && parentNode != null)
                        {
                            parentNode.Items.Add(node);
                            parentNode.IsExpanded = true;
                        }
                        else if (row.Depth > 0 && categoryNode != null)
                        {
                            categoryNode.Items.Add(node);
                            parentNode = node;
                        }
                        else
                        {
                            // Rows with depth 0, or with no category yet, go at top level; a
                            // top-level item of depth 0 then acts as the category node for the
                            // rows that follow.
                            StructureTree.Items.Add(node);
                            if (item.Depth == 0)
                            {
                                categoryNode = node;
                                parentNode = null;
                            }
                        }
                        // Depth-0 items always start expanded, whichever branch placed them.
                        if (item.Depth == 0)
                        {
                            node.IsExpanded = true;
                        }
                        break;
                }
            }
        }

        private TreeViewItem BuildCategoryHeaderNode(HdlOutlineRow row)
        {
            string label = HdlStructureCategories.Label(row.Category);
            // Collapse state is keyed by the category's stable id, the same key the expansion
            // handler writes.
            bool collapsed = _collapsedStructureCategories.Contains(HdlStructureCategories.StableId(row.Category));
            TextBlock header = new()
            {
                Text = label,
                FontSize = Typography.Label,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };
            header.SetResourceReference(TextBlock.ForegroundProperty, "ThemeMutedTextBrush");
            StackPanel headerPanel = new() { Orientation = Orientation.Horizontal };
            headerPanel.Children.Add(header);
            if (row.Count > 0)
            {
                TextBlock count = new()
                {
                    Text = row.Count.ToString(CultureInfo.CurrentCulture),
                    Style = (Style)FindResource("PanelCountBadgeText"),
                };
                Border badge = new()
                {
                    Style = (Style)FindResource("PanelCountBadge"),
                    Margin = new Thickness(Metrics.Space6, 0, 0, 0),
                    Child = count,
                };
                headerPanel.Children.Add(badge);
            }
            // IsExpanded is set in the initializer, before the Expanded/Collapsed handlers are
            // attached below, so building the node never records a user toggle.
            TreeViewItem node = new() { Header = headerPanel, Tag = row.Category, IsExpanded = !collapsed };
            node.ToolTip = string.Format(CultureInfo.CurrentCulture, "{0} - {1} item(s) in this file.", label, row.Count);
            AutomationProperties.SetName(node, string.Format(CultureInfo.CurrentCulture, "{0} category, {1} items, {2}", label, row.Count, collapsed ? "collapsed" : "expanded"));
            // A separate handler from the node-selection one: expanding or collapsing a category must
            // never navigate the editor.
            node.Expanded += StructureCategoryNode_ExpansionChanged;
            node.Collapsed += StructureCategoryNode_ExpansionChanged;
            return node;
        }

        // A quiet placeholder child: an empty category is stated, not hidden or drawn as a zero count.
        // Non-interactive - it answers no question.
        private static TreeViewItem BuildEmptyCategoryNode(HdlOutlineRow row)
        {
            TextBlock text = new()
            {
                Text = "(none in this file)",
                FontSize = Typography.Label,
                FontStyle = FontStyles.Italic,
            };
            text.SetResourceReference(TextBlock.ForegroundProperty, "ThemeMutedTextBrush");
            // Not focusable, so keyboard navigation through the tree skips the note.
            TreeViewItem node = new() { Header = text, Focusable = false };
            AutomationProperties.SetName(node, string.Format(CultureInfo.CurrentCulture, "{0}: none in this file", HdlStructureCategories.Label(row.Category)));
            return node;
        }

        private TreeViewItem BuildStructureNode(HdlOutlineItem item, string query)
        {
            Grid container = new();
            container.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            container.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            container.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Category accent bar - structured data, not name parsing.
            Border accent = new()
            {
                Width = 4,
                Margin = new Thickness(0, 1, 4, 1),
                CornerRadius = Metrics.RadiusSmall,
                VerticalAlignment = VerticalAlignment.Stretch,
            };
            accent.SetResourceReference(Border.BackgroundProperty, HdlStructureCategories.BrushKey(item.Category));
            Grid.SetColumn(accent, 0);
            container.Children.Add(accent);

            TextBlock name = new() { FontSize = Typography.Body, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Top };
            AppendHighlightedName(name, item.DisplayLabel, query);
            Grid.SetColumn(name, 1);
            container.Children.Add(name);

            TextBlock line = new()
            {
                Text = item.Line > 0 ? string.Format(CultureInfo.CurrentCulture, "  {0}", item.Line) : "",
                FontSize = Typography.Caption,
                VerticalAlignment = VerticalAlignment.Top,
            };
            line.SetResourceReference(TextBlock.ForegroundProperty, "ThemeMutedTextBrush");
            Grid.SetColumn(line, 2);
            container.Children.Add(line);

            TreeViewItem node = new() { Header = container, Tag = item };
            node.ToolTip = item.BuildTooltip();
            AutomationProperties.SetName(node, item.BuildAccessibleName());
            AttachStructureNodeActivation(node, item);
            return node;
        }

        // Activation lives on the tree ITEM, not the text. This handler scopes to the item, ignores the
        // expander toggle, and goes through the shared navigation to the construct.
        private void AttachStructureNodeActivation(TreeViewItem node, HdlOutlineItem item)
        {
            node.MouseLeftButtonUp += (_, e) =>
            {
                // Scope to this node: its own label or gap, never a nested child's row.
                if (GetTreeViewItemFromSource(e.OriginalSource as DependencyObject) != node)
                {
                    return;
                }
                // The expander glyph toggles the node natively and does not navigate.
                if (IsWithinToggleButton(e.OriginalSource as DependencyObject))
                {
                    return;
                }
                // Marked handled only after both checks pass, so expander clicks and clicks on
                // nested rows keep their default handling.
                e.Handled = true;
                NoteStructureUserInteraction();
                NavigateToStructureItem(item);
            };
        }

        // Store the transient open/closed state of a category.
        private void StructureCategoryNode_ExpansionChanged(object sender, RoutedEventArgs e)
        {
            // Only nodes tagged with a category qualify; item nodes carry an HdlOutlineItem tag
            // and fail this pattern.
            if (_structureRendering || sender is not TreeViewItem { Tag: HdlStructureCategory category })
            {
                return; // toggles during a render don't count as user state
            }
            NoteStructureUserInteraction();
            string stableId = HdlStructureCategories.StableId(category);
            if (((TreeViewItem)sender).IsExpanded)
            {
                _collapsedStructureCategories.Remove(stableId);
            }
            else
            {
                _collapsedStructureCategories.Add(stableId);
            }
            // Handled stops the routed event going on to any outer node after the collapse set is
            // updated.
            e.Handled = true;
        }

        // Resolve the construct the navigate command targets. The command input is a construct name; the
        // active tab drives the lookup, so the symbol must exist in the current structure.
        internal HdlStructureItem? FindStructureItem(string symbol)
        {
            if (string.IsNullOrEmpty(symbol))
            {
                return null;
            }
            List<HdlStructureItem>? items = GetStructureItemsForActiveTab();
            if (items == null)
            {
                return null;
            }
            // Linear scan over in-memory records - no I/O, no reparse.
            foreach (HdlStructureItem candidate in items)
            {
                // Ordinal, case-sensitive match; with duplicate names the first in list order
                // wins.
                if (string.Equals(candidate.Name, symbol, StringComparison.Ordinal))
                {
                    return candidate;
                }
            }
            return null;
        }

        // Open (or refresh) the Structure panel and select the symbol. Returns false only when the symbol
        // isn't in this file at all (so the caller can report a plain miss). A symbol that exists but whose
        // category is hidden by the user is reported on the toolbar.
        internal bool RevealStructureItem(string symbol)
        {
            if (string.IsNullOrEmpty(symbol))
            {
                return false;
            }
            // A miss returns before the panel is opened or refreshed, so it changes nothing on
            // screen.
            if (FindStructureItem(symbol) == null)
            {
                return false;
            }
            if (!_structurePanelOpen)
            {
                OpenStructurePanel();
            }
            else
            {
                RefreshStructurePanel();
            }
            // Reads the projection left by the open or refresh call above, so this loop must stay
            // after it.
            foreach (HdlOutlineItem row in _structureProjection.VisibleItems)
            {
                if (string.Equals(row.Name, symbol, StringComparison.Ordinal))
                {
                    SelectStructureItem(row, true, false);
                    return true;
                }
            }
            // Exists in the file, but a category filter hides it: say so, and that these are the user's
            // settings rather than a defect.
            ShowToolbarStatus("'" + symbol + "' is in this file, but its category is hidden in the HDL File Structure settings.", null, 3.5);
            // True even though nothing was selected: the symbol exists, so the caller must not
            // report a miss.
            return true;
        }

        private void StructureSearchToggleBtn_Click(object sender, RoutedEventArgs e)
        {
            // Read before Toggle flips the state, and the capture runs before the toggle so the
            // snapshot holds the tree as it was before any search.
            bool opening = !StructureSearchBar.IsOpen;
            if (opening)
            {
                CaptureStructureTreeStateBeforeSearch();
            }
            StructureSearchBar.Toggle();
            SyncStructureSearchOptionsBar();
            if (opening)
            {
                RefreshStructurePanel();
            }
            else
            {
                ClearStructureSearch();
            }
        }

        private void StructureSearchBar_QueryChanged(object? sender, EventArgs e)
        {
            // Capture once when the query becomes real.
            if (StructureSearchBar.HasQuery)
            {
                // Called on every non-blank query change; the guard inside keeps only the first
                // snapshot.
                CaptureStructureTreeStateBeforeSearch();
            }
            RequestStructureRender();
        }

        private void StructureSearchBar_Dismissed(object? sender, EventArgs e)
        {
            ClearStructureSearch();
            StructureSearchToggleBtn.Focus();
        }

        // Snapshot the transient tree state only at the first real query; the explicit clear restores
        // this snapshot exactly.
        private void CaptureStructureTreeStateBeforeSearch()
        {
            // Once a snapshot exists or the tree has been rendered in search mode, later calls
            // must not replace it with the filtered tree's state.
            if (_preSearchCollapsedCategories != null || _structureTreeInSearchMode)
            {
                return;
            }
            // A copy, not the live set, so collapsing categories during the search leaves the
            // snapshot unchanged.
            _preSearchCollapsedCategories = new HashSet<string>(_collapsedStructureCategories, StringComparer.Ordinal);
            _preSearchSelectedIdentity = SelectedStructureItem()?.Identity;
        }

        internal void ClearStructureSearch()
        {
            // Restore the collapse state to its captured state before clearing the snapshot fields.
            _structureNavigator.Reset(0);
            if (_preSearchCollapsedCategories != null)
            {
                // The collapse set is restored before RefreshStructurePanel, since header nodes
                // read it when they are built.
                _collapsedStructureCategories.Clear();
                foreach (string stableId in _preSearchCollapsedCategories)
                {
                    _collapsedStructureCategories.Add(stableId);
                }
            }
            // Read before the field is cleared. The snapshot is then consumed once, before the bar
            // closes and the tree refreshes.
            string? priorSelection = _preSearchSelectedIdentity;
            _preSearchCollapsedCategories = null;
            _preSearchSelectedIdentity = null;
            _structureTreeInSearchMode = false;

            // Clear the filter and results, then put back the tree the user had.
            if (StructureSearchBar.IsOpen)
            {
                StructureSearchBar.Close();
            }
            SyncStructureSearchOptionsBar();
            RefreshStructurePanel();

            // Point back at the construct the user had selected before the search.
            if (!string.IsNullOrEmpty(priorSelection) && _structureModel.ByIdentity.TryGetValue(priorSelection, out HdlOutlineItem? prior))
            {
                SelectStructureItem(prior, true, false);
            }
        }

        // Reset only the *derived* search state without touching the collapse state or the selection.
        private void ClearStructureSearchState()
        {
            _structureNavigator.Reset(0);
            _preSearchCollapsedCategories = null;
            _preSearchSelectedIdentity = null;
            _structureTreeInSearchMode = false;
        }

        // The shared active result set for BOTH the tree and the Previous/Next buttons. Inactive when the
        // search bar is closed or its query is blank - then the tree shows the full, unfiltered outline.
        private HdlOutlineSearchResult CurrentStructureSearch()
        {
            if (!StructureSearchBar.IsOpen || !StructureSearchBar.HasQuery)
            {
                return HdlOutlineSearchResult.Inactive;
            }
            return HdlOutlineSearch.Match(_structureModel, StructureSearchBar.Query);
        }

        private void AfterStructureRender(HdlOutlineSearchResult search)
        {
            // This flag is what stops CaptureStructureTreeStateBeforeSearch from snapshotting a
            // filtered tree.
            _structureTreeInSearchMode = search.IsActive;
            if (!search.IsActive)
            {
                _structureNavigator.Reset(0);
                SyncStructureSearchOptionsBar();
                return;
            }
            // The navigator is sized to the visible items of this render; an inactive search
            // resets it to zero, which disables Previous/Next.
            _structureNavigator.Reset(_structureProjection.VisibleItems.Count);
            SyncStructureSearchOptionsBar();
        }

        private void SyncStructureSearchOptionsBar()
        {
            bool active = StructureSearchBar.IsOpen && StructureSearchBar.HasQuery;
            StructureSearchOptionsBar.Visibility = StructureSearchBar.IsOpen ? Visibility.Visible : Visibility.Collapsed;
            // The position text is blank with no real query, even while the bar is open.
            StructureSearchResultCount.Text = active ? _structureNavigator.PositionText : "";
            SetResultCountAccessibleName(StructureSearchResultCount);
            bool navigable = active && _structureNavigator.HasResults;
            StructureSearchNextBtn.IsEnabled = navigable;
            StructureSearchPrevBtn.IsEnabled = navigable;
        }

        private void StructureSearchNext_Click(object sender, RoutedEventArgs e) => MoveToStructureSearchResult(forward: true);
        private void StructureSearchPrev_Click(object sender, RoutedEventArgs e) => MoveToStructureSearchResult(forward: false);

        // Step to the next/previous result and select it. The navigator walks the currently visible items
        // in the order the tree lays them out.
        internal void MoveToStructureSearchResult(bool forward)
        {
            if (!_structureNavigator.HasResults)
            {
                return;
            }
            int globalIndex = forward ? _structureNavigator.Next() : _structureNavigator.Previous();
            IReadOnlyList<HdlOutlineItem> visible = _structureProjection.VisibleItems;
            // Guards against the navigator index and the projection getting out of step between
            // renders.
            if (globalIndex < 0 || globalIndex >= visible.Count)
            {
                return;
            }
            SelectStructureItem(visible[globalIndex], true, false);
            // The position label changed with the navigator step.
            SyncStructureSearchOptionsBar();
        }

        // Open the Structure panel and move keyboard focus into its Find box. A no-op beyond focusing the
        // query when the panel and bar are already open.
        internal void FocusStructureSearchCommand()
        {
            if (_activeTab == null || !_activeTab.IsTextDocument)
            {
                ShowToolbarStatus("Open an HDL file to search its structure.", null, 3.5);
                return;
            }
            if (!_structurePanelOpen)
            {
                OpenStructurePanel();
            }
            if (!StructureSearchBar.IsOpen)
            {
                CaptureStructureTreeStateBeforeSearch();
                StructureSearchBar.Open();
                SyncStructureSearchOptionsBar();
                RefreshStructurePanel();
            }
            // Deferred to Loaded priority so the bar just opened has been laid out before it takes
            // focus; focusing it synchronously could miss.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => StructureSearchBar.FocusQuery()));
        }

        // Wire the symbol hover card to the editor's text view and set up its delay timer.
        internal void InitSymbolHover()
        {
            Editor.TextArea.TextView.MouseMove += SymbolHover_TextViewMouseMove;
            Editor.TextArea.TextView.MouseLeave += SymbolHover_TextViewMouseLeave;
            SymbolHoverCard.MouseLeave += (_, _) =>
            {
                // If the pointer left the card back onto the text view, the text view's MouseMove
                // takes over instead of hiding here.
                if (Editor.TextArea.TextView.IsMouseOver)
                {
                    return;
                }
                HideSymbolHoverCard();
            };
            _symbolHoverTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(SymbolHoverDelayMs) };
            _symbolHoverTimer.Tick += (_, _) =>
            {
                // Stopped inside the tick, so the timer fires once per restart. The lookup is
                // started without awaiting it.
                _symbolHoverTimer.Stop();
                _ = ResolveAndShowSymbolHoverAsync();
            };
        }

        private void SymbolHover_TextViewMouseMove(object sender, MouseEventArgs e)
        {
            if (SymbolHoverCard.IsMouseOver)
            {
                return; // the card owns the pointer; its MouseLeave decides when to hide
            }
            EditorTab? tab = _activeTab;
            if (tab == null || !tab.IsTextDocument)
            {
                HideSymbolHoverCard();
                return;
            }
            SymbolToken? token = TokenUnderPointer(e);
            if (token == null)
            {
                HideSymbolHoverCard();
                return;
            }
            // Moving within the identifier whose card is showing restarts neither the timer nor
            // the lookup.
            if (SymbolTokenResolver.SameToken(_hoveredSymbolToken, token) && SymbolHoverCard.Visibility == Visibility.Visible)
            {
                return; // the card already belongs to this identifier
            }
            _hoveredSymbolToken = token;
            // The anchor is taken at the move that picked this token, not when the timer fires.
            _symbolHoverAnchor = e.GetPosition(SymbolHoverCanvas);
            // Cancel the previous lookup and hide the card but keep the new token, then restart
            // the timer: the card appears only after the pointer rests on one identifier for
            // SymbolHoverDelayMs.
            CancelSymbolHoverWork();
            HideSymbolHoverCard(keepHoveredToken: true);
            _symbolHoverTimer?.Stop();
            _symbolHoverTimer?.Start();
        }

        private void SymbolHover_TextViewMouseLeave(object sender, MouseEventArgs e)
        {
            if (SymbolHoverCard.IsMouseOver)
            {
                return;
            }
            CancelSymbolHoverWork();
            HideSymbolHoverCard();
        }

        // The identifier under the pointer, or null where the view has no text position.
        private SymbolToken? TokenUnderPointer(MouseEventArgs e)
        {
            try
            {
                TextView view = Editor.TextArea.TextView;
                // TextView.GetPosition expects document-visual coordinates, so the scroll offset
                // is added to the point relative to the view.
                Point point = e.GetPosition(view) + view.ScrollOffset;
                TextViewPosition? position = view.GetPosition(point);
                if (!position.HasValue)
                {
                    return null;
                }
                // The document may have changed between the hit test and the view catching up - the
                // offset conversion throws then, and a hover card is not worth one.
                return SymbolTokenAt(_activeTab, Editor.Document.GetOffset(position.Value.Location));
            }
            catch
            {
                return null;
            }
        }

        internal void CancelSymbolHoverWork()
        {
            _symbolHoverTimer?.Stop();
            // The field is cleared before cancelling, so nothing reached from Cancel can pick up
            // the same source again.
            CancellationTokenSource? pending = _symbolHoverCts;
            _symbolHoverCts = null;
            if (pending == null)
            {
                return;
            }
            try
            {
                // A source already disposed elsewhere throws on Cancel; that is ignored and
                // Dispose still runs.
                pending.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
            pending.Dispose();
        }

        internal void HideSymbolHoverCard(bool keepHoveredToken = false)
        {
            if (!keepHoveredToken)
            {
                _hoveredSymbolToken = null;
            }
            _shownSymbolRequest = null;
            _shownSymbolInfo = null;
            if (SymbolHoverCard.Visibility != Visibility.Collapsed)
            {
                SymbolHoverCard.Visibility = Visibility.Collapsed;
            }
        }

        // Drop any pending lookup, hide the card, and forget the hovered identifier so the next real mouse
        // move re-derives it.
        internal void InvalidateSymbolHover()
        {
            CancelSymbolHoverWork();
            HideSymbolHoverCard();
        }

        // A semantic index for this tab changed: invalidate the cached symbol information for its file,
        // drop the hover card when it is the active tab, and let the Inspector refresh.
        internal void OnSemanticIndexReplaced(EditorTab tab)
        {
            string? path = tab.FilePath;
            // A tab with no path skips cache invalidation but still drops its card and notifies
            // the Inspector.
            if (!string.IsNullOrEmpty(path))
            {
                _symbolInfoCache.InvalidateFile(path);
            }
            // Only the active tab's hover card can be showing, so other tabs leave it alone.
            if (tab == _activeTab)
            {
                InvalidateSymbolHover();
            }
            OnInspectorAnalysisReplaced(tab);
        }
    }
}
