/*
 * Builds and maintains the folder panel, a WPF TreeView of the open folder. Folder rows are filled
 * lazily on first expand, and each row shows state markers taken from the open editor tabs.
 * OpenFolderAtPath and CloseFolder set _currentFolderPath, the header and the watcher.
 * RefreshFolderTree rebuilds the tree in three steps: capture expansion, selection and scroll
 * anchor, reload, then restore them. Each row header is a StackPanel laid out by
 * BuildTreeItemHeader; ApplyStateToHeader and the expand/collapse handlers find its parts by child
 * position. Untitled tabs tied to a folder get extra rows in _pendingTreeItems, which are re-added
 * after every rebuild.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Editing;
using Microsoft.Win32;
using TalnoLor.FileWatching;
using TalnoLor.Files;
using TalnoLor.Logging;

namespace TalnoLor
{
    public partial class MainWindow
    {
        internal void RefreshFolderTree()
        {
            // With no folder open there is no tree to rebuild, so the whole refresh, including the
            // watcher retry, is skipped.
            if (_currentFolderPath is null)
            {
                return;
            }
            // A refresh is also a chance to recover the watcher: an unhealthy watcher is asked to
            // retry before the tree is reread.
            if (_folderWatcher is not null && _folderWatcher.Health is not WatcherHealth.Healthy)
            {
                _folderWatcher.RetryNow();
            }

            // The search cache is dropped first so that either branch below sees the current disk
            // contents, not results from before the refresh.
            InvalidateFolderSearchCache();
            // While a search is active the search is rerun instead of rebuilding the plain tree,
            // and the state capture and restore below are skipped.
            if (IsFolderSearchActive)
            {
                RunFolderSearch();
                return;
            }

            // State must be captured before LoadFolderTree, because LoadFolderTree clears every
            // item and with it all expansion and selection.
            FolderTreeState state = CaptureFolderTreeState();
            LoadFolderTree(_currentFolderPath);
            RestoreFolderTreeState(state);
            // Pending untitled rows were thrown away with the old items; they go back only after
            // expansion is restored, so their parent folders exist as rows.
            RestorePendingTreeItems();
            // The active tab is selected only when the user had no selection, so a refresh never
            // moves a selection the user made.
            if (state.SelectedPath is null)
            {
                SyncFolderTreeSelectionToActiveTab();
            }
            RefreshFolderTreeItemStates();
        }

        internal FolderTreeState CaptureFolderTreeState()
        {
            // Expansion is recorded as file-system paths taken from the Tag strings, because the
            // TreeViewItem objects themselves do not survive the rebuild.
            List<string> expanded = [];
            CollectExpandedPaths(FolderTree.Items, expanded);
            string? selected = (FolderTree.SelectedItem as TreeViewItem)?.Tag as string;
            // The scroll anchor prefers the selected row and falls back to the active tab's file;
            // it is null only when both are missing.
            string? topVisible = selected ?? _activeTab?.FilePath;
            return new FolderTreeState(
                expanded,
                selected,
                _activeTab?.FilePath,
                topVisible,
                FolderSearchBar.IsOpen ? FolderSearchBar.Query : null);
        }

        internal void RestoreFolderTreeState(FolderTreeState state)
        {
            // Expansion is restored first, because the selected and anchor rows may sit inside
            // folders that only get child rows once they are expanded.
            RestoreExpandedPaths(FolderTree.Items, state);

            if (state.SelectedPath is not null)
            {
                TreeViewItem? selected = FindTreeViewItem(FolderTree.Items, state.SelectedPath);
                if (selected is not null)
                {
                    selected.IsSelected = true;
                }
            }

            // Each restore bumps the generation counter, so a deferred scroll queued by an earlier
            // restore sees a newer number and does nothing.
            long generation = ++_folderTreeRestoreGeneration;
            string? anchorPath = state.TopVisiblePath ?? state.SelectedPath;
            if (anchorPath is null)
            {
                return;
            }
            // Scrolling waits until Loaded priority, after layout has created the containers for
            // the newly expanded rows; BringIntoView on a row that is not yet laid out would not
            // scroll.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
            {
                if (generation != _folderTreeRestoreGeneration)
                {
                    return;
                }
                FindTreeViewItem(FolderTree.Items, anchorPath)?.BringIntoView();
            });
        }

        private static void CollectExpandedPaths(ItemCollection items, List<string> expanded)
        {
            // Walks every TreeViewItem depth first, including rows inside collapsed folders. Rows
            // without a string Tag, such as placeholders, error rows and pending untitled rows
            // whose Tag is an EditorTab, are passed over but still searched.
            foreach (object? item in items)
            {
                if (item is TreeViewItem treeItem)
                {
                    if (treeItem.IsExpanded && treeItem.Tag is string path)
                    {
                        expanded.Add(path);
                    }
                    CollectExpandedPaths(treeItem.Items, expanded);
                }
            }
        }

        private void RestoreExpandedPaths(ItemCollection items, FolderTreeState state)
        {
            foreach (object? item in items)
            {
                if (item is TreeViewItem treeItem)
                {
                    // Only expanded folders are opened further. Setting IsExpanded raises
                    // Expanded, and FolderTreeItem_Expanded swaps the "..." placeholder for real
                    // children before the recursion on the next line walks them.
                    if (treeItem.Tag is string path && state.IsExpanded(path))
                    {
                        treeItem.IsExpanded = true;
                        RestoreExpandedPaths(treeItem.Items, state);
                    }
                }
            }
        }

        internal static string FolderPanelHeaderText(string? folderPath)
        {
            if (folderPath is null)
            {
                return "No folder open";
            }
            // Example: "C:\proj\" is trimmed to "C:\proj", GetFileName gives "proj", and the
            // result is "Folder: proj"; a null path gives the fixed no-folder text.
            string trimmedRoot = System.IO.Path.TrimEndingDirectorySeparator(folderPath);
            // For a root directory GetFileName(root) is empty; surface the full root so the
            // header is never blank.
            string folderLeaf = System.IO.Path.GetFileName(trimmedRoot);
            string folderLabel = string.IsNullOrEmpty(folderLeaf) ? trimmedRoot : folderLeaf;
            return "Folder: " + folderLabel;
        }

        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFolderDialog { Title = "Select a folder to open" };
            // ShowDialog returns a nullable bool, so a cancel (false) and a missing result (null)
            // both leave the current folder as it is.
            if (dlg.ShowDialog() != true)
            {
                return;
            }

            OpenFolderAtPath(dlg.FolderName);
        }

        internal void OpenFolderAtPath(string folderPath)
        {
            // The field is set before the calls below because they read it: the header text and
            // tooltip, and any root-change handlers.
            _currentFolderPath = folderPath;
            OnFolderRootChanged();
            FolderPanelHeader.Text = FolderPanelHeaderText(_currentFolderPath);
            FolderPanelHeaderBorder.ToolTip = _currentFolderPath;
            SetFolderPanelVisible(true);
            // The tree is loaded before pending rows are restored and the selection is synced,
            // since both look up folder and file rows by path.
            LoadFolderTree(_currentFolderPath);
            StartFolderWatcher(_currentFolderPath);
            RestorePendingTreeItems();
            SyncFolderTreeSelectionToActiveTab();
        }

        internal void CloseFolder()
        {
            if (_currentFolderPath is null)
            {
                return;
            }

            // The watcher is stopped while _currentFolderPath still points at the old folder, and
            // before the root-change notification goes out.
            StopFolderWatcher();
            _currentFolderPath = null;
            OnFolderRootChanged();
            FolderTree.Items.Clear();
            FolderPanelHeader.Text = FolderPanelHeaderText(null);
            FolderPanelHeaderBorder.ToolTip = null;
            OnLeftWorkspaceContextChanged();
        }

        private void LoadFolderTree(string rootPath)
        {
            // Any previous tree is dropped entirely; callers that want to keep expansion or
            // selection capture it first, as RefreshFolderTree does.
            FolderTree.Items.Clear();

            // The root is created already expanded and filled straight away, so it never carries
            // the "..." placeholder that other folders get.
            var rootItem = new TreeViewItem
            {
                Header = BuildTreeItemHeader(System.IO.Path.GetFileName(rootPath), isFolder: true),
                Tag = rootPath,
                IsExpanded = true
            };
            // Root directory gets a distinct "open folder" icon; subdirectories stay closed.
            if (rootItem.Header is StackPanel rootHeader && rootHeader.Children.Count > 0
                && rootHeader.Children[0] is ContentControl rootSlot)
            {
                // The open icon is set by hand because IsExpanded was set in the initializer
                // before the Expanded handler was attached, so the handler did not run for the
                // root.
                rootSlot.Content = MakeOpenFolderIcon();
            }
            rootItem.Expanded += FolderTreeItem_Expanded;
            rootItem.Collapsed += FolderTreeItem_Collapsed;
            PopulateFolderItem(rootItem, rootPath);
            FolderTree.Items.Add(rootItem);
        }

        private void PopulateFolderItem(TreeViewItem parentItem, string folderPath)
        {
            try
            {
                // Subfolders are listed before files, and each group is sorted by leaf name with
                // the default string comparer. GetDirectories returns a full array, so a read
                // failure throws here before any row is added.
                IEnumerable<string> directories = Directory.GetDirectories(folderPath).OrderBy(System.IO.Path.GetFileName);
                foreach (string dir in directories)
                {
                    var item = new TreeViewItem
                    {
                        Header = BuildTreeItemHeader(System.IO.Path.GetFileName(dir), isFolder: true),
                        Tag = dir
                    };
                    // The single "..." child makes the row show an expander arrow without reading
                    // the subfolder. FolderTreeItem_Expanded recognises exactly this one-child,
                    // string-header shape and replaces it on first expand.
                    item.Items.Add(new TreeViewItem { Header = "..." });
                    item.Expanded += FolderTreeItem_Expanded;
                    item.Collapsed += FolderTreeItem_Collapsed;
                    parentItem.Items.Add(item);
                }

                // If GetFiles fails after the folder rows were added, those rows stay and the
                // error row from a catch below is appended after them.
                IEnumerable<string> files = Directory.GetFiles(folderPath).OrderBy(System.IO.Path.GetFileName);
                foreach (string file in files)
                {
                    var item = new TreeViewItem
                    {
                        Header = BuildTreeItemHeader(System.IO.Path.GetFileName(file), isFolder: false, extension: System.IO.Path.GetExtension(file)),
                        Tag = file
                    };
                    AttachFolderTreeFileActivation(item, file);
                    parentItem.Items.Add(item);
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                AppLog.Logger.Warning("FolderPanel", $"Could not read folder '{folderPath}'.", ex);
                // The error row has a plain string header and no Tag, so state refresh and path
                // searches pass it by. DirectoryNotFoundException is an IOException and reaches
                // the second handler.
                parentItem.Items.Add(new TreeViewItem { Header = "[Access Denied]" });
            }
            catch (IOException ex)
            {
                AppLog.Logger.Warning("FolderPanel", $"Could not read folder '{folderPath}'.", ex);
                parentItem.Items.Add(new TreeViewItem { Header = "[Unable to read this folder]" });
            }
        }

        private void FolderTreeItem_Expanded(object sender, RoutedEventArgs e)
        {
            // The cast assumes the handler is attached only to TreeViewItem rows, as
            // LoadFolderTree and PopulateFolderItem do.
            var item = (TreeViewItem)sender;
            if (item.Header is StackPanel expandedHeader && expandedHeader.Children.Count > 0
                && expandedHeader.Children[0] is ContentControl expandedSlot)
            {
                expandedSlot.Content = MakeOpenFolderIcon();
            }
            // Population happens only once: after the first expand the folder holds real rows (or
            // an error row), so later expands only swap the icon.
            if (item.Items.Count == 1 && item.Items[0] is TreeViewItem placeholder
                && placeholder.Header is string ph && ph == "...")
            {
                item.Items.Clear();
                if (item.Tag is string path)
                {
                    PopulateFolderItem(item, path);
                }
            }
            // Expanded is a bubbling routed event; marking it handled stops ancestor folders'
            // handlers from running with the ancestor as sender and swapping their icons too.
            e.Handled = true;
        }

        private void FolderTreeItem_Collapsed(object sender, RoutedEventArgs e)
        {
            var item = (TreeViewItem)sender;
            if (item.Header is StackPanel collapsedHeader && collapsedHeader.Children.Count > 0
                && collapsedHeader.Children[0] is ContentControl collapsedSlot)
            {
                collapsedSlot.Content = MakeClosedFolderIcon();
            }
            // Handled for the same reason as on expand: without it, collapsing a nested folder
            // would switch every ancestor to the closed icon.
            e.Handled = true;
        }

        // Per-row header used for both folders and files in the Folder Panel tree.
        // Layout: [active marker Border][leading icon slot][name TextBlock (TextTrimming)][trailing marker TextBlock].
        // Tooltip on the row carries the full name (with a state suffix when an item is dirty /
        // out-of-sync) so the row content can stay concise. The trailing marker is hidden until
        // ApplyStateToHeader shows one.
        private static StackPanel BuildTreeItemHeader(string name, bool isFolder, string? extension = null, string? highlightQuery = null)
        {
            // The row tooltip starts as the bare name; ApplyStatesToItems may later replace it
            // with the full path plus a state description.
            var header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, ToolTip = name };

            // Active-state marker: a thin accent bar at the very left of the row. Hidden until the
            // tree refresh paints the row for the active document.
            var activeMarker = new Border
            {
                Width = 2,
                Margin = new Thickness(0, 1, 4, 1),
                CornerRadius = Metrics.RadiusSmall,
                Visibility = Visibility.Collapsed
            };
            // A resource reference, unlike a fixed brush, lets the marker colour follow a later
            // swap of the "ThemeTreeActiveMarker" resource.
            activeMarker.SetResourceReference(Border.BackgroundProperty, "ThemeTreeActiveMarker");
            header.Children.Add(activeMarker);

            // Child order is fixed here (marker, icon slot, name, trailing marker). The expand
            // handlers read index 0 of the StackPanel as the icon slot, and ApplyStateToHeader
            // relies on NameTextIndex and StateMarkerIndex matching these positions.
            FrameworkElement iconSlot = isFolder ? MakeFolderIconSlot() : MakeFileTypeBadge(extension ?? "");
            iconSlot.Margin = new Thickness(0, 0, Metrics.Space4, 0);
            iconSlot.VerticalAlignment = VerticalAlignment.Center;
            header.Children.Add(iconSlot);

            var nameText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                // Capped so very long names get an ellipsis early; the full name is in the row
                // tooltip set in the StackPanel above. WPF's TreeViewItem doesn't enforce a max
                // width on its default header template, so this is what keeps the trailing
                // state marker visible on long names instead of being clipped out.
                MaxWidth = 320
            };
            // Highlighting is used only when SearchHighlight reports a match, so the non-null
            // assertion on the query holds inside this branch.
            if (SearchHighlight.HasMatch(name, highlightQuery))
            {
                AppendHighlightedName(nameText, name, highlightQuery!);
            }
            else
            {
                nameText.Text = name;
            }
            header.Children.Add(nameText);

            // Trailing state marker rendered on the right after the file name.
            // Hidden until ApplyStateToHeader decides a state; text updates there.
            var trailingMarker = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(Metrics.Space4, 0, 0, 0),
                FontSize = 10,
                FontWeight = System.Windows.FontWeights.Bold,
                Visibility = Visibility.Collapsed
            };
            header.Children.Add(trailingMarker);

            return header;
        }

        private static void ApplyStateToHeader(StackPanel header, Files.TreeItemStateFlags flags)
        {
            // Headers with too few children, which this class does not build, are left untouched
            // instead of being indexed out of range.
            if (header.Children.Count <= StateMarkerIndex)
            {
                return;
            }
            if (header.Children[0] is Border activeMarker)
            {
                // The Active flag drives two things, the accent bar and a semibold name, so the
                // active file stands out even when its trailing marker is empty.
                activeMarker.Visibility = Files.TreeItemPresentationState.ShowsActiveMarker(flags) ? Visibility.Visible : Visibility.Collapsed;
            }
            if (header.Children[NameTextIndex] is TextBlock nameText)
            {
                nameText.FontWeight = Files.TreeItemPresentationState.ShowsActiveMarker(flags)
                    ? System.Windows.FontWeights.SemiBold
                    : System.Windows.FontWeights.Normal;
            }
            if (header.Children[StateMarkerIndex] is TextBlock marker)
            {
                string label = Files.TreeItemPresentationState.MarkerGlyph(flags);
                marker.Text = label;
                // An empty glyph means no state to show and collapses the marker. The brush is set
                // only when there is text, so a hidden marker keeps whatever brush it had last.
                marker.Visibility = label.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
                if (label.Length > 0)
                {
                    marker.SetResourceReference(TextBlock.ForegroundProperty, Files.TreeItemPresentationState.MarkerBrushKey(flags));
                }
            }
        }

        // Wraps the closed-folder icon in a ContentControl slot so we can swap it for the open-folder
        // variant on expand/collapse without rebuilding the row.
        private static ContentControl MakeFolderIconSlot()
        {
            // A ContentControl is used so FolderTreeItem_Expanded and FolderTreeItem_Collapsed can
            // replace only the Content, leaving the row's name and markers in place.
            return new ContentControl
            {
                Content = MakeClosedFolderIcon(),
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        // 12×10 closed-folder icon. The fill/stroke colors flip with the theme via Palette() so
        // the icon does not look like a Windows-2000 sticker on the dark canvas.
        private static Viewbox MakeClosedFolderIcon()
        {
            // The brushes are read once when the icon is built; every expand or collapse builds a
            // fresh icon and so picks up the current resources again.
            var folder = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M0,2.5 L12,2.5 L12,9.5 L0,9.5 Z M0,0.5 L5,0.5 L6.5,2.5"),
                Fill = Palette("FolderIconFill"),
                Stroke = Palette("FolderIconStroke"),
                StrokeThickness = Icons.StrokeThickness,
                StrokeLineJoin = PenLineJoin.Round
            };
            var canvas = new Canvas { Width = 12, Height = 10 };
            canvas.Children.Add(folder);
            // The path is drawn on a 12 by 10 canvas and the Viewbox scales it to 14 by 12 pixels
            // in the row.
            var viewbox = new Viewbox { Width = 14, Height = 12, Child = canvas };
            viewbox.VerticalAlignment = VerticalAlignment.Center;
            return viewbox;
        }

        private static Viewbox MakeOpenFolderIcon()
        {
            // Uses the same outline as the closed icon but a separate fill resource, and adds two
            // stroke lines, so the two states differ without a change in size.
            var folder = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M0,2.5 L12,2.5 L12,9.5 L0,9.5 Z M0,0.5 L5,0.5 L6.5,2.5"),
                Fill = Palette("FolderIconOpenFill"),
                Stroke = Palette("FolderIconStroke"),
                StrokeThickness = Icons.StrokeThickness,
                StrokeLineJoin = PenLineJoin.Round
            };
            var lines = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M2,5 L10,5 M2,7 L8,7"),
                Stroke = Palette("FolderIconStroke"),
                StrokeThickness = Icons.StrokeThickness,
                Fill = Brushes.Transparent
            };
            var canvas = new Canvas { Width = 12, Height = 10 };
            canvas.Children.Add(folder);
            canvas.Children.Add(lines);
            var viewbox = new Viewbox { Width = 14, Height = 12, Child = canvas };
            viewbox.VerticalAlignment = VerticalAlignment.Center;
            return viewbox;
        }

        // Per-extension badge for files in the folder tree. Text-box style for code/config files
        // (V / SV / VH / XDC / TCL / TXT / CS), the application logo for project files and a
        // generic file glyph for everything else.
        private static FrameworkElement MakeFileTypeBadge(string extension)
        {
            // The extension is compared case-insensitively, and an empty string (a file with no
            // extension, or a pending untitled row) falls through to the generic icon.
            return extension.ToLowerInvariant() switch
            {
                ".vh" or ".v" or ".tsk" => MakeTextBadge("V", Color.FromRgb(0x2B, 0x6C, 0xB0)),
                ".sv" or ".svh" => MakeTextBadge("SV", Color.FromRgb(0x1A, 0x44, 0x80)),
                ".vhd" or ".vhdl" => MakeTextBadge("VH", Color.FromRgb(0x6B, 0x46, 0xC1)),
                ".xdc" or ".sdc" or ".ucf" => MakeTextBadge("XDC", Color.FromRgb(0xB7, 0x47, 0x10)),
                ".tcl" => MakeTextBadge("TCL", Color.FromRgb(0x27, 0x67, 0x49)),
                ".md" or ".txt" => MakeTextBadge("TXT", Color.FromRgb(0x71, 0x80, 0x96)),
                ".cs" or ".xaml" => MakeTextBadge("CS", Color.FromRgb(0x1B, 0x59, 0x8E)),
                ".rtlstation" => MakeDraviLiaIcon(),
                _ => MakeGenericFileIcon()
            };
        }

        private static FrameworkElement MakeDraviLiaIcon()
        {
            try
            {
                // The bitmap is decoded once into a static field and shared by every project-file
                // row. OnLoad reads the data at EndInit and Freeze makes the image shareable
                // across elements.
                if (_draviLiaLogo is null)
                {
                    var logo = new BitmapImage();
                    logo.BeginInit();
                    logo.UriSource = new Uri("pack://application:,,,/Assets/RTLStationLogo.png");
                    logo.CacheOption = BitmapCacheOption.OnLoad;
                    logo.EndInit();
                    logo.Freeze();
                    _draviLiaLogo = logo;
                }
                var image = new Image
                {
                    Source = _draviLiaLogo,
                    Width = 13,
                    Height = 13,
                    Stretch = Stretch.Uniform,
                    VerticalAlignment = VerticalAlignment.Center
                };
                RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
                return image;
            }
            catch (Exception ex)
            {
                // On any load failure the row gets the generic icon. The cache stays null, so the
                // next project-file row tries the load again.
                AppLog.Logger.Warning("FolderTree", "Could not load the RTLStation logo for the project file icon; using the generic icon.", ex);
                return MakeGenericFileIcon();
            }
        }

        // Returns Application.Resources[key] as a Brush. Centralises brush sourcing for tree icons
        // so a theme swap flips every icon in one place.
        private static Brush Palette(string key)
        {
            // Looks the key up in application resources and casts it; the result is a fixed Brush,
            // not a resource reference.
            return (Brush)Application.Current.Resources[key];
        }

        private static Border MakeTextBadge(string label, Color bg)
        {
            var brush = new SolidColorBrush(bg);
            // The badge brush is built from the fixed colour passed in and frozen; unlike the
            // folder icons, badges do not follow theme resources.
            brush.Freeze();
            return new Border
            {
                Background = brush,
                CornerRadius = Metrics.RadiusSmall,
                Padding = new Thickness(2, 0, 2, 1),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = label,
                    FontSize = Typography.Caption,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    Foreground = Brushes.White,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
        }

        private static Viewbox MakeGenericFileIcon()
        {
            var file = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M0,0 L6,0 L9,3 L9,11 L0,11 Z M6,0 L6,3 L9,3"),
                Stroke = Palette("ThemeMutedTextBrush"),
                StrokeThickness = Icons.StrokeThickness,
                Fill = Palette("ThemePanelAltBg"),
                StrokeLineJoin = PenLineJoin.Round
            };
            var canvas = new Canvas { Width = 9, Height = 11 };
            canvas.Children.Add(file);
            var viewbox = new Viewbox { Width = 10, Height = 12, Child = canvas };
            viewbox.VerticalAlignment = VerticalAlignment.Center;
            return viewbox;
        }
        // Untitled files created from the folder panel show under their folder until they are saved.
        private readonly Dictionary<EditorTab, TreeViewItem> _pendingTreeItems = new();

        /// <summary>Shows the untitled <paramref name="tab"/> under <paramref name="folderPath"/> in the folder tree; activating it shows the tab.</summary>
        private void AddPendingTreeItem(EditorTab tab, string folderPath)
        {
            // Any old row for this tab is removed first, so repeated calls move the row instead of
            // duplicating it.
            RemovePendingTreeItem(tab);
            // If no row is found for the folder, the tab is not shown in the tree and gets no
            // dictionary entry.
            if (FindTreeViewItem(FolderTree.Items, folderPath) is not { } folderItem)
            {
                return;
            }

            var item = new TreeViewItem
            {
                Header = BuildTreeItemHeader(tab.DisplayName, isFolder: false),
                Tag = tab,
            };
            AttachPendingTreeItemActivation(item, tab);
            // Expanding before adding matters: the expand swaps a "..." placeholder for real
            // children, and the handler only does that while the placeholder is the sole child.
            folderItem.IsExpanded = true;
            folderItem.Items.Add(item);
            _pendingTreeItems[tab] = item;
        }

        private void RemovePendingTreeItem(EditorTab tab)
        {
            if (!_pendingTreeItems.Remove(tab, out TreeViewItem? item))
            {
                return;
            }

            if (item.Parent is TreeViewItem parent)
            {
                // A row whose parent is not a TreeViewItem, for instance one already detached by a
                // rebuild, is only dropped from the dictionary.
                parent.Items.Remove(item);
            }
        }

        /// <summary>Shows the pending untitled files again after the folder tree was rebuilt.</summary>
        private void RestorePendingTreeItems()
        {
            // The old rows belonged to the cleared tree, so the map is emptied and rebuilt from
            // the open tabs that are still untitled and tied to a folder.
            _pendingTreeItems.Clear();
            foreach (EditorTab tab in _openTabs)
            {
                if (tab.FilePath == null && tab.PendingFolderPath is { } folderPath)
                {
                    AddPendingTreeItem(tab, folderPath);
                }
            }
        }

        /// <summary>Selects the active tab's file (or its pending item) in the folder tree.</summary>
        internal void SyncFolderTreeSelectionToActiveTab()
        {
            if (_activeTab is not { } tab)
            {
                return;
            }

            // Saved tabs are found by path in the tree; untitled tabs can only be found through
            // their pending row, if they have one.
            TreeViewItem? item = tab.FilePath != null
                ? FindTreeViewItem(FolderTree.Items, tab.FilePath)
                : _pendingTreeItems.GetValueOrDefault(tab);
            if (item == null)
            {
                return;
            }

            item.IsSelected = true;
            item.BringIntoView();
        }

        private void AttachFolderTreeFileActivation(TreeViewItem item, string path)
        {
            item.MouseLeftButtonUp += (_, e) =>
            {
                // MouseLeftButtonUp bubbles, so the handler checks that the click came from this
                // row's own visual tree and not from a nested row.
                if (GetTreeViewItemFromSource(e.OriginalSource as DependencyObject) != item)
                {
                    return;
                }
                // Clicks on the expander toggle are ignored, so pressing the arrow does not also
                // open the item.
                if (IsWithinToggleButton(e.OriginalSource as DependencyObject))
                {
                    return;
                }
                e.Handled = true;
                OpenFolderTreeFile(path);
            };

            item.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Enter)
                {
                    return;
                }
                e.Handled = true;
                OpenFolderTreeFile(path);
            };
        }

        private void AttachPendingTreeItemActivation(TreeViewItem item, EditorTab tab)
        {
            item.MouseLeftButtonUp += (_, e) =>
            {
                if (GetTreeViewItemFromSource(e.OriginalSource as DependencyObject) != item)
                {
                    return;
                }

                e.Handled = true;
                SwitchToTab(tab);
            };

            item.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Enter)
                {
                    return;
                }

                e.Handled = true;
                SwitchToTab(tab);
            };
        }

        private void OpenFolderTreeFile(string path)
        {
            // The tree can be stale, since a file may have been deleted after the row was built;
            // such clicks do nothing.
            if (!File.Exists(path))
            {
                return;
            }

            // Project metadata files are opened as a project, with the replacement check, instead
            // of as an editor tab.
            if (RtlProjectFilePolicy.ClassifyFile(path) == RtlProjectFileRole.ProjectMetadata)
            {
                OpenProjectWithReplacementCheck(path);
                return;
            }

            if (!IsOpenableWorkspaceFile(path))
            {
                RtlMessageBox.Show($"'{System.IO.Path.GetFileName(path)}' is not a supported file type.\n\nSupported extensions: {SupportedTextExtensionList()}",
                    "Unsupported File Type",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            OpenOrSwitchTab(path, true);
        }

        internal IDisposable BatchFolderTreeStateRefresh()
        {
            // Returns a FolderTreeStateRefreshBatch bound to this window;
            // RefreshFolderTreeItemStates does nothing while _folderTreeStateRefreshDepth is above
            // zero.
            return new FolderTreeStateRefreshBatch(this);
        }

        internal void RefreshFolderTreeItemStates()
        {
            if (_currentFolderPath is null)
            {
                return;
            }
            if (_folderTreeStateRefreshDepth > 0)
            {
                return;
            }

            ApplyStatesToItems(FolderTree.Items);
        }

        /// <summary>The state overlay of the file at <paramref name="path"/>: active, unsaved, missing or changed on disk, from its open tab.</summary>
        private Files.TreeItemStateFlags StateFlagsForPath(string path)
        {
            // The first open tab that matches the path decides the flags. Paths without an open
            // tab, including most folders, get None and lose any earlier markers.
            EditorTab? tab = _openTabs.Find(t => t.MatchesPath(path));
            if (tab == null)
            {
                return Files.TreeItemStateFlags.None;
            }

            Files.TreeItemStateFlags flags = Files.TreeItemStateFlags.None;
            // Flags combine: an active tab with unsaved edits gets Active and Dirty, so both the
            // accent bar and the dirty glyph are shown.
            if (ReferenceEquals(tab, _activeTab)) flags |= Files.TreeItemStateFlags.Active;
            if (tab.HasUnsavedChanges) flags |= Files.TreeItemStateFlags.Dirty;
            if (tab.IsMissingOnDisk) flags |= Files.TreeItemStateFlags.Missing;
            if (tab.IsExternallyModified) flags |= Files.TreeItemStateFlags.ExternallyChanged;
            return flags;
        }

        private void ApplyStatesToItems(ItemCollection items)
        {
            foreach (object? item in items)
            {
                if (item is not TreeViewItem treeItem)
                {
                    continue;
                }
                if (treeItem.Tag is string path && treeItem.Header is StackPanel header)
                {
                    Files.TreeItemStateFlags flags = StateFlagsForPath(path);
                    ApplyStateToHeader(header, flags);
                    string description = Files.TreeItemPresentationState.DescribeForAccessibility(flags);
                    // The same description feeds accessibility help text, so screen readers hear
                    // the state that the markers show visually.
                    AutomationProperties.SetHelpText(treeItem, description);
                    string? currentTooltip = (treeItem.Header as StackPanel)?.ToolTip as string;
                    // A non-empty description replaces the tooltip with the full path and the
                    // description on a second line. When the state clears, a tooltip that still
                    // has a second line is reset to the path alone.
                    if (currentTooltip is not null && description.Length > 0)
                    {
                        header.ToolTip = path + "\n" + description;
                    }
                    else if (description.Length == 0 && header.ToolTip is string tt && tt.Contains('\n'))
                    {
                        header.ToolTip = path;
                    }
                }
                // Recursion reaches every populated row, including rows inside collapsed folders;
                // unexpanded folders hold only the placeholder, which has no Tag and is skipped.
                if (treeItem.Items.Count > 0)
                {
                    ApplyStatesToItems(treeItem.Items);
                }
            }
        }
    }
}
