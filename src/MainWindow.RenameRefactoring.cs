/*
 * Runs document crash recovery, relocates stale reference hits, and drives local symbol rename
 * from the main window. At startup, recovery limits and the crash-capture hook are installed
 * first, and then any crash snapshots are offered in a dialog; restoring one chooses a target tab
 * from the file's view kind, unsaved edits and disk status. Rename resolves the symbol at an
 * offset and may run a syntax or project check first. After each await it compares the tab's
 * DocumentChangeCounter with the revision it captured before going on. File contents are captured
 * on the GUI thread, then loaded and planned on a worker under a CancellationTokenSource held in
 * _renamePlanCts, and a confirmed plan is recorded in the rename journal and applied through
 * RenameTransaction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TalnoLor.Analysis;
using TalnoLor.ConsoleModel;
using TalnoLor.Editor;
using TalnoLor.Files;
using TalnoLor.HdlEngine.SymbolInfo;
using TalnoLor.Inspector;
using TalnoLor.Logging;
using TalnoLor.Recovery;
using TalnoLor.Refactoring;
using TalnoLor.SettingsModel;

namespace TalnoLor
{
    /// <summary>Crash recovery at startup and restore, relocation of
    /// reference hits, and local rename: the refactoring environment, the
    /// entry points, and applying a confirmed plan. The planning lives in
    /// <see cref="RenameSymbolPlanner"/> and <see cref="RenameTransaction"/>;
    /// the dialog in <see cref="RenameSymbolWindow"/>.</summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Limits, the eligibility handler and the crash-capture hook are set up before the enabled
        /// check, so they are in place even when recovery is off; only StartSession and the
        /// snapshot scan depend on the setting.
        /// </summary>
        private void InitializeDocumentRecovery()
        {
            ApplyRecoverySettings();
            _recoveryService.SnapshotEligibilityChanged += OnSnapshotEligibilityChanged;
            // The installed callback captures every document through the recovery service, bounded
            // by CrashRecoveryCapture.SweepBudget.
            CrashRecoveryCapture.Install(() => _recoveryService.CaptureAllForCrash(CrashRecoveryCapture.SweepBudget));
            if (!_appSettings.RecoveryEnabled)
            {
                AddConsoleMessage("Crash recovery is turned off in Settings. Unsaved changes will not be recoverable " +
                                  "if RTLStation stops unexpectedly. Snapshots captured earlier are kept.",
                    ConsoleMessageType.Warning, ConsoleSource.Recovery, ConsoleCategory.Recovery, null, null);
                // Returning here skips StartSession and LoadRecoverableDocuments, so snapshots
                // already on disk are neither scanned nor offered.
                return;
            }
            _recoveryService.StartSession();
            // The service reports an unusable recovery folder after StartSession, so the scan
            // below is skipped and the user is warned in both the console and the toolbar.
            if (_recoveryService.IsRecoveryUnavailable)
            {
                AddConsoleMessage("RTLStation could not access its recovery folder. Automatic crash recovery is " +
                                  "unavailable for this session, but editing and saving are unaffected.",
                    ConsoleMessageType.Warning, ConsoleSource.Recovery, ConsoleCategory.Recovery, null, null);
                ShowToolbarStatus("Crash recovery is unavailable this session - see the Console for details.",
                    StatusWarningBrush(), seconds: 8);
                return;
            }
            var entries = _recoveryService.LoadRecoverableDocuments();
            // Only crash candidates and corrupt entries reach the dialog; clean-session leftovers
            // and ambiguous entries are only counted for the log line below.
            var candidates = entries
                .Where(entry => entry.Disposition is RecoveryDisposition.CrashCandidate or RecoveryDisposition.Corrupt)
                .ToList();
            var leftovers = entries.Count(e => e.Disposition == RecoveryDisposition.CleanSessionLeftover);
            var ambiguous = entries.Count(e => e.Disposition == RecoveryDisposition.Ambiguous);
            // The log line is written only when the scan found something besides crash candidates,
            // for example 0 candidates, 2 leftovers and 1 ambiguous entry.
            if (leftovers > 0 || ambiguous > 0)
            {
                AppLog.Logger.Information("Recovery",
                    $"Recovery scan: {candidates.Count} crash candidate(s), {leftovers} clean-session " +
                    $"leftover(s) eligible for cleanup, {ambiguous} unclassifiable entr(y/ies) preserved.");
            }
            // With no candidates no dialog opens, even if leftovers or ambiguous entries were
            // counted.
            if (candidates.Count == 0)
            {
                return;
            }
            var dialog = new RecoveryDialog(candidates, this, _recoveryService, RecoveryFolderPath);
            dialog.ShowDialog();
            // Outcome holds the number of entries restored and discarded in the dialog; closing it
            // without acting on any entry gives (0, 0) and no announcement.
            var (restored, discarded) = dialog.Outcome;
            if (restored > 0 || discarded > 0)
            {
                AnnounceRecoveryComplete(restored, discarded);
            }
        }

        internal void ApplyRecoverySettings()
        {
            _recoveryService.ApplyLimits(RecoverySettingsMapper.ToLimits(_appSettings));
        }

        /// <summary>
        /// The handler hands the update to the dispatcher with BeginInvoke, so
        /// ApplyRecoveryEligibility runs later on the window's thread and never on the raising
        /// thread.
        /// </summary>
        private void OnSnapshotEligibilityChanged(Guid documentId, bool skipped, long sizeBytes, long limitBytes)
        {
            Dispatcher.BeginInvoke(new Action(() => ApplyRecoveryEligibility(documentId, skipped)));
        }

        /// <summary>
        /// Unknown document ids, such as a tab already closed, are ignored. The warning appears at
        /// most once per tab because RecoveryNoticeShown is set here and never cleared, even when
        /// the tab later becomes eligible and then too large again.
        /// </summary>
        private void ApplyRecoveryEligibility(Guid documentId, bool unavailable)
        {
            var tab = _openTabs.FirstOrDefault(t => t.DocumentId == documentId);
            if (tab == null)
            {
                return;
            }
            // The flag is compared before it is overwritten; changed gates both the status bar
            // refresh and the log line below.
            var changed = tab.RecoverySnapshotUnavailable != unavailable;
            tab.RecoverySnapshotUnavailable = unavailable;
            if (unavailable && !tab.RecoveryNoticeShown)
            {
                tab.RecoveryNoticeShown = true;
                var message = "'" + tab.DisplayName + "' exceeds the recovery snapshot size limit, so crash " +
                              "recovery is unavailable for it until it shrinks. Saving the file normally is unaffected.";
                AddConsoleMessage(message, ConsoleMessageType.Warning, ConsoleSource.Recovery,
                    ConsoleCategory.Recovery, null, null);
                ShowToolbarStatus("No crash recovery for '" + tab.DisplayName + "' - file too large. See the Console.",
                    StatusWarningBrush(), seconds: 8);
            }
            // Only the active tab's state is shown in the status bar, so a change on a background
            // tab needs no refresh.
            if (changed && ReferenceEquals(tab, _activeTab))
            {
                UpdateStatusBar();
            }
            // Becoming eligible again is only logged, with no console message or toast, unlike the
            // transition to unavailable.
            if (changed && !unavailable)
            {
                AppLog.Logger.Information("Recovery",
                    $"Document '{documentId}' is eligible for recovery snapshots again.");
            }
        }

        /// <summary>
        /// Compares the file's size on disk with the service's MaxSnapshotBytes and calls
        /// ApplyRecoveryEligibility only when the result differs from the tab's flag. For example,
        /// with a 10 MB limit a 12 MB file sets the flag and shows the notice once. Any exception,
        /// such as a missing file, leaves the flag as it was.
        /// </summary>
        internal void EvaluateRecoveryEligibilityFromDisk(EditorTab tab, string path)
        {
            try
            {
                var tooLarge = new FileInfo(path).Length > _recoveryService.Limits.MaxSnapshotBytes;
                if (tooLarge != tab.RecoverySnapshotUnavailable)
                {
                    ApplyRecoveryEligibility(tab.DocumentId, tooLarge);
                }
            }
            catch
            {
            }
        }

        private static string RecoveryFolderPath => DocumentRecoveryService.DefaultRecoveryRoot;

        /// <summary>
        /// Returns true only when the recovered text reached a tab. It returns false for an entry
        /// that is not Valid or has no metadata, for unreadable content, for a declined prompt, and
        /// when the reopened file cannot be found among the tabs; none of these marks the entry
        /// restored.
        /// </summary>
        internal bool RestoreRecoveryEntry(RecoveryEntry entry)
        {
            if (entry.Classification != RecoveryEntryClassification.Valid || entry.Metadata == null)
            {
                return false;
            }
            string recoveredText;
            EditorTab restoredTab;
            try
            {
                // The read is capped at 16L * 1024 * 1024 = 16,777,216 bytes. A failure here shows
                // the error and returns before any tab is created or changed.
                recoveredText = BoundedTextFileReader.ReadAllText(entry.ContentPath, 16L * 1024 * 1024, null);
            }
            catch (Exception ex)
            {
                RtlMessageBox.Show(this, "Could not read recovered content:\n" + ex.Message, "Restore Recovery",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            var metadata = entry.Metadata;
            // Untitled snapshots, or ones without an original path, go to a fresh untitled tab
            // without the console note, because there is no path to cite.
            if (metadata.IsUntitled || metadata.OriginalPath == null)
            {
                restoredTab = CreateRestoredUntitledTab(recoveredText, null);
            }
            else
            {
                // The open tab is found by a case-insensitive comparison of the stored path with
                // the original path.
                var openTab = _openTabs.Find(t => t.FilePath != null &&
                    string.Equals(t.FilePath, metadata.OriginalPath, StringComparison.OrdinalIgnoreCase));
                // An open tab decides hex by its own view. Otherwise the file must exist and be
                // routed to the hex view; for example, an unopened file that no longer exists
                // counts as text.
                var opensAsHex = openTab != null
                    ? openTab.IsHexView
                    : File.Exists(metadata.OriginalPath) &&
                      DocumentOpenRouting.Resolve(metadata.OriginalPath) == DocumentViewKind.Hex;
                if (opensAsHex)
                {
                    // A hex document cannot take recovered text, so the text goes into a new
                    // untitled tab, and the note names the original path.
                    restoredTab = CreateRestoredUntitledTab(recoveredText, metadata.OriginalPath);
                }
                else if (openTab != null && openTab.HasUnsavedChanges)
                {
                    // The open tab has unsaved edits of its own; writing the snapshot into a
                    // separate untitled tab keeps those edits intact.
                    restoredTab = CreateRestoredUntitledTab(recoveredText, metadata.OriginalPath);
                }
                else if (openTab != null)
                {
                    // A clean open tab is overwritten only after confirmation; answering No
                    // returns false before MarkRestored, so the entry can be restored later.
                    if (RtlMessageBox.Show(this, "Apply the recovered content to the currently open '" +
                            openTab.DisplayName + "'?\n\nThis marks the tab as having unsaved changes. The file " +
                            "on disk is not modified until you save.", "Restore Recovery",
                            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        return false;
                    }
                    ApplyRecoveredTextToTab(openTab, recoveredText);
                    restoredTab = openTab;
                }
                else if (entry.OriginalStatus == OriginalFileStatus.Unchanged && File.Exists(metadata.OriginalPath))
                {
                    // The file is not open, exists, and its status is Unchanged, so it is opened
                    // in a tab and then located again by path. If opening did not produce a
                    // matching tab, restore returns false.
                    OpenOrSwitchTab(metadata.OriginalPath, true);
                    var openedTab = _openTabs.Find(t => t.FilePath != null &&
                        string.Equals(t.FilePath, metadata.OriginalPath, StringComparison.OrdinalIgnoreCase));
                    if (openedTab == null)
                    {
                        return false;
                    }
                    ApplyRecoveredTextToTab(openedTab, recoveredText);
                    restoredTab = openedTab;
                }
                else
                {
                    // Remaining cases, such as a missing original file or an OriginalStatus other
                    // than Unchanged, land in an untitled tab so the disk file and the snapshot
                    // stay separate.
                    restoredTab = CreateRestoredUntitledTab(recoveredText, metadata.OriginalPath);
                }
            }
            // Each successful branch reaches these steps. The entry is marked restored and linked
            // to the tab, and then the service is told the tab is dirty and holds its current text
            // before CaptureNow takes an immediate snapshot under the tab's own document id.
            _recoveryService.MarkRestored(entry.MetaPath);
            restoredTab.RecoveredFromMetaPath = entry.MetaPath;
            // The untitled flag is derived from the tab itself, so a snapshot restored into an
            // untitled tab is reported as untitled even when its original had a path.
            _recoveryService.NotifyDirty(restoredTab.DocumentId, restoredTab.FilePath, restoredTab.DisplayName,
                restoredTab.FilePath == null, CaptureTextForRecovery(restoredTab));
            _recoveryService.CaptureNow(restoredTab.DocumentId);
            _recoveryService.Retain(restoredTab.DocumentId);
            return true;
        }

        /// <summary>
        /// This relies on OpenNewUntitledTab leaving the new tab as _activeTab, which is read
        /// immediately afterwards.
        /// </summary>
        private EditorTab CreateRestoredUntitledTab(string recoveredText, string? originalPathNote)
        {
            OpenNewUntitledTab();
            var tab = _activeTab;
            ApplyRecoveredTextToTab(tab, recoveredText);
            if (originalPathNote != null)
            {
                AddConsoleMessage("Restored recovered content from '" + originalPathNote + "' into a new untitled " +
                                  "tab. The original file was not modified.",
                    ConsoleMessageType.Info, ConsoleSource.Recovery, ConsoleCategory.Recovery, null, null);
            }
            return tab;
        }

        /// <summary>
        /// The recovered text becomes the document's baseline, but HasUnsavedChanges is forced to
        /// true so closing or saving still treats it as unsaved work.
        /// </summary>
        private void ApplyRecoveredTextToTab(EditorTab tab, string recoveredText)
        {
            ReplaceDocumentAsNewBaseline(tab, recoveredText);
            tab.HasUnsavedChanges = true;
            // Editor shows only the active tab, so the caret is reset only when the target tab is
            // active.
            if (ReferenceEquals(tab, _activeTab))
            {
                this.Editor.CaretOffset = 0;
            }
            RefreshTabHeader(tab);
            UpdateTitle();
            UpdateStatusBar();
        }

        /// <summary>
        /// Maps a reference hit from an earlier search onto the current text of an open tab,
        /// updating the caller's link through ref. A file that is not open as text returns true
        /// with the link unchanged. The relocator is told whether the document is still at its
        /// analyzed revision and is given both diagnostic baselines.
        /// </summary>
        private bool TryRelocateReference(InspectorReferenceRow reference, ref InspectorSourceLink link)
        {
            var targetPath = link.FilePath;
            var tab = _openTabs.FirstOrDefault(t => t.IsTextDocument && t.FilePath is { } path &&
                                                    RtlProjectFilePolicy.AreSameFile(path, targetPath));
            if (tab == null)
            {
                return true;
            }
            var relocation = ReferenceLocationRelocator.Locate(tab.Document,
                tab.DocumentChangeCounter == tab.AnalyzedChangeCounter,
                new DiagnosticBaseline[] { tab.ActiveFileBaseline, tab.ProjectBaseline },
                link.Line, link.Column, reference.SymbolName);
            switch (relocation.Outcome)
            {
                case ReferenceRelocationOutcome.Unchanged:
                    return true;
                case ReferenceRelocationOutcome.Relocated:
                    // Only a line shift is announced; a column-only move updates the link
                    // silently.
                    if (relocation.Line != link.Line)
                    {
                        ShowToolbarStatus($"Line {link.Line} is now line {relocation.Line} in {link.FileName}; the reference " +
                                          "list is from the earlier analysis. Run Find All References to refresh it.",
                            seconds: 3.5);
                    }
                    // The with expression builds an updated copy, and assigning it to the ref
                    // parameter hands the new position back to the caller.
                    link = link with { Line = relocation.Line, Column = relocation.Column };
                    return true;
                // Any outcome other than Unchanged or Relocated refuses navigation and returns
                // false.
                default:
                    ShowToolbarStatus($"The text at {link.FileName} line {link.Line} changed since the search, so this " +
                                      "reference cannot be located. Run Find All References again.", seconds: 3.5);
                    return false;
            }
        }

        /// <summary>
        /// Created on first use and cached in _renameEnvironment; ApplyRenamePlan passes this same
        /// instance to every RenameTransaction.Apply call.
        /// </summary>
        private MainWindow.RenameEnvironment RenameEnv => _renameEnvironment ??= new MainWindow.RenameEnvironment(this);

        /// <summary>
        /// The keyboard command renames at the caret and the context menu at the offset where the
        /// menu was opened; both discard the returned task.
        /// </summary>
        internal void RenameSymbolCommand() => _ = this.RenameSymbolAtAsync(this.Editor.CaretOffset);
        private void RenameSymbol_Click(object sender, RoutedEventArgs e) => _ = this.RenameSymbolAtAsync(_contextMenuOffset);

        /// <summary>
        /// When the context menu position resolves to no symbol, the check falls back to whether
        /// references can be found for the token text; otherwise the planner decides by the
        /// resolved symbol.
        /// </summary>
        private bool CanRenameContextMenuSymbol(string symbol)
        {
            var resolved = ContextMenuSymbolInfo();
            return resolved == null
                ? this.CanFindReferencesForToken(symbol)
                : RenameSymbolPlanner.IsSupported(resolved);
        }

        /// <summary>
        /// Resolve the symbol at the position, refuse unsupported or
        /// ambiguous symbols, collect its references and plan the rename on
        /// a worker thread, and apply the plan only after the dialog
        /// confirms it. A file in the project needs a current project
        /// analysis first.
        /// </summary>
        internal async Task RenameSymbolAtAsync(int offset)
        {
            var tab = _activeTab;
            if (tab is not { IsTextDocument: true })
            {
                return;
            }
            if (!EditorLanguageResolver.SupportsHdlStructure(this.ActiveEditorLanguage))
            {
                ShowToolbarStatus("This file type has no HDL symbols to rename.", seconds: 3.5);
                return;
            }
            if (SymbolTokenAt(tab, offset) is not { } token)
            {
                ShowToolbarStatus("Place the cursor on a name to rename it.", seconds: 3.5);
                return;
            }
            // This revision is the reference point: every await below is followed by a check that
            // the tab's change counter still equals it.
            var revision = tab.DocumentChangeCounter;
            var resolution = ResolveSymbol(tab, BuildSymbolRequest(tab, token),
                CaptureElaborationContext(), CancellationToken.None);
            // Unavailable means no analysis can answer yet, so a syntax check runs first. The
            // position is then re-validated, and the refreshed token is used to resolve again.
            if (resolution.Outcome == HdlSymbolInfoOutcome.Unavailable)
            {
                ShowToolbarStatus($"Checking {tab.DisplayName} before renaming '{token.Text}'...",
                    seconds: 3.5);
                await RunSyntaxCheckAsync(tab);
                if (!StillAtTheSamePlace(tab, revision, offset, token.Text, out token))
                {
                    return;
                }
                resolution = ResolveSymbol(tab, BuildSymbolRequest(tab, token),
                    CaptureElaborationContext(), CancellationToken.None);
            }
            // Ambiguity is tested after the optional second resolution, so a symbol that became
            // unambiguous after the syntax check passes.
            if (resolution.Outcome == HdlSymbolInfoOutcome.Ambiguous)
            {
                ShowToolbarStatus("Several declarations bind here. Choose one with Go to Declaration " +
                                  "first, then rename it at its declaration.", seconds: 3.5);
                return;
            }
            // The pattern binds symbol only when the outcome is Resolved and a symbol is present;
            // every other outcome ends here with the resolver's explanation or a generic message.
            if (resolution is not { Outcome: HdlSymbolInfoOutcome.Resolved, Symbol: { } symbol })
            {
                ShowToolbarStatus(resolution.Explanation ?? RenameText.Unresolved(token.Text),
                    seconds: 3.5);
                return;
            }
            var unsupported = RenameSymbolPlanner.UnsupportedReason(symbol);
            if (unsupported != null)
            {
                ShowToolbarStatus(unsupported, seconds: 3.5);
                return;
            }

            var path = tab.FilePath;
            // A file counts as in the project only when it has a non-empty path, a project is
            // open, and the file belongs to it; untitled tabs always get a single-file rename.
            var inProject = path is { Length: > 0 } && this.ProjectService.IsProjectOpen && this.IsFileInProject(path);
            RtlProjectModuleIndex? moduleIndex = null;
            if (inProject)
            {
                // After the project check the method re-validates the position and the analysis
                // currency, and then resolves again, because the refreshed project analysis may
                // bind the name differently.
                if (!this.IsProjectAnalysisCurrentForRename())
                {
                    ShowToolbarStatus($"Checking the project before renaming '{symbol.Name}'...", seconds: 3.5);
                    await this.RunProjectCheck(trigger: AnalysisTrigger.Automatic);
                    if (!StillAtTheSamePlace(tab, revision, offset, token.Text, out token))
                    {
                        return;
                    }
                    if (!this.IsProjectAnalysisCurrentForRename())
                    {
                        ShowToolbarStatus(
                            "Rename Symbol needs a current project analysis. Run Check Project (Shift+F7) and " +
                            "try again.", seconds: 3.5);
                        return;
                    }
                    resolution = ResolveSymbol(tab, BuildSymbolRequest(tab, token),
                        CaptureElaborationContext(), CancellationToken.None);
                    if (resolution is not { Outcome: HdlSymbolInfoOutcome.Resolved, Symbol: { } resolved })
                    {
                        ShowToolbarStatus(resolution.Explanation ??
                            "The document changed while it was being checked - run Rename Symbol again.",
                            seconds: 3.5);
                        return;
                    }
                    symbol = resolved;
                }
                // The module index is used only for project files; a single-file rename passes
                // null to capture, loading, reference search and planning.
                moduleIndex = this.CurrentHierarchy.ModuleIndex;
            }
            var index = tab.SymbolIndex;
            // The references come from the tab's own symbol index, which must have been built for
            // the current revision, or the offsets would not match the text.
            if (index == null || index.DocumentRevision != tab.DocumentChangeCounter)
            {
                ShowToolbarStatus("The document changed while it was being checked - run Rename Symbol again.",
                    seconds: 3.5);
                return;
            }

            // Capture runs on the GUI thread because it reads Editor.Text and tab state; the
            // worker below sees only the captured copies.
            var captured = this.CaptureRenameSources(tab, moduleIndex, inProject);
            // Starting a new plan cancels any plan still running, so only the latest request can
            // reach the dialog.
            _renamePlanCts?.Cancel();
            var cts = _renamePlanCts = new CancellationTokenSource();
            var ct = cts.Token;
            // The project id and revision are taken before the worker starts; the revision is
            // compared again after it finishes.
            var projectId = this.CurrentProjectId;
            var projectRevision = this.CurrentProjectRevision;
            ShowToolbarStatus($"Preparing to rename '{symbol.Name}'...", seconds: 3.5);
            RenameAnalysis analysis;
            try
            {
                // The token both cancels the task before it starts and is checked inside each
                // stage. The stages run in order: load documents, widen the tab index's references
                // to the project, then analyse the rename.
                analysis = await Task.Run(() =>
                {
                    var documents = LoadRenameDocuments(captured.Sources, moduleIndex, ct);
                    var references = ProjectReferenceSearch.Find(symbol,
                        InspectorReferenceBuilder.Build(symbol, index.GetReferences(symbol.SymbolKey)),
                        moduleIndex, ct);
                    return RenameSymbolPlanner.Analyse(symbol, references, moduleIndex, documents,
                        captured.Scope, projectId, projectRevision, ct);
                }, ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation means a newer rename replaced this one, so it ends silently.
                return;
            }
            finally
            {
                // The field is cleared only if it still holds this source, so a newer rename's
                // source is not dropped.
                if (ReferenceEquals(_renamePlanCts, cts))
                {
                    _renamePlanCts = null;
                }
            }
            // Switching tabs, editing, or a project revision change during planning makes the
            // plan's positions stale, so it is thrown away.
            if (!ReferenceEquals(tab, _activeTab) || tab.DocumentChangeCounter != revision ||
                this.CurrentProjectRevision != projectRevision)
            {
                ShowToolbarStatus("The document changed while it was being checked - run Rename Symbol again.", seconds: 3.5);
                return;
            }
            // The dialog opens even for a blocked analysis, so the reasons can be listed.
            ShowToolbarStatus(analysis.IsBlocked
                ? $"'{symbol.Name}' cannot be renamed safely - see the reasons listed."
                : $"Review the rename of '{symbol.Name}'.", seconds: 3.5);
            var dialog = new RenameSymbolWindow(analysis) { Owner = this };
            var accepted = dialog.ShowDialog();
            // A navigation request from the dialog ends the command without applying anything;
            // NavigateTo is checked before NavigateToBlocker.
            if (dialog.NavigateTo != null)
            {
                this.NavigateToSource(new SourceNavigationRequest
                {
                    FilePath = dialog.NavigateTo.FilePath,
                    Line = dialog.NavigateTo.Line,
                    Column = dialog.NavigateTo.Column,
                    Length = dialog.NavigateTo.Length,
                    SymbolName = analysis.Target.Name,
                    TargetKind = SourceNavigationTargetKind.Reference,
                });
                return;
            }
            if (dialog.NavigateToBlocker is { } blocker)
            {
                this.NavigateToSource(new SourceNavigationRequest
                {
                    FilePath = blocker.FilePath,
                    Line = blocker.Line,
                    Column = blocker.Column,
                });
                return;
            }
            // Only an accepted dialog that also produced a plan applies it; closing it, or
            // accepting without a plan, changes nothing.
            if (accepted != true || dialog.ConfirmedPlan is not { } plan)
            {
                ShowToolbarStatus("Rename cancelled. Nothing was changed.", seconds: 3.5);
                return;
            }
            ApplyRenamePlan(plan);
        }

        /// <summary>Whether the tab is still active, unchanged since
        /// <paramref name="revision"/>, and still holds the same token at
        /// <paramref name="offset"/>.</summary>
        private bool StillAtTheSamePlace(EditorTab tab, long revision, int offset, string tokenText,
            out SymbolToken token)
        {
            // The token is set to default on every failing path and set to the current token only
            // on success.
            token = default;
            if (!ReferenceEquals(tab, _activeTab) || tab.DocumentChangeCounter != revision)
            {
                ShowToolbarStatus("The document changed while it was being checked - run Rename Symbol again.",
                    seconds: 3.5);
                return false;
            }
            // The comparison is ordinal, so a token whose case changed, such as clk becoming Clk,
            // also aborts.
            if (SymbolTokenAt(tab, offset) is not { } current ||
                !string.Equals(current.Text, tokenText, StringComparison.Ordinal))
            {
                ShowToolbarStatus("The document changed while it was being checked - run Rename Symbol again.",
                    seconds: 3.5);
                return false;
            }
            token = current;
            return true;
        }

        /// <summary>
        /// Returns false while a project refresh is running, when there is no module index or it
        /// lacks symbol indexes, or when the last completed session is missing, was built for
        /// another project revision, or did not end as Completed.
        /// </summary>
        internal bool IsProjectAnalysisCurrentForRename()
        {
            if (ProjectRefreshInProgress)
            {
                return false;
            }
            var hierarchy = CurrentHierarchy;
            var index = hierarchy.ModuleIndex;
            if (index == null || !index.HasSymbolIndexes)
            {
                return false;
            }
            var session = _analysisCoordinator.CompletedProjectSession;
            return session != null && session.ProjectRevision == CurrentProjectRevision &&
                   session.Outcome == AnalysisOutcome.Completed;
        }

        /// <summary>
        /// The rename's file set and scope, captured on the GUI thread:
        /// the project's Verilog and SystemVerilog files and include
        /// fragments outside the excluded scope, plus the active file. An
        /// open file carries its buffer text, encoding, revision and its
        /// index while that index is still current.
        /// </summary>
        private CapturedRenameSources CaptureRenameSources(EditorTab active, RtlProjectModuleIndex? moduleIndex,
            bool inProject)
        {
            // Scope stays SingleFile outside a project. The set ignores case, and entries are
            // normalized before they are added, so one file reached by two spellings is loaded
            // once.
            var scope = RenameScope.SingleFile;
            var candidatePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (inProject && ProjectService.Project is { } project)
            {
                scope = RenameScope.Resolve(this.CurrentHierarchy.Scope, project,
                    this.ProjectService.ProjectDirectory, this.ProjectScopeModuleIndex);
                foreach (var file in project.RtlFiles)
                {
                    string candidate;
                    try
                    {
                        // Project entries that resolve to null or throw while resolving are
                        // skipped, with no message.
                        var resolved = this.ProjectService.ResolveFilePath(file);
                        if (resolved == null)
                        {
                            continue;
                        }
                        candidate = resolved;
                    }
                    catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException)
                    {
                        continue;
                    }
                    // Project files join only when the scope does not exclude them and their
                    // effective language is Verilog or SystemVerilog.
                    if (!scope.Excludes(candidate) &&
                        this.EffectiveHdlLanguage(candidate) is RtlLanguage.Verilog or RtlLanguage.SystemVerilog)
                    {
                        candidatePaths.Add(RtlProjectFilePolicy.NormalizePath(candidate));
                    }
                }
                // Include fragments outside the excluded scope are candidates too.
                if (moduleIndex != null)
                {
                    // Fragments skip the language filter applied to project files; only the scope
                    // exclusion applies to them.
                    foreach (var fragment in moduleIndex.IncludeFragmentPaths)
                    {
                        if (!scope.Excludes(fragment))
                        {
                            candidatePaths.Add(RtlProjectFilePolicy.NormalizePath(fragment));
                        }
                    }
                }
            }
            // The active file is always a candidate, even when the scope excludes it; in a
            // single-file rename it is the only one.
            if (active.FilePath is { Length: > 0 } activePath)
            {
                candidatePaths.Add(RtlProjectFilePolicy.NormalizePath(activePath));
            }

            var sources = new List<CapturedSource>(candidatePaths.Count);
            foreach (var path in candidatePaths)
            {
                var isSystemVerilog = this.EffectiveHdlLanguage(path) == RtlLanguage.SystemVerilog;
                var tab = _openTabs.Find(t => t.IsTextDocument && t.MatchesPath(path));
                if (tab == null)
                {
                    // A file that is not open is read from disk on the worker; revision 0, default
                    // encoding and no index mark it as unbuffered.
                    sources.Add(new CapturedSource(path, isSystemVerilog, BufferText: null,
                        DocumentId: null, Revision: 0, Encoding: SourceTextEncoding.Default,
                        TabIndex: null));
                    continue;
                }
                // The active tab supplies the live editor text, while other open tabs supply their
                // stored Content.
                var text = ReferenceEquals(tab, active) ? this.Editor.Text : tab.Content;
                // A tab's index is reused only when it was built for the tab's current change
                // counter; otherwise the worker may borrow the project's index.
                var reusable = tab.SymbolIndex is { } symbolIndex && symbolIndex.DocumentRevision == tab.DocumentChangeCounter
                    ? symbolIndex
                    : null;
                sources.Add(new CapturedSource(path, isSystemVerilog, text, tab.DocumentId,
                    tab.DocumentChangeCounter, tab.Encoding, reusable));
            }
            return new CapturedRenameSources(sources, scope);
        }

        /// <summary>Worker thread: buffer text as captured, everything
        /// else read from disk with its encoding and a fresh baseline.
        /// Unreadable files are skipped.</summary>
        private static List<RenameSourceDocument> LoadRenameDocuments(
            IReadOnlyList<CapturedSource> sources, RtlProjectModuleIndex? moduleIndex, CancellationToken ct)
        {
            // Documents keep the order of the captured sources, and cancellation is checked before
            // each file.
            var result = new List<RenameSourceDocument>(sources.Count);
            foreach (var source in sources)
            {
                ct.ThrowIfCancellationRequested();
                string text;
                SourceTextEncoding encoding;
                DocumentDiskBaseline? baseline = null;
                // Open tabs keep their captured text and encoding with no disk baseline; only
                // files read from disk get a DocumentDiskBaseline.
                if (source.BufferText is { } buffered)
                {
                    text = buffered;
                    encoding = source.Encoding;
                }
                else
                {
                    try
                    {
                        var load = SourceFileService.Load(source.Path);
                        text = load.Text;
                        encoding = load.Encoding;
                        baseline = DocumentDiskBaseline.Capture(source.Path);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // Files that cannot be read, because of an IO error or denied access, are
                        // left out of the plan; other exceptions propagate out of the worker to
                        // the awaiting rename.
                        continue;
                    }
                }
                // Prefer the tab's own index; otherwise reuse the
                // project's when its analyzed text length matches.
                var index = source.TabIndex;
                // The project index is borrowed only when the analyzed length equals the loaded
                // text length; for example, a file analyzed at 1200 characters that now has 1205
                // gets no index.
                if (index == null && moduleIndex != null &&
                    moduleIndex.TryGetFileSemantics(RtlProjectModuleIndexBuilder.NormalizePath(source.Path),
                        out var fileSemantics) &&
                    fileSemantics.AnalyzedTextLength == text.Length)
                {
                    index = fileSemantics.Index;
                }
                // IsOpenTab is true exactly when the text came from a buffer rather than from
                // disk.
                result.Add(new RenameSourceDocument(source.Path, text, source.IsSystemVerilog,
                    IsOpenTab: source.BufferText != null, source.DocumentId, source.Revision,
                    encoding, baseline, index));
            }
            return result;
        }

        /// <summary>
        /// The plan is recorded in the journal before it is applied, and its ApplyToken is handed
        /// to the transaction. A failed transaction removes the record again; a Failed outcome
        /// shows an error box and any other unsuccessful kind shows a warning.
        /// </summary>
        private void ApplyRenamePlan(RenamePlan plan)
        {
            var entry = _renameJournal.Record(plan);
            var outcome = RenameTransaction.Apply(plan, this.RenameEnv, entry.ApplyToken);
            if (!outcome.Succeeded)
            {
                _renameJournal.Forget(entry);
                RtlMessageBox.Show(this, outcome.Message, "Rename Symbol", MessageBoxButton.OK,
                    outcome.Kind == RenameOutcomeKind.Failed ? MessageBoxImage.Error : MessageBoxImage.Warning,
                    outcome.Kind == RenameOutcomeKind.Failed ? RtlDialogKind.Error : RtlDialogKind.Warning);
                return;
            }
            // Only a successful transaction marks the journal entry Applied, runs the post-rename
            // step, and reports the file and site counts.
            entry.State = RenameHistoryState.Applied;
            this.AfterRenameTransaction(outcome);
            ShowToolbarStatus(RenameText.Applied(plan.OldName, plan.NewName, outcome.FilesChanged.Count,
                plan.SiteCount), seconds: 3.5);
        }
    }
}
