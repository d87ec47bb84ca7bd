/*
 * Runs the folder panel's interactive features: a modal rename prompt, the background "add folder
 * to project" import with its progress bar and review dialog, keyboard commands for the folder
 * tree, and a file-name search that replaces the tree's items with result rows. The import and the
 * search follow the same pattern. Each begins a request on a coordinator to get an id or
 * generation plus a cancellation token, and runs its scan on the thread pool. After the await it
 * asks the coordinator whether that request is still current before touching the UI, and it
 * completes the request at the end. The search shares state across calls: a cached file list
 * reused until the folder root changes, the tree state captured before searching so clearing can
 * restore it, and a navigator whose indexes match the result rows. A folder watcher, started for
 * each opened folder, posts its refresh and health events back to the UI thread.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Automation.Provider;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Rendering;
using ICSharpCode.AvalonEdit.Editing;
using TalnoLor.Files;
using TalnoLor.Import;
using TalnoLor.FileWatching;
using TalnoLor.Logging;
using System;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TalnoLor
{
    /// <summary>
    /// <para><b>MainWindow.xaml.cs</b> - specialized <c>MainWindow</c>
    /// partial class implementation for project state, behavior, search, editor interactions, and
    /// workspace refresh. It is one part of the larger window implementation rather than a separate
    /// runtime class.</para>
    /// </summary>
    public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Opens a small modal dialog to let the user give a new name for <paramref name="currentName"/>.
        /// Returns the new name, or <c>null</c> if the user cancelled.
        /// </summary>
        private string? ShowRenameDialog(string currentName)
        {
            // The OK button and key handlers below capture this text box and read its trimmed text
            // into result just before closing the dialog.
            var tb = new TextBox
            {
                Text = currentName, Margin = new Thickness(0, Metrics.Space4, 0, Metrics.Space8), Height = 26
            };
            var dialogButton = (Style)Application.Current.FindResource("DialogFooterButton");
            var okBtn = new Button { Content = "Rename" };
            var cancelBtn = new Button { Content = "Cancel" };
            okBtn.Margin = new Thickness(0);
            // result stays null unless OK or Enter sets it, so Cancel, Escape or the window's
            // close box all make the method return null.
            string? result = null;

            var dlg = new Window
            {
                Title = "Rename",
                Width = 380,
                Height = 153,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ShowInTaskbar = false,
            };
            // A resource reference rather than a fixed brush, so the dialog background follows
            // theme resource changes while it is open.
            dlg.SetResourceReference(BackgroundProperty, "ThemeWindowBg");

            // OK and Enter both trim the text, so input made only of spaces comes back as an empty
            // string, not null; callers have to tell an empty name apart from a cancel themselves.
            okBtn.Click += (_, _) => { result = tb.Text.Trim(); dlg.Close(); };
            cancelBtn.Click += (_, _) => dlg.Close();
            // Enter and Escape are seen here only while the text box has keyboard focus, which the
            // Loaded handler below gives it.
            tb.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter) { result = tb.Text.Trim(); dlg.Close(); }
                else if (e.Key == Key.Escape) { dlg.Close(); }
            };

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            buttons.Children.Add(okBtn);
            buttons.Children.Add(cancelBtn);

            var panel = new StackPanel { Margin = (Thickness)System.Windows.Application.Current.FindResource("DialogOuterPadding") };
            var label = new TextBlock { Text = "Enter new name:", Margin = new Thickness(0, 0, 0, Metrics.Space4) };
            label.SetResourceReference(TextBlock.ForegroundProperty, "ThemeTextBrush");
            panel.Children.Add(label);
            panel.Children.Add(tb);
            panel.Children.Add(buttons);
            dlg.Content = panel;
            // Focus and select-all wait for Loaded so the box is in a shown window; selecting
            // everything lets the first keystroke replace the old name.
            dlg.Loaded += (_, _) => { tb.Focus(); tb.SelectAll(); };

            // ShowDialog blocks until the dialog closes, so result already holds its final value
            // when it is returned.
            dlg.ShowDialog();
            return result;
        }

        /// <summary>
        /// Walks the folder tree's <see cref="TreeViewItem"/> hierarchy rooted at <paramref name="items"/> and returns
        /// the item whose <see cref="FrameworkElement.Tag"/> is the path <paramref name="path"/>, or <c>null</c> if there is none.
        /// </summary>
        private static TreeViewItem? FindTreeViewItem(ItemCollection items, string path)
        {
            // Depth-first and pre-order: a node is tested before its children, and the first match
            // in tree order wins, so two tags that differ only in letter case resolve to the
            // earlier one.
            foreach (var obj in items)
            {
                // Entries that are not TreeViewItem containers are skipped along with anything
                // beneath them.
                if (obj is not TreeViewItem tvi) continue;
                if (tvi.Tag is string p && string.Equals(p, path, StringComparison.OrdinalIgnoreCase))
                    return tvi;
                // Recursion reaches collapsed nodes too, as long as their children already exist
                // as items; the depth of the recursion equals the depth of the tree.
                var child = FindTreeViewItem(tvi.Items, path);
                if (child != null) return child;
            }
            return null;
        }

        private void FolderCtx_AddFolderToProject(string path)
        {
            // Fire-and-forget from the view's perspective: the coordinator owns the request.
            _ = RunFolderImportAsync(path);
        }

        /// <summary>
        /// Scans <paramref name="rootPath"/> in the background while keeping the open project
        /// responsive, then shows the review window. Every post-await step re-checks that the project
        /// and the request are still current, so a canceled, completed, or superseded import is a no-op.
        /// </summary>
        private async Task RunFolderImportAsync(string rootPath)
        {
            // Refuses to start without an open project that has a directory; this exit is before
            // the coordinator is asked for a request, so the finally block has nothing to release.
            if (!ProjectService.IsProjectOpen || ProjectService.ProjectDirectory == null)
            {
                ShowToolbarStatus("No project is open.", seconds: 3.5);
                return;
            }

            var project = ProjectService.Project;
            // Files already in the project, resolved to full paths, normalized and compared
            // without regard to case, are handed to Discover; files whose path cannot be resolved
            // are left out of the set.
            var existingPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var rf in project.RtlFiles)
            {
                var full = ProjectService.ResolveFilePath(rf);
                if (full != null) existingPaths.Add(RtlProjectFilePolicy.NormalizePath(full));
            }

            // Begin ties the request to this project object; its RequestId and CancellationToken
            // drive every later currency check, the progress filter and the Cancel button.
            var request = _folderImportCoordinator.Begin(project);
            ShowFolderImportRunning();

            // Progress<T> posts reports to the synchronization context captured here, so
            // OnFolderImportProgress runs on the UI thread even though Discover reports from a
            // worker; the captured request id lets it drop reports of a stale request.
            var progress = new Progress<FolderImportProgress>(
                p => OnFolderImportProgress(request.RequestId, project, p));

            try
            {
                // The token goes to Discover so a running scan can stop, and to Task.Run so a
                // request canceled before the work starts throws OperationCanceledException
                // without running it.
                var result = await Task.Run(
                    () => FolderDiscoveryService.Discover(rootPath, existingPaths, progress, request.CancellationToken),
                    request.CancellationToken);

                // All three must hold after the await: the coordinator still owns this request, a
                // project is still open, and ProjectService still holds the very project object
                // captured at the start.
                if (!_folderImportCoordinator.IsCurrent(request.RequestId, project) || !ProjectService.IsProjectOpen || ProjectService.Project != project)
                {
                    return; // canceled, completed, or superseded - never publish into another generation
                }

                // RootFailed is tested before WasCanceled, so an unreadable root gets the warning
                // box and console line even if cancel was requested as well.
                if (result.RootFailed)
                {
                    RtlMessageBox.Show(
                        result.FailureMessage ?? $"The folder '{rootPath}' could not be imported.",
                        "Add Folder to Project",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    AddConsoleMessage("Add Folder to Project: " + result.FailureMessage,
                        ConsoleMessageType.Warning,
                        TalnoLor.ConsoleModel.ConsoleSource.Import,
                        TalnoLor.ConsoleModel.ConsoleCategory.Import);
                    return;
                }

                // A scan that stops on the token can return a result marked WasCanceled instead of
                // throwing; this branch reports it exactly as the OperationCanceledException
                // handler does.
                if (result.WasCanceled)
                {
                    ShowToolbarStatus("Folder import canceled.", seconds: 3.5);
                    AddConsoleMessage("Add Folder to Project: canceled.",
                        ConsoleMessageType.Info,
                        TalnoLor.ConsoleModel.ConsoleSource.Import,
                        TalnoLor.ConsoleModel.ConsoleCategory.Import);
                    return;
                }

                // The modal review dialog opens inside the try, so the request stays registered
                // and the bar visible until the user closes the dialog and finally runs.
                ShowFolderImportReview(project, result);
            }
            catch (OperationCanceledException)
            {
                // Only the current request reports the cancel; a superseded one ends quietly so it
                // does not talk over its successor.
                if (_folderImportCoordinator.IsCurrent(request.RequestId, project))
                {
                    ShowToolbarStatus("Folder import canceled.", seconds: 3.5);
                    AddConsoleMessage("Add Folder to Project: canceled.",
                        ConsoleMessageType.Info,
                        TalnoLor.ConsoleModel.ConsoleSource.Import,
                        TalnoLor.ConsoleModel.ConsoleCategory.Import);
                }
            }
            catch (Exception ex)
            {
                // Any other failure, including one thrown by the review step, is logged with its
                // exception and shown in the status bar and console, so it does not escape into
                // the discarded task.
                AppLog.Logger.Error("Import", $"Folder import failed for '{rootPath}'.", ex);
                ShowToolbarStatus("Folder import failed - see logs.", seconds: 3.5, foreground: StatusErrorBrush());
                AddConsoleMessage("Add Folder to Project failed: " + ex.Message,
                    ConsoleMessageType.Error,
                    TalnoLor.ConsoleModel.ConsoleSource.Import,
                    TalnoLor.ConsoleModel.ConsoleCategory.Import);
            }
            finally
            {
                // The bar hides only when no other import is still running, so a superseded
                // request that finishes late does not hide the bar of the run that replaced it.
                _folderImportCoordinator.Complete(request.RequestId);
                request.Dispose();
                if (!_folderImportCoordinator.IsRunning) HideFolderImportBar();
            }
        }

        /// <summary>
        /// Presents the recursive selection dialog and, on confirmation, persists the chosen files
        /// via the backend service. Summarizes what actually happened in the console.
        /// </summary>
        private void ShowFolderImportReview(RtlProject project, FolderImportResult result)
        {
            // ShowDialog yields true only when the dialog confirms; false or null from closing or
            // cancelling applies nothing.
            var dlg = new FolderImportReviewWindow(result) { Owner = this };
            if (dlg.ShowDialog() != true) return;

            var chosen = dlg.SelectedFullPaths;
            // A confirmation with nothing selected is logged as info and leaves the project
            // untouched.
            if (chosen.Count == 0)
            {
                AddConsoleMessage("Add Folder to Project: no files selected.",
                    ConsoleMessageType.Info,
                    TalnoLor.ConsoleModel.ConsoleSource.Import,
                    TalnoLor.ConsoleModel.ConsoleCategory.Import);
                return;
            }

            // Checked again after the modal dialog, because the project could have been closed or
            // replaced while it was open; this exit is silent.
            if (!ProjectService.IsProjectOpen || ProjectService.Project != project) return;

            // The returned counts (Added, AlreadyExists, Missing, Rejected) decide both whether to
            // save and what the summary line says.
            var applied = ProjectService.ApplyFolderImportSelection(chosen);

            // Only additions change the project, so only they cause a save, hierarchy invalidation
            // and panel refreshes; when ReportProjectMutation returns false, the summary below is
            // skipped.
            if (applied.Added > 0)
            {
                var mutation = ProjectService.SaveProject();
                InvalidateProjectHierarchy();
                RefreshProjectPanelUI();
                RefreshFolderTree();
                if (!ReportProjectMutation(mutation)) return;
            }
            else
            {
                // With nothing added there is no save; only the dirty indicators and the folder
                // tree are refreshed.
                UpdateProjectDirtyIndicators();
                RefreshFolderTree();
            }

            // Example: Added=3, AlreadyExists=1, the rest 0 gives "3 file(s) added. 1 already in
            // project." logged as a warning because of the existing file; all four at 0 gives "No
            // files added." as info.
            var parts = new List<string>();
            if (applied.Added > 0) parts.Add($"{applied.Added} file(s) added.");
            if (applied.AlreadyExists > 0) parts.Add($"{applied.AlreadyExists} already in project.");
            if (applied.Missing > 0) parts.Add($"{applied.Missing} disappeared before import.");
            if (applied.Rejected > 0) parts.Add($"{applied.Rejected} rejected.");
            if (parts.Count == 0) parts.Add("No files added.");

            var anyIssue = applied.AlreadyExists > 0 || applied.Missing > 0 || applied.Rejected > 0;
            AddConsoleMessage($"Add Folder to Project ('{Path.GetFileName(result.RootDirectory)}'): {string.Join(" ", parts)}",
                anyIssue ? ConsoleMessageType.Warning : ConsoleMessageType.Info,
                TalnoLor.ConsoleModel.ConsoleSource.Import,
                TalnoLor.ConsoleModel.ConsoleCategory.Import);
        }

        private void ShowFolderImportRunning()
        {
            // Resets the bar for a new run, including re-enabling the Cancel button that
            // CancelFolderImportButton_Click disables.
            FolderImportProgressText.Text = "Scanning folder - preparing...";
            CancelFolderImportButton.IsEnabled = true;
            CancelFolderImportButton.Content = "Cancel";
            FolderImportProgressBar.Visibility = Visibility.Visible;
        }

        private void HideFolderImportBar()
        {
            // Only visibility changes; the text and button are reset by ShowFolderImportRunning on
            // the next run.
            FolderImportProgressBar.Visibility = Visibility.Collapsed;
        }

        private void OnFolderImportProgress(long requestId, RtlProject project, FolderImportProgress progress)
        {
            // Reports are queued to the UI thread and can arrive after their request has ended or
            // been replaced; this check keeps them from overwriting a newer run's text.
            if (!_folderImportCoordinator.IsCurrent(requestId, project)) return;

            // Example: CurrentDirectory "C:\src\rtl" with 4 dirs, 30 files and 7 candidates shows
            // "Scanning folder - rtl - 4 dir(s), 30 file(s), 7 found"; a null directory drops the
            // middle segment.
            var current = progress.CurrentDirectory != null ? " - " + Path.GetFileName(progress.CurrentDirectory) : "";
            FolderImportProgressText.Text = $"Scanning folder{current} - {progress.DirectoriesScanned} dir(s), {progress.FilesExamined} file(s), {progress.CandidatesFound} found";
        }

        private void CancelFolderImportButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancel goes through the coordinator, which owns the token; the bar stays up until
            // the run's finally block hides it, and the button stays disabled until
            // ShowFolderImportRunning enables it again.
            _folderImportCoordinator.Cancel();
            CancelFolderImportButton.IsEnabled = false;
            FolderImportProgressText.Text = "Canceling...";
        }

        internal void FocusFolderSearchCommand()
        {
            // With no folder open there is nothing to search, so the command only shows a status
            // message.
            if (_currentFolderPath == null)
            {
                ShowToolbarStatus("No folder is open. Use File > Open Folder to choose one.", seconds: 3.5);
                return;
            }

            SetFolderPanelVisible(true);

            // Results are reset only when the bar is being opened; a bar that is already open
            // keeps its query and results and just takes focus again.
            if (!FolderSearchBar.IsOpen)
            {
                ResetSearchResultState();
                FolderSearchBar.Open();
            }

            SyncFolderSearchOptionButtons();
            // Focus is deferred to Loaded priority so the newly shown panel and bar are laid out
            // before FocusQuery runs.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => FolderSearchBar.FocusQuery());
        }

        internal void FocusProjectSearchCommand()
        {
            if (!ProjectService.IsProjectOpen)
            {
                ShowToolbarStatus("No project is open. Use Project > Open Project to choose one.", seconds: 3.5);
                return;
            }

            SetProjectPanelVisible(true);

            if (!ProjectSearchBar.IsOpen)
            {
                // A newly opened project search bar always starts in file-name mode; an already
                // open bar keeps the mode it had.
                _projectSearchMode = TalnoLor.Files.PanelSearchMode.FileName;
                ResetProjectSearchResultState();
                ProjectSearchBar.Open();
            }

            SyncProjectSearchOptionButtons();
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => ProjectSearchBar.FocusQuery());
        }

        internal void FocusEditorCommand()
        {
            var tab = _activeTab;
            // The editor takes focus only for a text document tab while the editor is shown; with
            // no tab or any other view, focus goes to the tab bar instead.
            if (tab?.IsTextDocument == true && Editor.Visibility == Visibility.Visible)
            {
                Editor.Focus();
                Keyboard.Focus(Editor.TextArea);
                return;
            }

            TabBar.Focus();
        }

        private void FolderTree_KeyDown(object sender, KeyEventArgs e)
        {
            // Keys that bubble up from a text box inside the tree are left alone, so Delete, F2
            // and Escape keep their text-editing meaning there.
            if (Keyboard.FocusedElement is System.Windows.Controls.TextBox or System.Windows.Controls.Primitives.TextBoxBase)
            {
                return;
            }

            // Falls back to the item holding the focused element when nothing is selected; item
            // can still be null, which the menu cases test and the TryInvoke helpers treat as not
            // applicable.
            var item = FolderTree.SelectedItem as TreeViewItem ?? GetTreeViewItemFromSource(Keyboard.FocusedElement as DependencyObject);
            switch (e.Key)
            {
                case Key.Apps when item != null:
                    e.Handled = true;
                    ShowFolderContextMenu(item);
                    break;
                // Shift+F10 can arrive as Key.System with F10 in SystemKey, because Windows treats
                // F10 as a system key; both forms open the menu.
                case Key.System when e.SystemKey == Key.F10 && Keyboard.Modifiers == ModifierKeys.Shift && item != null:
                case Key.F10 when Keyboard.Modifiers == ModifierKeys.Shift && item != null:
                    e.Handled = true;
                    ShowFolderContextMenu(item);
                    break;
                case Key.F2 when Keyboard.Modifiers == ModifierKeys.None:
                    // Routed through the menu's probe-gated activation.
                    e.Handled = TryInvokeFolderRename(item);
                    break;
                case Key.Delete when Keyboard.Modifiers == ModifierKeys.None:
                    // Same probe gate as Rename.
                    e.Handled = TryInvokeFolderDelete(item);
                    break;
                // F3 steps forward and Shift+F3 backward while name results exist; any modifier
                // other than Shift alone also steps forward.
                case Key.F3 when _nameNavigator.HasResults:
                    e.Handled = true;
                    MoveToSearchResult(Keyboard.Modifiers != ModifierKeys.Shift);
                    break;
                // Escape is always marked handled: it clears an open search, or else moves focus
                // to the editor.
                case Key.Escape:
                    e.Handled = HandleFolderPanelEscape();
                    break;
            }
        }

        /// <summary>
        /// Runs the folder row's Rename command only when the probed row allows it. Probed through the
        /// same <see cref="FolderItemContext"/> the item menu is built from.
        /// Returns false when the keystroke does not apply, so it is ignored like a dead shortcut.
        /// </summary>
        private bool TryInvokeFolderRename(TreeViewItem? item)
        {
            var path = item?.Tag as string;
            if (path == null)
            {
                return false;
            }

            // File.Exists is false for folders and for missing paths alike, so both are probed as
            // folders and the probe plus CanRename decide.
            var isFile = File.Exists(path);
            var context = FolderItemContext.Probe(path, isFile, _currentFolderPath);
            if (!FolderCommandAvailability.CanRename(context))
            {
                return false;
            }

            FolderCtx_Rename(path, isFile);
            return true;
        }

        /// <summary>
        /// Delete counterpart of <see cref="TryInvokeFolderRename"/>.
        /// </summary>
        private bool TryInvokeFolderDelete(TreeViewItem? item)
        {
            var path = item?.Tag as string;
            if (path == null)
            {
                return false;
            }

            var isFile = File.Exists(path);
            // Uses the same file-or-folder rule as rename; CanDelete decides on the probed
            // context.
            var context = FolderItemContext.Probe(path, isFile, _currentFolderPath);
            if (!FolderCommandAvailability.CanDelete(context))
            {
                return false;
            }

            FolderCtx_Delete(path, isFile);
            return true;
        }

        internal bool HandleFolderPanelEscape()
        {
            // Escape works in two stages: the first press clears an open bar or leftover results,
            // the next press leaves the panel for the editor; both return true so the key goes no
            // further.
            if (FolderSearchBar.IsOpen || _nameNavigator.HasResults)
            {
                ClearFolderSearch();
                return true;
            }

            FocusEditorCommand();
            return true;
        }

        /// <summary>
        /// Wires up the folder's <see cref="PanelSearchBar"/> and keeps its option-button state in sync.
        /// </summary>
        internal void InitFolderSearch()
        {
            // Every query change starts a new search without waiting for the previous one;
            // overlapping runs are sorted out by the generation checks in
            // RenderFolderSearchResultsAsync.
            FolderSearchBar.QueryChanged += (_, _) => RunFolderSearch();
            // Dismissing the bar returns focus to its toggle button so keyboard focus does not
            // stay on a hidden element.
            FolderSearchBar.Dismissed += (_, _) => FolderSearchToggleBtn.Focus();
            SyncFolderSearchOptionButtons();
        }

        private void RunFolderSearch()
        {
            // The continuation runs only when the search task faults, and on the UI context;
            // reading t.Exception there also marks the exception observed.
            _ = RenderFolderSearchResultsAsync().ContinueWith(t =>
            {
                AppLog.Logger.Warning("FolderSearch", "The folder search failed unexpectedly.", t.Exception);
            }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void FolderSearchToggleBtn_Click(object sender, RoutedEventArgs e)
        {
            // wasOpen is read before Toggle flips the state: opening starts from empty results,
            // and closing goes on to clear the search.
            var wasOpen = FolderSearchBar.IsOpen;
            if (!wasOpen)
            {
                ResetSearchResultState();
            }
            FolderSearchBar.Toggle();
            SyncFolderSearchOptionButtons();
            // Closing the bar reverts the tree to its pre-search state.
            if (wasOpen)
            {
                ClearFolderSearch();
            }
        }

        /// <summary>
        /// Called whenever the folder root changes (open / refresh / close): drops any cached file
        /// list, resets the query, and enables the toggle only when a root is open.
        /// </summary>
        internal void OnFolderRootChanged()
        {
            // The cache is dropped before anything else so a file list scanned under the old root
            // is never searched against the new one.
            InvalidateFolderSearchCache();
            FolderSearchBar.Close();
            FolderSearchToggleBtn.IsEnabled = _currentFolderPath != null;
        }

        internal void InvalidateFolderSearchCache()
        {
            // Clearing both fields makes the next search scan again, and CancelOutstanding signals
            // any scan still in flight.
            _folderSearchFileCache = null;
            _folderSearchLastScan = null;
            _folderSearch.CancelOutstanding();
        }

        internal void DisposeFolderSearch()
        {
            _folderSearch.Dispose();
        }

        internal bool IsFolderSearchActive
            => FolderSearchBar.IsOpen && !string.IsNullOrWhiteSpace(FolderSearchBar.Query) && _currentFolderPath != null;

        private async Task RenderFolderSearchResultsAsync()
        {
            // The root is captured once; after the await it is compared with _currentFolderPath to
            // detect a folder that was switched or closed during the scan.
            var root = _currentFolderPath;
            if (root == null)
            {
                _folderSearch.CancelOutstanding();
                FolderSearchBar.Close();
                return;
            }

            var query = FolderSearchBar.Query;
            // A blank query is not a search: the normal tree is reloaded in place of results.
            if (string.IsNullOrWhiteSpace(query))
            {
                RestoreFolderTreeAfterSearch();
                return;
            }

            // Captures the tree before the first result view replaces it; later keystrokes find a
            // capture already present and keep it.
            CaptureTreeStateBeforeSearch();

            // Each call gets a new generation, which makes any older request superseded; Classify
            // and MayPublish compare against it.
            var (generation, token) = _folderSearch.BeginRequest();
            // On a cache hit the scan is skipped, so after the first search each keystroke only
            // filters the cached list on the UI thread.
            var files = _folderSearchFileCache;
            var scan = _folderSearchLastScan;
            if (files == null)
            {
                ShowFolderSearchMessage("Searching…");
                Exception? failure = null;
                try
                {
                    scan = await Task.Run(
                        () => FolderTreeScanner.Scan(root, FolderScanLimits.Default, RealFolderScanFileSystem.Instance, token),
                        token);
                    // The scan's Files list is kept as-is and becomes the cache once the outcome
                    // is known to be Completed.
                    files = (List<string>)scan.Files;
                }
                catch (Exception ex)
                {
                    // Every failure, cancellation included, is held instead of thrown so Classify
                    // can turn it into an outcome.
                    failure = ex;
                }

                var currentRoot = _currentFolderPath;
                // rootIsCurrent is false when the folder was closed during the scan or now points
                // somewhere else.
                var rootIsCurrent = currentRoot != null && RtlProjectFilePolicy.AreSameFile(currentRoot, root);
                var outcome = _folderSearch.Classify(generation, failure, rootIsCurrent);
                // A scan that ran to the end but found its root unavailable is moved off
                // Completed, so it shows the root-unavailable message instead of an empty result
                // list.
                if (outcome == FolderSearchOutcome.Completed && scan != null && scan.RootUnavailable)
                {
                    outcome = FolderSearchOutcome.RootUnavailable;
                }
                // Canceled or superseded requests leave the tree alone; the newer request or the
                // clearing action owns the display.
                if (outcome is FolderSearchOutcome.Canceled or FolderSearchOutcome.Superseded)
                {
                    _folderSearch.CompleteRequest(generation);
                    return;
                }

                // Any other outcome is logged with the held exception and shown as a message row;
                // nothing is cached, so the next query scans again.
                if (outcome != FolderSearchOutcome.Completed)
                {
                    AppLog.Logger.Warning("FolderSearch", $"Search of '{root}' failed ({outcome}).", failure);
                    ShowFolderSearchMessage(FolderSearchCoordinator.MessageFor(outcome));
                    _folderSearch.CompleteRequest(generation);
                    return;
                }

                // The cache is stored only for a completed scan of the root that is still open.
                _folderSearchFileCache = files;
                _folderSearchLastScan = scan;
                // The query is read again because the user may have typed or cleared the bar
                // during the scan; a closed bar or blank query publishes nothing.
                query = FolderSearchBar.Query;
                if (!FolderSearchBar.IsOpen || string.IsNullOrWhiteSpace(query))
                {
                    _folderSearch.CompleteRequest(generation);
                    return;
                }
            }

            // files is not null here: either the cache hit or the completed scan assigned it.
            var results = FolderFileSearch.BuildResults(files!, root, query);
            // Checked once more right before the tree is touched, since building results took time
            // and a newer request may have begun.
            if (!_folderSearch.MayPublish(generation))
            {
                _folderSearch.CompleteRequest(generation);
                return;
            }
            // Result rows replace the tree's items; ClearFolderSearch or a blank query rebuilds
            // the real tree later.
            FolderTree.Items.Clear();
            _nameResultPaths.Clear();
            if (results.Count == 0)
            {
                ShowFolderSearchMessage(FolderPanelMessages.For(FolderPanelState.NoNameResults, query));
                _nameNavigator.Reset(0);
            }
            else
            {
                // Rows and _nameResultPaths are filled in the same order, so navigator index i is
                // both tree item i and path i; the optional note goes after the last result,
                // outside the navigator's range.
                foreach (var r in results)
                {
                    FolderTree.Items.Add(BuildFolderSearchResultItem(r, query));
                    _nameResultPaths.Add(r.FullPath);
                }
                _nameNavigator.Reset(results.Count);

                var note = FolderSearchCoordinator.MessageFor(FolderSearchOutcome.Completed, scan);
                if (note != null)
                {
                    FolderTree.Items.Add(BuildFolderSearchNote(note));
                }
            }
            UpdateSearchResultCount();
            // Every return after BeginRequest, including the early exits above, ends by completing
            // its own generation.
            _folderSearch.CompleteRequest(generation);
        }

        /// <summary>
        /// Builds one folder search result row: the file name followed by a muted location line,
        /// with the full path as its tooltip.
        /// </summary>
        private TreeViewItem BuildFolderSearchResultItem(FolderFileSearchResult result, string? query = null)
        {
            // The query lets the header highlight matching text in the file name; the location
            // text added next to it is not highlighted.
            var header = BuildTreeItemHeader(result.FileName, isFolder: false, extension: Path.GetExtension(result.FullPath), highlightQuery: query);
            var locationBlock = new TextBlock
            {
                Text = "   " + FolderFileSearch.DisplayLocation(result),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = Typography.Body,
            };
            locationBlock.SetResourceReference(TextBlock.ForegroundProperty, "ThemeMutedTextBrush");
            header.Children.Add(locationBlock);
            header.ToolTip = result.FullPath;
            var item = new TreeViewItem { Header = header, Tag = result.FullPath };
            // The accessible name joins file name and location, since the visual header is split
            // across several text blocks.
            AutomationProperties.SetName(item, $"{result.FileName}, in {FolderFileSearch.DisplayLocation(result)}");
            // Tag holds the full path, which FindTreeViewItem and the F2 and Delete helpers read
            // from any row.
            AttachFolderTreeFileActivation(item, result.FullPath);
            return item;
        }

        private static TreeViewItem BuildFolderSearchNote(string message)
        {
            return BuildSearchNote(message);
        }

        private void ShowFolderSearchMessage(string message)
        {
            ShowTreeMessage(FolderTree, message);
        }

        private void RestoreFolderTreeAfterSearch()
        {
            // Unlike ClearFolderSearch this keeps the bar open and does not apply the captured
            // pre-search state; it only reloads the tree.
            _folderSearch.CancelOutstanding();
            if (_currentFolderPath == null)
            {
                FolderTree.Items.Clear();
                return;
            }

            RefreshFolderTree();
        }

        private void FolderSearchNext_Click(object sender, RoutedEventArgs e)
            => MoveToSearchResult(forward: true);

        private void FolderSearchPrev_Click(object sender, RoutedEventArgs e)
            => MoveToSearchResult(forward: false);

        internal void MoveToSearchResult(bool forward)
        {
            if (!_nameNavigator.HasResults)
            {
                return;
            }

            // Next and Previous return the new index; an index outside the tree's current items,
            // such as when only a message row is shown, does nothing.
            var index = forward ? _nameNavigator.Next() : _nameNavigator.Previous();
            if (index < 0 || index >= FolderTree.Items.Count)
            {
                return;
            }

            // Only TreeViewItem rows can be selected; BringIntoView scrolls the chosen result into
            // sight.
            if (FolderTree.Items[index] is TreeViewItem node)
            {
                node.IsSelected = true;
                node.BringIntoView();
            }
            UpdateSearchResultCount();
        }

        internal void UpdateSearchResultCount()
        {
            // The accessible name is refreshed together with the text so screen readers announce
            // the same position that is shown.
            FolderSearchResultCount.Text = _nameNavigator.PositionText;
            SetResultCountAccessibleName(FolderSearchResultCount);
            FolderSearchNextBtn.IsEnabled = _nameNavigator.HasResults;
            FolderSearchPrevBtn.IsEnabled = _nameNavigator.HasResults;
        }

        internal void ResetSearchResultState()
        {
            // Resets only the counter, navigator and buttons; the tree items and the bar itself
            // stay as they are.
            _nameResultPaths.Clear();
            _nameNavigator.Clear();
            FolderSearchResultCount.Text = FolderPanelMessages.NameResultSummary(0);
            SetResultCountAccessibleName(FolderSearchResultCount);
            FolderSearchNextBtn.IsEnabled = false;
            FolderSearchPrevBtn.IsEnabled = false;
        }

        internal void SyncFolderSearchOptionButtons()
        {
            FolderSearchOptionsBar.Visibility = FolderSearchBar.IsOpen ? Visibility.Visible : Visibility.Collapsed;
        }

        internal void ClearFolderSearch()
        {
            _folderSearch.CancelOutstanding();
            ResetSearchResultState();
            // The captured state is taken and cleared before the refresh, so it is applied at most
            // once and the next search captures anew.
            var preState = _preSearchTreeState;
            _preSearchTreeState = null;
            FolderSearchBar.Close();
            SyncFolderSearchOptionButtons();
            if (_currentFolderPath == null)
            {
                FolderTree.Items.Clear();
                return;
            }
            // The real tree is rebuilt first; RestoreFolderTreeState can only reapply the captured
            // state to a tree that holds the folder's items again.
            RefreshFolderTree();
            if (preState != null)
            {
                RestoreFolderTreeState(preState);
            }
        }

        private void CaptureTreeStateBeforeSearch()
        {
            // Captures at most once for each search: skipped when a capture already exists, when
            // no folder is open, or when results are shown, because the tree then holds result
            // rows rather than the folder view.
            if (_preSearchTreeState != null)
            {
                return;
            }
            if (_currentFolderPath == null)
            {
                return;
            }
            if (_nameNavigator.HasResults)
            {
                return;
            }
            _preSearchTreeState = CaptureFolderTreeState();
        }

        /// <summary>
        /// Records, before the IDE writes a file itself, the disk state this model then expects to see - so
        /// the watcher can still react to every other writer during that window.
        /// </summary>
        internal void NotifyFolderWatcherOfSelfWrite(string? path)
        {
            // Does nothing without an open folder or a running watcher; the pattern match reads
            // the field once into a local.
            if (_currentFolderPath == null || _folderWatcher is not { } watcher)
            {
                return;
            }

            watcher.NotifySelfWrite(path);
        }

        /// <summary>
        /// Watches the open folder for external filesystem changes (folders moved/renamed/blown away outside
        /// the IDE - Explorer, git, another editor) and refreshes the tree on the UI thread. Tracked
        /// file tabs are reconciled separately by the TabFileWatcher.
        /// </summary>
        private void StartFolderWatcher(string folderPath)
        {
            // The previous watcher is disposed first, so events from the old folder stop before
            // the new watcher subscribes.
            StopFolderWatcher();
            _folderWatcher = new FolderTreeWatcher();
            // Both handlers post to the dispatcher with BeginInvoke, so tree refreshes and status
            // updates run on the UI thread whichever thread raises the event.
            _folderWatcher.ReconcileRequested += () =>
                Dispatcher.BeginInvoke(new Action(RefreshFolderTree));
            _folderWatcher.HealthChanged += health =>
            {
                Dispatcher.BeginInvoke(new Action(() => OnFolderWatcherHealthChanged(health)));
            };
            // Handlers are attached before Watch starts, so no early event is missed.
            _folderWatcher.Watch(folderPath);
        }

        internal void StopFolderWatcher()
        {
            // Does nothing when no watcher exists; clearing the field turns
            // NotifyFolderWatcherOfSelfWrite into a no-op afterwards.
            _folderWatcher?.Dispose();
            _folderWatcher = null;
        }

        private void OnFolderWatcherHealthChanged(WatcherHealth health)
        {
            // Only Unavailable produces a message; every other health value is ignored here.
            if (health == WatcherHealth.Unavailable)
            {
                ShowToolbarStatus("Folder monitoring stopped - use Refresh to update the tree.",
                    seconds: 3.5, foreground: StatusWarningBrush());
            }
        }
    }
}
