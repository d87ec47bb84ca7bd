/*
 * Builds and maintains the editor's tab strip, where every header added by AddTab is a themed
 * border holding a pin icon, name, dirty marker and close button. When a tab's pin state changes,
 * the tab is moved to the end of the leading run of pinned tabs in _openTabs, and RebuildTabStrip
 * re-adds the headers to TabBar in that order. ApplyTabHeaderVisualState repaints a header from
 * whether its tab is active or hovered and from its highlight colour. The same partial class also
 * imports file lists into the open project, keeps a single settings window that returns focus to
 * the prior element when closed, and creates frozen brushes.
 */
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;
using TalnoLor.ConsoleModel;
using TalnoLor.Logging;
using TalnoLor.Project;
using TalnoLor.ProjectImport;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.IO;

namespace TalnoLor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Joins the display name with the state suffix. For example, a pinned tab named "a.v" with
        /// unsaved changes reads "Tab: a.v (pinned, unsaved changes)".
        /// </summary>
        internal static string BuildTabAccessibleName(EditorTab tab)
        {
            return "Tab: " + tab.DisplayName + StateSuffix(tab);
        }

        /// <summary>
        /// Covers the four combinations of pinned and unsaved; a tab that is neither gets an empty
        /// suffix, so the name ends right after the display name.
        /// </summary>
        private static string StateSuffix(EditorTab tab)
        {
            if (tab.IsPinned)
                return tab.HasUnsavedChanges ? " (pinned, unsaved changes)" : " (pinned)";
            return tab.HasUnsavedChanges ? " (unsaved changes)" : "";
        }

        /// <summary>
        /// A stable partition: the first pass takes the pinned tabs and the second the rest, so
        /// each group keeps its input order, e.g. [A, Bp, C, Dp] becomes [Bp, Dp, A, C]. The input
        /// is enumerated twice, so it must be re-enumerable.
        /// </summary>
        internal static List<EditorTab> OrderTabsWithPinnedFirst(IEnumerable<EditorTab> tabs)
        {
            List<EditorTab> ordered = new List<EditorTab>();
            foreach (EditorTab tab in tabs)
            {
                if (tab.IsPinned)
                    ordered.Add(tab);
            }
            foreach (EditorTab tab in tabs)
            {
                if (!tab.IsPinned)
                    ordered.Add(tab);
            }
            return ordered;
        }

        /// <summary>
        /// Counts only the leading run of pinned tabs and stops at the first unpinned one. A pinned
        /// tab placed after an unpinned one is not counted, and an empty list gives 0.
        /// </summary>
        internal static int PinnedRegionLength(IReadOnlyList<EditorTab> tabs)
        {
            int index = 0;
            while (index < tabs.Count && tabs[index].IsPinned)
                index++;
            return index;
        }

        /// <summary>
        /// Removes the tab by reference and reinserts it at the pinned/unpinned boundary of the
        /// remaining list, whatever the tab's own state. A newly pinned tab therefore becomes the
        /// last pinned one, and an unpinned tab becomes the first unpinned one. Example: pinning Y
        /// in [P1, P2, X, Y] gives [P1, P2, Y, X]; unpinning P1 in [P1, P2, X, Y] leaves [P2, X,
        /// Y], whose boundary is 1, so the result is [P2, P1, X, Y].
        /// </summary>
        internal static List<EditorTab> MoveForPinnedState(IReadOnlyList<EditorTab> tabs, EditorTab tab)
        {
            List<EditorTab> result = new List<EditorTab>(tabs.Count);
            foreach (EditorTab candidate in tabs)
            {
                if (!ReferenceEquals(candidate, tab))
                    result.Add(candidate);
            }
            result.Insert(PinnedRegionLength(result), tab);
            return result;
        }

        /// <summary>
        /// Pinned tabs are excluded so bulk closes leave them open; the unpinned candidates keep
        /// their input order.
        /// </summary>
        internal static List<EditorTab> BulkCloseTargets(IEnumerable<EditorTab> candidates)
        {
            List<EditorTab> targets = new List<EditorTab>();
            foreach (EditorTab candidate in candidates)
            {
                if (!candidate.IsPinned)
                    targets.Add(candidate);
            }
            return targets;
        }

        internal static string BuildTabCloseAccessibleName(EditorTab tab)
        {
            return "Close tab: " + tab.DisplayName;
        }

        /// <summary>
        /// The tab joins _openTabs before its header exists. A non-empty file path is pinned in the
        /// analysis cache under its normalized form, and a null or empty path skips that step. The
        /// new header is appended at the end of TabBar.
        /// </summary>
        private void AddTab(EditorTab tab)
        {
            _openTabs.Add(tab);
            string path = tab.FilePath;
            if (path != null && path.Length > 0)
                _projectAnalysisCache.Pin(RtlProjectModuleIndexBuilder.NormalizePath(path));

            // The header must exist before the drag handlers can be attached to it.
            tab.Header = BuildTabHeader(tab);
            AttachTabDragHandlers(tab.Header, tab);
            TabBar.Children.Add(tab.Header);
        }

        /// <summary>
        /// The close glyph's Path draws with its own Stroke, which does not follow the button's
        /// Foreground, so both must be set; other kinds of content only get the Foreground.
        /// </summary>
        private static void RepaintCloseGlyph(Button closeButton, Brush brush)
        {
            closeButton.Foreground = brush;
            if (closeButton.Content is System.Windows.Shapes.Path closeGlyph)
                closeGlyph.Stroke = brush;
        }

        /// <summary>
        /// Theme brushes are read once, at build time. References to the name, dirty marker, pin
        /// icon, close button and active marker are stored on the header so later repaints can
        /// reach them directly.
        /// </summary>
        private TabHeaderBorder BuildTabHeader(EditorTab tab)
        {
            Brush textFg = GetThemeBrush("ThemeTextBrush");
            Brush inactiveBg = GetThemeBrush("ThemeInactiveTabBg");
            Brush borderBrush = GetThemeBrush("ThemeTabBorder");

            TextBlock nameText = new TextBlock
            {
                Text = tab.DisplayName,
                Foreground = textFg,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, Metrics.Space4, 0),
                FontSize = Typography.BodyLarge
            };

            // Starts collapsed; nothing in this method makes it visible.
            TextBlock dirtyText = new TextBlock
            {
                Text = "*",
                Foreground = textFg,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, Metrics.Space4, 0),
                FontSize = Typography.BodyLarge,
                Visibility = Visibility.Collapsed
            };

            Button closeButton = new Button
            {
                Style = (Style)Application.Current.Resources["TabCloseButton"],
                Content = new System.Windows.Shapes.Path
                {
                    Data = Icons.Geometry("IconClose"),
                    Stroke = textFg,
                    StrokeThickness = Icons.StrokeThickness,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round,
                    Fill = Brushes.Transparent,
                    Width = Icons.SizeCompact,
                    Height = Icons.SizeCompact,
                    Stretch = Stretch.Uniform
                },
                Width = 16,
                Height = 16,
                Padding = new Thickness(0),
                Margin = new Thickness(0),
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = System.Windows.Input.Cursors.Arrow,
                ToolTip = "Close tab"
            };
            AutomationProperties.SetName(closeButton, BuildTabCloseAccessibleName(tab));
            // Marks the routed Click as handled so ancestors of the button don't also react to it,
            // then closes this tab.
            closeButton.Click += delegate (object s, RoutedEventArgs e) { e.Handled = true; CloseTab(tab, false); };

            // Visibility reflects the pin state only at build time.
            System.Windows.Shapes.Path pinIcon = new System.Windows.Shapes.Path
            {
                Data = Icons.Geometry("IconPin"),
                Stroke = textFg,
                StrokeThickness = Icons.StrokeThickness,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Fill = Brushes.Transparent,
                Width = Icons.SizeCompact,
                Height = Icons.SizeCompact,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, Metrics.Space4, 0),
                Visibility = tab.IsPinned ? Visibility.Visible : Visibility.Collapsed
            };

            StackPanel content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(Metrics.Space8, Metrics.Space2, Metrics.Space4, Metrics.Space2)
            };
            content.Children.Add(pinIcon);
            content.Children.Add(nameText);
            content.Children.Add(dirtyText);
            content.Children.Add(closeButton);

            // Not hit-testable, so clicks pass through to the header. It stays transparent until
            // ApplyTabHeaderVisualState fills it for the active tab.
            System.Windows.Shapes.Rectangle activeMarker = new System.Windows.Shapes.Rectangle
            {
                Fill = Brushes.Transparent,
                Height = Metrics.NavActiveMarkerThickness,
                RadiusX = Metrics.NavActiveMarkerRadius,
                RadiusY = Metrics.NavActiveMarkerRadius,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                IsHitTestVisible = false
            };

            // The Grid overlays the marker, aligned to the top edge, on the same cell as the
            // content row.
            Grid layout = new Grid();
            layout.Children.Add(activeMarker);
            layout.Children.Add(content);

            // Tag carries the tab back to handlers that only see the header. The top-only corner
            // radius and the missing bottom border let the header join the content below.
            TabHeaderBorder header = new TabHeaderBorder
            {
                NameText = nameText,
                DirtyMarker = dirtyText,
                PinMarker = pinIcon,
                CloseButton = closeButton,
                ActiveMarker = activeMarker,
                Child = layout,
                Background = inactiveBg,
                BorderBrush = borderBrush,
                BorderThickness = new Thickness(1, 1, 1, 0),
                Margin = new Thickness(Metrics.Space2, Metrics.Space4, 0, 0),
                MinHeight = Metrics.StandardControlHeight,
                CornerRadius = new CornerRadius(Metrics.RadiusMedium.TopLeft, Metrics.RadiusMedium.TopRight, 0, 0),
                Cursor = System.Windows.Input.Cursors.Arrow,
                Tag = tab,
                Focusable = true,
                FocusVisualStyle = (Style)Application.Current.Resources["KeyboardFocusVisualStyle"]
            };
            // Activate is the single entry point that both the mouse and keyboard handlers call.
            header.Activate = delegate () { SwitchToTab(tab); };
            AutomationProperties.SetName(header, BuildTabAccessibleName(tab));
            header.MouseLeftButtonDown += delegate (object s, MouseButtonEventArgs e) { header.Activate(); };
            header.KeyDown += delegate (object s, KeyEventArgs e)
            {
                // Only Enter and Space activate the tab; other keys stay unhandled and keep
                // routing.
                if (e.Key != Key.Enter && e.Key != Key.Space)
                    return;
                e.Handled = true;
                header.Activate();
            };
            // Hover repaints are skipped while a drag is in progress.
            header.MouseEnter += delegate (object s, MouseEventArgs e) { if (!_isDragging) ApplyTabHeaderVisualState(tab); };
            header.MouseLeave += delegate (object s, MouseEventArgs e) { if (!_isDragging) ApplyTabHeaderVisualState(tab); };
            AttachTabContextMenu(header, tab);
            return header;
        }

        /// <summary>
        /// A highlight colour takes precedence over the theme and ignores hover: the active tab
        /// gets the full colour, other tabs the colour dimmed by 0.72, and the content is painted
        /// white. Without one, the background is chosen as active, then hovered, then inactive.
        /// Returns early when the tab has no header yet.
        /// </summary>
        private void ApplyTabHeaderVisualState(EditorTab tab)
        {
            TabHeaderBorder header = tab.Header;
            if (header == null)
                return;

            bool isActive = ReferenceEquals(tab, _activeTab);
            // Hover is forced false on the active tab so it keeps the active background and normal
            // text colour.
            bool isHovered = header.IsMouseOver && !isActive;

            if (tab.TabHighlightColor.HasValue)
            {
                Color groupColor = tab.TabHighlightColor.Value;
                header.Background = MakeBrush(isActive ? groupColor : DimColor(groupColor, 0.72f));
                PaintTabHeaderContent(header, Brushes.White);
                System.Windows.Shapes.Rectangle markerOverride = header.ActiveMarker;
                if (markerOverride != null)
                    markerOverride.Fill = isActive ? Brushes.White : Brushes.Transparent;
                return;
            }

            header.Background = isActive
                ? GetThemeBrush("ThemeActiveTabBg")
                : isHovered
                    ? GetThemeBrush("ThemeButtonHoverBg")
                    : GetThemeBrush("ThemeInactiveTabBg");
            PaintTabHeaderContent(header,
                isHovered ? GetThemeBrush("ThemeTreeItemSelectedFg") : GetThemeBrush("ThemeTextBrush"));
            System.Windows.Shapes.Rectangle marker = header.ActiveMarker;
            if (marker != null)
                marker.Fill = isActive ? GetThemeBrush("ThemeAccentBrush") : Brushes.Transparent;
        }

        private static void PaintTabHeaderContent(TabHeaderBorder header, Brush brush)
        {
            TextBlock nameText = header.NameText;
            if (nameText != null)
                nameText.Foreground = brush;
            TextBlock dirtyMarker = header.DirtyMarker;
            if (dirtyMarker != null)
                dirtyMarker.Foreground = brush;
            System.Windows.Shapes.Path pinMarker = header.PinMarker;
            if (pinMarker != null)
                pinMarker.Stroke = brush;
            Button closeButton = header.CloseButton;
            if (closeButton != null)
                RepaintCloseGlyph(closeButton, brush);
        }

        /// <summary>
        /// TabBar children do not follow _openTabs on their own, so this clears them and re-adds
        /// the headers in list order after any reorder; tabs without a header are skipped.
        /// </summary>
        internal void RebuildTabStrip()
        {
            TabBar.Children.Clear();
            foreach (EditorTab openTab in _openTabs)
            {
                if (openTab.Header != null)
                    TabBar.Children.Add(openTab.Header);
            }
        }

        /// <summary>
        /// Does nothing when the tab can't be pinned or is already in the requested state. IsPinned
        /// is set before MoveForPinnedState is called, so the region count and the new header state
        /// both see the new value.
        /// </summary>
        internal void SetTabPinned(EditorTab tab, bool pinned)
        {
            if (!tab.CanBePinned || tab.IsPinned == pinned)
                return;

            tab.IsPinned = pinned;
            List<EditorTab> reordered = MoveForPinnedState(_openTabs, tab);
            _openTabs.Clear();
            _openTabs.AddRange(reordered);
            RebuildTabStrip();
            RefreshTabHeader(tab);
            ApplyTabHeaderVisualState(tab);
            // The tab may have moved out of the visible part of the strip.
            tab.Header?.BringIntoView();
        }

        internal void RefreshAllTabHeaders()
        {
            // Folder-tree refreshes triggered while headers are updated are grouped into one
            // batch, which ends when the scope is disposed.
            using (BatchFolderTreeStateRefresh())
            {
                foreach (EditorTab tab in _openTabs)
                {
                    ApplyTabHeaderVisualState(tab);
                    RefreshTabHeader(tab);
                }
            }
        }

        /// <summary>
        /// Does nothing unless a project is open. Each list is read, planned against the project's
        /// current members, added and saved, and then reported. A read failure is logged, shown and
        /// skipped, and the next list is tried. The member set is fetched again for every list, so
        /// paths added from earlier lists count as members for later ones.
        /// </summary>
        private void ImportProjectFileLists(IReadOnlyList<string> lists)
        {
            if (!ProjectService.IsProjectOpen)
            {
                return;
            }

            foreach (string path in lists)
            {
                string text;
                try
                {
                    text = TalnoLor.Files.BoundedTextFileReader.ReadAllText(path);
                }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                {
                    AppLog.Logger.Warning("Project", $"Could not read file list '{path}'.", exception);
                    RtlMessageBox.Show(this,
                        "'" + Path.GetFileName(path) + "' could not be read:\n" + exception.Message,
                        "Add Files from List", MessageBoxButton.OK, MessageBoxImage.Warning);
                    continue;
                }

                ProjectFileListPlan plan = ProjectFileListPlanner.Plan(path, text, ProjectService.GetMemberPathSet());
                List<string> candidates = plan.NewPaths.ToList();
                var (admissions, saveResult) = ProjectService.AddFilesAndSave(candidates, "Add files from list");
                // A failed save report ends the whole import, and any remaining lists are not
                // processed.
                if (!ReportProjectMutation(saveResult))
                    return;

                // Classification combines the plan with what was actually admitted. Problems
                // produce a warning console entry and a dialog; otherwise an info entry is
                // written.
                ProjectFileListResult classified = ProjectFileListResult.Build(plan, candidates, admissions);
                // Points the console entry at the first line of the list file.
                ConsoleSourceLocation source = new(path, 1, 0, 0, 0);
                AddConsoleMessage(
                    classified.ConsoleLine,
                    classified.HasProblems ? ConsoleMessageType.Warning : ConsoleMessageType.Info,
                    ConsoleSource.Project,
                    ConsoleCategory.Import,
                    classified.DetailLines.Count == 0 ? null : string.Join("\n", classified.DetailLines),
                    source);

                if (classified.HasProblems)
                {
                    RtlMessageBox.Show(this, classified.DialogText, "Add Files from List",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// Keeps at most one settings window: a second request just activates the open one.
        /// </summary>
        private void OpenSettings_Click(object sender, RoutedEventArgs e)
        {
            if (_settingsWindow != null)
            {
                _settingsWindow.Activate();
                return;
            }

            // Focus is captured before the window opens, so closing it can return focus to the
            // element that had it.
            _preSettingsFocus = Keyboard.FocusedElement;
            _settingsWindow = new SettingsWindow(this);
            _settingsWindow.Closed += delegate (object? _, EventArgs _)
            {
                _settingsWindow = null;
                _preSettingsFocus?.Focus();
                _preSettingsFocus = null;
            };
            _settingsWindow.Show();
        }

        private static SolidColorBrush ThemeBrush(byte r, byte g, byte b)
        {
            SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            // Freezing makes the brush immutable, so it can be shared freely, including across
            // threads, and WPF does not track it for changes.
            brush.Freeze();
            return brush;
        }

    }
}
