using TalnoLor.Files;
using TalnoLor.Files.Binary;
using TalnoLor.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace TalnoLor
{
    public partial class MainWindow
    {
        private void CancelHexReplaceAll()
        {
            // The generation bump makes a progress callback that is queued on
            // the UI dispatcher after cancellation fall silent.
            _hexReplaceGeneration++;

            // Cancel before Dispose, so the token already given to a running search sees the
            // cancellation. Nulling the field makes the next call a no-op.
            _hexReplaceCts?.Cancel();
            _hexReplaceCts?.Dispose();
            _hexReplaceCts = null;

            // Only a run still in progress resets the status and edit state. A plain call from a
            // save or a new search leaves the status line alone.
            if (_hexReplaceAllActive)
            {
                _hexReplaceAllActive = false;
                if (HexViewerToolStatus != null)
                    SetHexToolStatus("Replace All cancelled - nothing was changed.", error: false);
                RefreshHexEditState();
            }
        }

        /// <summary>
        /// Replace every match of the Find field with the Replace field.
        ///
        /// The whole replacement is ONE transaction, so a single Undo - or
        /// closing without saving - reverses all of it. Nothing on disk
        /// changes until the document is saved.
        ///
        /// The search runs off the UI thread, so a large file stays usable
        /// and cancellable while it works. Overlapping matches are not
        /// replaced (a left-to-right scan continues after the end of each
        /// replacement), which keeps the operation deterministic and its
        /// undo exact.
        /// </summary>
        internal async Task HexViewerReplaceAllAsync()
        {
            var tab = _hexViewerTab;
            var document = tab == null ? null : ActiveHexDocument;
            if (document == null || _hexViewerSource == null)
                return;

            if (document.IsReadOnly)
            {
                SetHexToolStatus("This file is read-only in the hex editor.", error: true);
                return;
            }
            if (HexEditingBlocked)
                return;

            if (!TryGetHexReplacePatterns(out var find, out var replacement))
                return;

            CancelHexSearch(clearStatus: false);
            CancelHexReplaceAll();

            var cts = new CancellationTokenSource();
            _hexReplaceCts = cts;
            // Read after CancelHexReplaceAll, whose bump would otherwise mark this run as stale
            // before it starts. Every later check against it drops the results once another run or
            // a cancel has taken over.
            var generation = _hexReplaceGeneration;
            var token = cts.Token;
            var path = _hexViewerSource.Path;
            // The patches are captured together with their version. The search reads this
            // snapshot, and the version check after the await rejects the results if anything was
            // edited meanwhile, because the offsets would then describe a different buffer.
            var snapshot = document.Patches.Snapshot();
            var version = document.Patches.Version;
            long fileLength = HexViewSurface.Length;
            // Caps the match count so matches times pattern length stays within
            // HexPatchStore.MaxPatchedBytes. For example, a cap of 1,000 bytes and a 4-byte
            // pattern allow 250 matches. Math.Max keeps an empty pattern from dividing by zero.
            int maxMatches = HexPatchStore.MaxPatchedBytes / Math.Max(1, find.Length);

            _hexReplaceAllActive = true;
            RefreshHexEditState();
            SetHexToolStatus("Replace All: searching...");

            var progress = new Progress<long>(scanned =>
            {
                // fileLength of zero would divide by zero, so an empty file reports no percentage.
                if (generation != _hexReplaceGeneration || fileLength <= 0)
                    return;
                SetHexToolStatus($"Replace All: searching... {Math.Min(100, scanned * 100 / fileLength)}%");
            });

            // The file is the on-disk one, decoded through the document's
            // current patches so the search sees the buffer the user sees.
            List<long> matches;
            try
            {
                matches = await Task.Run(
                    () =>
                    {
                        using var reader = new BinaryFileRangeReader(path);
                        var overlay = new HexOverlaySource(reader, snapshot);
                        return BinaryPatternSearch.FindAll(overlay, find, 0, overlay.Length, maxMatches, token, progress);
                    },
                    token);
            }
            catch (OperationCanceledException)
            {
                // CancelHexReplaceAll already reset the flags and the status line, so a cancelled
                // run leaves without touching shared state.
                return;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // A newer run or a cancel owns the status line now, so this stale failure stays
                // silent.
                if (generation != _hexReplaceGeneration)
                    return;
                _hexReplaceAllActive = false;
                RefreshHexEditState();
                SetHexToolStatus("The file could not be searched: " + ex.Message, error: true);
                return;
            }

            // From here on this run still owns _hexReplaceCts, so it clears the field and disposes
            // the source itself.
            if (generation != _hexReplaceGeneration)
                return;

            _hexReplaceAllActive = false;
            _hexReplaceCts = null;
            cts.Dispose();
            RefreshHexEditState();

            // A tab switch or any edit during the search makes the match offsets stale. Replacing
            // at them could corrupt bytes the user never matched.
            if (!ReferenceEquals(_hexViewerTab, tab) || document.Patches.Version != version)
            {
                SetHexToolStatus("The document changed during Replace All - nothing was replaced.", error: true);
                return;
            }

            // A null result is how the search reports that the cap from maxMatches was reached.
            // Nothing is applied in that case, not even the first part.
            if (matches == null)
            {
                SetHexToolStatus(
                    $"Replace All would change more than {HexPatchStore.MaxPatchedBytes:N0} bytes - nothing was replaced.",
                    error: true);
                return;
            }
            if (matches.Count == 0)
            {
                SetHexToolStatus("No match - nothing was replaced.");
                return;
            }

            if (matches.Count > HexReplaceAllConfirmThreshold)
            {
                var answer = RtlMessageBox.Show(
                    this,
                    $"Replace {matches.Count:N0} matches ({(long)matches.Count * find.Length:N0} bytes) in '{tab.DisplayName}'?\n\n" +
                    "The file on disk is not changed until you save, and one Undo reverses the whole replacement.",
                    "Replace All",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                if (answer != MessageBoxResult.Yes)
                {
                    SetHexToolStatus("Replace All cancelled - nothing was changed.");
                    return;
                }
            }

            // The capacity is an upper bound. Positions where the two patterns share a byte are
            // skipped, so the list can end up shorter.
            var changes = new List<HexByteChange>(Math.Min(1073741823, matches.Count * find.Length));
            foreach (var offset in matches)
                for (int i = 0; i < find.Length; i++)
                {
                    // Replacing a byte with an identical value is not a change.
                    if (find[i] == replacement[i])
                        continue;
                    // offset + i is the absolute position in the buffer. The old value is find[i],
                    // because a match guarantees that byte.
                    changes.Add(new HexByteChange(offset + i, find[i], replacement[i]));
                }

            var transaction = new HexEditTransaction(
                $"Replace All ({matches.Count:N0} match{(matches.Count == 1 ? "" : "es")})",
                changes.ToArray());
            // A find equal to the replacement yields no changes. Returning here keeps an empty
            // step out of the undo history.
            if (transaction.Changes.Length == 0)
            {
                SetHexToolStatus($"{matches.Count:N0} matches already have the replacement bytes - nothing changed.");
                return;
            }

            if (ApplyHexTransaction(tab, document, transaction))
            {
                HexViewSurface.SelectRange(matches[0], find.Length);
                SetHexToolStatus($"Replaced {matches.Count:N0} match{(matches.Count == 1 ? "" : "es")}. Undo reverses all of them.");
            }
        }

        private DocumentSaveOutcome SaveHexDocument(EditorTab tab, string? explicitDestination)
        {
            var document = tab.HexDocument;
            if (document == null || tab.FilePath == null)
                return DocumentSaveOutcome.NothingToDo(tab.DocumentId, tab.DisplayName, tab.FilePath);

            var destination = explicitDestination ?? tab.FilePath;

            // Nothing to write while the file stays where it is and the bytes
            // already match the disk. A different destination needs the write
            // even with no pending edits (Save As of an untouched document).
            if (explicitDestination == null && !document.IsModified)
                return DocumentSaveOutcome.NothingToDo(tab.DocumentId, tab.DisplayName, destination);

            while (true)
            {
                // The read-only and conflict checks apply only when writing over the opened file.
                // A new path has no baseline to conflict with. The check runs again on every pass
                // because Save As and Retry loop back with a new destination.
                bool inPlace = tab.MatchesPath(destination);

                if (inPlace)
                {
                    var reason = document.SystemReadOnlyReason;
                    if (reason != null)
                    {
                        var failure = SaveFailureClassifier.Classify(
                            new UnauthorizedAccessException(reason), SourceSaveStage.Replace, destination);
                        // Save is impossible here, not failed. Say so and
                        // offer the one action that can work - no retry.
                        var blocked = failure with { Actions = failure.Actions & ~SaveRecoveryActions.Retry };
                        // Any answer other than Save As ends the save as failed. Retry was removed
                        // from the offered actions above.
                        if (_userDecisions.AskSaveFailureAction(tab.DisplayName, blocked) != SaveFailureChoice.SaveAs)
                            return DocumentSaveOutcome.Failed(tab.DocumentId, tab.DisplayName, destination, blocked);

                        var blockedAlternative = AskHexSaveAsPath(tab, Path.GetDirectoryName(destination));
                        if (blockedAlternative == null)
                            return DocumentSaveOutcome.Cancelled(tab.DocumentId, tab.DisplayName, destination);
                        destination = blockedAlternative;
                        continue;
                    }

                    // The disk has moved on since the file was opened or last
                    // saved. Saving the buffer would silently discard that
                    // change, so ask - even on plain Ctrl+S, because the
                    // alternative is data loss nobody approved.
                    var diskBaseline = tab.DiskBaseline;
                    if (diskBaseline.IsEstablished)
                    {
                        var current = DocumentDiskBaseline.Capture(destination);
                        var comparison = diskBaseline.CompareWith(current);
                        // A deleted file counts as a conflict too. Writing would recreate it
                        // without the user knowing it was gone.
                        if (comparison == DiskComparison.Changed || comparison == DiskComparison.Missing)
                        {
                            var choice = ResolveHexConflict(tab, destination, current);
                            if (choice == ConflictChoice.Cancel)
                                return DocumentSaveOutcome.Unresolved(tab.DocumentId, tab.DisplayName, destination);
                            if (choice == ConflictChoice.Reload)
                            {
                                ReloadHexDocument(tab);
                                return DocumentSaveOutcome.Reloaded(tab.DocumentId, tab.DisplayName, destination);
                            }
                            if (choice == ConflictChoice.SaveAs)
                            {
                                var alternative = AskHexSaveAsPath(tab, Path.GetDirectoryName(destination));
                                if (alternative == null)
                                    return DocumentSaveOutcome.Cancelled(tab.DocumentId, tab.DisplayName, destination);
                                destination = alternative;
                                continue;
                            }
                            // Overwrite - the user has seen the conflict and
                            // explicitly chose to replace the other version.
                        }
                    }
                }

                var result = RunHexSave(tab, document, destination);
                if (result.Succeeded)
                {
                    // Computed before CompleteHexSave, which sets FilePath to the destination and
                    // would make this always false.
                    bool renamed = !tab.MatchesPath(destination);
                    CompleteHexSave(tab, document, destination, result);
                    return DocumentSaveOutcome.Success(tab.DocumentId, tab.DisplayName, destination, renamed);
                }

                var failureInfo = SaveFailureClassifier.Classify(result.Exception, result.FailedStage, destination);
                var failureChoice = _userDecisions.AskSaveFailureAction(tab.DisplayName, failureInfo);
                if (failureChoice == SaveFailureChoice.Retry)
                    continue;
                if (failureChoice == SaveFailureChoice.SaveAs)
                {
                    var alternative = AskHexSaveAsPath(tab, Path.GetDirectoryName(destination));
                    // Declining Save As after a real write failure still reports the failure. At
                    // the read-only block the same refusal counts as a cancel.
                    if (alternative == null)
                        return DocumentSaveOutcome.Failed(tab.DocumentId, tab.DisplayName, destination, failureInfo);
                    destination = alternative;
                    continue;
                }
                // Cancel - the file on disk is unchanged and the document
                // keeps its unsaved bytes for another attempt.
                return DocumentSaveOutcome.Failed(tab.DocumentId, tab.DisplayName, destination, failureInfo);
            }
        }

        private ConflictChoice ResolveHexConflict(EditorTab tab, string destination, DocumentDiskBaseline current)
        {
            var failure = ApplyConflictRestrictions(
                SaveFailureClassifier.ExternalConflict(destination, tab.DiskBaseline.DescribeChange(current), tab.DiskBaseline.CompareWith(current)),
                destination);

            ConflictChoice choice;
            // Declining the overwrite confirmation returns to the conflict question. The loop only
            // exits on an actual choice, so None never reaches the caller.
            do
            {
                choice = _userDecisions.AskConflictResolution(tab.DisplayName, failure);
                if (choice == ConflictChoice.Overwrite &&
                    !_userDecisions.ConfirmOverwriteExternalChange(tab.DisplayName))
                    choice = ConflictChoice.None;
            }
            while (choice == ConflictChoice.None);

            if (choice == ConflictChoice.Overwrite)
                AppLog.Logger.Warning("File", $"External change to '{destination}' was overwritten at the user's explicit request.");
            return choice;
        }

        /// <summary>
        /// The choices a byte document's conflict offers: no text review of binary content, and no
        /// overwrite of a file that cannot be written.
        /// </summary>
        private static SaveFailureInfo ApplyConflictRestrictions(SaveFailureInfo failure, string destination)
        {
            SaveRecoveryActions actions = failure.Actions & ~SaveRecoveryActions.Review;
            // A non-null probe is a reason the destination cannot be written, so Overwrite is not
            // offered at all.
            if (HexWriteAccess.Probe(destination) != null)
            {
                actions &= ~SaveRecoveryActions.Overwrite;
            }

            return failure with { Actions = actions };
        }

        private string? AskHexSaveAsPath(EditorTab tab, string? initialDirectory)
        {
            return _userDecisions.AskExportPath(
                tab.DisplayName,
                HexSaveAsFilter,
                initialDirectory ?? Path.GetDirectoryName(tab.FilePath));
        }

        private SourceSaveResult RunHexSave(EditorTab tab, HexEditDocument document, string destination)
        {
            var source = tab.FilePath!;
            var snapshot = document.Patches.Snapshot();
            // Only the tab shown on the surface has its length there. Any other tab uses the
            // length on disk.
            long totalBytes = ReferenceEquals(tab, _hexViewerTab) ? HexViewSurface.Length : new FileInfo(source).Length;

            // A byte search and a checksum scan the file on disk, and a save
            // moves those bytes out from under both.
            if (ReferenceEquals(_hexViewerTab, tab))
            {
                CancelHexSearch(clearStatus: false);
                CancelHexChecksum();
                CancelHexReplaceAll();
            }

            // A half-typed nibble is not one of the document's changes, so it
            // must not land in the output.
            HexViewSurface.CancelPendingNibble();

            // Set before the nested frame starts pumping messages. During the write
            // RefuseWhileHexSaveActive turns away commands that would otherwise re-enter the
            // editor.
            _hexSaveActive = true;
            if (ReferenceEquals(_hexViewerTab, tab))
            {
                RefreshHexEditState();
                SetHexToolStatus("Saving...");
            }
            ShowToolbarStatus($"Saving '{tab.DisplayName}'...", seconds: 3.5);

            var progress = new Progress<long>(done =>
            {
                // Progress is shown only while the save is still running and its tab is still on
                // the surface. A late report after the finally block stays silent.
                if (_hexSaveActive && ReferenceEquals(tab, _hexViewerTab) && totalBytes > 0)
                    SetHexToolStatus($"Saving... {Math.Min(100, done * 100 / totalBytes)}%");
            });

            try
            {
                // Our own write is not an external change for the folder
                // watcher.
                if (tab.MatchesPath(destination))
                    NotifyFolderWatcherOfSelfWrite(destination);

                // The UI thread stays in a nested frame - the same message
                // pump - while the write runs in the background.
                var save = Task.Run(() => _binaryFileWriter.Save(
                    destination,
                    () =>
                    {
                        var reader = new BinaryFileRangeReader(source);
                        return (new HexOverlaySource(reader, snapshot), reader);
                    },
                    totalBytes,
                    progress));

                var frame = new DispatcherFrame();
                save.ContinueWith(
                    _ => Dispatcher.BeginInvoke((Action)(() => frame.Continue = false)),
                    TaskScheduler.Default);
                // Blocks here while still pumping messages, until the continuation above clears
                // frame.Continue. The continuation runs whether the task completes or faults, so
                // the frame always ends.
                Dispatcher.PushFrame(frame);
                // The task has already finished, so this does not block. GetResult rethrows a
                // fault as its own exception instead of an AggregateException.
                return save.GetAwaiter().GetResult();
            }
            finally
            {
                // Runs on success and on exception alike, so the save flag never stays set.
                _hexSaveActive = false;
                // The save owns the tool line and the buttons while it runs;
                // hand both back once it is over, whatever the outcome.
                if (ReferenceEquals(tab, _hexViewerTab))
                {
                    SetHexToolStatus("");
                    RefreshHexEditState();
                }
            }
        }

        private void CompleteHexSave(EditorTab tab, HexEditDocument document, string destination, SourceSaveResult result)
        {
            var destinationPath = RtlProjectFilePolicy.NormalizePath(destination);
            var oldPath = tab.FilePath;
            // Compared against the old FilePath, which is replaced two lines below.
            bool renamed = !tab.MatchesPath(destinationPath);

            tab.FilePath = destinationPath;
            document.AcceptSaved();
            tab.HasUnsavedChanges = false;
            tab.LastKnownWriteTimeUtc = result.Stamp.LastWriteTimeUtc;

            // The destination on disk is what the next typed edit and the
            // next Ctrl+S are measured against.
            tab.DiskBaseline = DocumentDiskBaseline.Capture(destinationPath);
            tab.BinaryInfo = HexViewerFileInfo.TryRead(destinationPath);
            tab.HexChecksums = null;

            // The destination may differ in its access from the file that
            // was opened, so it is probed again.
            document.SystemReadOnlyReason = HexWriteAccess.Probe(destinationPath);

            // Tells the watcher the stamp and length of this write so it does not report the write
            // as an external change.
            _fileWatchManager.NotifySelfWrite(destinationPath, result.Stamp.LastWriteTimeUtc, result.Stamp.Length);

            bool wasMissing = tab.IsMissingOnDisk;
            tab.IsMissingOnDisk = false;
            tab.RenamedToPath = null;
            HideFileMissingBar();

            if (renamed)
            {
                // Another tab may still show the old path, so its watch is kept in that case.
                if (oldPath != null)
                    UnwatchFileUnlessStillNeeded(oldPath);
                _fileWatchManager.WatchFile(destinationPath);
                SettingsService.AddRecentFile(_appSettings, destinationPath);
            }

            RefreshTabHeader(tab);
            if (ReferenceEquals(tab, _activeTab))
            {
                UpdateTitle();
                UpdateStatusBar();
                ShowHexViewFor(tab);
            }

            if (renamed || wasMissing)
                TryRefreshFolderTreeForFile(destinationPath);
            SyncFolderTreeSelectionToActiveTab();

            if (ReferenceEquals(tab, _hexViewerTab))
            {
                // A renamed tab needs a fresh source for the new path. Releasing it makes
                // RefreshHexViewerView build one, because the null source counts as a change.
                if (renamed)
                {
                    // A new path is a new file: the source must follow it,
                    // not notice it as an external change.
                    ReleaseHexViewerSource();
                    RefreshHexViewerView();
                }
                else
                    NotifyHexViewerFileChanged(destinationPath);
                SetHexToolStatus(renamed ? $"Saved as '{Path.GetFileName(destinationPath)}'." : "Saved.");
            }

            ShowToolbarStatus($"Saved '{tab.DisplayName}'.", StatusSuccessBrush());
        }

        private void ReloadHexDocument(EditorTab tab)
        {
            // Discarding first leaves the document unmodified, so ReloadHexViewTab also clears its
            // undo history and probes access again. Reversing the order would keep undo steps from
            // the old disk version.
            tab.HexDocument?.DiscardAll();
            tab.HasUnsavedChanges = false;
            ReloadHexViewTab(tab);

            var path = tab.FilePath;
            if (path != null)
                tab.DiskBaseline = DocumentDiskBaseline.Capture(path);
            AfterHexDocumentChanged(tab);
        }

        internal bool RefuseWhileHexSaveActive()
        {
            if (!_hexSaveActive)
                return false;

            ShowToolbarStatus("Wait for the save to finish.", StatusWarningBrush());
            return true;
        }

        // ----- highlighted regions --------------------------------

        private void InitHexHighlightMenu()
        {
            var highlightMenu = MakeColorSubmenu(HexHighlightSelectionHeader, HexHighlightSelection);
            highlightMenu.ToolTip =
                "Highlight the selected bytes in a colour. A highlight is editor metadata and never changes the file.";
            AutomationProperties.SetName(highlightMenu, HexHighlightSelectionHeader);

            var clear = CreateMenuItem(HexClearHighlightHeader, HexClearHighlightAtSelection);
            clear.ToolTip = "Remove the highlight from the selected bytes";
            AutomationProperties.SetName(clear, HexClearHighlightHeader);

            var clearAll = CreateMenuItem(HexClearAllHighlightsHeader, HexClearHighlights);
            clearAll.ToolTip = "Remove every highlight in this file";
            AutomationProperties.SetName(clearAll, HexClearAllHighlightsHeader);

            foreach (var item in new MenuItem[] { highlightMenu, clear, clearAll })
                ToolTipService.SetShowOnDisabled(item, true);

            var menu = new ContextMenu();
            menu.Items.Add(highlightMenu);
            menu.Items.Add(CreateMenuSeparator());
            menu.Items.Add(clear);
            menu.Items.Add(clearAll);
            menu.Opened += (_, _) =>
            {
                var set = ActiveHexHighlights;
                var selection = HexViewSurface.Selection;
                bool anything = set != null && !selection.IsEmpty;
                highlightMenu.IsEnabled = anything;
                // anything is true only when set is non-null, so the null-forgiving operator
                // holds.
                clear.IsEnabled = anything && set!.ContainsAny(selection.Start, selection.Length);
                clearAll.IsEnabled = set != null && set.Count > 0;
            };
            HexViewSurface.ContextMenu = menu;
        }

        /// <summary>
        /// The highlight set of the hex tab that owns the source - which may
        /// not be the active tab, because the source follows an external
        /// highlight to its own tab.
        /// </summary>
        private HexHighlightSet? ActiveHexHighlights =>
            _hexViewerSource != null ? _hexViewerTab?.HexHighlights : null;

        private void HexHighlightSelection(System.Windows.Media.Color color)
        {
            var selection = HexViewSurface.Selection;
            var set = ActiveHexHighlights;
            if (set == null || selection.IsEmpty)
                return;
            set.Add(selection.Start, selection.Length, color);
            HexViewSurface.Invalidate();
        }

        private void HexClearHighlightAtSelection()
        {
            var selection = HexViewSurface.Selection;
            var set = ActiveHexHighlights;
            if (set == null || selection.IsEmpty)
                return;
            // Subtract reports whether anything was removed. The view is redrawn only then.
            if (set.Subtract(selection.Start, selection.Length))
                HexViewSurface.Invalidate();
        }

        private void HexClearHighlights()
        {
            var set = ActiveHexHighlights;
            if (set == null || set.Count == 0)
                return;
            set.Clear();
            HexViewSurface.Invalidate();
        }

        // ----- open and sync --------------------------------------

        private void OpenHexViewTab(string filePath, bool recordAsRecent)
        {
            var info = HexViewerFileInfo.TryRead(filePath);
            if (info == null)
            {
                AppLog.Logger.Error("File", $"Could not open '{filePath}': the file does not exist or cannot be read.");
                RtlMessageBox.Show(
                    "Could not open file:\n'" + filePath + "' does not exist or cannot be read.",
                    "Open Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            var normalizedPath = RtlProjectFilePolicy.NormalizePath(filePath);
            var tab = new EditorTab
            {
                Kind = EditorTabKind.Hex,
                FilePath = normalizedPath,
                LastKnownWriteTimeUtc = info.LastModifiedLocal.ToUniversalTime(),
                BinaryInfo = info,
                HexDocument = new HexEditDocument
                {
                    // Whether this file can ever be written is a fact about
                    // the open, not a save-time surprise.
                    SystemReadOnlyReason = HexWriteAccess.Probe(normalizedPath),
                },
                // The alarm is armed from the disk, both at open and after
                // every successful save.
                DiskBaseline = DocumentDiskBaseline.Capture(normalizedPath),
            };

            AddTab(tab);
            SwitchToTab(tab);
            // The watch uses the path as given, while the tab stores the normalized path.
            _fileWatchManager.WatchFile(filePath);

            if (recordAsRecent)
            {
                SettingsService.AddRecentFile(_appSettings, filePath);
                // Keyboard focus goes to the file's surface once the window
                // has settled, if the tab is still the active one.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The callback runs later at Loaded priority, so the tab may no longer be
                    // active or the surface may be hidden by then.
                    if (ReferenceEquals(tab, _activeTab) && IsHexSurfaceInEditor && HexViewSurface.IsVisible)
                        HexViewSurface.Focus();
                }), System.Windows.Threading.DispatcherPriority.Loaded);
                // Explicit user open: the summary panel is part of the job, so
                // it comes up.
                ShowHexViewerPanel(moveFocus: false);
            }
        }

        private void ShowHexViewFor(EditorTab tab)
        {
            HexViewerPage.Visibility = tab != null && tab.IsHexView ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ReloadHexViewTab(EditorTab tab)
        {
            if (tab == null || !tab.IsHexView || tab.FilePath == null)
                return;

            var filePath = tab.FilePath;
            try
            {
                var info = new FileInfo(filePath);
                tab.BinaryInfo = HexViewerFileInfo.TryRead(filePath);
                tab.LastKnownWriteTimeUtc = info.LastWriteTimeUtc;
                tab.IsExternallyModified = false;
                if (info.Exists)
                {
                    // The buffer is armed from the disk again. With no unsaved
                    // edits undo is cut off, so an undo step never restores
                    // bytes from a different disk version than the one shown.
                    tab.IsMissingOnDisk = false;
                    tab.RenamedToPath = null;
                    tab.DiskBaseline = DocumentDiskBaseline.Capture(filePath);
                    // Only a document without unsaved edits loses its history. Pending edits keep
                    // their undo steps.
                    if (tab.HexDocument is { IsModified: false } reloadedDocument)
                    {
                        reloadedDocument.History.Clear();
                        reloadedDocument.SystemReadOnlyReason = HexWriteAccess.Probe(filePath);
                    }
                    // The stamp just read becomes the known state, so the watcher does not raise
                    // this same version again.
                    _fileWatchManager.NotifySelfWrite(filePath, info.LastWriteTimeUtc, info.Length);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                AppLog.Logger.Warning("File", $"Could not re-read '{filePath}' for the binary tab.", ex);
            }

            // The source drops its cached pages and re-probes the length even
            // when the file could not be re-read: a file shrunk to nothing
            // must blank the view, not keep the cache it had before.
            NotifyHexViewerFileChanged(filePath);
            if (ReferenceEquals(tab, _activeTab))
            {
                UpdateFileMissingBar();
                UpdateStatusBar();
            }
        }

        // ----- docked view ----------------------------------------

        internal void InitHexViewerPanel()
        {
            HexViewSurface.SelectionChanged += (_, _) =>
            {
                RefreshHexViewerSelectionDetails();
                // Remember the view for the next tab switch.
                var selectionTab = _hexViewerTab;
                if (selectionTab != null)
                    selectionTab.HexViewState = new HexViewState(HexViewSurface.TopOffset, HexViewSurface.Selection);
            };
            HexViewSurface.ByteEditRequested += HexViewSurface_ByteEditRequested;
            InitHexHighlightMenu();

            ShowHexViewerMessage(HexViewerNoFileText);
        }

        /// <summary>True while the hosted surface is the editor page's own page.</summary>
        private bool IsHexSurfaceInEditor => HexViewSurface.Parent == HexViewerPage;

        private void HostHexSurface(Panel host)
        {
            if (HexViewSurface.Parent == host)
                return;

            (HexViewSurface.Parent as Panel)?.Children.Remove(HexViewSurface);
            host.Children.Add(HexViewSurface);
        }

        private UIElement? HexViewerFocusTarget()
        {
            // The surface takes focus while it is shown in the panel;
            // otherwise the search box does, when the tools are up.
            if (!IsHexSurfaceInEditor && HexViewSurface.Visibility == Visibility.Visible)
                return HexViewSurface;
            return HexViewerTools.Visibility == Visibility.Visible ? HexViewerSearchBox : null;
        }

        internal bool IsHexViewerPanelVisible()
        {
            return _rightPanelOpen && _activePanelName == "HexViewer";
        }

        internal bool IsFsmPanelVisible()
        {
            return _rightPanelOpen && _activePanelName == "Fsm";
        }

        private void ShowHexViewerPanel(bool moveFocus)
        {
            if (!_rightPanelOpen || _activePanelName != "HexViewer")
            {
                SetPanelButtonActive(PanelBtnHexViewer);
                OpenRightPanel("HexViewer", moveFocus);
            }
            else if (moveFocus)
                FocusRightPanel("HexViewer");
        }

        private void PanelBtnHexViewer_Click(object sender, RoutedEventArgs e)
        {
            HandlePanelButtonClick(PanelBtnHexViewer, "HexViewer");
        }

        internal void OnHexViewerTabChanged()
        {
            RefreshHexViewerView();
        }

        internal void RefreshHexViewerView()
        {
            // The panel is only the place the summary shows, never the access
            // path: an editor tab renders the surface whether or not its
            // panel is open.
            var tab = _activeTab;
            bool isEditorTab = tab is { IsHexView: true, FilePath: not null };
            bool isRawFile = tab != null && !isEditorTab &&
                             HexViewerDocumentPolicy.CanView(tab.IsHexView, tab.FilePath);
            bool panelShowing = IsHexViewerPanelVisible();

            // A raw file is shown only while the panel is open. A hex tab is shown regardless.
            if (tab == null || !(isEditorTab || isRawFile) || (isRawFile && !panelShowing))
            {
                ReleaseHexViewerSource();
                ShowHexViewerMessage(HexViewerNoFileText);
                return;
            }

            string filePath = tab.FilePath!;

            // A hex tab shows the editor page, so the surface moves THERE -
            // the same source, the same tab state.
            HostHexSurface(isEditorTab ? HexViewerPage : HexViewerRawHost);

            bool sourceChanged = !ReferenceEquals(_hexViewerTab, tab) ||
                                 _hexViewerSource == null ||
                                 !RtlProjectFilePolicy.AreSameFile(_hexViewerSource.Path, filePath);
            if (sourceChanged)
            {
                // Stored before _hexViewerTab changes, so the scroll and selection go to the tab
                // being left.
                RememberHexViewState();
                // A running find or checksum scanned the previous file.
                CancelHexSearch(clearStatus: true);
                CancelHexChecksum();
                _hexViewerTab = tab;
                _hexViewerSource = new BinaryFileByteSource(filePath);
                // The source is the overlay's raw side: every rendering of
                // this document reads one and the same overlay.
                _hexViewerLogical = new HexEditedByteSource(
                    _hexViewerSource,
                    tab.HexDocument?.Patches ?? new HexPatchStore());

                // The surface restores the tab's scroll and selection.
                var state = tab.HexViewState;
                HexViewSurface.SetSource(_hexViewerLogical, state.TopOffset, state.Selection, tab.DisplayName);
                // Highlights live on the tab; the surface only ever holds the
                // view of the tab it is showing, so a tab switch cannot paint
                // somebody else's regions.
                HexViewSurface.SetHighlights(tab.HexHighlights);
            }

            ShowHexViewerFile(filePath);
        }

        internal void NotifyHexViewerFileChanged(string path)
        {
            if (path == null || _hexViewerSource == null ||
                !RtlProjectFilePolicy.AreSameFile(_hexViewerSource.Path, path))
                return;

            // Read before the cancel, so the status can tell the user that a search was
            // interrupted.
            bool wasSearching = _hexSearchCts != null;
            CancelHexSearch(clearStatus: false);
            if (wasSearching)
                SetHexToolStatus("The file changed - search again.");
            CancelHexChecksum();

            // Drop the cached pages and rebuild the view from the file.
            _hexViewerSource.Refresh();
            HexViewSurface.NotifySourceChanged();
            ShowHexViewerFile(_hexViewerSource.Path);
        }

        private void ShowHexViewerFile(string path)
        {
            _hexViewerInfo = HexViewerFileInfo.TryRead(path);
            if (_hexViewerInfo == null)
            {
                ShowHexViewerMessage(HexViewerUnreadableText);
                return;
            }

            var info = _hexViewerInfo;
            PresentHexSurface(info);

            // Everything below the surface itself is this panel's business:
            // summary text and the detail boxes.
            if (!IsHexViewerPanelVisible())
                return;

            HexViewerFileName.Text = info.Name;
            HexViewerFilePath.Text = info.FullPath;
            HexViewerFilePath.ToolTip = info.FullPath;
            HexViewerFileFacts.Text = info.SizeText + " - modified " + info.ModifiedText;
            HexViewerFileFacts.ToolTip = info.ExactSizeText;
            RefreshHexViewerSelectionDetails();
            RefreshHexViewerChecksums();

            HexViewerInfo.Visibility = Visibility.Visible;
            HexViewerTools.Visibility = Visibility.Visible;
            // An empty raw file keeps the empty-file text. The editor page and a non-empty file
            // hide it.
            if (IsHexSurfaceInEditor || info.Length > 0)
                HexViewerEmptyText.Visibility = Visibility.Collapsed;
        }
    }
}
