/*
 * Drives the editor's find-and-replace bar, builds the highlighted text and tree items that the
 * search drawer panels use, pushes changed settings into the live window, and runs the window's
 * shutdown sequence. A search reads the whole document through SearchMatcher into the shared
 * `_matchOffsets` list. `NavigateToMatch` then selects and scrolls to one entry, with
 * `_currentMatchIdx` as the cursor and `_searchHasRun` recording that a search has happened. Both
 * replace paths are gated by `CanReplace`. Each recomputes the match list after editing, so later
 * navigation never uses shifted offsets. On close, a `ShutdownCoordinator` runs the Persist
 * callbacks, and only when its report allows closing are timers, hooks, watchers and the recovery
 * service torn down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Rendering;
using TalnoLor.Project;
using TalnoLor.FileWatching;
using TalnoLor.Recovery;
using TalnoLor.Files;
using TalnoLor.Shutdown;
using TalnoLor.ConsoleModel;
using TalnoLor.Logging;

namespace TalnoLor
{
    public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        // ── Search / Replace bar ──

        private void OnSearchOptionChanged()
        {
            // While persisted options are being restored the toggle handlers
            // fire too; only real clicks are saved as preferences.
            if (_restoringSearchOptions) return;
            // `== true` maps an unchecked or indeterminate toggle to false before it is stored as
            // a preference.
            _appSettings.SearchMatchWholeWord = WholeWordToggle.IsChecked == true;
            _appSettings.SearchMatchCase = MatchCaseToggle.IsChecked == true;
            MarkSettingsExplicitlyChanged();
            // The search re-runs only when one already ran. Toggling an option before any search
            // therefore never selects text or pulls focus into the editor, which `NavigateToMatch`
            // would do.
            if (_searchHasRun) RunSearch();
        }

        /// <summary>
        /// Both events route to one handler that reads `IsChecked` itself, so it behaves the same
        /// whichever event fired.
        /// </summary>
        private void ReplaceToggle_Checked(object sender, RoutedEventArgs e) => OnReplaceToggleChanged();
        private void ReplaceToggle_Unchecked(object sender, RoutedEventArgs e) => OnReplaceToggleChanged();

        private void OnReplaceToggleChanged()
        {
            bool expanded = ReplaceToggle.IsChecked == true;
            // Collapsed, unlike Hidden, makes the row give up its layout space when the bar is
            // folded.
            ReplaceRow.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            // Availability is per active editor tab, not per toggle state:
            // expanding this bar while a read-only document is focused must
            // not re-enable Replace.
            if (expanded) UpdateReplaceAvailability();
            // The row's visibility is updated before this return, so restoring saved options still
            // shows or hides the row; only saving the preference is skipped.
            if (_restoringSearchOptions) return;
            _appSettings.SearchReplaceExpanded = expanded;
            MarkSettingsExplicitlyChanged();
        }

        private void SearchGo_Click(object sender, RoutedEventArgs e) => RunSearch();
        private void SearchPrev_Click(object sender, RoutedEventArgs e) => GoToPrevMatch();
        private void SearchNext_Click(object sender, RoutedEventArgs e) => GoToNextMatch();

        /// <summary>
        /// An empty query clears all search state instead of matching. Otherwise the match list is
        /// rebuilt and the first entry is selected.
        /// </summary>
        private void RunSearch()
        {
            if (string.IsNullOrEmpty(SearchBox.Text))
            {
                ResetSearchState();
                return;
            }

            // -1 means that no match is current. It is reset before recomputing so an old index
            // can't point past a list that has shrunk.
            _currentMatchIdx = -1;
            ComputeMatches();
            // This is set even when nothing matched, so option toggles re-run the search and
            // `ReplaceCurrent` won't start a search of its own.
            _searchHasRun = true;

            if (_matchOffsets.Count == 0)
            {
                SearchOverlay.Visibility = Visibility.Collapsed;
                SearchMatchLabel.Text = "";
                // With zero matches the box gets the validation error border, and the overlay and
                // counter are cleared.
                SearchBox.BorderBrush = ValidationErrorBrush();
            }
            else
            {
                // `ClearValue` removes the local error brush so the style or default border shows
                // again, rather than setting a fixed color.
                SearchBox.ClearValue(Control.BorderBrushProperty);
                SearchOverlay.Visibility = Visibility.Visible;
                NavigateToMatch(0);
            }
        }

        private void GoToNextMatch()
        {
            if (_matchOffsets.Count == 0) return;
            // Wraps forward. With 3 matches and the current one at 2, (2+1)%3 = 0. With none
            // current (-1), it selects 0.
            NavigateToMatch((_currentMatchIdx + 1) % _matchOffsets.Count);
        }

        private void GoToPrevMatch()
        {
            if (_matchOffsets.Count == 0) return;
            // Adding Count keeps the left operand non-negative before the modulo. With the current
            // match at 0 of 3, (0-1+3)%3 = 2, the last match.
            NavigateToMatch((_currentMatchIdx - 1 + _matchOffsets.Count) % _matchOffsets.Count);
        }

        private void NavigateToMatch(int idx)
        {
            if (_matchOffsets.Count == 0) return;
            // C# `%` keeps the sign of the dividend, so the double modulo folds any index into
            // range. idx -1 with 4 matches gives ((-1%4)+4)%4 = 3.
            _currentMatchIdx = ((idx % _matchOffsets.Count) + _matchOffsets.Count) % _matchOffsets.Count;
            int offset = _matchOffsets[_currentMatchIdx];
            string query = SearchBox.Text;
            // The selection length comes from the query text as it is now, so each match is
            // treated as a span exactly as long as the query.
            Editor.Select(offset, query.Length);
            Editor.ScrollToLine(Editor.Document.GetLineByOffset(offset).LineNumber);
            // Focus moves into the editor so the selection shows as active and the keyboard acts
            // on it.
            Editor.TextArea.Focus();
            // The counter is one-based: index 0 of 5 matches shows "1 / 5".
            SearchMatchLabel.Text = $"{_currentMatchIdx + 1} / {_matchOffsets.Count}";
        }

        private void ComputeMatches()
        {
            // The same list instance is cleared and refilled, so every reader of `_matchOffsets`
            // sees the new set. The whole document text is scanned each time.
            _matchOffsets.Clear();
            _matchOffsets.AddRange(
                SearchMatcher.FindMatches(Editor.Document.Text, SearchBox.Text,
                    WholeWordToggle.IsChecked == true, MatchCaseToggle.IsChecked == true));
        }

        /// <summary>Find and Replace bar. Hex viewer tabs get hex-aware
        /// Find and Replace instead of the text panel.</summary>
        internal void ShowReplaceBar()
        {
            // Hex tabs are diverted before the toggle is touched, so the text replace row is not
            // expanded for them.
            if (_activeTab != null && _activeTab.IsHexView)
            {
                ShowHexViewerReplace();
                return;
            }
            // When the toggle was unchecked, setting it raises Checked. `OnReplaceToggleChanged`
            // then shows the row, updates availability and saves the preference before the search
            // bar opens.
            ReplaceToggle.IsChecked = true;
            ShowSearchBar();
        }

        private void ReplaceBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter replaces the current match and Escape closes the bar. Marking each key handled
            // stops it from routing on to other handlers.
            if (e.Key == Key.Enter)
            {
                ReplaceCurrent();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                HideSearchBar();
                e.Handled = true;
            }
        }

        private void ReplaceCurrent_Click(object sender, RoutedEventArgs e) => ReplaceCurrent();
        private void ReplaceAll_Click(object sender, RoutedEventArgs e) => ReplaceAll();

        // ── Search / Replace: safety rules ──
        // (1) Replace never runs unless the active document passed writability.
        // (2) Every replacement is an undoable document change.
        // (3) Replacement targets the exact, freshly-recomputed search matches.
        //     If the text changed since the last search, the match set is
        //     recomputed before anything is replaced.
        // (4) ReplaceAll reports the number of replacements performed and the
        //     post-refresh match count.

        /// <summary>Replace may run only after the same writability gate the
        /// text editor uses: an active, writable text document tab.</summary>
        private bool CanReplace() => _activeTab?.IsTextDocument == true && !Editor.IsReadOnly;

        /// <summary>
        /// All three replace controls are enabled or disabled together from the same gate that the
        /// replace methods check again at run time.
        /// </summary>
        private void UpdateReplaceAvailability()
        {
            bool canReplace = CanReplace();
            ReplaceCurrentBtn.IsEnabled = canReplace;
            ReplaceAllBtn.IsEnabled = canReplace;
            ReplaceBox.IsEnabled = canReplace;
        }

        private void ReplaceCurrent()
        {
            // The gate is re-checked here because a keyboard path such as Enter in the replace box
            // can call this while the buttons are disabled.
            if (!CanReplace())
            {
                ShowReplaceUnavailable();
                return;
            }
            string query = SearchBox.Text;
            if (string.IsNullOrEmpty(query)) return;
            // The first replace with no earlier search runs one, which selects match 0, and then
            // carries on to replace that match in the same click.
            if (!_searchHasRun) RunSearch();
            if (_matchOffsets.Count == 0) return;
            // `ReplaceAll` can leave matches with no current index (-1), so the first match is
            // selected before its offset is read.
            if (_currentMatchIdx < 0) NavigateToMatch(0);

            // The offset is captured before the list is recomputed, so it can be checked against
            // the fresh match set.
            int offset = _matchOffsets[_currentMatchIdx];
            string replacement = ReplaceBox.Text;

            // Guard against stale offsets if the document changed since the
            // match list was built: the matches are recomputed, and a stale one is not replaced.
            ComputeMatches();
            // If the captured offset no longer starts a match, the search is re-run and this click
            // replaces nothing. The user sees the refreshed selection first.
            if (!_matchOffsets.Contains(offset))
            {
                RunSearch();
                return;
            }
            SearchReplaceEngine.ReplaceMatch(Editor.Document, offset, query.Length, replacement);

            // The list is recomputed after the edit because every later offset moves by
            // replacement.Length minus query.Length.
            ComputeMatches();
            if (_matchOffsets.Count == 0)
            {
                // With no matches left, the cursor and overlay are cleared, but the box keeps its
                // normal border rather than the error one.
                _currentMatchIdx = -1;
                SearchOverlay.Visibility = Visibility.Collapsed;
                SearchMatchLabel.Text = "";
                return;
            }

            // Position the next match after the insertion point so the sequence
            // of Replace clicks doesn't bounce back to the top of the file.
            int afterPos = offset + replacement.Length;
            // A match at 10 replaced with "abc" gives afterPos 13, and the first listed offset at
            // or past 13 is chosen. A replacement that contains the query is skipped this way
            // instead of being matched again at once. When nothing lies past the insertion point,
            // the search wraps to index 0.
            int idx = _matchOffsets.FindIndex(o => o >= afterPos);
            if (idx < 0) idx = 0;
            SearchOverlay.Visibility = Visibility.Visible;
            NavigateToMatch(idx);
        }

        private void ReplaceAll()
        {
            if (!CanReplace())
            {
                ShowReplaceUnavailable();
                return;
            }
            string query = SearchBox.Text;
            if (string.IsNullOrEmpty(query)) return;
            string replacement = ReplaceBox.Text;
            // The whole-document replacement is handed to the engine with the current query and
            // toggles. It does not use `_matchOffsets` and returns the number of replacements.
            int count = SearchReplaceEngine.ReplaceAll(Editor.Document, query, replacement,
                wholeWord: WholeWordToggle.IsChecked == true,
                matchCase: MatchCaseToggle.IsChecked == true);

            if (count == 0)
            {
                // Zero replacements count as a search that found nothing, so the box shows the
                // error border and option toggles re-run the search.
                _searchHasRun = true;
                SearchOverlay.Visibility = Visibility.Collapsed;
                SearchMatchLabel.Text = "";
                SearchBox.BorderBrush = ValidationErrorBrush();
                ShowToolbarStatus("No matches to replace.", null, 3.5);
                return;
            }

            // Rebuild match list for the new content — recomputed after the
            // replacement, so the remaining set reflects the current document.
            ComputeMatches();
            _searchHasRun = true;
            _currentMatchIdx = -1;
            SearchBox.ClearValue(Control.BorderBrushProperty);
            // Matches can remain when the replacement text itself contains the query. The counter
            // then shows how many are left instead of a position.
            if (_matchOffsets.Count > 0)
            {
                SearchOverlay.Visibility = Visibility.Visible;
                SearchMatchLabel.Text = $"{_matchOffsets.Count} left";
            }
            else
            {
                SearchOverlay.Visibility = Visibility.Collapsed;
                SearchMatchLabel.Text = "";
            }
            // The count picks the plural: 1 gives "occurrence" and 3 gives "occurrences".
            ShowToolbarStatus($"Replaced {count} occurrence{(count == 1 ? "" : "s")}.", null, 3.5);
        }

        private void ShowReplaceUnavailable()
        {
            ShowToolbarStatus("Replace is unavailable for this document.", null, 3.5);
        }

        // ── Search drawer panel helpers ──────────────────────────────────────

        /// <summary>Muted secondary-text run, styled from a theme resource so
        /// it recolors automatically when the theme changes.</summary>
        internal static TextBlock MutedRunText(string text, bool small = false)
        {
            // `small` chooses the caption size over the body size from the shared `Typography`
            // values.
            var block = new TextBlock
            {
                Text = text,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = small ? Typography.Caption : Typography.Body
            };
            // `SetResourceReference` looks the brush key up dynamically, so the foreground follows
            // later changes to that resource.
            block.SetResourceReference(TextBlock.ForegroundProperty, "ThemeMutedTextBrush");
            return block;
        }

        /// <summary>Append the primary-run text with the matched substring in
        /// bold + match-accent colors.</summary>
        internal static void AppendHighlightedRuns(
            TextBlock block, string text, int matchStart, int matchLength)
        {
            block.Inlines.Clear();
            // An empty match, or a start outside the text, renders the whole string as one plain
            // run.
            if (matchLength <= 0 || matchStart < 0 || matchStart >= text.Length)
            {
                block.Inlines.Add(new Run(text));
                return;
            }
            // The end is clamped to the text. For a 5-character text, a start of 3 and a length of
            // 10 give end 5, so characters 3–4 are highlighted.
            int end = Math.Min(text.Length, matchStart + matchLength);
            // Leading and trailing plain runs are added only when they hold text, so no empty Run
            // elements are created.
            if (matchStart > 0)
                block.Inlines.Add(new Run(text.Substring(0, matchStart)));
            block.Inlines.Add(HighlightRun(text.Substring(matchStart, end - matchStart)));
            if (end < text.Length)
                block.Inlines.Add(new Run(text.Substring(end)));
        }

        /// <summary>Render a name/header with <paramref name="query"/> matches
        /// emphasized in bold + match-accent colors. Empty query renders plain.</summary>
        internal static void AppendHighlightedName(TextBlock block, string text,
            string query)
        {
            block.Inlines.Clear();
            // Each segment's Start and Length index into `text`, and each becomes a highlighted or
            // plain run in segment order.
            foreach (HighlightSegment seg in SearchHighlight.Segment(text, query))
            {
                string s = text.Substring(seg.Start, seg.Length);
                block.Inlines.Add(seg.IsMatch ? HighlightRun(s) : new Run(s));
            }
        }

        /// <summary>A match-highlighted run; the color pair comes from theme
        /// resources so it recolors automatically on a theme change.</summary>
        private static Run HighlightRun(string text)
        {
            // Matched text is bolded here, while its background and foreground come from theme
            // keys.
            var run = new Run(text) { FontWeight = FontWeights.Bold };
            run.SetResourceReference(TextElement.BackgroundProperty, "ThemeSearchMatchBg");
            run.SetResourceReference(TextElement.ForegroundProperty, "ThemeSearchMatchFg");
            return run;
        }

        /// <summary>The note shown when a search yields nothing.</summary>
        internal static TreeViewItem BuildSearchNote(string message)
        {
            // The note is not focusable, so keyboard navigation in the tree passes over it.
            var item = new TreeViewItem
            {
                Header = message,
                Focusable = false,
                FontSize = Typography.Body
            };
            item.SetResourceReference(Control.ForegroundProperty, "ThemeMutedTextBrush");
            // The message is set as the automation name so screen readers announce the note
            // itself.
            AutomationProperties.SetName(item, message);
            return item;
        }

        /// <summary>
        /// This replaces everything in the tree with a single message item. Unlike
        /// `BuildSearchNote`, that item stays focusable and keeps the default font size.
        /// </summary>
        internal static void ShowTreeMessage(TreeView tree, string message)
        {
            tree.Items.Clear();
            var item = new TreeViewItem { Header = message };
            item.SetResourceReference(Control.ForegroundProperty, "ThemeMutedTextBrush");
            AutomationProperties.SetName(item, message);
            tree.Items.Add(item);
        }

        /// <summary>Screen readers announce the result count through the label's
        /// name; the visible text alone is not an accessible description.</summary>
        internal static void SetResultCountAccessibleName(TextBlock label) =>
            AutomationProperties.SetName(label, "Search results: " + label.Text);

        // ── Settings ─────────────────────────────────────────────────────────

        internal AppSettings CurrentAppSettings => _appSettings;

        internal void ApplyThemeFromSettings()
        {
            // The stored setting string is parsed into a mode, and `IsDark` decides which palette
            // pair follows.
            ThemeManager.ThemeMode resolvedMode = ThemeManager.Parse(_appSettings.ThemeMode);
            ThemeManager.SetMode(resolvedMode);
            bool isDark = ThemeManager.IsDark(resolvedMode);
            // Dark mode passes a background of RGB(30,30,30) with text of RGB(212,212,212). Light
            // mode passes a white background with text of RGB(30,30,30).
            ApplyFullTheme(isDark,
                isDark ? Color.FromRgb(30, 30, 30) : Color.FromRgb(255, 255, 255),
                isDark ? Color.FromRgb(212, 212, 212) : Color.FromRgb(30, 30, 30));
        }

        internal void OnThemeModeSettingChanged(ThemeManager.ThemeMode mode)
        {
            MarkSettingsExplicitlyChanged();
            // The mode is stored in the string form that `Parse` reads back in
            // `ApplyThemeFromSettings`.
            _appSettings.ThemeMode = ThemeManager.ToSetting(mode);
            // Keep the legacy key in step for downgrade compatibility.
            _appSettings.IsDarkTheme = ThemeManager.IsDark(mode);
            // The theme is re-applied at once from the values just written, so the window and the
            // settings agree.
            ApplyThemeFromSettings();
        }

        internal void ApplyConsoleSettingsFromSettings()
        {
            // The buffer cap, auto-scroll flag and word wrap are all applied before a render is
            // requested, so the next render reflects all three.
            _consoleBuffer.SetMaxEntries(_appSettings.ConsoleMaxEntries);
            _consoleAutoScrollEnabled = _appSettings.ConsoleAutoScroll;
            ApplyConsoleWordWrap(_appSettings.ConsoleWordWrap);
            RequestConsoleRender();
        }

        internal void OnCodeFoldingSettingChanged(bool enabled)
        {
            // Enabling installs the folding manager and then syncs folding for the active tab.
            // Disabling only uninstalls it.
            if (enabled)
            {
                InstallFoldingManager();
                SyncFoldingForActiveTab();
            }
            else
            {
                UninstallFoldingManager();
            }
        }

        internal void OnAnalysisPolicySettingChanged()
        {
            // A policy change takes the same path as a change to the project's content.
            OnProjectContentChanged();
        }

        /// <summary>
        /// The task is returned so the settings caller can await the module choice.
        /// </summary>
        internal Task PromptForTopModuleFromSettings() => ChooseTopModuleAsync();

        internal void AddIncludeDirectoryFromSettings() => ProjectIncludeCtx_Add();

        internal void EditIncludeDirectoryFromSettings(int index)
        {
            // The property pattern binds a non-null project. With no open project, nothing
            // happens.
            if (!ProjectService.IsProjectOpen || ProjectService.Project is not { } project) return;
            IReadOnlyList<ProjectIncludeDirectory> entries =
                ProjectIncludeDirectoryService.Describe(
                    project.IncludeDirectories, ProjectService.ProjectDirectory);
            // The index refers to the list that `Describe` builds; an index outside it is ignored.
            if (index < 0 || index >= entries.Count) return;
            ProjectIncludeCtx_Edit(entries[index]);
        }

        private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // A save-as is still running against the live editor buffer, so
            // refuse to close and let it finish rather than start a fresh
            // shutdown that races a second save against the first.
            if (RefuseWhileHexSaveActive())
            {
                // Closing is refused while a hex save is running, before any shutdown step runs.
                e.Cancel = true;
                return;
            }

            // Requesting termination is not the same as being guaranteed a
            // clean shutdown. The coordinator attempts every durability step
            // it can before the shell closes.
            var coordinator = new ShutdownCoordinator(new ShutdownCallbacks
            {
                PersistDocuments = PersistOpenDocumentsForShutdown,
                PersistProject = PersistProjectForShutdown,
                PersistSettings = PersistSettingsForShutdown,
                PersistSessionState = PersistSessionStateForShutdown,
                FinalizeRecovery = FinalizeRecoveryForShutdown
            }, AppLog.Logger);

            // `Execute` runs the persistence callbacks, and the report it returns decides whether
            // the window may close.
            ShutdownReport report = coordinator.Execute();
            if (!report.ShouldClose)
            {
                // When the report says not to close, e.Cancel keeps the window open and none of
                // the teardown below runs.
                e.Cancel = true;
                return;
            }

            // The window is actually closing; report eligible failures once.
            if (report.HasFailures)
            {
                // Failures are written to the console log and also shown to the user through the
                // decisions service.
                string failureText = report.BuildFailureSummary();
                AddConsoleMessage(failureText, ConsoleMessageType.Warning,
                    ConsoleSource.Application, ConsoleCategory.Shutdown);
                _userDecisions.WarnShutdownPersistenceFailed(failureText);
            }

            // Teardown starts with timers and queued UI work, then moves on to system hooks, the
            // console, analysis, watchers and search resources.
            StopTimersAndPendingUiWork();
            RemoveHighContrastHook();
            RemovePowerEventsHook();
            ReleaseConsole();
            CancelAnalysisForShutdown();
            StopFolderWatcher();
            DisposeFolderSearch();
            DisposeProjectSearch();
            // Dispose FileSystemWatchers before reporting the clean shutdown.
            _fileWatchManager.DisposeAll();

            // Only after every protected operation succeeded may the next launch
            // treat this as an ordinary clean session.
            if (report.MayMarkSessionClean) _recoveryService.MarkSessionClean();
            // The recovery service is disposed only after it may have marked the session clean,
            // since that call uses it.
            _recoveryService.Dispose();
            CrashRecoveryCapture.Clear();
            App.ShutdownReason = "Main window closed";
            App.ShutdownWasNormal = true;
        }

        private void StopTimersAndPendingUiWork()
        {
            // The null-conditional calls allow for timers that were never created in this session.
            _syntaxCheckTimer?.Stop();
            CloseCompletionWindow();
            _toolbarStatusTimer?.Stop();
            _problemsSearchTimer?.Stop();
            CancelSymbolHoverWork();
            CancelInspectorWork();
            CancelFoldScanWork();
            CancelProjectRefreshWork();
            CancelStorageMaintenanceWork();
            CloseAnalysisSnapshotRepository();
            _fileRailClearTimer?.Stop();
            _projectRailClearTimer?.Stop();
        }

        // The Persist* steps translate existing save/settings/session
        // behavior into explicit ShutdownStepResults for the coordinator.

        private ShutdownStepResult PersistOpenDocumentsForShutdown()
        {
            // With no dirty tabs, the user is not asked anything.
            List<EditorTab> dirty = DirtyTabs();
            if (dirty.Count == 0) return new ShutdownStepResult(ShutdownStep.Documents,
                ShutdownStepStatus.NothingToDo);

            // The prompt lists every dirty tab by display name. Its answer selects cancel, discard
            // or save-all.
            UnsavedChoice docChoice = _userDecisions.AskUnsavedChanges("Unsaved Changes",
                dirty.Select(t => t.DisplayName).ToList());
            if (docChoice == UnsavedChoice.Cancel)
                return new ShutdownStepResult(ShutdownStep.Documents,
                    ShutdownStepStatus.CanceledByUser,
                    "Closing was cancelled while files still had unsaved changes.");

            if (docChoice == UnsavedChoice.Discard)
                return DiscardDirtyDocuments(dirty);

            SaveAllResult save = SaveAllDocuments();
            if (save.MayContinueClosing)
                return new ShutdownStepResult(ShutdownStep.Documents,
                    ShutdownStepStatus.Saved);

            // Some documents still failed. Ask how to proceed; the user may
            // cancel back into the editor or explicitly discard.
            IReadOnlyList<DocumentSaveOutcome> still = save.StillDirty;
            // `false` means the user chose to go back to the editor, so the step reports a cancel.
            bool decision = _userDecisions.ConfirmDiscardAfterFailedSave(
                still.Select(DescribeUnsavedForDiscard).ToList());
            if (!decision)
                return new ShutdownStepResult(ShutdownStep.Documents,
                    ShutdownStepStatus.CanceledByUser,
                    $"{still.Count} file(s) could not be saved and the user cancelled closing.");

            // The original list is filtered again so tabs saved by `SaveAllDocuments` are not
            // treated as discarded. If 3 were dirty and 2 saved, only 1 is passed on.
            return DiscardDirtyDocuments(dirty.Where(t => t.HasUnsavedChanges).ToList());
        }

        private ShutdownStepResult DiscardDirtyDocuments(IReadOnlyList<EditorTab> dirty)
        {
            // `Retain` runs for every tab whether or not `CaptureNow` succeeded, so `preserved`
            // can be lower than `dirty.Count`.
            int preserved = 0;
            foreach (EditorTab tab in dirty)
            {
                if (_recoveryService.CaptureNow(tab.DocumentId)) preserved++;
                _recoveryService.Retain(tab.DocumentId);
            }
            AppLog.Logger.Information("Shutdown",
                $"User discarded {dirty.Count} unsaved document(s); {preserved} recovery snapshot(s) preserved.");
            return new ShutdownStepResult(ShutdownStep.Documents,
                ShutdownStepStatus.Discarded,
                $"{dirty.Count} file(s) discarded; recovery copies preserved.");
        }

        private ShutdownStepResult PersistProjectForShutdown()
        {
            // `?.IsDirty != true` treats a missing project the same as a clean one, and both are
            // NothingToDo.
            if (!ProjectService.IsProjectOpen || ProjectService.Project?.IsDirty != true)
                return new ShutdownStepResult(ShutdownStep.Project, ShutdownStepStatus.NothingToDo);

            UnsavedChoice projChoice = _userDecisions.AskUnsavedChanges(
                "Unsaved Project Changes", new[] { ProjectService.ProjectDisplayName ?? "Project" });

            if (projChoice == UnsavedChoice.Discard)
                return new ShutdownStepResult(ShutdownStep.Project, ShutdownStepStatus.Discarded);
            if (projChoice == UnsavedChoice.Cancel)
                return new ShutdownStepResult(ShutdownStep.Project,
                    ShutdownStepStatus.CanceledByUser,
                    "Project changes were not saved.");

            // Save As is offered only after the normal project save has failed and that failure
            // has been logged.
            ProjectMutationResult projectSave = ProjectService.SaveProject();
            if (projectSave.Succeeded)
                return new ShutdownStepResult(ShutdownStep.Project, ShutdownStepStatus.Saved);

            AppLog.Logger.Warning("Shutdown",
                $"The project could not be saved during shutdown ({projectSave.Outcome}); " +
                $"diskChanged={projectSave.DiskChanged}. {projectSave.Detail}",
                projectSave.Error);

            // Offer Save As as a fallback when the normal save failed.
            string? saveAsPath = _userDecisions.AskSaveAsPath(
                ProjectService.ProjectDisplayName ?? "Untitled Project",
                ProjectService.ProjectDirectory);
            // A null path means the user declined Save As. The step then fails with the original
            // save's message.
            if (saveAsPath != null && ProjectService.SaveProjectAs(saveAsPath).Succeeded)
                return new ShutdownStepResult(ShutdownStep.Project, ShutdownStepStatus.Saved,
                    "Saved to " + Path.GetFileName(saveAsPath) + " instead.");

            return new ShutdownStepResult(ShutdownStep.Project, ShutdownStepStatus.Failed,
                projectSave.BuildUserMessage());
        }

        private ShutdownStepResult PersistSettingsForShutdown()
        {
            // Window state is copied into the settings even when the save below is then skipped.
            CaptureWindowStateIntoSettings();
            // When this session's load of the existing settings file was flagged, the save is
            // skipped rather than attempted.
            if (!_settingsPersistence.ShouldAttemptSave)
                return new ShutdownStepResult(ShutdownStep.Settings,
                    ShutdownStepStatus.NothingToDo,
                    "Settings were not saved because the existing file could not be loaded safely this session.");

            SettingsSaveResult save = SettingsService.Save(_appSettings);
            return save.Succeeded
                ? new ShutdownStepResult(ShutdownStep.Settings, ShutdownStepStatus.Saved)
                : new ShutdownStepResult(ShutdownStep.Settings, ShutdownStepStatus.Failed,
                    save.Warning ?? "RTLStation could not save your settings.");
        }

        private ShutdownStepResult PersistSessionStateForShutdown()
        {
            // Welcome tabs and tabs with no file path are left out of the session.
            var persistedTabs = _openTabs
                .Where(t => !t.IsWelcomeTab && t.FilePath != null)
                .ToList();

            // The active text tab's live caret and scroll are copied into its ViewState first;
            // every other tab's stored state is used as it is.
            if (_activeTab?.IsTextDocument == true)
                CaptureViewState(_activeTab);

            // Each entry keeps a normalized path for matching and the original path for display.
            _appSettings.LastOpenedFileViewStates = persistedTabs
                .Select(t => new PersistedFileViewState
                {
                    NormalizedPath = RtlProjectFilePolicy.NormalizePath(t.FilePath!),
                    DisplayPath = t.FilePath!,
                    CaretOffset = t.ViewState.CaretOffset,
                    SelectionStart = t.ViewState.SelectionStart,
                    SelectionLength = t.ViewState.SelectionLength,
                    VerticalOffset = t.ViewState.VerticalOffset,
                    HorizontalOffset = t.ViewState.HorizontalOffset,
                    IsPinned = t.IsPinned
                })
                .ToList();
            // The path list is built from the same filtered tabs, so its order matches
            // `LastOpenedFileViewStates`.
            _appSettings.LastOpenedFiles = persistedTabs.Select(t => t.FilePath!).ToList();
            // One entry per persisted tab (null = no highlight) so the array
            // stays aligned with LastOpenedFiles across restarts.
            _appSettings.LastOpenedFileColors = persistedTabs
                .Select(t => t.TabHighlightColor is Color c
                    ? $"#{c.R:X2}{c.G:X2}{c.B:X2}"
                    : null)
                .ToList();
            // An active welcome tab, or no active tab, is recorded as null.
            _appSettings.LastActiveFile = _activeTab is { IsWelcomeTab: false }
                ? _activeTab.FilePath : null;
            CaptureAllMarkersForShutdown();

            AppLog.Logger.Information("Session",
                $"Captured {persistedTabs.Count} tab(s) for the next launch; " +
                $"active tab {(_appSettings.LastActiveFile != null ? "recorded" : "none")}.");
            // This step always reports Saved; it only writes into the settings object in memory.
            return new ShutdownStepResult(ShutdownStep.SessionState, ShutdownStepStatus.Saved);
        }

        private ShutdownStepResult FinalizeRecoveryForShutdown()
        {
            // Counts open text tabs whose document the recovery service still holds as retained,
            // such as those kept by `DiscardDirtyDocuments`.
            int retained = _openTabs.Count(t => t.IsTextDocument && _recoveryService.IsRetained(t.DocumentId));
            if (retained > 0)
                return new ShutdownStepResult(ShutdownStep.RecoveryFinalization,
                    ShutdownStepStatus.DeferredToRecovery,
                    $"{retained} unsaved document(s) preserved for recovery on the next launch.");
            // With nothing retained, there is no recovery work to hand over to the next launch.
            return new ShutdownStepResult(ShutdownStep.RecoveryFinalization,
                ShutdownStepStatus.NothingToDo);
        }
    }
}
