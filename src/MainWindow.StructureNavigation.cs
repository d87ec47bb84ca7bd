using TalnoLor.Diagnostics;
using TalnoLor.HdlEngine.FileStructure;
using TalnoLor.HdlEngine.SymbolInfo;
using TalnoLor.Logging;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace TalnoLor
{
    public partial class MainWindow : Window
    {
        // -- Structure panel ------------------------------------------

        private void SelectStructureItem(HdlOutlineItem target, bool scrollIntoView, bool fromCaretSync)
        {
            // When the identity has no row in the current tree, nothing is selected or scrolled.
            TreeViewItem node = FindStructureNode(target.Identity);
            if (node == null)
                return;
            // This flag makes StructureTree_SelectedItemChanged ignore the selection made below,
            // so a programmatic selection never counts as user interaction. The finally block
            // resets it even if expanding or scrolling throws; a stuck flag would swallow every
            // later user pick.
            _structureApplyingSelection = true;
            try
            {
                // Expand every ancestor so the row can be shown.
                for (TreeViewItem parent = ParentOf(node); parent != null; parent = ParentOf(parent))
                    parent.IsExpanded = true;
                node.IsSelected = true;
                if (scrollIntoView)
                    RevealStructureNode(node);
            }
            finally
            {
                _structureApplyingSelection = false;
            }
        }

        /// <summary>
        /// Scrolls the row into view, or defers that until layout has
        /// produced the row's header. A later request supersedes a pending one.
        /// </summary>
        private void RevealStructureNode(TreeViewItem node)
        {
            var header = StructureRowHeaderOf(node);
            if (header != null && header.IsLoaded)
            {
                if (!IsStructureHeaderInView(header))
                    header.BringIntoView();
                return;
            }

            // Each deferred reveal takes a new generation number. Only the most recent request
            // acts, so a burst of selections scrolls once, to the last row.
            long generation = ++_structureRevealGeneration;
            // Loaded priority runs after layout, when the row's template and header have been
            // realised.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                // A newer reveal was requested after this one was queued, so this one is dropped.
                if (generation != _structureRevealGeneration)
                    return;
                // The selection moved elsewhere while this was queued, so scrolling to this row
                // would drag the view away from the current pick.
                if (!node.IsSelected)
                    return;
                var h = StructureRowHeaderOf(node);
                if (h != null && h.IsLoaded)
                {
                    if (!IsStructureHeaderInView(h))
                        h.BringIntoView();
                }
                else
                {
                    // The header is still not available, so this falls back to the container
                    // itself, which may scroll further than the header row alone.
                    node.BringIntoView();
                }
            });
        }

        private static FrameworkElement StructureRowHeaderOf(TreeViewItem node)
        {
            // Template is null until one is applied. "Row" must be the name of the header element
            // in the item template, or this returns null and the reveal takes the deferred path.
            return node.Template?.FindName("Row", node) as FrameworkElement;
        }

        /// <summary>
        /// Whether the row's header lies wholly inside the tree's viewport.
        /// </summary>
        /// <remarks>
        /// Measured in the coordinates of the tree's ScrollViewer.
        /// </remarks>
        private bool IsStructureHeaderInView(FrameworkElement header)
        {
            if (!header.IsVisible)
                return false;
            ScrollViewer viewport = FindDescendant<ScrollViewer>(StructureTree);
            if (viewport == null)
                return false;
            Rect inViewport;
            try
            {
                // This throws InvalidOperationException when the header is not under the viewport,
                // for example a row detached during a rebuild. That case counts as not in view.
                inViewport = header
                    .TransformToAncestor(viewport)
                    .TransformBounds(new Rect(header.RenderSize));
            }
            catch (InvalidOperationException)
            {
                return false;
            }
            // A row that is only partly visible counts as out of view, so the caller scrolls it
            // fully in. Only the vertical extent is checked.
            return inViewport.Top >= 0
                && inViewport.Bottom <= viewport.ActualHeight;
        }

        /// <summary>
        /// Finds the container whose model item carries the identity.
        /// </summary>
        /// <remarks>
        /// Walks the Items of every level, since the tree holds its
        /// TreeViewItems directly.
        /// </remarks>
        private TreeViewItem FindStructureNode(string identity)
        {
            // This holds one ItemCollection per tree level. Each popped level is scanned in full
            // before deeper levels pushed from it, and the first node whose identity matches
            // ordinally wins. Category rows are never returned, but their children are searched.
            var pending = new Stack<ItemCollection>();
            pending.Push(StructureTree.Items);
            while (pending.Count > 0)
            {
                foreach (object entry in pending.Pop())
                {
                    if (!(entry is TreeViewItem node))
                        continue;
                    if (node.Tag is HdlOutlineItem item
                        && string.Equals(item.Identity, identity, StringComparison.Ordinal))
                        return node;
                    if (node.Items.Count > 0)
                        pending.Push(node.Items);
                }
            }
            return null;
        }

        private static TreeViewItem ParentOf(TreeViewItem node)
        {
            // For a top-level row the owner is the TreeView itself, not a TreeViewItem. The cast
            // then yields null, which ends the ancestor walk.
            return ItemsControl.ItemsControlFromItemContainer(node) as TreeViewItem;
        }

        private void StructureTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // While rendering, rebuilding the tree raises selection changes that are not user
            // actions. The same applies while code sets the selection itself.
            if (_structureRendering || _structureApplyingSelection)
                return;
            // Only rows tagged with an HdlOutlineItem count; selecting a category header does not
            // stop caret following.
            bool isUserPick = e.NewValue is TreeViewItem pick
                && pick.Tag is HdlOutlineItem;
            if (isUserPick)
                NoteStructureUserInteraction();
        }

        private void StructureTree_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Scrolling moves the viewport but not the caret, so it needs the
            // same protection - otherwise the next caret event snaps back.
            NoteStructureUserInteraction();
        }

        private void StructureTree_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            TreeViewItem node = GetTreeViewItemFromSource(e.OriginalSource as DependencyObject);
            if (node == null)
                return;
            // Either item type can own a menu: an HdlOutlineItem leaf
            // (navigate, show in inspector, copy) or an
            // HdlStructureCategory header (collapse/expand this bucket
            // or all buckets).
            var item = node.Tag as HdlOutlineItem;
            // The nullable cast gives null when the Tag is not a category. It also gives null when
            // the Tag is an HdlOutlineItem, so at most one of the two is set.
            var category = node.Tag as HdlStructureCategory?;
            if (item == null && category == null)
                return;

            NoteStructureUserInteraction();
            // A right-click is a selection too - the menu has to apply to
            // the row it appeared over, not to whatever was selected before.
            _structureApplyingSelection = true;
            try
            {
                node.IsSelected = true;
            }
            finally
            {
                _structureApplyingSelection = false;
            }
            // Focus moves to the row so that the Apps and Shift+F10 keys afterwards act on the
            // same row.
            node.Focus();
            // A new menu is built on every right-press. Its enabled states therefore reflect the
            // collapsed set and the symbol index at this moment.
            node.ContextMenu = BuildStructureContextMenu(item, category);
        }

        private void StructureTree_KeyDown(object sender, KeyEventArgs e)
        {
            // A keystroke typed into the search textbox is not a reason to
            // stop following the caret.
            if (Keyboard.FocusedElement is TextBox || Keyboard.FocusedElement is TextBoxBase)
                return;

            switch (e.Key)
            {
                case Key.F3:
                    // F3 steps forward through search results, Shift+F3 back.
                    if (!_structureNavigator.HasResults)
                        return;
                    e.Handled = true;
                    // Only Shift on its own steps backwards. Any other combination, such as
                    // Ctrl+Shift, steps forwards because the test is for equality.
                    MoveToStructureSearchResult(Keyboard.Modifiers != ModifierKeys.Shift);
                    return;
                // Escape is consumed only while the search bar is open; otherwise it passes on and
                // still counts as interaction below.
                case Key.Escape:
                    if (!StructureSearchBar.IsOpen)
                        return;
                    e.Handled = true;
                    ClearStructureSearch();
                    return;
                case Key.Enter:
                    // Enter with nothing selected returns without marking interaction.
                    HdlOutlineItem selected = SelectedStructureItem();
                    if (selected == null)
                        return;
                    e.Handled = true;
                    NoteStructureUserInteraction();
                    NavigateToStructureItem(selected);
                    return;
                case Key.Apps:
                    e.Handled = true;
                    OpenStructureContextMenuForSelection();
                    return;
                // Shift+F10 arrives as Key.System with SystemKey set to F10, so both forms share
                // the Shift check. Plain F10 falls through to the interaction mark.
                case Key.System when e.SystemKey == Key.F10:
                case Key.F10:
                    if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                    {
                        e.Handled = true;
                        OpenStructureContextMenuForSelection();
                        return;
                    }
                    break;
            }

            // Any other key in the tree is treated as the user browsing, so caret following stops.
            NoteStructureUserInteraction();
        }

        /// <summary>
        /// Moves the editor caret to the item and remembers it as the
        /// synced location.
        /// </summary>
        /// <remarks>
        /// Line and column are 1-based; the column is clamped to the end of
        /// the line.
        /// </remarks>
        internal void NavigateToStructureItem(HdlOutlineItem item)
        {
            if (item.Line <= 0)
            {
                ReportStructureNavigationFailure(item, NavigationFailureKind.NoLocation, null);
                return;
            }
            try
            {
                int total = Editor.Document.LineCount;
                // A line past the end means the buffer shrank after the outline was built.
                if (item.Line > total)
                {
                    ReportStructureNavigationFailure(item, NavigationFailureKind.SourceChanged, null);
                    return;
                }
                var docLine = Editor.Document.GetLineByNumber(item.Line);
                int offset = docLine.Offset;
                if (item.Column > 0)
                    offset = Math.Min(docLine.Offset + item.Column - 1, docLine.EndOffset);
                // Folds are opened first so the caret does not land inside a collapsed region.
                ExpandFoldsAt(offset);
                Editor.CaretOffset = offset;
                Editor.ScrollToLine(item.Line);
                Editor.Focus();
                // So the next caret event is recognised as this move.
                _structureSyncedCaretLine = item.Line;
                _structureSyncedIdentity = item.Identity;
            }
            catch (ArgumentOutOfRangeException aoore)
            {
                ReportStructureNavigationFailure(item, NavigationFailureKind.InvalidSpan, aoore);
            }
            catch (Exception ex)
            {
                ReportStructureNavigationFailure(item, NavigationFailureKind.Unknown, ex);
            }
        }

        internal void GoToStructureDeclaration(HdlOutlineItem item)
        {
            HdlSymbolLocation? declaration = ResolveStructureDeclaration(item);
            // With no known declaration, or one in this same file, this navigates by the item's
            // own position in the open buffer. The symbol index's file coordinates are used only
            // for other files.
            if (!declaration.HasValue || IsDeclarationInActiveFile(declaration.Value))
            {
                NavigateToStructureItem(item);
                return;
            }

            var result = NavigateToSource(new SourceNavigationRequest
            {
                FilePath = declaration.Value.FilePath,
                Line = declaration.Value.Line,
                Column = declaration.Value.Column,
                TargetKind = SourceNavigationTargetKind.Reference
            });
            var outcome = ClassifyNavigationResult(result);
            if (outcome != NavigationFailureKind.None)
                ReportStructureNavigationFailure(
                    item, outcome, null, targetFile: declaration.Value.FilePath);
        }

        internal void GoToStructureCrossFileTarget(HdlStructureCrossFileTarget target)
        {
            var result = NavigateToSource(new SourceNavigationRequest
            {
                FilePath = target.FilePath,
                Line = target.Line,
                Column = target.Column,
                TargetKind = SourceNavigationTargetKind.Reference
            });
            var outcome = ClassifyNavigationResult(result);
            if (outcome != NavigationFailureKind.None)
                ShowToolbarStatus(
                    "Could not open " + System.IO.Path.GetFileName(target.FilePath)
                    + ".", null, 3.5);
        }

        /// <summary>
        /// Where the item was declared, from the active tab's symbol index,
        /// or null when that is not known.
        /// </summary>
        private HdlSymbolLocation? ResolveStructureDeclaration(HdlOutlineItem item)
        {
            string symbolKey = item.SymbolKey;
            if (symbolKey != null && symbolKey.Length > 0)
            {
                HdlSymbolInfo symbol = _activeTab?.SymbolIndex?.GetSymbol(symbolKey);
                // `is var decl` always matches and only binds the value; DeclarationAvailable is
                // what gates it.
                if (symbol != null && symbol.DeclarationAvailable && symbol.Declaration is var decl)
                    return decl;
            }
            return null;
        }

        /// <summary>
        /// Whether an index answer refers to the file on screen.
        /// </summary>
        private bool IsDeclarationInActiveFile(HdlSymbolLocation declaration)
        {
            string active = _activeTab?.FilePath;
            // An unknown active path or declaration path counts as the same file, so the caller
            // stays in the current buffer.
            if (string.IsNullOrEmpty(active) || string.IsNullOrEmpty(declaration.FilePath))
                return true;
            return RtlProjectFilePolicy.AreSameFile(active, declaration.FilePath);
        }

        /// <summary>
        /// Logs why a structure item could not be opened and shows the reason
        /// in the toolbar.
        /// </summary>
        private void ReportStructureNavigationFailure(HdlOutlineItem item, NavigationFailureKind kind,
                                                      Exception exception,
                                                      string targetFile = null)
        {
            // A cross-file attempt reports the target file; otherwise it reports the active file,
            // or an empty name when neither is known.
            string attempted = targetFile ?? _activeTab?.FilePath ?? "";
            var report = NavigationFailureReport.For(
                kind, System.IO.Path.GetFileName(attempted), attempted,
                item.Line, item.Column, item.KindLabel,
                "HdlFileStructure",
                false, exception);
            AppLog.Logger.Warning("Structure",
                $"{report.BuildLogMessage()} symbol='{item.Name}'; identity='{item.Identity}'; "
                + $"crossFile={targetFile != null && targetFile.Length > 0}",
                exception);
            ShowToolbarStatus(report.UserMessage, StatusWarningBrush(), 3.5);
        }

        /// <summary>
        /// The right-click menu for a structure row.
        /// </summary>
        private ContextMenu BuildStructureContextMenu(HdlOutlineItem item, HdlStructureCategory? category)
        {
            var menu = new ContextMenu();

            if (item != null)
            {
                menu.Items.Add(MakeStructureCommand("Go to Declaration",
                    () => GoToStructureDeclaration(item),
                    enabled: item.Line > 0,
                    disabledTip: "This item has no recorded source location."));
                HdlStructureCrossFileTarget? crossFile = item.Source.CrossFileTarget;
                if (crossFile is HdlStructureCrossFileTarget target)
                    menu.Items.Add(MakeStructureCommand("Go to " + target.Label,
                        () => GoToStructureCrossFileTarget(target),
                        enabled: target.Line > 0,
                        disabledTip: "The declaration has no recorded source location."));

                // This uses the same key test and index lookup as
                // ShowStructureItemInDesignInspector, so the entry is enabled exactly when that
                // call would find a symbol.
                bool symbolResolved = item.SymbolKey is string k && k.Length > 0
                    && _activeTab?.SymbolIndex?.GetSymbol(item.SymbolKey) != null;
                menu.Items.Add(MakeStructureCommand("Show in Design Inspector",
                    () => ShowStructureItemInDesignInspector(item),
                    enabled: symbolResolved,
                    disabledTip: item.IsAmbiguous
                        ? "Several symbols share this name and line, so the Design Inspector cannot show one."
                        : "Run Check File (F7) to make this symbol available to the Design Inspector."));

                menu.Items.Add(new Separator());

                menu.Items.Add(MakeStructureCommand("Copy Name",
                    () => TrySetClipboardText(item.Name),
                    enabled: item.Name.Length > 0,
                    disabledTip: "This item has no name to copy."));
                // The signature is computed once when the menu is built. Copy Signature copies
                // that snapshot, not a value recomputed on click.
                var signature = item.BuildCopyableSignature();
                menu.Items.Add(MakeStructureCommand("Copy Signature",
                    () => TrySetClipboardText(signature ?? ""),
                    enabled: signature is string s && s.Length > 0,
                    disabledTip: "This item has no signature - run Check File (F7) for type information."));

                menu.Items.Add(new Separator());
            }

            // Category expand/collapse. Collapsed buckets persist
            // across tab switches via _collapsedStructureCategories.
            if (category is HdlStructureCategory cat)
            {
                // Collapsed state is keyed by StableId rather than the enum value, so it survives
                // re-renders and tab switches.
                bool collapsed = _collapsedStructureCategories.Contains(
                    HdlStructureCategories.StableId(cat));
                menu.Items.Add(MakeStructureCommand("Expand Category",
                    () => SetStructureCategoryCollapsed(cat, false),
                    enabled: collapsed,
                    disabledTip: "This category is already expanded."));
                menu.Items.Add(MakeStructureCommand("Collapse Category",
                    () => SetStructureCategoryCollapsed(cat, true),
                    enabled: !collapsed,
                    disabledTip: "This category is already collapsed."));
                menu.Items.Add(new Separator());
            }
            // Always-on global controls - available whether or not an
            // item or category is under the cursor.
            menu.Items.Add(MakeStructureCommand("Expand All",
                () => SetAllStructureCategories(false), true));
            menu.Items.Add(MakeStructureCommand("Collapse All",
                () => SetAllStructureCategories(true), true));

            return menu;
        }

        private static MenuItem MakeStructureCommand(string header, Action action, bool enabled,
                                                     string disabledTip = null)
        {
            var entry = new MenuItem { Header = header, IsEnabled = enabled };
            // The automation name repeats the header so assistive tools announce the same text.
            AutomationProperties.SetName(entry, header);
            if (!enabled && !string.IsNullOrEmpty(disabledTip))
            {
                entry.ToolTip = disabledTip;
                // WPF shows no tooltip on disabled elements by default. This makes the reason for
                // the disabled state visible.
                ToolTipService.SetShowOnDisabled(entry, true);
            }
            entry.Click += (_, _) => action();
            return entry;
        }

        /// <summary>
        /// Builds the header strip's context menu: <c>Reveal Current Location</c>
        /// plus Expand All / Collapse All.
        /// </summary>
        private ContextMenu BuildStructureHeaderContextMenu()
        {
            var menu = new ContextMenu();

            // Enablement is refreshed each time the menu opens.
            menu.Items.Add(MakeStructureCommand(RevealCurrentLocationHeader,
                RevealCurrentStructureLocation, true));

            menu.Items.Add(new Separator());

            // Global expand/collapse - always available, same labels
            // as the per-item context menu's bottom half.
            menu.Items.Add(MakeStructureCommand("Expand All",
                () => SetAllStructureCategories(false), true));
            menu.Items.Add(MakeStructureCommand("Collapse All",
                () => SetAllStructureCategories(true), true));
            // The enabled state is computed once at build time. StructureHeader_ContextMenuOpening
            // recomputes it on each open.
            RefreshStructureHeaderMenuEnablement(menu);

            return menu;
        }

        private void StructureHeader_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (sender is FrameworkElement element && element.ContextMenu is ContextMenu menu)
                RefreshStructureHeaderMenuEnablement(menu);
        }

        /// <summary>
        /// Recomputes whether the revealing entry is enabled against the
        /// active tab's outline. Called at build time (inside
        /// <see cref="BuildStructureHeaderContextMenu"/>) and again on
        /// <c>FrameworkElement.ContextMenuOpening</c>, since the active tab
        /// and its outline change after the menu is built.
        /// </summary>
        internal void RefreshStructureHeaderMenuEnablement(ContextMenu menu)
        {
            EditorTab tab = _activeTab;
            bool enable = tab != null && tab.IsTextDocument
                && _structureModel != null && !_structureModel.IsEmpty;
            foreach (object raw in menu.Items)
            {
                if (raw is not MenuItem entry)
                    continue;
                if (entry.Header is not string header)
                    continue;
                // The entry is found by comparing its header with RevealCurrentLocationHeader. It
                // must be created with that same string or it is never updated.
                if (!string.Equals(header, RevealCurrentLocationHeader, StringComparison.Ordinal))
                    continue;
                entry.IsEnabled = enable;
                entry.ToolTip = enable ? null : RevealCurrentLocationDisabledTip;
                // Show-on-disabled is turned on only while disabled, so the explanatory tip
                // appears, and it is cleared when enabled.
                ToolTipService.SetShowOnDisabled(entry, !enable);
            }
        }

        /// <summary>
        /// Applies the given collapsed state to <paramref name="category"/>
        /// and re-renders. Shared by the right-click menu's per-category
        /// Expand/Collapse options.
        /// </summary>
        private void SetStructureCategoryCollapsed(HdlStructureCategory category, bool collapsed)
        {
            string id = HdlStructureCategories.StableId(category);
            if (collapsed)
                _collapsedStructureCategories.Add(id);
            else
                _collapsedStructureCategories.Remove(id);
            NoteStructureUserInteraction();
            RefreshStructurePanel();
        }

        /// <summary>
        /// Clears (expanded) or populates (collapsed) the collapsed
        /// categories set for every bucket in
        /// <see cref="HdlStructureCategories.AllInOrder"/>, then
        /// re-renders - the menus' Expand All / Collapse All.
        /// </summary>
        private void SetAllStructureCategories(bool collapsed)
        {
            // Clearing first makes Expand All leave the set empty. Collapse All then holds exactly
            // the buckets in AllInOrder, and any other ids are dropped either way.
            _collapsedStructureCategories.Clear();
            if (collapsed)
            {
                foreach (HdlStructureCategory category in HdlStructureCategories.AllInOrder)
                    _collapsedStructureCategories.Add(HdlStructureCategories.StableId(category));
            }
            NoteStructureUserInteraction();
            RefreshStructurePanel();
        }

        /// <summary>
        /// Opens the context menu of the currently selected tree
        /// item (either an <see cref="HdlOutlineItem"/> leaf or an
        /// <see cref="HdlStructureCategory"/> bucket header) programmatically
        /// - used by the <c>Apps</c> key and <c>Shift+F10</c> in the tree
        /// (the mouse equivalent is right-click, handled by
        /// <see cref="StructureTree_PreviewMouseRightButtonDown"/>).
        /// </summary>
        internal void OpenStructureContextMenuForSelection()
        {
            if (StructureTree.SelectedItem is not TreeViewItem node)
                return;
            var item = node.Tag as HdlOutlineItem;
            var category = node.Tag as HdlStructureCategory?;
            if (item == null && category == null)
                return;

            // The keyboard path has no mouse position, so the menu is anchored below the selected
            // row and opened directly.
            var menu = BuildStructureContextMenu(item, category);
            menu.PlacementTarget = node;
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Pins the Design Inspector to the structure item's
        /// <see cref="HdlSymbolInfo"/>, or says why it cannot.
        /// </summary>
        internal void ShowStructureItemInDesignInspector(HdlOutlineItem item)
        {
            string symbolKey = item.SymbolKey;
            // An empty key is treated like a missing one.
            HdlSymbolInfo symbol = (symbolKey != null && symbolKey.Length > 0)
                ? _activeTab?.SymbolIndex?.GetSymbol(symbolKey)
                : null;
            if (symbol == null)
            {
                ShowToolbarStatus(
                    item.IsAmbiguous
                        ? "Several symbols share the name '" + item.Name + "' here, so the Design Inspector cannot show one."
                        : "'" + item.Name + "' has no resolved symbol yet - run Check File (F7).",
                    null, 3.5);
                return;
            }
            PinSymbolToDesignInspector(symbol);
        }

        // -- Lifecycle ---

        /// <summary>
        /// Wires the structure panel's tree, search bar and header menu, and
        /// reopens the panel if it was open last session.
        /// </summary>
        internal void InitStructurePanel()
        {
            StructureTree.ItemContainerStyle = (Style)FindResource("StructureTreeItem");

            StructureSearchBar.QueryChanged += StructureSearchBar_QueryChanged;
            StructureSearchBar.Dismissed += StructureSearchBar_Dismissed;

            // Header strip context menu (Reveal Current Location + Expand
            // All / Collapse All). Assigned once; only its enabled state is
            // refreshed when it opens.
            StructureHeaderBorder.ContextMenu = BuildStructureHeaderContextMenu();
            StructureHeaderBorder.ContextMenuOpening += StructureHeader_ContextMenuOpening;

            // Restore last session's open/closed state.
            if (_appSettings.IsHdlFileStructurePanelOpen)
                OpenStructurePanel();
        }

        // -- Interaction ---

        private void PanelBtnStructure_Click(object sender, RoutedEventArgs e)
        {
            if (_structurePanelOpen)
            {
                CloseStructurePanel();
                return;
            }
            OpenStructurePanel();
        }

        internal void OpenStructurePanel()
        {
            // The to-do panel shares this region, so hide it first.
            HideTodoPanelContent();
            StructureContentArea.Visibility = Visibility.Visible;
            OpenRp1Column();
            _structurePanelOpen = true;
            PanelBtnStructure.Style = (Style)FindResource("SidebarPanelBtnActive");
            RefreshStructurePanel();
        }

        internal void CloseStructurePanel()
        {
            CloseRp1Column();
            _structurePanelOpen = false;
            PanelBtnStructure.Style = (Style)FindResource("SidebarPanelBtn");
        }

        // The structure column is pinned to exactly StructurePanelFixedWidth,
        // so it cannot be resized; column 3 is the 5-wide gap before it.
        internal void OpenRp1Column()
        {
            // Column 4 holds the structure panel and column 3 the 5-wide gap before it. Equal Min,
            // Max and Width pin it so the column cannot be resized.
            ColumnDefinition col = MainLayoutGrid.ColumnDefinitions[4];
            col.MaxWidth = StructurePanelFixedWidth;
            col.MinWidth = StructurePanelFixedWidth;
            col.Width = new GridLength(StructurePanelFixedWidth);
            MainLayoutGrid.ColumnDefinitions[3].Width = new GridLength(5);
        }

        internal void CloseRp1Column()
        {
            ColumnDefinition col = MainLayoutGrid.ColumnDefinitions[4];
            // Zeroing Min and Max as well as Width collapses the column completely.
            // StructureContentArea itself stays Visible.
            col.MaxWidth = 0;
            col.MinWidth = 0;
            col.Width = new GridLength(0);
            MainLayoutGrid.ColumnDefinitions[3].Width = new GridLength(0);
        }

        private void OnStructureTabChanged()
        {
            // An empty model is never reported stale, so clearing the document id here cannot
            // refuse anything. The old tab's outline cannot be navigated in the new buffer.
            _structureModel = HdlOutlineModel.Empty;
            _structureModelDocumentId = Guid.Empty;
            ClearStructureSearchState();
            // The synced location and browsing state are reset so the panel follows the caret of
            // the new tab from scratch.
            _structureSyncedCaretLine = -1;
            _structureSyncedIdentity = null;
            _structureUserBrowsing = false;
            if (_structurePanelOpen)
                RefreshStructurePanel();
        }

        /// <summary>
        /// Host call: the tab's parse snapshot just changed while it may
        /// still be the active tab. Rebuilds only if the panel is open.
        /// </summary>
        internal void TriggerStructureParse()
        {
            if (_structurePanelOpen)
                RefreshStructurePanel();
        }

        /// <summary>
        /// Defers the render to a background-priority pass. Coalesces, so a
        /// burst of requests costs one rebuild.
        /// </summary>
        internal void RequestStructureRender()
        {
            if (!_structurePanelOpen || _structureRenderPending)
                return;
            // The flag is cleared inside the callback before refreshing. A request made during
            // that refresh therefore schedules one more pass instead of being lost.
            _structureRenderPending = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                // If the panel closed while this was queued, RefreshStructurePanel returns early.
                _structureRenderPending = false;
                RefreshStructurePanel();
            });
        }

        #region Structure panel settings

        /// <summary>
        /// The structure panel's settings, from
        /// <c>AppSettings.HdlFileStructure</c>.
        /// </summary>
        internal HdlFileStructureSettings HdlFileStructureSettings => _appSettings.HdlFileStructure;

        /// <summary>
        /// Marks the settings as changed after a structure setting was
        /// committed, and repaints the panel if it is open.
        /// </summary>
        internal void OnHdlStructureSettingsChanged()
        {
            MarkSettingsExplicitlyChanged();
            if (_structurePanelOpen)
                RefreshStructurePanel();
        }

        /// <summary>
        /// Restores the default structure settings and expands every bucket.
        /// </summary>
        internal void ResetHdlFileStructureSettings()
        {
            // A fresh settings object restores every default. The collapsed buckets are cleared
            // too, so all of them show expanded.
            _appSettings.HdlFileStructure = new HdlFileStructureSettings();
            _collapsedStructureCategories.Clear();
            OnHdlStructureSettingsChanged();
        }

        /// <summary>
        /// Turns every category on.
        /// </summary>
        internal void ShowAllStructureCategories()
        {
            HdlFileStructureSettings settings = _appSettings.HdlFileStructure;
            settings.ShowDesignUnits = true;
            settings.ShowPackages = true;
            settings.ShowInterfaces = true;
            settings.ShowPorts = true;
            settings.ShowParametersAndConstants = true;
            settings.ShowSignalsAndVariables = true;
            settings.ShowUserDefinedTypes = true;
            settings.ShowFunctions = true;
            settings.ShowTasks = true;
            settings.ShowProceduralBlocks = true;
            settings.ShowInstances = true;
            settings.ShowGenerateConstructs = true;
            settings.ShowOtherDeclarations = true;
            OnHdlStructureSettingsChanged();
        }

        #endregion

        /// <summary>
        /// Toggles one bucket's collapsed state.
        /// </summary>
        private void ToggleStructureCategoryCollapsed(HdlStructureCategory category)
        {
            string id = HdlStructureCategories.StableId(category);
            // Remove reports whether the id was present. If it was absent the bucket was expanded,
            // so adding it collapses it.
            if (!_collapsedStructureCategories.Remove(id))
                _collapsedStructureCategories.Add(id);
            NoteStructureUserInteraction();
            RefreshStructurePanel();
        }

        private List<HdlStructureItem> GetStructureItemsForActiveTab()
        {
            if (_activeTab == null)
                return null;

            // A tab that has not parsed its own buffer yet falls back to the
            // outline the project check recorded for its file.
            if (_activeTab.StructureItems != null)
                return _activeTab.StructureItems;

            if (_activeTab.FilePath == null)
                return null;

            // The lookup uses the normalized path, so spellings of the same file that normalize
            // alike share one entry.
            string key = NormalizeFilePath(_activeTab.FilePath);
            return _projectCheckStructureByFile.TryGetValue(key, out List<HdlStructureItem> items)
                ? items
                : null;
        }

        /// <summary>
        /// Builds <see cref="_structureModel"/> from the active tab's
        /// structure items and symbol index.
        /// </summary>
        /// <remarks>
        /// Returns false when there is no text tab or no outline to build from.
        /// </remarks>
        private bool TryRebuildStructureModel()
        {
            EditorTab tab = _activeTab;
            if (tab == null || !tab.IsTextDocument)
                return false;
            var items = GetStructureItemsForActiveTab();
            if (items == null)
                return false;

            // The analyzed change counter goes into the model, tying it to the buffer version it
            // was parsed from.
            _structureModel = HdlOutlineBuilder.Build(
                items,
                tab.SymbolIndex,
                tab.FoldRegions,
                tab.FilePath ?? "",
                tab.AnalyzedChangeCounter);
            // The document id is recorded so IsStructureModelStale can detect a model built for
            // another document.
            _structureModelDocumentId = tab.DocumentId;
            return true;
        }

        /// <summary>
        /// Whether the outline was built from something other than the
        /// current buffer. The snapshot's line numbers then point at the wrong
        /// text, so it must be refused rather than navigated and styled on.
        /// </summary>
        private bool IsStructureModelStale()
        {
            EditorTab tab = _activeTab;
            if (tab == null || _structureModel.IsEmpty)
                return false;
            if (tab.DocumentId != _structureModelDocumentId)
                return true;
            // Edits made after the last analysis leave the model's line numbers pointing at
            // different text.
            return tab.AnalyzedChangeCounter != tab.DocumentChangeCounter;
        }

        internal void RefreshStructurePanel()
        {
            if (!_structurePanelOpen)
                return;

            // While this flag is set, selection changes raised by the rebuild are ignored. The
            // finally block clears it even if rendering throws.
            _structureRendering = true;
            try
            {
                RenderStructurePanelCore();
            }
            finally
            {
                _structureRendering = false;
            }

            // The resync runs after the rendering flag is cleared. Its selection then goes through
            // the normal programmatic path rather than being treated as part of the render.
            ResyncStructureToCaret();
        }
    }
}
