/*
 * Adds a clickable line-marker margin to the editor and keeps it bound to the active tab's marker
 * collection. InitLineMarkerMargin inserts the margin once. SyncLineMarkersForActiveTab attaches
 * the active tab's markers to the shared editor document, hands them to the margin and moves the
 * Changed subscription that drives the previous/next buttons. Markers persist per normalized file
 * path in the app settings: RestoreMarkersForTab relocates a saved record against the tab's text,
 * and CaptureMarkersForTab writes or removes that record. After a power resume, project member
 * files are compared with the workspace cache by size and write time, and any difference calls
 * OnProjectContentChanged on the UI thread.
 */
using System.IO;
using System.Windows;
using TalnoLor.WorkspaceCache;

namespace TalnoLor;

public partial class MainWindow
{
    internal void InitLineMarkerMargin()
    {
        // The margin draws over Editor, and its three events route marker clicks and arrow
        // requests back into this window's toggle and navigation methods.
        _lineMarkerMargin = new LineMarkerMargin(Editor);
        _lineMarkerMargin.MarkerClicked += ToggleLineMarkerCore;
        _lineMarkerMargin.NavigatePreviousRequested += NavigateToPreviousMarker;
        _lineMarkerMargin.NavigateNextRequested += NavigateToNextMarker;

        // Insert after the AvalonEdit LineNumberMargin (or just after the last margin if not found)
        var leftMargins = Editor.TextArea.LeftMargins;
        // A value of -1 means no LineNumberMargin was found, so the margin is appended after the
        // last one; with margins [LineNumberMargin, X] it is inserted at index 1.
        int insertIndex = -1;
        for (int i = 0; i < leftMargins.Count; i++)
        {
            if (leftMargins[i] is ICSharpCode.AvalonEdit.Editing.LineNumberMargin)
            {
                insertIndex = i;
                break;
            }
        }
        int safeInsertIndex = insertIndex >= 0 ? insertIndex + 1 : leftMargins.Count;
        leftMargins.Insert(safeInsertIndex, _lineMarkerMargin);

        // Re-render when document changes
        Editor.TextChanged += (_, _) => _lineMarkerMargin?.InvalidateVisual();
    }

    internal void SyncLineMarkersForActiveTab()
    {
        // Nothing can be synced before InitLineMarkerMargin has created the margin.
        if (_lineMarkerMargin is null) return;
        if (_activeTab is null || !_activeTab.IsTextDocument)
        {
            // With no text tab, the margin shows nothing, the button subscription is dropped and
            // hasMarkers evaluates false, so both buttons are disabled.
            _lineMarkerMargin.SetMarkers(null);
            SubscribeMarkerNav(null);
            UpdateMarkerNavButtons();
            return;
        }
        // The collection is attached to the shared Editor.Document before the margin is given it,
        // because the editor shows only the active tab's document.
        _activeTab.LineMarkers.AttachToDocument(Editor.Document);
        _lineMarkerMargin.SetMarkers(_activeTab.LineMarkers);
        SubscribeMarkerNav(_activeTab.LineMarkers);
        UpdateMarkerNavButtons();
    }

    /// <summary>
    /// Keeps the ◀/▶ enabled state in sync with the active tab's marker set: does not rebuild buttons on every render — only
    /// unsubscribes/re-subscribes when the file changes.
    /// </summary>
    private void SubscribeMarkerNav(EditorLineMarkerCollection? collection)
    {
        // Passing the already subscribed collection is a no-op, so the handler is never added
        // twice to the same collection.
        if (ReferenceEquals(_markerNavSubscribed, collection)) return;
        // The handler is removed from the previous tab's collection, so its later changes no
        // longer toggle the buttons.
        if (_markerNavSubscribed is not null) _markerNavSubscribed.Changed -= UpdateMarkerNavButtons;
        _markerNavSubscribed = collection;
        if (_markerNavSubscribed is not null) _markerNavSubscribed.Changed += UpdateMarkerNavButtons;
    }

    internal void CleanupLineMarkersForTab(EditorTab tab)
    {
        // The margin is reset only when the closed tab is the one it currently shows.
        tab.LineMarkers.DetachFromDocument();
        tab.LineMarkers.Clear();
        if (ReferenceEquals(tab, _activeTab))
            _lineMarkerMargin?.SetMarkers(null);
    }

    /// <summary>
    /// Pair this with ReattachLineMarkersAfterReload around a document reload.
    /// </summary>
    internal void DetachLineMarkersBeforeReload(EditorTab tab) => tab.LineMarkers.DetachFromDocument();

    internal void ReattachLineMarkersAfterReload(EditorTab tab)
    {
        // Reattaching binds to Editor.Document, which belongs to the active tab only.
        if (!ReferenceEquals(tab, _activeTab)) return;
        // Line values are compared before and after reattaching; for example, [5, 12] becoming [5,
        // 10] shows the shifted-position message.
        var before = tab.LineMarkers.Markers.Select(m => m.Line).ToList();
        tab.LineMarkers.AttachToDocument(Editor.Document);
        _lineMarkerMargin?.SetMarkers(tab.LineMarkers);
        var after = tab.LineMarkers.Markers.Select(m => m.Line).ToList();
        if (!before.SequenceEqual(after))
            ShowToolbarStatus("A line marker's position has shifted since the last check - showing the closest valid line.", seconds: 3.5);
    }

    internal void ToggleLineMarker()
    {
        // The command form uses the caret line, while a margin click passes its own line straight
        // to ToggleLineMarkerCore.
        if (_activeTab?.IsTextDocument != true) return;
        ToggleLineMarkerCore(Editor.TextArea.Caret.Line);
    }

    private void ToggleLineMarkerCore(int line)
    {
        if (_activeTab?.IsTextDocument != true) return;
        // Toggle returns true when a marker was added and false when one was removed, which picks
        // the status text.
        var added = _activeTab.LineMarkers.Toggle(line);
        _lineMarkerMargin?.InvalidateVisual();
        ShowToolbarStatus(added ? "Line marker added" : "Line marker removed", seconds: 3.5);
    }

    internal void NavigateToPreviousMarker() => NavigateMarker(false);

    internal void NavigateToNextMarker() => NavigateMarker(true);

    private void NavigateMarker(bool next)
    {
        if (_activeTab?.IsTextDocument != true) return;
        // Navigation uses CurrentLine, whereas the reload check compares Line.
        var lines = _activeTab.LineMarkers.Markers.Select(m => m.CurrentLine).ToList();
        var target = next
            ? LineMarkerNavigationCalculator.NextLine(lines, Editor.TextArea.Caret.Line)
            : LineMarkerNavigationCalculator.PreviousLine(lines, Editor.TextArea.Caret.Line);
        // A null target leaves the caret where it is and only reports that there are no markers.
        if (target is not { } line) { ShowToolbarStatus("No line markers in the current file", seconds: 3.5); return; }
        var safeLine = Math.Clamp(line, 1, Math.Max(1, Editor.Document.LineCount));
        var docLine = Editor.Document.GetLineByNumber(safeLine);
        Editor.CaretOffset = docLine.Offset;
        Editor.ScrollToLine(safeLine);
        Editor.Focus();
    }

    internal void PrevMarkerBtn_Click(object sender, RoutedEventArgs e) => NavigateToPreviousMarker();

    internal void NextMarkerBtn_Click(object sender, RoutedEventArgs e) => NavigateToNextMarker();

    private void UpdateMarkerNavButtons()
    {
        // Both buttons and the margin arrows are enabled only for a text tab with at least one
        // marker.
        var hasMarkers = _activeTab is { IsTextDocument: true } && _activeTab.LineMarkers.Markers.Count > 0;
        if (PrevMarkerBtn is not null) PrevMarkerBtn.IsEnabled = hasMarkers;
        if (NextMarkerBtn is not null) NextMarkerBtn.IsEnabled = hasMarkers;
        _lineMarkerMargin?.SetNavigationEnabled(hasMarkers);
    }

    internal void RestoreMarkersForTab(EditorTab tab)
    {
        // MarkersRestored is set before the lookup, so restoring runs at most once per tab, even
        // when no record exists.
        if (tab.FilePath is null || tab.MarkersRestored) return;
        tab.MarkersRestored = true;
        var norm = RtlProjectFilePolicy.NormalizePath(tab.FilePath);
        var record = LineMarkerPersistenceService.Find(_appSettings.FileMarkers, norm);
        if (record is not { Markers.Count: > 0 }) return;
        var lines = LineMarkerPersistenceService.SplitLines(tab.Content);
        // Relocation matches the saved record against the current text. Lines that cannot be
        // resolved are kept as QuarantinedMarkers, and CaptureMarkersForTab passes them back into
        // the stored record.
        var result = LineMarkerRelocationCalculator.Relocate(record, lines);
        if (result.ResolvedLines.Count > 0) tab.LineMarkers.SeedRestoredMarkers(result.ResolvedLines);
        tab.QuarantinedMarkers = result.Unresolved.ToList();
    }

    internal void CaptureMarkersForTab(EditorTab tab)
    {
        if (tab.FilePath is null) return;
        var norm = RtlProjectFilePolicy.NormalizePath(tab.FilePath);
        var currentLines = tab.LineMarkers.Markers.Select(m => m.CurrentLine).ToList();
        var contentLines = LineMarkerPersistenceService.SplitLines(TextOf(tab));
        var record = LineMarkerPersistenceService.BuildRecord(norm, tab.FilePath, currentLines, contentLines, tab.QuarantinedMarkers);
        // A null record from BuildRecord deletes the stored entry for this path; otherwise the
        // entry is inserted or replaced.
        if (record is null) LineMarkerPersistenceService.Remove(_appSettings.FileMarkers, norm);
        else LineMarkerPersistenceService.Upsert(_appSettings.FileMarkers, record);
    }

    internal void CaptureAllMarkersForShutdown()
    {
        // Only text tabs that have a file path can be keyed in the stored markers.
        foreach (var tab in _openTabs.Where(t => t.IsTextDocument && t.FilePath is not null))
            CaptureMarkersForTab(tab);
    }

    /// <summary>
    /// Subscribes to PowerModeChanged once. On resume the member files are checked against the workspace index
    /// (size + timestamp); if any differ, the project is reported as changed.
    /// </summary>
    private void InstallPowerEventsHook()
    {
        // The flag keeps the static SystemEvents handler from being attached twice;
        // RemovePowerEventsHook clears it.
        if (_powerEventsHookInstalled) return;
        _powerEventsHookInstalled = true;
        Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeChanged;
    }

    private void RemovePowerEventsHook()
    {
        if (!_powerEventsHookInstalled) return;
        _powerEventsHookInstalled = false;
        Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerModeChanged;
    }

    private void OnPowerModeChanged(object? sender, Microsoft.Win32.PowerModeChangedEventArgs e)
    {
        if (e.Mode != Microsoft.Win32.PowerModes.Resume) return;
        // Run the check through the dispatcher; its per-file stat loop goes to the pool so resume does not hold up
        // the UI thread.
        _ = Dispatcher.BeginInvoke(ValidateProjectAfterResume);
    }

    private void ValidateProjectAfterResume()
    {
        // The check is skipped without an open project or a cache manifest to compare against.
        if (!ProjectService.IsProjectOpen) return;
        var project = ProjectService.Project;
        if (project is null) return;
        var store = _workspaceCache;
        if (store is null || !store.HasManifest) return;
        // Size / last-write time check only: if none have changed, treat it as unchanged; otherwise report the
        // project as changed. The per-file stat loop runs on the pool; files whose path cannot be resolved are skipped.
        var members = new List<(string Path, RtlLanguage Language)>();
        // The member list is built on the UI thread before Task.Run, and files whose path
        // resolution throws or returns null are left out.
        foreach (var file in project.RtlFiles)
        {
            string absolute;
            try { absolute = ProjectService.ResolveFilePath(file); }
            catch { continue; }
            if (absolute is null) continue;
            // A file without a language is checked under the enum's default value.
            members.Add((RtlProjectModuleIndexBuilder.NormalizePath(absolute), file.Language ?? default));
        }
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            // A missing file, a stat mismatch, an IO error or an access error each add one to the
            // count.
            var mismatchCount = 0;
            foreach (var (normalized, language) in members)
            {
                try
                {
                    var info = new FileInfo(normalized);
                    if (!info.Exists) { mismatchCount++; continue; }
                    // Check by a single stat (no file read or hash).
                    if (!store.TryTrustByStat(normalized, language, info.Length, info.LastWriteTimeUtc.Ticks, out _))
                        mismatchCount++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    mismatchCount++;
                }
            }
            // The count is logged from the pool thread, and OnProjectContentChanged is marshalled
            // through Dispatcher.
            if (mismatchCount > 0)
            {
                TalnoLor.Logging.AppLog.Logger.Information("Project",
                    $"After resume, {mismatchCount} member file(s) differ from the workspace index by size or date; the project is marked as changed.");
                // Return to the UI thread.
                Dispatcher.BeginInvoke(OnProjectContentChanged);
            }
        });
    }
}
