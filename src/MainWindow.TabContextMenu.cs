using Microsoft.Win32;
using System;
using System.Windows.Automation;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using TalnoLor.Analysis;
using TalnoLor.Diagnostics;
using TalnoLor.Files;
using TalnoLor.Logging;

namespace TalnoLor
{
    /// <summary>
    /// Application shell for the RTL Canvas IDE: project workspace, editor, and tool windows.
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        private void BuildTabContextMenuItems(ContextMenu cm, EditorTab tab)
        {
            // The menu is refilled on every build. Without the clear, items would pile up each
            // time it opens.
            cm.Items.Clear();

            var pinItem = CreateMenuItem(tab.IsPinned ? "Unpin Tab" : "Pin Tab", () => SetTabPinned(tab, !tab.IsPinned));
            pinItem.IsEnabled = tab.CanBePinned;
            cm.Items.Add(pinItem);

            cm.Items.Add(CreateMenuSeparator());

            cm.Items.Add(CreateMenuItem("Close", () => CloseTab(tab)));
            cm.Items.Add(CreateMenuItem("Close All", CloseAllTabs));
            cm.Items.Add(CreateMenuItem("Close All But This", () => CloseAllBut(tab)));

            var closeRightItem = CreateMenuItem("Close to the Right", () => CloseToTheRight(tab));
            int idx = _openTabs.IndexOf(tab);
            // The count is taken after BulkCloseTargets, so the item is disabled when nothing to
            // the right would actually close. A tab not in the list (idx -1) also disables it.
            closeRightItem.IsEnabled = idx >= 0 && BulkCloseTargets(_openTabs.Skip(idx + 1)).Count > 0;
            cm.Items.Add(closeRightItem);

            cm.Items.Add(CreateMenuSeparator());
            // The prefill submenu appears only for an untitled text document.
            if (tab.IsTextDocument && tab.FilePath == null)
            {
                cm.Items.Add(MakePrefillSubmenu(tab));
                cm.Items.Add(CreateMenuSeparator());
            }

            // Rename / path operations on the file behind the tab.
            bool hasFile = !tab.IsWelcomeTab && tab.FilePath != null;

            var copyPathItem = CreateMenuItem("Copy Path", () =>
            {
                if (tab.FilePath != null)
                    TrySetClipboardText(tab.FilePath);
            });
            copyPathItem.IsEnabled = hasFile;
            cm.Items.Add(copyPathItem);

            var openPathItem = CreateMenuItem("Open Path", () => OpenTabFilePath(tab));
            openPathItem.IsEnabled = hasFile;
            cm.Items.Add(openPathItem);

            var renameItem = CreateMenuItem("Rename...", () => RenameTabFile(tab));
            renameItem.IsEnabled = hasFile;
            cm.Items.Add(renameItem);

            // Find-usages for the include graph.
            cm.Items.Add(CreateMenuSeparator());
            var findItem = CreateMenuItem("Find Files That _Include This File",
                () => InspectIncludeFile(tab.FilePath,
                    TalnoLor.Inspector.InspectorSelectionSource.EditorCommand));
            // Needs an open project, because the include graph is built from the project's files.
            // The tooltip text changes with that state.
            findItem.IsEnabled = hasFile && ProjectService.IsProjectOpen
                                         && CanHaveIncludeRelationships(tab.FilePath);
            findItem.ToolTip = !ProjectService.IsProjectOpen
                ? "Open a project first. The include graph is built from the project's files."
                : "Shows the files that include this one, the include chains that reach it, and its own includes.";
            cm.Items.Add(findItem);

            // ── Tab highlight colour ──────────────────────────────────────
            cm.Items.Add(CreateMenuSeparator());
            cm.Items.Add(MakeTabColorSubmenu(tab));
            var removeHighlightItem = CreateMenuItem("Remove color",
                                                     () => SetTabHighlightColor(tab, null));
            removeHighlightItem.IsEnabled = tab.TabHighlightColor != null;
            cm.Items.Add(removeHighlightItem);
        }

        /// <summary>Builds the "Highlight tab with color" submenu with a colour swatch per entry.</summary>
        private MenuItem MakeTabColorSubmenu(EditorTab tab)
        {
            var sub = new MenuItem { Header = "Highlight tab with color" };
            foreach (var (name, color) in TabHighlightColors)
            {
                var clr = color; // closure capture
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                row.Children.Add(MakeMenuColorSwatch(clr));
                row.Children.Add(new TextBlock { Text = name });
                var item = new MenuItem { Header = row };
                item.Click += (_, _) => SetTabHighlightColor(tab, clr);
                sub.Items.Add(item);
            }
            return sub;
        }

        private void SetTabHighlightColor(EditorTab tab, System.Windows.Media.Color? color)
        {
            tab.TabHighlightColor = color;
            // Every header is redrawn, not just this tab's.
            RefreshAllTabHeaders();
        }

        private void CloseAllTabs()
        {
            // CloseTab removes from _openTabs during this loop, so BulkCloseTargets has to return
            // its own collection. A tab whose unsaved prompt is cancelled stays open, and the loop
            // goes on. Closing the last tab opens the Welcome tab.
            foreach (var t in BulkCloseTargets(_openTabs))
                CloseTab(t);
        }

        private void CloseAllBut(EditorTab keep)
        {
            foreach (var t in BulkCloseTargets(_openTabs))
                if (t != keep) CloseTab(t);
        }

        private void CloseToTheRight(EditorTab anchor)
        {
            int idx = _openTabs.IndexOf(anchor);
            // The anchor is no longer open, so nothing is closed.
            if (idx < 0) return;
            foreach (var t in BulkCloseTargets(_openTabs.Skip(idx + 1)))
                CloseTab(t);
        }

        // ── File Operations ───────────────────────────────────────────────────

        // ── Tab-context operations on the actual file on disk ────────────────

        /// <summary>
        /// Opens File Explorer with <paramref name="tab"/>'s file selected.
        /// Returns <see cref="FileExplorerResult.InvalidPath"/> when the tab has no file.
        /// <paramref name="launch"/> is the test seam.
        /// </summary>
        internal static FileExplorerResult RevealTabPath(
            EditorTab tab, Action<ProcessStartInfo>? launch = null)
        {
            // The Welcome tab and tabs without a path never reach Explorer.
            if (tab.IsWelcomeTab || string.IsNullOrEmpty(tab.FilePath))
                return FileExplorerResult.InvalidPath;

            return WindowsFileExplorerService.RevealInExplorer(tab.FilePath, launch);
        }

        private void OpenTabFilePath(EditorTab tab)
        {
            if (RevealTabPath(tab) == FileExplorerResult.Success)
                return;

            RtlMessageBox.Show(
                $"Could not open the file location for:\n\n{tab.FilePath}",
                "Open Path", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void RenameTabFile(EditorTab tab)
        {
            if (tab.FilePath == null) return;

            string currentName = Path.GetFileName(tab.FilePath);
            string? directory = Path.GetDirectoryName(tab.FilePath);

            string? newName = ShowRenameDialog(currentName);
            // Names that differ only in case count as unchanged, so a case-only rename does
            // nothing.
            if (string.IsNullOrEmpty(newName) ||
                string.Equals(newName, currentName, StringComparison.OrdinalIgnoreCase))
                return;

            if (newName.Any(c => Path.GetInvalidFileNameChars().Contains(c)))
            {
                RtlMessageBox.Show("Name contains invalid characters.", "Rename",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string newPath = Path.Combine(directory!, newName);
            // The rename is refused before touching the disk when the target exists. A collision
            // that appears after this check makes File.Move throw, which lands in the catch below.
            if (File.Exists(newPath))
            {
                RtlMessageBox.Show($"A file named '{newName}' already exists.", "Rename",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // Capture before assigning the new path: identity is PATH-based now.
                string oldPath = tab.FilePath;
                File.Move(tab.FilePath, newPath);
                // The tab's path is updated only after the move succeeds. On failure the tab keeps
                // the old path.
                tab.FilePath = newPath;

                // The file's path changed on disk, so the include graph's module identity
                // (path based) changed too. Only when the project itself is affected.
                if (ProjectService.IsProjectOpen
                    && (IsIncludeGraphRelevant(oldPath) || IsIncludeGraphRelevant(newPath)))
                {
                    InvalidateProjectHierarchy();
                    OnProjectContentChanged();
                }
                RefreshTabHeader(tab);
                // Title and status bar show the active tab only.
                if (tab == _activeTab) { UpdateTitle(); UpdateStatusBar(); }
                RefreshFolderTree();
            }
            catch (Exception ex)
            {
                RtlMessageBox.Show($"Could not rename:\n{ex.Message}", "Rename Error",
                                MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static Brush DropIndicatorBrush() =>
            (Brush)Application.Current.Resources["ThemeAccentBrush"];

        internal void AttachTabDragHandlers(Border border, EditorTab tab)
        {
            border.PreviewMouseLeftButtonDown += (s, e) =>
            {
                // Don't hijack a press that originated on the close X button —
                // CaptureMouse here would route the click away before Button.Click fires.
                if (IsDescendantOfButton(e.OriginalSource as DependencyObject, border))
                    return;
                _dragTab       = tab;
                _dragBorder    = border;
                _dragStartPoint = e.GetPosition(TabBar);
                _isDragging    = false;
                border.CaptureMouse();
            };

            border.MouseMove += (s, e) =>
            {
                // Moves are ignored unless this same tab took the press and still holds capture.
                if (_dragTab != tab || !border.IsMouseCaptured) return;
                var pos = e.GetPosition(TabBar);

                if (!_isDragging)
                {
                    // Wait until pointer moves at least 6 px to distinguish click from drag
                    if (Math.Abs(pos.X - _dragStartPoint.X) > DragThreshold)
                        _isDragging = true;
                    else
                        return;
                }

                border.Opacity = 0.55;
                ShowDropIndicator(pos);
            };

            border.MouseLeftButtonUp += (s, e) =>
            {
                // A release without capture did not start on this tab, so it is ignored.
                if (!border.IsMouseCaptured) return;
                if (_isDragging && _dragTab == tab)
                {
                    var posUp  = e.GetPosition(TabBar);
                    int target = GetDropTabIndex(posUp);
                    ReorderTab(tab, target);
                }
                // Runs after a reorder as well. Releasing capture raises LostMouseCapture, which
                // calls CancelDrag again, so every step in CancelDrag must be safe to repeat.
                CancelDrag(border);
            };

            // Capture lost any other way ends the drag with no reorder.
            border.LostMouseCapture += (s, e) => CancelDrag(border);
        }

        private static bool IsDescendantOfButton(DependencyObject? source, DependencyObject root)
        {
            // The walk stops at the tab border, so a Button that contains the tab does not count
            // as the close button.
            for (var d = source; d != null && d != root; d = ParentOf(d))
                if (d is Button) return true;
            return false;
        }

        private void CancelDrag(Border border)
        {
            if (border.IsMouseCaptured) border.ReleaseMouseCapture();
            border.Opacity = 1;
            _isDragging = false;
            _dragTab    = null;
            _dragBorder = null;
            RemoveDropIndicator();
        }

        private void ShowDropIndicator(Point posInTabBar)
        {
            // The old indicator is removed first, so there is at most one on the bar and it is not
            // counted when finding the insert position.
            RemoveDropIndicator();
            _dropIndicator = new Border
            {
                Width               = Metrics.NavActiveMarkerThickness,
                MinHeight           = 18,
                Background          = DropIndicatorBrush(),
                VerticalAlignment   = VerticalAlignment.Center,
                Margin              = new Thickness(0, Metrics.Space4, 0, Metrics.Space4),
                IsHitTestVisible    = false,
                CornerRadius        = new CornerRadius(Metrics.NavActiveMarkerRadius),
            };

            int idx = GetDropTabIndex(posInTabBar);
            var borders = TabBorderChildren();
            // idx counts tabs only, while Insert needs a position among all TabBar children. An
            // index past the last tab appends at the very end.
            int insertPos = idx < borders.Count
                ? TabBar.Children.IndexOf(borders[idx])
                : TabBar.Children.Count;

            TabBar.Children.Insert(insertPos, _dropIndicator);
        }

        private void RemoveDropIndicator()
        {
            if (_dropIndicator != null)
            {
                TabBar.Children.Remove(_dropIndicator);
                _dropIndicator = null;
            }
        }

        private int GetDropTabIndex(Point posInTabBar)
        {
            double x = posInTabBar.X;
            var borders = TabBorderChildren();
            for (int i = 0; i < borders.Count; i++)
            {
                // Compare in tab-bar space, not in the border's own coordinates.
                var topLeft = borders[i].TransformToAncestor(TabBar)
                    .Transform(new Point(0, 0));
                // A pointer left of a tab's midpoint drops before that tab. Example: a tab at
                // x=100 with width 80 has mid=140, so x=130 returns this index and x=150 moves on
                // to the next tab.
                double mid = topLeft.X + borders[i].ActualWidth / 2.0;
                if (x < mid) return i;
            }
            // Past the last midpoint means "append after the last tab".
            return borders.Count;
        }

        /// <summary>
        /// Only tab borders count. The drop indicator has no EditorTab tag, so it never shifts the
        /// indices computed while it is on the bar.
        /// </summary>
        private List<Border> TabBorderChildren() =>
            TabBar.Children.OfType<Border>().Where(b => b.Tag is EditorTab).ToList();

        /// <summary>How many other open tabs are currently pinned, ignoring the moving tab.</summary>
        private int CountPinnedExcluding(EditorTab moving)
        {
            int n = 0;
            foreach (var t in _openTabs)
                if (t.IsPinned && t != moving) n++;
            return n;
        }

        private void ReorderTab(EditorTab tab, int dropIndex)
        {
            RemoveDropIndicator();
            int from = _openTabs.IndexOf(tab);
            if (from < 0) return;

            // No-op: dropped on top of itself or on the slot immediately right of itself
            // (dropping on the *right half* of a tab means "keep current relative order").
            if (dropIndex == from || dropIndex == from + 1) return;

            // Removing the tab first shifts every later index left by one, so a drop to the right
            // lands one slot earlier. Example: from=1, dropIndex=4 gives to=3, which after
            // RemoveAt(1) puts the tab just before the one that was at index 4.
            int to = dropIndex > from ? dropIndex - 1 : dropIndex;
            // Clamped to the list as it will be after RemoveAt, so a dropIndex equal to Count
            // (drop past the last tab) becomes the last position.
            to = Math.Max(0, Math.Min(to, _openTabs.Count - 1));

            _openTabs.RemoveAt(from);
            _openTabs.Insert(to, tab);

            // A tab dragged into the pinned zone becomes pinned; dragged out of it, unpinned.
            // Pinned tabs always sit at the front, so "in the pinned zone" is simply
            // "the pinned-tab count, not counting this tab, is greater than the
            // insertion point". Tabs that cannot be pinned are left as they are.
            bool wantPinned = to < CountPinnedExcluding(tab);
            if (tab.CanBePinned && tab.IsPinned != wantPinned)
            {
                tab.IsPinned = wantPinned;
                RefreshTabHeader(tab);
                ApplyTabHeaderVisualState(tab);
            }

            // Re-stabilise: every pinned tab back to the front regardless of what the
            // raw drag did, so the pinned zone can never end up half-in/half-out.
            var reordered = OrderTabsWithPinnedFirst(_openTabs);
            // reordered is still read after the clear, so it has to be its own collection and not
            // a live view over _openTabs.
            _openTabs.Clear();
            _openTabs.AddRange(reordered);

            RebuildTabStrip();
        }

        private static SolidColorBrush MakeBrush(Color c)
        {
            var b = new SolidColorBrush(c);
            // A frozen brush cannot change, which lets WPF share it and use it from any thread.
            b.Freeze();
            return b;
        }

        /// <summary>Returns a dimmed version of a color for background highlights.</summary>
        private static Color DimColor(Color c, float factor) =>
            Color.FromRgb((byte)(c.R * factor), (byte)(c.G * factor), (byte)(c.B * factor));

        private static Brush GetThemeBrush(string key) =>
        (Brush)Application.Current.Resources[key];

        internal void OpenOrSwitchTab(string filePath, bool recordAsRecent = true)
        {
            // An already-open file is only switched to. It is not added to the recent list even
            // when recordAsRecent is true.
            var existing = _openTabs.Find(t => t.MatchesPath(filePath));
            if (existing != null)
            {
                if (existing != _activeTab) SwitchToTab(existing);
                return;
            }

            // Recognised binary formats open in the binary viewer, not the text path.
            // Deliberately before the safety checks and before the recently-opened record:
            // hex files are commonly far larger than any text source the editor accepts.
            if (DocumentOpenRouting.Resolve(filePath) == DocumentViewKind.Hex)
            {
                OpenHexViewTab(filePath, recordAsRecent);
                return;
            }

            // Load through the same safety checks the Import dialog uses, so a huge,
            // unreadable or binary file or an odd encoding is not read unchecked into a tab.
            SourceFileLoadResult load;
            try
            {
                load = SourceFileService.Load(filePath);
            }
            catch (Exception ex)
            {
                AppLog.Logger.Error("File", $"Could not open '{filePath}'.", ex);
                RtlMessageBox.Show($"Could not open file:\n{ex.Message}", "Open Error",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Store the normalised path so the editor context menu's Include/Analyze
            // actions and same-file checks resolve consistently (they pass
            // tab.FilePath).
            string normalized = RtlProjectFilePolicy.NormalizePath(filePath);
            var tab = new EditorTab
            {
                FilePath = normalized,
                LastKnownWriteTimeUtc = File.GetLastWriteTimeUtc(normalized),
                WordWrap = _editorSettingsService.Current.WordWrap,
            };
            // Seed the baseline with the text as loaded, the same thing a
            // disk reload does.
            SeedNewDocument(tab, load.Text);

            tab.DiskBaseline = DocumentDiskBaseline.Capture(normalized);
            ApplyLoadedEncodingToTab(tab, load);

            AddTab(tab);
            EvaluateRecoveryEligibilityFromDisk(tab, normalized);

            // Only restore once the tab and document are really in place.
            RestoreMarkersForTab(tab);

            // Select the new tab
            SwitchToTab(tab);

            // Watch file for external changes
            _fileWatchManager.WatchFile(filePath);

            //Add to recently opened
            if (recordAsRecent)
            {
                SettingsService.AddRecentFile(_appSettings, filePath);
            }
        }

        internal void NavigateEditorToFileAndLine(string filePath, int line, int column = 0)
        {
            var failure = NavigateEditorToSpan(filePath, line, column,
                endLine: null, endColumn: null, length: null);
            if (failure == NavigationFailureKind.None)
                return;

            var report = NavigationFailureReport.For(
                kind: failure,
                displayName: System.IO.Path.GetFileName(filePath),
                path: filePath,
                line: line,
                column: column,
                previousText: "",
                sessionDisplay: _diagnosticSession.ToString(),
                fileExistsNow: false,
                exception: null);

            // Log every failure with the path, the location and the reason,
            // and tell the user in the status bar.
            AppLog.Logger.Warning("Navigation", report.BuildLogMessage());
            ShowToolbarStatus(report.UserMessage, seconds: 3.5);
        }

        /// <summary>
        /// Opens a file and moves the caret to an <b>exact span</b> -- not merely the
        /// start of a line. Every ordinary diagnostic still passes through the
        /// line-start overload above with no end position, so this is strictly
        /// additive precision for the diagnostics that carry one.
        ///
        /// <para>Returns a <see cref="NavigationFailureKind"/> rather than
        /// <see cref="bool"/>: a diagnostic for a file that no longer exists is gone
        /// for good, while one whose line has shifted still has something worth
        /// opening.</para>
        /// </summary>
        internal NavigationFailureKind NavigateEditorToSpan(
            string filePath, int line, int column,
            int? endLine, int? endColumn, int? length)
        {
            string normalized;
            try { normalized = NormalizeFilePath(filePath); }
            catch (Exception ex) when (ex is ArgumentException
                                         or PathTooLongException
                                         or NotSupportedException)
            {
                return NavigationFailureKind.InvalidPath;
            }

            try
            {
                if (!System.IO.File.Exists(normalized))
                    return NavigationFailureKind.FileMissing;
            }
            catch (UnauthorizedAccessException) { return NavigationFailureKind.FileInaccessible; }
            catch (System.IO.IOException)       { return NavigationFailureKind.FileInaccessible; }

            // Recorded before the open is attempted, so it is kept even when opening fails below.
            RecordNavigationOrigin(normalized, line);

            // Did opening actually produce a tab? Detected rather than assumed.
            int tabsBefore = _openTabs.Count;
            try
            {
                OpenOrSwitchTab(normalized, recordAsRecent: true);
            }
            catch (Exception ex)
            {
                AppLog.Logger.Error("Navigation", $"Could not open '{normalized}' in the editor.", ex);
                return NavigationFailureKind.EditorOpenFailure;
            }
            // A count change means a new tab was added. Otherwise a tab matching the path means an
            // existing one was switched to.
            bool opened = _openTabs.Count != tabsBefore
                          || _openTabs.Find(t => t.MatchesPath(normalized)) != null;

            // No tab was added and none matches the file: there is no document
            // to select a line in.
            if (!opened)
                return NavigationFailureKind.EditorOpenFailure;

            // A hex view tab has no source caret to move: opening it was the whole request.
            if (_activeTab != null && _activeTab.IsHexView)
                return NavigationFailureKind.None;

            // A line of zero or less asks only to open the file. The caret is left where it was.
            if (line <= 0)
            {
                Editor.Focus();
                return NavigationFailureKind.None;
            }

            try
            {
                var resolved = DiagnosticNavigationCalculator.ResolveSpan(
                    Editor.Document, line, column, endLine, endColumn, length);

                // Folds are expanded first so the selection and scroll target are not hidden
                // inside a collapsed region.
                ExpandFoldsAt(resolved.Offset);

                if (resolved.HasSpan)
                {
                    Editor.Select(resolved.Offset, resolved.Length);
                    // Set after Select so the caret ends at the start of the span.
                    Editor.CaretOffset = resolved.Offset;
                }
                else
                {
                    Editor.Select(resolved.Offset, 0);
                    Editor.CaretOffset = resolved.Offset;
                }

                Editor.ScrollToLine(resolved.Line);
                Editor.Focus();
                // Commit the position the viewport was just moved to -- this is the
                // position Back returns to.
                CommitNavigationScroll(_activeTab, resolved.Line);

                // A diagnostic that no longer exists verbatim (the file changed since it
                // was recorded and it was re-clamped to a valid position) is still worth
                // navigating to, but must not pretend nothing happened.
                if (resolved.WasClamped)
                    ShowToolbarStatus("Diagnostic location has shifted since the last check - showing the closest valid line.",
                                    seconds: 3.5);
                else if (resolved.SpanWasTruncated)
                    ShowToolbarStatus("The recorded span for this diagnostic extends past the current source - showing the part that still exists.",
                                    seconds: 3.5);
                return NavigationFailureKind.None;
            }
            catch (Exception ex)
            {
                AppLog.Logger.Warning("Navigation",
                    $"Could not place the caret at line {line}, column {column} in '{normalized}'.", ex);
                // The file stays open and focused even when the caret could not be placed.
                Editor.Focus();
                return NavigationFailureKind.InvalidSpan;
            }
        }

        internal void OpenNewUntitledTab()
        {
            var tab = new EditorTab { WordWrap = _editorSettingsService.Current.WordWrap };
            AddTab(tab);
            SwitchToTab(tab);
        }

        internal void OpenWelcomeTab()
        {
            var tab = new EditorTab { Kind = EditorTabKind.Welcome, WordWrap = _editorSettingsService.Current.WordWrap };
            AddTab(tab);
            SwitchToTab(tab);
        }

        internal void CloseTab(EditorTab tab, bool unsavedChangesAlreadyConfirmed = false)
        {
            // Refuse while a hex-view save is still writing the file, so no tab
            // is torn out from under a background write.
            if (RefuseWhileHexSaveActive())
                return;

            if (tab.HasUnsavedChanges && !unsavedChangesAlreadyConfirmed)
            {
                var choice = _userDecisions.AskUnsavedChanges("Unsaved Changes", new[] { tab.DisplayName });
                if (choice == UnsavedChoice.Cancel)
                    return;

                if (choice == UnsavedChoice.Save)
                {
                    var outcome = SaveDocument(tab);
                    if (!outcome.MayContinueClosing)
                    {
                        // The save did not happen: ask before discarding, and keep a
                        // recovery copy if the user goes ahead.
                        if (
                            !_userDecisions.ConfirmDiscardAfterFailedSave(
                                new[] { DescribeUnsavedForDiscard(outcome) }))
                            return;
                        _recoveryService.CaptureNow(tab.DocumentId);
                        _recoveryService.Retain(tab.DocumentId);
                    }
                }
                else
                {
                    _recoveryService.CaptureNow(tab.DocumentId);
                    _recoveryService.Retain(tab.DocumentId);
                }
            }

            if (tab.IsTextDocument)
            {
                CleanupSyntaxErrorsForTab(tab);
                CleanupFoldingForTab(tab);

                // Persist marker positions before the per-document indexes detach.
                CaptureMarkersForTab(tab);
                CleanupLineMarkersForTab(tab);

                tab.ManualHighlights.Detach();
            }

            RemovePendingTreeItem(tab);

            // Taken before removal and reused to pick the next tab. Example: closing index 2 of 5
            // switches to the tab now at index 2 (formerly 3). Closing index 4 of 5 picks index 3.
            int closeIdx = _openTabs.IndexOf(tab);
            _openTabs.Remove(tab);

            // The project fallback index now costs memory per retained file.
            // Tear it down only when the last open tab for this exact file leaves.
            string? closedPath = tab.FilePath;
            // The path comparison ignores case. The cache entry is released only when no other
            // open tab still has this path.
            if (!string.IsNullOrEmpty(closedPath)
                && !_openTabs.Any(t => string.Equals(t.FilePath, closedPath,
                                       StringComparison.OrdinalIgnoreCase)))
            {
                _projectAnalysisCache.Unpin(
                    RtlProjectModuleIndexBuilder.NormalizePath(closedPath));
            }

            if (tab.Header != null)
                TabBar.Children.Remove(tab.Header);

            // Stop watching the file now that its tab is gone, unless another open tab
            // still needs the same watched file.
            if (tab.FilePath != null)
                UnwatchFileUnlessStillNeeded(tab.FilePath);
            _recoveryService.RemoveSnapshot(tab.DocumentId);
            _analysisCoordinator.CancelActiveFileRequest(tab.DocumentId);
            _analysisCoordinator.ForgetTarget(AnalysisScope.CurrentFile, tab.DocumentId);

            if (_activeTab == tab)
            {
                // Cleared before SwitchToTab, so the switch does not capture view state or detach
                // markers for the tab being closed.
                _activeTab = null;

                if (_openTabs.Count > 0)
                    SwitchToTab(_openTabs[Math.Min(closeIdx, _openTabs.Count - 1)]);
                else
                {
                    // Closing the last tab always leaves the Welcome tab open.
                    OpenWelcomeTab();
                }
            }
        }

        internal void SwitchToTab(EditorTab tab)
        {
            // The outgoing tab's view, wrap, markers and folds are saved only for a text tab that
            // is really being left. Re-selecting the active tab skips this.
            if (_activeTab != null && _activeTab != tab && _activeTab.IsTextDocument)
            {
                CaptureViewState(_activeTab);
                _activeTab.WordWrap = Editor.WordWrap;
                _activeTab.LineMarkers.DetachFromDocument();
                CaptureCollapsedFoldState(_activeTab);
            }

            InvalidateSymbolHover();
            CloseCompletionWindow();

            _activeTab = tab;

            bool welcome = tab.IsWelcomeTab;
            bool textDoc = tab.IsTextDocument;
            Editor.Visibility = textDoc ? Visibility.Visible : Visibility.Collapsed;
            WelcomePage.Visibility = welcome ? Visibility.Visible : Visibility.Collapsed;
            ShowHexViewFor(tab);
            if (welcome) RefreshWelcomeRecentProjects();

            _wordHighlighter?.Update(null);
            _matchOffsets.Clear();
            _currentMatchIdx = -1;
            _searchHasRun = false;
            SearchOverlay.Visibility = Visibility.Collapsed;
            SearchMatchLabel.Text    = "";
            SearchBox.ClearValue(Control.BorderBrushProperty);

            if (textDoc)
            {
                AttachDocumentToEditor(tab);
                RestoreViewState(tab);
                // The flag is raised only while IsChecked is set from the tab's stored value.
                _syncingWordWrap = true;
                WordWrapToggle.IsChecked = tab.WordWrap;
                _syncingWordWrap = false;
                Editor.WordWrap = tab.WordWrap;
                ApplySyntaxHighlighting(tab.FilePath);
            }
            AutomationProperties.SetName(Editor,
                textDoc ? $"Code editor - {tab.DisplayName}" : "Code editor");
            RefreshAllTabHeaders();
            UpdateTitle();
            RefreshDocumentTextMetrics();
            UpdateStatusBar();
            SyncFolderTreeSelectionToActiveTab();
            SyncHighlightsForActiveTab();
            SyncSyntaxErrorsForActiveTab();
            SyncLineMarkersForActiveTab();
            //Only refreshes when this switch is the reason errors exist
            if (DiagnosticPublicationModel.ActiveDocumentChangeChangesVisibleSet(
                    _diagnosticSession))
                UpdateProblemsPanel();
            TryAttachProjectSemanticIndex(tab);
            SyncFoldingForActiveTab();
            RefreshDelimiterMatch();

            // Prompt for changes made on disk while this tab was in the background.
            if (textDoc && tab.IsExternallyModified && !tab.IsReloadPromptOpen)
            {
                // Deferred to Loaded priority so the prompt appears after this switch and its
                // layout finish. IsReloadPromptOpen keeps a second prompt from stacking.
                base.Dispatcher.BeginInvoke(DispatcherPriority.Loaded,
                    () => CheckAndPromptForExternalModification(tab));
            }
            UpdateFileMissingBar();
            UpdateWatcherUnavailableBar();

            OnStructureTabChanged();
            OnFsmTabChanged();
            OnHexViewerTabChanged();
            OnTodoTabChanged();

            // Redraw the Source Inspector for the newly active tab. It reads the
            // filter from the cached snapshot entirely in memory, so there is
            // nothing to recompute and nothing to clear or reset here.
            RenderInspectorActions(_inspectorSnapshot);
            RefreshAnalysisSurface();
            RefreshFolderTreeItemStates();
            tab.Header?.BringIntoView();
        }

        // ── Tab Header ────────────────────────────────────────────────────────

        internal void RefreshTabHeader(EditorTab tab)
        {
            var header = tab.Header;
            if (header == null) return;
            // A header without its name text is left entirely as it is. No markers or automation
            // names are updated.
            if (header.NameText == null) return;
            header.NameText.Text = tab.DisplayName;
            if (header.DirtyMarker != null)
                header.DirtyMarker.Visibility = tab.HasUnsavedChanges ? Visibility.Visible : Visibility.Collapsed;
            if (header.PinMarker != null)
                header.PinMarker.Visibility = tab.IsPinned ? Visibility.Visible : Visibility.Collapsed;
            AutomationProperties.SetName(header, BuildTabAccessibleName(tab));
            if (header.CloseButton != null)
                AutomationProperties.SetName(header.CloseButton, BuildTabCloseAccessibleName(tab));
            RefreshFolderTreeItemStates();
        }
    }
}
