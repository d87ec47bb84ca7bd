/*
 * Handles a set of main-window actions. It routes undo/redo of committed renames through the
 * rename journal, marks programmatic edits as dirty, opens, closes and switches the right sidebar,
 * and copies an empty Verilog instantiation. It saves documents through a re-entrancy guard, a
 * conflict check and a retry loop, runs Save All, keeps the status-bar scope trail, and drives the
 * search bar. The right sidebar is shared state spread over _rightPanelOpen, _activePanelName and
 * _rightPanelLastWidth, with layout column 5 as the splitter and column 6 as the panel. The scope
 * trail caches its record in the _scopeTrail* fields, and search keeps _matchOffsets,
 * _currentMatchIdx and _searchHasRun, which every reset clears together. Saving holds
 * tab.SaveInProgress for the whole call so that a nested Save on the same tab is turned away.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

using TalnoLor.ConsoleModel;
using TalnoLor.Editor;
using TalnoLor.Files;
using TalnoLor.HdlEngine;
using TalnoLor.HdlEngine.FileStructure;
using TalnoLor.Logging;
using TalnoLor.Refactoring;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Control = System.Windows.Controls.Control;
using FontFamily = System.Windows.Media.FontFamily;
using Image = System.Windows.Controls.Image;
using Label = System.Windows.Controls.Label;

namespace TalnoLor
{
    public partial class MainWindow
    {
        /// <summary>Try to reverse the most recent committed Rename through the journal — the only
        /// path that can also reverse an already-saved rename in other project files. Returns
        /// whether the attempt was handled, so native editing and any still-pending rename state
        /// are left alone when it moved.</summary>
        internal bool TryRouteRenameHistory(bool isRedo)
        {
            // The active tab is read once, so every later step, including the single-file replay,
            // works on this same tab and its path.
            EditorTab tab = _activeTab;
            if (tab == null || !tab.IsTextDocument)
                return false;

            // RouteFor decides from the document and the direction whether the journal owns this
            // step; None or a null entry returns false, so the caller falls back to ordinary
            // editor undo/redo.
            RenameHistoryRoute route = _renameJournal.RouteFor(tab.Document, isRedo, out RenameJournalEntry entry);
            if (route == RenameHistoryRoute.None || entry == null)
                return false;

            // Only the UndoRename route counts as undoing; any other route that is not None is
            // sent to Redo.
            bool undoing = route == RenameHistoryRoute.UndoRename;
            RenameOutcome outcome = undoing ? _renameJournal.Undo(entry, RenameEnv) : _renameJournal.Redo(entry, RenameEnv);
            // On success the window state is refreshed, the status line reports both names and how
            // many files changed, and focus goes back to the editor text.
            if (outcome.Succeeded)
            {
                AfterRenameTransaction(outcome);
                ShowToolbarStatus(undoing
                    ? RenameText.Undone(entry.OldName, entry.NewName, outcome.FilesChanged.Count)
                    : RenameText.Redone(entry.OldName, entry.NewName, outcome.FilesChanged.Count));
                Editor.TextArea.Focus();
                return true;
            }

            // A hard failure is reported and still returns true, so native undo does not run on
            // top of the failed journal attempt.
            if (outcome.Kind == RenameOutcomeKind.Failed)
            {
                RtlMessageBox.Show(this, outcome.Message, "Rename Symbol",
                    MessageBoxButton.OK, MessageBoxImage.Error, RtlDialogKind.Error);
                return true;
            }

            // Stale: only a local undo/redo of this one file's fragments is still possible. It does
            // not match the state of the other files, so the project may not compile until fixed.
            string why = RenameJournal.DescribeStale(entry, undoing, RenameEnv);
            // No is the default button, so a plain Enter leaves every file untouched; any outcome
            // that is neither success nor failure reaches this stale prompt.
            MessageBoxResult decision = RtlMessageBox.Show(this,
                why + "\n\nUndo it in this file only? The other files keep the renamed text, so the project will not be consistent until you fix them by hand.",
                "Rename Symbol", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No,
                RtlDialogKind.DestructiveConfirmation);
            if (decision == MessageBoxResult.Yes)
            {
                // An untitled tab has no path to replay against, so a Yes answer then does nothing
                // and the request still counts as handled.
                string path = tab.FilePath;
                if (path != null && path.Length > 0)
                {
                    // The tab path is normalized with the same policy CompleteSuccessfulSave
                    // applies to saved paths before being handed to the journal.
                    RenameOutcome local = _renameJournal.ReplayOneFile(entry,
                        RtlProjectFilePolicy.NormalizePath(path), undoing, RenameEnv);
                    if (local.Succeeded)
                        AfterRenameTransaction(local);
                    else
                        RtlMessageBox.Show(this, local.Message, "Rename Symbol",
                            MessageBoxButton.OK, MessageBoxImage.Warning, RtlDialogKind.Warning);
                }
            }

            // Whether the user answered Yes or No, the step is reported as handled, so native
            // undo/redo never also runs on this stale rename.
            Editor.TextArea.Focus();
            return true;
        }

        /// <summary>
        /// Shared clean-up after any journal undo, redo or single-file replay: hover cache, title
        /// and status bar, plus a project-hierarchy refresh for each file the outcome lists.
        /// </summary>
        private void AfterRenameTransaction(RenameOutcome outcome)
        {
            InvalidateSymbolHover();
            UpdateTitle();
            UpdateStatusBar();
            foreach (string changed in outcome.FilesChanged)
                RefreshProjectHierarchyIfMember(changed);
        }

        /// <summary>
        /// Programmatic document changes keep the guarded editing rules intact: the buffer is
        /// marked changed, tab state/headers update, recovery snapshots are queued, and
        /// completion/hover caches are invalidated by the normal document revision counter.
        /// </summary>
        internal void MarkProgrammaticEdit(EditorTab tab)
        {
            // Setting the dirty flag and bumping the counter come first, so the header refresh and
            // the recovery snapshot below both see the edited state.
            tab.HasUnsavedChanges = true;
            tab.DocumentChangeCounter++;
            string editedPath = tab.FilePath;
            // Only files inside the project bump the project source revision; an untitled tab
            // (null path) never does.
            if (editedPath != null && IsFileInProject(editedPath))
                BumpProjectSourceRevision();
            RefreshTabHeader(tab);
            // A null FilePath tells the recovery service that this is an untitled buffer, and the
            // current text is captured for the snapshot.
            _recoveryService.NotifyDirty(
                tab.DocumentId,
                tab.FilePath,
                tab.DisplayName,
                tab.FilePath == null,
                CaptureTextForRecovery(tab));
        }

        // ----- Problems Panel Mode -----

        internal void InitRightSidebar()
        {
            // The splitter thumb is hooked here, at initialization, so that dragging it resizes
            // column 6.
            Rp2ResizeThumb.DragDelta += OnRp2ResizeThumbDragDelta;
            InitProblemsPanel();
            // The remembered width starts from settings, so the first open uses the last saved
            // panel width.
            _rightPanelLastWidth = _appSettings.RightPanelWidth;
            if (_appSettings.RestorePanelLayout && _appSettings.RightPanelOpen &&
                !string.IsNullOrEmpty(_appSettings.RightPanelName))
            {
                System.Windows.Controls.Button? restoredBtn;
                // The saved panel name maps to its button; an unknown name leaves the panel closed
                // and nothing is restored.
                switch (_appSettings.RightPanelName)
                {
                    case "Problems": restoredBtn = PanelBtnProblems; break;
                    case "DesignInspector": restoredBtn = PanelBtnDesignInspector; break;
                    case "Fsm": restoredBtn = PanelBtnFsm; break;
                    case "Console": restoredBtn = PanelBtnConsole; break;
                    case "HexViewer": restoredBtn = PanelBtnHexViewer; break;
                    default: restoredBtn = null; break;
                }
                if (restoredBtn != null)
                {
                    SetPanelButtonActive(restoredBtn);
                    // Passing false keeps the startup restore from moving keyboard focus into the
                    // panel.
                    OpenRightPanel(_appSettings.RightPanelName, false);
                }
            }
        }

        private void OnRp2ResizeThumbDragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            // The thumb sits on the panel's left edge, so dragging left (negative change) widens
            // it: ActualWidth 300 and a change of -20 give 320. The result is clamped to
            // MinRightPanelWidth.
            double newWidth = MainLayoutGrid.ColumnDefinitions[6].ActualWidth - e.HorizontalChange;
            newWidth = Math.Max(MinRightPanelWidth, newWidth);
            MainLayoutGrid.ColumnDefinitions[6].Width = new GridLength(newWidth);
            // The dragged width is remembered so that closing and reopening brings it back.
            _rightPanelLastWidth = newWidth;
        }

        internal void PanelBtnProblems_Click(object sender, RoutedEventArgs e)
        {
            // Each panel button goes through HandlePanelButtonClick with its own fixed panel name,
            // and those names must match the strings that SwitchRightPanel and FocusRightPanel
            // test.
            HandlePanelButtonClick(PanelBtnProblems, "Problems");
        }

        private void PanelBtnDesignInspector_Click(object sender, RoutedEventArgs e)
        {
            HandlePanelButtonClick(PanelBtnDesignInspector, "DesignInspector");
        }

        internal void PanelBtnConsole_Click(object sender, RoutedEventArgs e)
        {
            HandlePanelButtonClick(PanelBtnConsole, "Console");
        }

        private void PanelBtnFsm_Click(object sender, RoutedEventArgs e)
        {
            HandlePanelButtonClick(PanelBtnFsm, "Fsm");
        }

        /// <summary>
        /// The command behaves exactly like clicking the Design Inspector button, so it toggles
        /// that panel.
        /// </summary>
        internal void ToggleDesignInspectorCommand()
        {
            HandlePanelButtonClick(PanelBtnDesignInspector, "DesignInspector");
        }

        private void HandlePanelButtonClick(System.Windows.Controls.Button btn, string panelName)
        {
            // Clicking the button of the panel already showing closes the sidebar; any other click
            // opens it or switches it to that panel.
            if (_rightPanelOpen && _activePanelName == panelName)
            {
                CloseRightPanel();
            }
            else
            {
                // Restore panel from closed state if needed
                SetPanelButtonActive(btn);
                OpenRightPanel(panelName);
            }
        }

        private void OpenRightPanel(string panelName, bool moveFocus = true)
        {
            // The columns are restored only from the closed state; switching between panels while
            // open keeps whatever width the user dragged to.
            if (!_rightPanelOpen)
            {
                // Restore splitter + panel columns
                MainLayoutGrid.ColumnDefinitions[5].Width = new GridLength(5);
                MainLayoutGrid.ColumnDefinitions[6].Width = new GridLength(_rightPanelLastWidth);
                // The minimum width is reapplied because CloseRightPanel sets it to zero.
                MainLayoutGrid.ColumnDefinitions[6].MinWidth = MinRightPanelWidth;
                _rightPanelOpen = true;
            }
            // Content switching and refresh happen on every open, including a switch while the
            // sidebar is already open.
            SwitchRightPanel(panelName);
            if (moveFocus)
                FocusRightPanel(panelName);
        }

        private void FocusRightPanel(string panelName)
        {
            // Move keyboard focus into the opened panel once the freshly visible panel is in
            // place; visibility is checked again in case the panel was closed before the
            // callback ran.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                // The panel name is captured by the closure, so focus targets the panel requested
                // at dispatch time even if another panel was chosen since, provided it is still
                // visible.
                switch (panelName)
                {
                    case "Problems":
                        if (PanelProblems.Visibility == Visibility.Visible)
                            CurrentProblemsListBox().Focus();
                        break;
                    case "DesignInspector":
                        if (PanelDesignInspector.Visibility == Visibility.Visible)
                            DesignInspectorReferenceList.Focus();
                        break;
                    case "Fsm":
                        if (PanelFsm.Visibility == Visibility.Visible)
                            FsmTreeView.Focus();
                        break;
                    case "Console":
                        if (PanelConsole.Visibility == Visibility.Visible)
                            ConsoleList.Focus();
                        break;
                    case "HexViewer":
                        if (PanelHexViewer.Visibility == Visibility.Visible)
                            HexViewSurface.Focus();
                        break;
                }
            }));
        }

        /// <summary>
        /// Closing collapses both the splitter and the panel columns and clears the active name and
        /// button highlight.
        /// </summary>
        private void CloseRightPanel()
        {
            // Save width before collapsing
            double currentW = MainLayoutGrid.ColumnDefinitions[6].ActualWidth;
            // Widths of 10 or less are not remembered, so closing an already collapsed panel
            // (ActualWidth 0) keeps the earlier width, for example 300.
            if (currentW > 10) _rightPanelLastWidth = currentW;
            MainLayoutGrid.ColumnDefinitions[5].Width = new GridLength(0);
            MainLayoutGrid.ColumnDefinitions[6].Width = new GridLength(0);
            MainLayoutGrid.ColumnDefinitions[6].MinWidth = 0;
            _rightPanelOpen = false;
            // An empty name can never equal a real panel name, so the next button click always
            // opens instead of closing.
            _activePanelName = "";
            SetPanelButtonActive(null);
        }

        /// <summary>
        /// Exactly one of the five panels becomes visible for a known name; an unknown name
        /// collapses all of them. Only Problems, Fsm and HexViewer are refreshed when shown.
        /// </summary>
        internal void SwitchRightPanel(string panelName)
        {
            _activePanelName = panelName;
            PanelProblems.Visibility = panelName == "Problems" ? Visibility.Visible : Visibility.Collapsed;
            PanelDesignInspector.Visibility = panelName == "DesignInspector" ? Visibility.Visible : Visibility.Collapsed;
            PanelFsm.Visibility = panelName == "Fsm" ? Visibility.Visible : Visibility.Collapsed;
            PanelConsole.Visibility = panelName == "Console" ? Visibility.Visible : Visibility.Collapsed;
            PanelHexViewer.Visibility = panelName == "HexViewer" ? Visibility.Visible : Visibility.Collapsed;
            if (panelName == "Problems") RefreshProblemsView();
            if (panelName == "Fsm") RefreshFsmView();
            if (panelName == "HexViewer") RefreshHexViewerView();
        }

        /// <summary>
        /// Passing null gives every button the normal style; otherwise only the matching button
        /// gets the active style.
        /// </summary>
        private void SetPanelButtonActive(System.Windows.Controls.Button? activeBtn)
        {
            var normalStyle = (Style)FindResource("SidebarPanelBtn");
            var activeStyle = (Style)FindResource("SidebarPanelBtnActive");
            PanelBtnProblems.Style = PanelBtnProblems == activeBtn ? activeStyle : normalStyle;
            PanelBtnDesignInspector.Style = PanelBtnDesignInspector == activeBtn ? activeStyle : normalStyle;
            PanelBtnFsm.Style = PanelBtnFsm == activeBtn ? activeStyle : normalStyle;
            PanelBtnConsole.Style = PanelBtnConsole == activeBtn ? activeStyle : normalStyle;
            PanelBtnHexViewer.Style = PanelBtnHexViewer == activeBtn ? activeStyle : normalStyle;
        }

        private void CopyInstSidebarBtn_Click(object sender, RoutedEventArgs e)
        {
            // The instantiation is built from the editor's text, so it needs an active text tab.
            if (_activeTab == null || !_activeTab.IsTextDocument)
            {
                ShowToolbarStatus("No active file to copy an instantiation from.");
                return;
            }

            var lang = EffectiveHdlLanguage(_activeTab.FilePath);
            // Only Verilog and SystemVerilog are accepted; any other language is reported on the
            // status bar and as an Info console message.
            if (lang != RtlLanguage.Verilog && lang != RtlLanguage.SystemVerilog)
            {
                ShowToolbarStatus("Copy as Empty Instantiation: file is not Verilog or SystemVerilog.");
                AddConsoleMessage("Copy as Empty Instantiation: file is not Verilog or SystemVerilog.",
                    ConsoleMessageType.Info, ConsoleSource.Application, ConsoleCategory.General);
                return;
            }

            bool isSv = lang == RtlLanguage.SystemVerilog;
            // The whole editor text is parsed; a null result means no module declaration was
            // found, which is logged as a Warning.
            string? inst = ModuleInstantiationService.BuildEmptyInstantiation(Editor.Text, isSv);

            if (inst == null)
            {
                ShowToolbarStatus("Copy as Empty Instantiation: no module declaration found.");
                AddConsoleMessage("Copy as Empty Instantiation: no module declaration found.",
                    ConsoleMessageType.Warning, ConsoleSource.Application, ConsoleCategory.General);
                return;
            }

            // The success messages appear only when the clipboard write worked; this method
            // reports nothing when it does not.
            if (TrySetClipboardText(inst))
            {
                ShowToolbarStatus("Copied empty instantiation to clipboard.", StatusSuccessBrush());
                AddConsoleMessage("Copied empty instantiation to clipboard.",
                    ConsoleMessageType.Info, ConsoleSource.Application, ConsoleCategory.General);
            }
        }

        internal void CheckSyntaxSidebarBtn_Click(object sender, RoutedEventArgs e) => CheckFileCommand();

        /// <summary>
        /// Each brush is looked up by key in the application resources on every call rather than
        /// being cached.
        /// </summary>
        private static Brush StatusSuccessBrush() => StatusBrush("ThemeSuccessBrush");
        private static Brush StatusWarningBrush() => StatusBrush("ThemeWarningStrongBrush");
        private static Brush StatusErrorBrush() => StatusBrush("ThemeErrorTextBrush");
        internal static Brush ValidationErrorBrush() => StatusBrush("ThemeErrorTextBrush");
        private static Brush StatusBrush(string key) => (Brush)Application.Current.Resources[key];

        // ----- Save and dirty-document lifecycle -----
        // Save, Save All, explicit Discard and Recover are the only routes that may remove a
        // buffer's unsaved content. A user who cancels leaves the document exactly as it was,
        // dirty marker, autosave snapshot and all.

        /// <summary>
        /// Save one document. The dialog question and the resolution policies sit behind
        /// <see cref="IUserDecisionService"/>; everything after them is the same
        /// <see cref="SourceFileService"/> commit as before, so Save As and a Project Tree
        /// pending file keep their existing behavior.
        /// </summary>
        internal DocumentSaveOutcome SaveDocument(EditorTab tab, string? explicitDestination = null)
        {
            // A hex buffer is a byte working set, not text: it saves through the binary path,
            // which shares this re-entrancy guard. The text path below never sees it.
            if (tab.IsHexView)
            {
                // A hex save is refused as Cancelled when this tab is already saving or when
                // RefuseWhileHexSaveActive says no.
                if (tab.SaveInProgress || RefuseWhileHexSaveActive())
                    return DocumentSaveOutcome.Cancelled(tab.DocumentId, tab.DisplayName, tab.FilePath);

                // The flag is set before the hex save and cleared in finally, so an exception
                // cannot leave the tab stuck as saving.
                tab.SaveInProgress = true;
                try { return SaveHexDocument(tab, explicitDestination); }
                finally { tab.SaveInProgress = false; }
            }

            // A document that is not text has nothing to save here.
            if (!tab.IsTextDocument)
                return DocumentSaveOutcome.NothingToDo(tab.DocumentId, tab.DisplayName);

            // A second Save while one is writing would race two writers onto one file.
            if (tab.SaveInProgress)
                return DocumentSaveOutcome.Cancelled(tab.DocumentId, tab.DisplayName, tab.FilePath);

            // Same guard for text: set before the core save and always cleared afterward.
            tab.SaveInProgress = true;
            try { return SaveDocumentCore(tab, explicitDestination); }
            finally { tab.SaveInProgress = false; }
        }

        private DocumentSaveOutcome SaveDocumentCore(EditorTab tab, string? explicitDestination)
        {
            // An explicit destination wins over the tab's path; with neither, Save As is asked,
            // and declining returns Cancelled with no path.
            string? destination = explicitDestination ?? tab.FilePath;
            if (string.IsNullOrEmpty(destination))
            {
                destination = _userDecisions.AskSaveAsPath(SuggestedSaveName(tab), tab.PendingFolderPath);
                if (destination is null)
                    return DocumentSaveOutcome.Cancelled(tab.DocumentId, tab.DisplayName, null);
            }

            // A guard, not the ordinary case: Close and Save All ask first, and this answers
            // for any other route into the save. A file that no longer decodes as its recorded
            // encoding may not be written back as a clean-looking buffer.
            if (!ConfirmSaveDespiteDecodingProblem(tab))
                return DocumentSaveOutcome.Cancelled(tab.DocumentId, tab.DisplayName, destination);

            // failure is assigned before the only break, so the final Failed return always has a
            // classification.
            SaveFailureInfo failure;
            // The loop repeats for Retry and for a new Save As path, so every new destination goes
            // through the conflict check again.
            while (true)
            {
                // Conflict detection applies only when saving back to the tab's own file: the
                // baseline describes that file as it was last read or written.
                if (tab.MatchesPath(destination))
                {
                    DocumentDiskBaseline baseline = tab.DiskBaseline;
                    // Without an established baseline there is nothing to compare against, so the
                    // write goes ahead unchecked.
                    if (baseline.IsEstablished)
                    {
                        DocumentDiskBaseline current = DocumentDiskBaseline.Capture(destination);
                        DiskComparison change = tab.DiskBaseline.CompareWith(current);
                        // Only a changed or missing file on disk stops the save for a decision;
                        // any other comparison result writes straight away.
                        if (change == DiskComparison.Changed || change == DiskComparison.Missing)
                        {
                            ConflictResolution choice = ResolveConflict(tab, destination, current);
                            switch (choice.Choice)
                            {
                                case ConflictChoice.Cancel:
                                    return DocumentSaveOutcome.Unresolved(tab.DocumentId, tab.DisplayName, destination);
                                case ConflictChoice.Reload:
                                    // Reload replaces the buffer with the disk text and reports
                                    // Reloaded instead of writing anything.
                                    ReloadTabFromDisk(tab);
                                    return DocumentSaveOutcome.Reloaded(tab.DocumentId, tab.DisplayName, destination);
                                case ConflictChoice.SaveAs:
                                    string? relocated = _userDecisions.AskSaveAsPath(
                                        tab.DisplayName, Path.GetDirectoryName(destination));
                                    if (relocated is null)
                                        return DocumentSaveOutcome.Cancelled(tab.DocumentId, tab.DisplayName, destination);
                                    destination = relocated;
                                    continue;          // conflict detection against the new path
                                default:                // Overwrite — the buffer becomes what the user is looking at
                                    break;
                            }
                        }
                    }
                }

                // Announce the write before it starts so the folder watcher treats it as our own.
                if (tab.MatchesPath(destination))
                    NotifyFolderWatcherOfSelfWrite(destination);
                // The buffer is written in the tab's recorded encoding.
                SourceSaveResult result = _sourceFileWriter.Save(destination, TextOf(tab), tab.Encoding);
                if (result.Succeeded)
                {
                    // This is computed before CompleteSuccessfulSave overwrites FilePath;
                    // afterward it would always be false.
                    bool renamed = !tab.MatchesPath(destination);
                    CompleteSuccessfulSave(tab, destination, result);
                    return DocumentSaveOutcome.Success(tab.DocumentId, tab.DisplayName, destination, renamed);
                }

                // The exception and the failed stage are turned into a description for the user's
                // choice.
                failure = SaveFailureClassifier.Classify(result.Exception, result.FailedStage, destination);
                SaveFailureChoice action = _userDecisions.AskSaveFailureAction(tab.DisplayName, failure);
                // Retry writes to the same destination again, after the conflict check runs once
                // more.
                if (action == SaveFailureChoice.Retry)
                    continue;
                // Any answer other than Retry or Save As ends the loop and returns Failed.
                if (action != SaveFailureChoice.SaveAs)
                    break;

                // Declining the new path returns Failed, not Cancelled, because the write attempt
                // already failed and the buffer is still unsaved.
                string? relocatedAfterFailure = _userDecisions.AskSaveAsPath(tab.DisplayName, Path.GetDirectoryName(destination));
                if (relocatedAfterFailure is null)
                    return DocumentSaveOutcome.Failed(tab.DocumentId, tab.DisplayName, destination, failure);
                destination = relocatedAfterFailure;
            }

            return DocumentSaveOutcome.Failed(tab.DocumentId, tab.DisplayName, destination, failure);
        }

        private ConflictResolution ResolveConflict(EditorTab tab, string destination, DocumentDiskBaseline current)
        {
            // The change description and classification are worked out once and reused each time
            // the question is asked again.
            string changedDescription = tab.DiskBaseline.DescribeChange(current);
            SaveFailureInfo conflict = SaveFailureClassifier.ExternalConflict(
                destination, changedDescription, tab.DiskBaseline.CompareWith(current));
            while (true)
            {
                ConflictChoice choice = _userDecisions.AskConflictResolution(tab.DisplayName, conflict);
                // Review only shows buffer and disk side by side, then the same question comes
                // back.
                if (choice == ConflictChoice.Review)
                {
                    _userDecisions.ReviewConflict(tab.DisplayName, TextOf(tab), ReadDiskTextForReview(destination), destination);
                    continue;
                }
                // Replacing the file with this buffer is destructive in the same way Discard
                // is, so it is confirmed once more.
                if (choice == ConflictChoice.Overwrite && !_userDecisions.ConfirmOverwriteExternalChange(tab.DisplayName))
                    continue;
                // An overwrite that reached here has been confirmed twice, and it is logged as a
                // warning.
                if (choice == ConflictChoice.Overwrite)
                    AppLog.Logger.Warning("File", $"External change to '{destination}' was overwritten at the user's explicit request.");
                // Cancel, Reload, Save As and a confirmed Overwrite all end the loop here.
                return new ConflictResolution(choice);
            }
        }

        /// <summary>
        /// A read error becomes the review text itself, so the comparison dialog still opens.
        /// </summary>
        private static string ReadDiskTextForReview(string path)
        {
            try
            {
                return SourceFileService.Load(path).Text;
            }
            catch (Exception reviewError)
            {
                return $"(RTLStation could not read the file on disk for comparison: {reviewError.Message})";
            }
        }

        private void CompleteSuccessfulSave(EditorTab tab, string destination, SourceSaveResult result)
        {
            // pathChanged is computed before FilePath is reassigned; a save to the same file under
            // a differently formed path counts as unchanged.
            string normalized = RtlProjectFilePolicy.NormalizePath(destination);
            string? previousPath = tab.FilePath;
            bool pathChanged = !tab.MatchesPath(normalized);

            tab.FilePath = normalized;
            tab.HasUnsavedChanges = false;
            // The write stamp and a fresh baseline are recorded, so the next save's conflict check
            // compares against this write.
            tab.LastKnownWriteTimeUtc = result.Stamp.LastWriteTimeUtc;
            tab.DiskBaseline = DocumentDiskBaseline.Capture(normalized);

            // Suppress the watcher event this write is about to produce, so the editor never
            // reloads text it has just written.
            _fileWatchManager.NotifySelfWrite(
                normalized,
                result.Stamp.LastWriteTimeUtc, result.Stamp.Length);
            // Let a hex view of the same file know it changed.
            NotifyHexViewerFileChanged(normalized);

            // The saved buffer no longer needs recovery, so its hold and its snapshot are both
            // dropped.
            _recoveryService.Release(tab.DocumentId);
            _recoveryService.RemoveSnapshot(tab.DocumentId);
            // Recovering a named tab loaded the user's saved file, not the snapshot: once it
            // is on disk the recovery record is spent too.
            string? spentMeta = tab.RecoveredFromMetaPath;
            if (spentMeta != null)
            {
                _recoveryService.MarkSaved(spentMeta);
                tab.RecoveredFromMetaPath = null;
            }

            // Saving a missing tab's buffer at the same path is what re-creates that file.
            bool reappeared = tab.IsMissingOnDisk;
            tab.IsMissingOnDisk = false;
            tab.RenamedToPath = null;
            HideFileMissingBar();
            // Recovery eligibility is evaluated again from the file just written.
            EvaluateRecoveryEligibilityFromDisk(tab, normalized);

            // A save to a new path drops the pending tree item and moves the watch to the new file.
            if (pathChanged)
            {
                // The pending tree item and folder are cleared only when the path moved, as
                // happens with Save As or the first save of an untitled tab.
                RemovePendingTreeItem(tab);
                tab.PendingFolderPath = null;

                // The old path stays watched if another tab still needs it.
                if (previousPath != null)
                    UnwatchFileUnlessStillNeeded(previousPath);
                _fileWatchManager.WatchFile(normalized);

                // Highlighting is reapplied for the active tab, since the new path's extension may
                // choose a different language.
                if (tab == _activeTab)
                    ApplySyntaxHighlighting(normalized);
                SettingsService.AddRecentFile(_appSettings, normalized);
            }

            RefreshTabHeader(tab);
            if (tab == _activeTab)
            {
                UpdateTitle();
                UpdateStatusBar();
            }

            // The folder tree is refreshed only when a file newly appeared on disk, either at a
            // new path or at a missing one that was re-created.
            if (pathChanged || reappeared)
                TryRefreshFolderTreeForFile(normalized);
            SyncFolderTreeSelectionToActiveTab();
            RefreshProjectHierarchyIfMember(normalized);
            CaptureMarkersForTab(tab);
        }

        /// <summary>Every open tab holding text not yet written to disk.</summary>
        internal List<EditorTab> DirtyTabs() =>
            _openTabs.Where(t => (t.IsTextDocument || t.IsHexView) && t.HasUnsavedChanges).ToList();

        /// <summary>
        /// Wording for one document's entry in the explicit-discard confirmation. Hex documents
        /// are marked as having no recovery copy.
        /// </summary>
        internal string DescribeUnsavedForDiscard(DocumentSaveOutcome outcome)
        {
            // A tab closed since the outcome was made yields null and the plain summary line.
            EditorTab? tab = _openTabs.Find(t => t.DocumentId == outcome.DocumentId);
            return tab is { IsHexView: true }
                ? outcome.SummaryLine + " (binary edits have no recovery copy)"
                : outcome.SummaryLine;
        }

        internal SaveAllResult SaveAllDocuments()
        {
            // ToDictionary throws on a repeated key, so each dirty tab's DocumentId must be
            // unique.
            Dictionary<Guid, EditorTab> byId = DirtyTabs().ToDictionary(t => t.DocumentId);
            List<SaveAllCandidate> candidates = byId.Values
                .Select(t => new SaveAllCandidate(t.DocumentId, t.DisplayName, t.FilePath))
                .ToList();

            // The coordinator is pure orchestration; the per-document dialogs and the
            // actual writes stay in this partial, routed through SaveDocument.
            var coordinator = new SaveAllCoordinator(
                candidate => SaveDocument(byId[candidate.DocumentId]),
                AppLog.Logger);
            // Each candidate saves through SaveDocument, so it gets the same guard, prompts and
            // conflict handling as a single save.
            return coordinator.SaveAll(candidates);
        }

        internal void SaveAll_Click(object sender, RoutedEventArgs e)
        {
            SaveAllResult result = SaveAllDocuments();
            // NothingToSave and AllSaved only update the status line; any other status opens the
            // per-file summary.
            if (result.Status == SaveAllStatus.NothingToSave)
            {
                ShowToolbarStatus("Save All: there were no unsaved changes.");
                return;
            }
            if (result.Status == SaveAllStatus.AllSaved)
            {
                ShowToolbarStatus($"Save All: saved {result.Saved.Count()} file(s).");
                return;
            }
            _userDecisions.ShowSaveAllSummary(result);
        }

        private void UpdateScopeTrail()
        {
            EditorTab? tab = _activeTab;
            // Documents without HDL structure, and non-text tabs, clear both the cached record and
            // the visible trail.
            if (tab == null || !tab.IsTextDocument ||
                !EditorLanguageResolver.SupportsHdlStructure(ActiveEditorLanguage))
            {
                // No structure for this document: clear the trail.
                ForgetScopeTrail();
                SetScopeTrailText("", null);
                return;
            }

            List<HdlStructureItem> items = GetStructureItemsForActiveTab();
            // The cached record is valid only for the same document, the same analyzed revision
            // and the very same items list instance; a rebuilt list with equal content still
            // counts as changed.
            bool recordOk =
                tab.DocumentId == _scopeTrailDocumentId &&
                tab.AnalyzedChangeCounter == _scopeTrailRevision &&
                ReferenceEquals(items, _scopeTrailItems);
            if (!recordOk)
            {
                _scopeTrailDocumentId = tab.DocumentId;
                _scopeTrailRevision = tab.AnalyzedChangeCounter;
                _scopeTrailItems = items;
                // Line -1 forces the trail text to be rebuilt for the new record.
                _scopeTrailLine = -1;
                // The outline model already built for the outline view is reused when it matches
                // this tab and revision; otherwise one is built from the tab's items, symbols and
                // folds.
                _scopeTrailModel = IsStructureModelFor(tab)
                    ? _structureModel
                    : HdlOutlineBuilder.Build(items, tab.SymbolIndex, tab.FoldRegions,
                                              tab.FilePath ?? "", tab.AnalyzedChangeCounter);
            }

            int line;
            // With no caret line available the method stops and the previous trail text stays.
            if (TryReadCaretLine() is int caretLine) line = caretLine; else return;
            // An unchanged record and an unchanged caret line mean the trail cannot differ, so
            // nothing is rebuilt.
            if (recordOk && line == _scopeTrailLine)
                return;
            _scopeTrailLine = line;

            // The scope chain comes from the same model the outline shows.
            ScopeTrail trail = ScopeTrailBuilder.Build(_scopeTrailModel, line, tab.DisplayName);
            SetScopeTrailText(trail.Text, trail.AccessibleName);
        }

        /// <summary>
        /// An empty model never counts as matching, even when its document id and revision do.
        /// </summary>
        private bool IsStructureModelFor(EditorTab tab) =>
            !_structureModel.IsEmpty &&
            _structureModelDocumentId == tab.DocumentId &&
            _structureModel.DocumentRevision == tab.AnalyzedChangeCounter;

        /// <summary>Drops the scope-trail record outright so the next update
        /// recomputes from the model.</summary>
        private void ForgetScopeTrail()
        {
            // All five fields are reset, including the items reference and the line, so the next
            // update rebuilds the record.
            _scopeTrailDocumentId = Guid.Empty;
            _scopeTrailRevision = long.MinValue;
            _scopeTrailItems = null;
            _scopeTrailModel = HdlOutlineModel.Empty;
            _scopeTrailLine = -1;
        }

        /// <summary>Sets the chrome TextBlock only when the text changed, so an unchanged
        /// trail stays a no-layout-invalidation update.</summary>
        private void SetScopeTrailText(string text, string? accessibleName)
        {
            if (string.Equals(StatusScopeTrail.Text, text, StringComparison.Ordinal))
                return;
            StatusScopeTrail.Text = text;
            // An empty trail has no tooltip.
            StatusScopeTrail.ToolTip = text.Length == 0 ? null : text;
            // The accessible name falls back to the visible text when none is given.
            AutomationProperties.SetName(StatusScopeTrail, accessibleName ?? text);
        }

        internal void ShowSearchBar()
        {
            var tab = _activeTab;
            // Hex tabs have their own search, and the text search bar stays hidden for them.
            if (tab != null && tab.IsHexView)
            {
                ShowHexViewerSearch();
                return;
            }

            SearchBarPanel.Visibility = Visibility.Visible;
            if (Editor.SelectionLength > 0)
            {
                string sel = Editor.SelectedText;
                // The prefill stops at the first line break, so a selection of "foo\nbar" gives
                // "foo"; a selection that starts with a line break keeps the earlier query.
                int nl = sel.IndexOfAny(new[] { '\r', '\n' });
                string prefill = nl >= 0 ? sel[..nl] : sel;
                if (prefill.Length > 0) SearchBox.Text = prefill;
            }
            SearchBox.Focus();
            SearchBox.SelectAll();
        }

        private void HideSearchBar()
        {
            SearchBarPanel.Visibility = Visibility.Collapsed;
            // Hiding also clears the matches and the overlay, so reopening starts with no stale
            // results.
            ResetSearchState();
            Editor.TextArea.Focus();
        }

        private void ResetSearchState()
        {
            _matchOffsets.Clear();
            _currentMatchIdx = -1;
            _searchHasRun = false;
            SearchOverlay.Visibility = Visibility.Collapsed;
            SearchMatchLabel.Text = "";
            SearchBox.ClearValue(Control.BorderBrushProperty);
        }

        private void ToggleSearchBar_Click(object sender, RoutedEventArgs e)
        {
            if (SearchBarPanel.Visibility == Visibility.Visible) HideSearchBar(); else ShowSearchBar();
        }

        private void SearchClose_Click(object sender, RoutedEventArgs e) => HideSearchBar();

        private void SearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Shift+Enter always steps back and never starts a new search.
                if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
                    GoToPrevMatch();
                else
                    // Repeating the same search advances; the first Enter after editing the query searches.
                    if (_searchHasRun && _matchOffsets.Count > 0) GoToNextMatch();
                    else RunSearch();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                HideSearchBar();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Any edit to the query clears the results, so the next Enter runs a new search.
        /// </summary>
        private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            _matchOffsets.Clear();
            _currentMatchIdx = -1;
            _searchHasRun = false;
            SearchOverlay.Visibility = Visibility.Collapsed;
            SearchMatchLabel.Text = "";
            SearchBox.ClearValue(Control.BorderBrushProperty);
        }

        internal void InitSearchOptions()
        {
            // The flag is raised while settings are copied into the toggles and lowered in
            // finally, even if an assignment throws.
            _restoringSearchOptions = true;
            try
            {
                WholeWordToggle.IsChecked = _appSettings.SearchMatchWholeWord;
                MatchCaseToggle.IsChecked = _appSettings.SearchMatchCase;
                ReplaceToggle.IsChecked = _appSettings.SearchReplaceExpanded;
            }
            finally
            {
                _restoringSearchOptions = false;
            }
            // The replace row's visibility follows the saved setting directly rather than the
            // toggle's event.
            ReplaceRow.Visibility = _appSettings.SearchReplaceExpanded ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Checking and unchecking each option both go through the same handler.
        /// </summary>
        private void WholeWordToggle_Checked(object sender, RoutedEventArgs e) => OnSearchOptionChanged();
        private void WholeWordToggle_Unchecked(object sender, RoutedEventArgs e) => OnSearchOptionChanged();
        private void MatchCaseToggle_Checked(object sender, RoutedEventArgs e) => OnSearchOptionChanged();
        private void MatchCaseToggle_Unchecked(object sender, RoutedEventArgs e) => OnSearchOptionChanged();
    }
}
