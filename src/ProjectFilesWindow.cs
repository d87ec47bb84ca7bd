/*
 * Shows a modal list of project files that is rebuilt from the host's row callback, filtered by a
 * search query, with per-row toggles and remove buttons that call host callbacks and then rebuild
 * the list. Reload is the central step: it fetches all rows, filters them by _query, remembers the
 * selection by RemovalPath, recreates every ListBoxItem, and updates the count and empty-state
 * text. Typing in the search box is merged into a single background-priority reload through
 * RequestReload, while button actions reload right after their callback returns. The remembered
 * path and the reveal flag carry over between reloads, so clearing a search reselects the earlier
 * file and scrolls it into view.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using TalnoLor.Files;
using TalnoLor.Project;

namespace TalnoLor
{
    /// <summary>
    /// Project → Files. A modal list of the files that make up the project,
    /// with per-file remove actions and project-level export/add commands.
    ///
    /// The window owns no file access: listing and removal go through the
    /// callbacks the hosting window supplies.
    /// </summary>
    public partial class ProjectFilesWindow : Window
    {
        /// <summary>
        /// Returns the full, unfiltered row list; it is called on every Reload, so each rebuild
        /// reflects the host's current state.
        /// </summary>
        private readonly Func<IReadOnlyList<ProjectFileRow>> _rows;
        private readonly Action<Window, string> _removeFile;
        /// <summary>
        /// Optional callbacks; a null value disables the matching button in the constructor, or the
        /// matching toggle through BuildToggle's enabled argument.
        /// </summary>
        private readonly Action<Window>? _addFiles;
        private readonly Action? _exportTcl;
        private readonly Action? _refresh;
        private readonly Action<Window, ProjectFileRow, bool>? _setIp;
        private readonly Action<Window, string, bool>? _setSupported;
        /// <summary>
        /// RemovalPath of the last selected row, compared case-insensitively. It is kept while the
        /// row is hidden by the filter and cleared only when the path is gone from the full list.
        /// </summary>
        private string? _selectedPath;
        /// <summary>
        /// Set when a non-empty search is cleared; the next Reload scrolls the reselected item into
        /// view and then resets the flag.
        /// </summary>
        private bool _revealSelectionOnReload;
        /// <summary>
        /// True while a background reload is queued, so further text changes do not queue another.
        /// </summary>
        private bool _reloadPending;

        /// <summary>
        /// How many times the list has been rebuilt.
        /// </summary>
        internal int ReloadCount { get; private set; }

        /// <summary>
        /// Derived from the search row's visibility rather than kept as a separate flag, so the two
        /// cannot disagree.
        /// </summary>
        internal bool IsSearchOpen => FilesSearchRow.Visibility == Visibility.Visible;

        /// <summary>
        /// Raw search text; Reload filters with it as typed, and BuildRow trims it for
        /// highlighting.
        /// </summary>
        private string _query = "";

        internal ProjectFilesWindow(
            Func<IReadOnlyList<ProjectFileRow>> rows,
            Action<Window, string> removeFile,
            Action<Window>? addFiles = null,
            Action? exportTcl = null,
            Action? refresh = null,
            Action<Window, ProjectFileRow, bool>? setIp = null,
            Action<Window, string, bool>? setSupported = null)
        {
            InitializeComponent();
            _rows = rows;
            _removeFile = removeFile;
            _addFiles = addFiles;
            _exportTcl = exportTcl;
            _refresh = refresh;
            _setIp = setIp;
            _setSupported = setSupported;
            // Buttons whose callback is missing stay disabled; the click handlers still guard with
            // ?.Invoke.
            AddFilesButton.IsEnabled = addFiles != null;
            ExportTclButton.IsEnabled = exportTcl != null;
            RefreshButton.IsEnabled = refresh != null;
            // Fills the list before the window is shown.
            Reload();
        }

        internal static void Show(
            Window owner,
            Func<IReadOnlyList<ProjectFileRow>> rows,
            Action<Window, string> removeFile,
            Action<Window>? addFiles = null,
            Action? exportTcl = null,
            Action? refresh = null,
            Action<Window, ProjectFileRow, bool>? setIp = null,
            Action<Window, string, bool>? setSupported = null)
        {
            var window = new ProjectFilesWindow(rows, removeFile, addFiles, exportTcl, refresh, setIp, setSupported)
            {
                Owner = owner
            };
            window.ShowDialog();
        }

        private void Reload()
        {
            // Fetched once, so filtering, the existence check and both counts all use the same
            // snapshot.
            var rows = _rows();
            var visible = ProjectFilesWindowModel.Filter(rows, _query);

            // Reads the selection before Items.Clear discards it.
            if (FilesListBox.SelectedItem is ListBoxItem current
                && current.Tag is ProjectFileRow selectedRow)
            {
                _selectedPath = selectedRow.RemovalPath;
            }

            // Checked against all rows, not just the visible ones: a row hidden by the query keeps
            // its path, while a file removed from the project clears it.
            if (_selectedPath != null
                && !rows.Any(r => string.Equals(r.RemovalPath, _selectedPath, StringComparison.OrdinalIgnoreCase)))
            {
                _selectedPath = null;
            }

            // Items are recreated rather than updated, so every toggle's state comes fresh from
            // the host's rows.
            FilesListBox.Items.Clear();
            ListBoxItem? reselected = null;
            foreach (var row in visible)
            {
                var item = BuildRow(row);
                FilesListBox.Items.Add(item);
                if (_selectedPath != null
                    && string.Equals(row.RemovalPath, _selectedPath, StringComparison.OrdinalIgnoreCase))
                {
                    reselected = item;
                }
            }
            // When the selected row is filtered out, nothing is selected, but _selectedPath
            // survives for a later reload.
            if (reselected != null)
            {
                reselected.IsSelected = true;
                if (_revealSelectionOnReload)
                    FilesListBox.ScrollIntoView(reselected);
            }
            // Reset unconditionally, so the scroll applies only to the first reload after a clear,
            // whether or not a row was reselected.
            _revealSelectionOnReload = false;
            ReloadCount++;
            CountText.Text = ProjectFilesWindowModel.FilteredCountText(visible.Count, rows.Count);

            var hasMatches = visible.Count > 0;
            // Tells an empty project apart from an unmatched query; for example, 5 rows with 0
            // visible shows "No file matches this search."
            EmptyStateLabel.Text = rows.Count == 0
                ? "This project does not contain any files."
                : "No file matches this search.";
            FilesListBox.Visibility = hasMatches ? Visibility.Visible : Visibility.Collapsed;
            EmptyStateLabel.Visibility = hasMatches ? Visibility.Collapsed : Visibility.Visible;
        }

        private void AddFilesButton_Click(object sender, RoutedEventArgs e)
        {
            // Reloads after the callback so any files it added show up at once.
            _addFiles?.Invoke(this);
            Reload();
        }

        private void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            if (IsSearchOpen) CloseSearch();
            else OpenSearch();
        }

        internal void OpenSearch()
        {
            FilesSearchRow.Visibility = Visibility.Visible;
            FocusSearchBox();
        }

        private void FocusSearchBox()
        {
            // Only reachable while the row is visible. If the synchronous
            // Focus() no-ops, re-issue at Loaded priority once the layout pass
            // has realised the row.
            FilesSearchBox.SelectAll();
            // Focus returns false when the box cannot take focus yet, typically because it was
            // only just made visible.
            if (FilesSearchBox.Focus()) return;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
            {
                // Checks again because the search may have closed before this deferred call runs.
                if (IsSearchOpen) FilesSearchBox.Focus();
            });
        }

        internal void CloseSearch()
        {
            FilesSearchRow.Visibility = Visibility.Collapsed;
            // Clears only non-empty text; the clear raises TextChanged, which queues the reload
            // that uses the reveal flag.
            if (FilesSearchBox.Text.Length > 0)
            {
                _revealSelectionOnReload = true;
                FilesSearchBox.Clear();
            }
            // Focus moves to the search button because the box is now collapsed.
            SearchButton.Focus();
        }

        /// <summary>
        /// Unlike CloseSearch, this keeps the row open and leaves focus in the box.
        /// </summary>
        internal void ClearSearch()
        {
            if (FilesSearchBox.Text.Length > 0)
            {
                _revealSelectionOnReload = true;
                FilesSearchBox.Clear();
            }
            FilesSearchBox.Focus();
        }

        private void FilesSearchCloseBtn_Click(object sender, RoutedEventArgs e) => CloseSearch();

        private void FilesSearchClearBtn_Click(object sender, RoutedEventArgs e) => ClearSearch();

        private void FilesSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The query updates on every keystroke, but the list rebuild is deferred.
            _query = FilesSearchBox.Text;
            RequestReload();
        }

        private void RequestReload()
        {
            // Merges bursts of text changes: three quick keystrokes before the dispatcher reaches
            // Background priority lead to one Reload using the latest _query.
            if (_reloadPending) return;
            _reloadPending = true;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
            {
                // Cleared before Reload, so a change made during the reload can queue a new one.
                _reloadPending = false;
                Reload();
            });
        }

        private void FilesSearchBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (!HandleSearchKey(e.Key)) return;
            // Marking the key handled stops it from routing any further once Escape has closed the
            // search.
            e.Handled = true;
        }

        internal bool HandleSearchKey(System.Windows.Input.Key key)
        {
            // Returns false for any other key, or while the search is closed, and leaves the event
            // unhandled.
            if (key != System.Windows.Input.Key.Escape || !IsSearchOpen) return false;
            CloseSearch();
            return true;
        }

        private void ExportTclButton_Click(object sender, RoutedEventArgs e)
        {
            _exportTcl?.Invoke();
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // Reloads after the host refresh so the list shows the updated rows.
            _refresh?.Invoke();
            Reload();
        }

        /// <summary>
        /// Builds one row: a name and path stack filling the left, an optional status text, and the
        /// action buttons docked on the right.
        /// </summary>
        private ListBoxItem BuildRow(ProjectFileRow row)
        {
            var stack = new StackPanel
            {
                Margin = new Thickness(0, Metrics.Space2, Metrics.Space8, Metrics.Space2)
            };

            // A blank or whitespace query turns highlighting off; otherwise it is trimmed, so "
            // top " highlights "top".
            var query = string.IsNullOrWhiteSpace(_query) ? null : _query.Trim();

            var nameText = new TextBlock { FontWeight = FontWeights.SemiBold };
            if (query != null && SearchHighlight.HasMatch(row.FileName, query))
                MainWindow.AppendHighlightedName(nameText, row.FileName, query);
            else
                nameText.Text = row.FileName;
            // A resource reference rather than a fixed brush, so the colour follows changes to the
            // theme resources.
            nameText.SetResourceReference(TextBlock.ForegroundProperty, "ThemeTextBrush");
            stack.Children.Add(nameText);

            var pathText = new TextBlock { FontSize = Typography.Body, TextWrapping = TextWrapping.Wrap };
            if (query != null && SearchHighlight.HasMatch(row.StoredPath, query))
                MainWindow.AppendHighlightedName(pathText, row.StoredPath, query);
            else
                pathText.Text = row.StoredPath;
            pathText.SetResourceReference(TextBlock.ForegroundProperty, "ThemeMutedTextBrush");
            stack.Children.Add(pathText);

            // Missing files show this warning in place of the status text, so each row has only
            // one of the two.
            if (row.IsMissing)
            {
                var missingText = new TextBlock
                {
                    Text = "Missing - not found on disk",
                    FontSize = Typography.Body
                };
                missingText.SetResourceReference(TextBlock.ForegroundProperty, "ThemeWarningStrongBrush");
                stack.Children.Add(missingText);
            }

            TextBlock? statusText = null;
            if (!row.IsMissing)
            {
                statusText = new TextBlock
                {
                    Text = ProjectFilesWindowModel.StatusText(row),
                    FontSize = Typography.Body,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, Metrics.Space8, 0),
                    ToolTip = ProjectFilesWindowModel.StatusToolTip(row)
                };
                statusText.SetResourceReference(TextBlock.ForegroundProperty, ProjectFilesWindowModel.StatusForegroundKey(row));
            }

            // The toggle shows on only for ProjectFileIpState.All; every other state shows off. It
            // is enabled only when the row allows it and a callback exists.
            var ipToggle = BuildToggle(
                "IconIpComponent",
                row,
                isOn: row.IpState == ProjectFileIpState.All,
                enabled: row.IpAvailable && _setIp != null,
                ProjectFilesWindowModel.IpToolTip(row),
                ProjectFilesWindowModel.IpToggleName(row.FileName));
            ipToggle.Click += IpToggle_Click;

            var supportedToggle = BuildToggle(
                "IconSupportedFile",
                row,
                isOn: row.IsSupported,
                enabled: row.SupportedEnabled && _setSupported != null,
                ProjectFilesWindowModel.SupportedToolTip(row),
                ProjectFilesWindowModel.SupportedToggleName(row.FileName));
            supportedToggle.Click += SupportedToggle_Click;

            var removeButton = new Button
            {
                Style = (Style)FindResource("CompactIconButton"),
                Content = Glyph("IconClose"),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Remove from project",
                Tag = row
            };
            AutomationProperties.SetName(removeButton, ProjectFilesWindowModel.RemoveButtonName(row.FileName));
            removeButton.Click += RemoveButton_Click;

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            actions.Children.Add(ipToggle);
            actions.Children.Add(supportedToggle);
            actions.Children.Add(removeButton);

            // Dock order sets the layout: actions go to the far right, status sits to their left,
            // and the text stack fills the remaining width because LastChildFill is true.
            var rowPanel = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(actions, Dock.Right);
            rowPanel.Children.Add(actions);
            if (statusText != null)
            {
                DockPanel.SetDock(statusText, Dock.Right);
                rowPanel.Children.Add(statusText);
            }
            rowPanel.Children.Add(stack);

            // The item's Tag is what Reload reads to remember the selected RemovalPath.
            var item = new ListBoxItem { Content = rowPanel, Tag = row };
            AutomationProperties.SetName(item, row.AccessibleName);
            return item;
        }

        private ToggleButton BuildToggle(
            string glyphKey,
            ProjectFileRow row,
            bool isOn,
            bool enabled,
            string toolTip,
            string accessibleName)
        {
            var toggle = new ToggleButton
            {
                Style = (Style)FindResource("SearchModeToggle"),
                Content = Glyph(glyphKey),
                IsChecked = isOn,
                IsEnabled = enabled,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = toolTip,
                Tag = row
            };
            // Keep the reason visible when the toggle is disabled.
            ToolTipService.SetShowOnDisabled(toggle, true);
            AutomationProperties.SetName(toggle, accessibleName);
            // Help text repeats the tooltip so assistive technology can also read the reason.
            AutomationProperties.SetHelpText(toggle, toolTip);
            return toggle;
        }

        /// <summary>
        /// Draws only the outline of an icon, since the fill is transparent, at compact size with
        /// rounded caps and joins.
        /// </summary>
        private static Path Glyph(string key)
        {
            var path = new Path
            {
                Data = Icons.Geometry(key),
                StrokeThickness = Icons.StrokeThickness,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                Fill = Brushes.Transparent,
                Width = Icons.SizeCompact,
                Height = Icons.SizeCompact,
                Stretch = Stretch.Uniform
            };
            // Binds the stroke to the Foreground of the nearest ancestor Control, the hosting
            // button, so the icon colour follows the button's style states.
            path.SetBinding(Shape.StrokeProperty, new System.Windows.Data.Binding("Foreground")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(
                    System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(Control), 1)
            });
            return path;
        }

        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            // The pattern guard skips any sender that is not a button tagged with a row.
            if (sender is not Button { Tag: ProjectFileRow row }) return;
            _removeFile(this, row.RemovalPath);
            Reload();
        }

        private void IpToggle_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not ToggleButton { Tag: ProjectFileRow row }) return;
            // Asks for the opposite of All: a row at All requests false, and any other state
            // requests true. The Reload that follows rebuilds the toggle from host state rather
            // than trusting its own flipped IsChecked.
            _setIp?.Invoke(this, row, row.IpState != ProjectFileIpState.All);
            Reload();
        }

        private void SupportedToggle_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not ToggleButton { Tag: ProjectFileRow row }) return;
            // The new value is based on SupportedMarked, while the toggle's IsChecked comes from
            // IsSupported, so the two flags can differ.
            _setSupported?.Invoke(this, row.RemovalPath, !row.SupportedMarked);
            Reload();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
