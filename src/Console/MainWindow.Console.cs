/*
 * Builds the console panel's actions menu and handles its copy, save, clear, filter, wrap and
 * scroll commands, plus entry activation and a few editor helpers: the declaration candidate
 * picker and delimiter-match highlighting. Every filter change replaces the `_consoleFilter`
 * record with a `with` copy and then calls RequestConsoleRender. Nothing here re-renders the
 * console directly. Copy and save read `_consoleSnapshot` and `_consoleProjection` into locals, so
 * the entries, header and counts of one action come from the same pair. Double-click and Enter
 * both go through ActivateConsoleRow, which turns every navigation outcome into a toolbar status.
 * RefreshDelimiterMatch does nothing until InitDelimiterMatching has created the renderer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using TalnoLor.ConsoleModel;
using TalnoLor.Diagnostics;
using TalnoLor.Files;
using TalnoLor.HdlEngine.SymbolInfo;
using TalnoLor.Inspector;
using TalnoLor.Logging;
using IO = System.IO;

namespace TalnoLor;

/// <content>
/// Console panel: the retained buffer, its filters, and its view actions.
/// </content>
public partial class MainWindow
{
    /// <summary>
    /// The menu is rebuilt on every click, so enabled states, check marks, counts and accessible
    /// names reflect the state at the moment it opens. They do not update while the menu stays
    /// open.
    /// </summary>
    private void ConsoleActionsBtn_Click(object sender, RoutedEventArgs e)
    {
        // Anchoring to the button with Bottom placement drops the menu directly below the button
        // instead of at the mouse position.
        var menu = new ContextMenu
        {
            PlacementTarget = ConsoleActionsBtn,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
        };

        // Copy is enabled only when the selection is an actual entry row. A null selection or any
        // other item type disables it.
        var hasSelectedEntry = ConsoleList.SelectedItem is ConsoleEntryRow;
        var copyRow = new MenuItem
        {
            Header = "Copy",
            InputGestureText = "Ctrl+C",
            IsEnabled = hasSelectedEntry,
            ToolTip = hasSelectedEntry
                ? "Copy the selected entry"
                : "Select an entry to copy it.",
        };
        // Showing tooltips on disabled items lets a disabled Copy still explain why it cannot act.
        ToolTipService.SetShowOnDisabled(copyRow, true);
        AutomationProperties.SetName(copyRow, "Copy the selected console entry");
        copyRow.Click += (_, _) => CopySelectedConsoleEntry();
        menu.Items.Add(copyRow);

        // This uses the filtered projection, not the buffer. When filters hide every entry it is
        // false even if sessions hold messages, so Copy All and Scroll to End are both disabled.
        var hasVisibleEntries = _consoleProjection.ShownCount > 0;
        var copyAll = new MenuItem
        {
            Header = "Copy All",
            IsEnabled = hasVisibleEntries,
            ToolTip = "Copy every entry currently visible",
        };
        ToolTipService.SetShowOnDisabled(copyAll, true);
        AutomationProperties.SetName(copyAll, "Copy every visible console entry");
        copyAll.Click += (_, _) => CopyAllVisibleConsoleEntries();
        menu.Items.Add(copyAll);

        menu.Items.Add(BuildConsoleClearSubmenu());
        menu.Items.Add(BuildConsoleSaveSubmenu());
        menu.Items.Add(CreateMenuSeparator());
        menu.Items.Add(BuildConsoleSeveritySubmenu());
        menu.Items.Add(BuildConsoleSourceSubmenu());
        menu.Items.Add(BuildConsoleSessionSubmenu());
        menu.Items.Add(CreateMenuSeparator());

        var wrapRow = new MenuItem
        {
            Header = "Wrap",
            IsCheckable = true,
            IsChecked = _appSettings.ConsoleWordWrap,
            ToolTip = "Wrap long messages instead of scrolling horizontally",
        };
        AutomationProperties.SetName(
            wrapRow,
            _appSettings.ConsoleWordWrap
                ? "Word wrap is on. Activate to turn it off."
                : "Word wrap is off. Activate to turn it on.");
        // The handler negates the setting as read at click time, not the value captured when the
        // menu was built.
        wrapRow.Click += (_, _) => OnConsoleWordWrapSettingChanged(!_appSettings.ConsoleWordWrap);
        menu.Items.Add(wrapRow);

        var autoScrollRow = new MenuItem
        {
            Header = "Auto-scroll",
            IsCheckable = true,
            IsChecked = _consoleAutoScrollEnabled,
            ToolTip = "Follow new output. Pausing stops the scrolling, never the collection.",
        };
        AutomationProperties.SetName(
            autoScrollRow,
            _consoleAutoScrollEnabled
                ? "Auto-scroll is on. Activate to pause it. Entries keep being collected either way."
                : "Auto-scroll is paused. Entries are still being collected. Activate to resume.");
        autoScrollRow.Click += (_, _) => ToggleConsoleAutoScroll();
        menu.Items.Add(autoScrollRow);

        var scrollToEnd = new MenuItem
        {
            Header = "Scroll to End",
            InputGestureText = "Ctrl+End",
            IsEnabled = hasVisibleEntries,
            ToolTip = "Scroll to the newest visible entry",
        };
        ToolTipService.SetShowOnDisabled(scrollToEnd, true);
        AutomationProperties.SetName(scrollToEnd, "Scroll to the end of the console");
        scrollToEnd.Click += (_, _) => ScrollConsoleToNewest();
        menu.Items.Add(scrollToEnd);

        // Setting IsOpen on the ContextMenu is what displays it. There is no separate show call.
        menu.IsOpen = true;
    }

    /// <summary>
    /// Clear has two scopes: the current session only, or every retained session.
    /// </summary>
    private MenuItem BuildConsoleClearSubmenu()
    {
        var submenu = new MenuItem { Header = "Clear" };
        AutomationProperties.SetName(submenu, "Clear console output");

        // The explicitly selected session wins; otherwise the application session is used. It is
        // captured when the submenu is built, so a click clears that session even if the selection
        // changes meanwhile.
        var current = _consoleSelectedSession ?? _applicationConsoleSession;
        var clearSession = new MenuItem
        {
            Header = current == null
                ? "Clear current session"
                : "Clear session: " + current.DisplayName,
            IsEnabled = current != null,
        };
        clearSession.Click += (_, _) =>
        {
            // The item is already disabled when current is null; this guard keeps the handler from
            // dereferencing it if it fires anyway.
            if (current == null)
            {
                return;
            }

            // Only entries belonging to this session id are cleared. The clear-all branch below
            // empties every retained session.
            _consoleBuffer.ClearSession(current.Id);
            ShowToolbarStatus("Cleared the current console session.", null, 3.5);
        };

        var clearAll = new MenuItem { Header = "Clear all retained sessions" };
        clearAll.Click += (_, _) =>
        {
            _consoleBuffer.ClearAll();
            ShowToolbarStatus("Cleared every retained console session.", null, 3.5);
        };

        submenu.Items.Add(clearSession);
        submenu.Items.Add(clearAll);
        return submenu;
    }

    /// <summary>
    /// Copies the selected entry through the same formatter the exporter uses, so a copied entry
    /// and an exported one stay consistent.
    /// </summary>
    internal void CopySelectedConsoleEntry()
    {
        // A null selection or a non-entry item reports a hint instead of copying nothing.
        if (ConsoleList.SelectedItem is not ConsoleEntryRow row)
        {
            ShowToolbarStatus("Select a console entry to copy it.", null, 3.5);
            return;
        }

        // The entry's session is looked up in the current snapshot by its SessionId and handed to
        // the formatter with the entry.
        var session = _consoleSnapshot.FindSession(row.Entry.SessionId);
        var text = ConsoleExportFormatter.FormatEntry(row.Entry, session);
        // On a clipboard failure the method returns before the success status, so no "Copied"
        // message appears.
        if (!TrySetClipboardText(text))
        {
            return;
        }

        ShowToolbarStatus("Copied the console entry to the clipboard.", null, 3.5);
    }

    /// <summary>
    /// Copies every visible entry as one block, scope header first.
    /// </summary>
    private void CopyAllVisibleConsoleEntries()
    {
        // Both fields are read once, so the count check, the entries, the header and the count in
        // the status message all come from the same snapshot and projection.
        var snapshot = _consoleSnapshot;
        var projection = _consoleProjection;
        if (projection.ShownCount == 0)
        {
            ShowToolbarStatus("There are no visible console entries to copy.", null, 3.5);
            return;
        }

        // The header is derived from the projection, so it describes the filtered view rather than
        // the whole buffer.
        var text = ConsoleExportFormatter.FormatEntries(
            projection.Entries,
            snapshot,
            ConsoleExportFormatter.VisibleScopeHeader(projection));
        if (!TrySetClipboardText(text))
        {
            return;
        }

        ShowToolbarStatus(
            $"Copied {projection.ShownCount} console entries to the clipboard.",
            null,
            3.5);
    }

    /// <summary>
    /// The two headers count different things. For example, with 40 retained messages and a filter
    /// showing 12, they read "Visible entries... (12)" and "All retained sessions... (40)". Each
    /// item is disabled when its own count is zero.
    /// </summary>
    private MenuItem BuildConsoleSaveSubmenu()
    {
        var submenu = new MenuItem { Header = "Save Output" };
        AutomationProperties.SetName(submenu, "Save console output to a file");

        var snapshot = _consoleSnapshot;
        var projection = _consoleProjection;

        var visibleOnly = new MenuItem { Header = $"Visible entries... ({projection.ShownCount})" };
        visibleOnly.IsEnabled = projection.ShownCount > 0;
        visibleOnly.Click += (_, _) => SaveConsoleOutput(visibleOnly: true);

        var everything = new MenuItem { Header = $"All retained sessions... ({snapshot.MessageCount})" };
        everything.IsEnabled = snapshot.MessageCount > 0;
        everything.Click += (_, _) => SaveConsoleOutput(visibleOnly: false);

        submenu.Items.Add(visibleOnly);
        submenu.Items.Add(everything);
        return submenu;
    }

    /// <summary>
    /// The content is formatted before the path prompt, so the file reflects the state at the
    /// click, not any output that arrives while the dialog is open.
    /// </summary>
    private void SaveConsoleOutput(bool visibleOnly)
    {
        var snapshot = _consoleSnapshot;
        var projection = _consoleProjection;
        // The visible-only path pairs projection entries with the visible scope header. The other
        // path pairs every snapshot entry with the all-sessions header. Both pass the snapshot for
        // session details.
        var content = visibleOnly
            ? ConsoleExportFormatter.FormatEntries(
                projection.Entries,
                snapshot,
                ConsoleExportFormatter.VisibleScopeHeader(projection))
            : ConsoleExportFormatter.FormatEntries(
                snapshot.Entries,
                snapshot,
                ConsoleExportFormatter.AllScopeHeader(snapshot));

        // Defaults into the project folder when a project is open.
        var targetPath = _userDecisions.AskExportPath(
            ConsoleExportFormatter.SuggestedFileName(visibleOnly),
            "Log file (*.log)|*.log|Text file (*.txt)|*.txt|All files (*.*)|*.*",
            ProjectService.ProjectDirectory);
        // A null or empty path is treated as a cancelled dialog and returns with no status
        // message.
        if (string.IsNullOrEmpty(targetPath))
        {
            return;
        }

        // Success is read from the returned result. On failure the writer's UserMessage is shown
        // when present, otherwise a generic message, in the error brush.
        var write = DiagnosticExportFileWriter.Write(targetPath, content);
        if (!write.Succeeded)
        {
            ShowToolbarStatus(
                write.UserMessage ?? "The console output could not be written.",
                StatusErrorBrush(),
                3.5);
            return;
        }

        // The null-forgiving operator holds because empty and null paths returned above. Only the
        // file name is shown, not the full path.
        ShowToolbarStatus(
            "Saved console output to " + IO.Path.GetFileName(targetPath!) + ".",
            StatusSuccessBrush(),
            3.5);
    }

    private MenuItem BuildConsoleSeveritySubmenu()
    {
        var submenu = new MenuItem
        {
            Header = _consoleFilter.HasSeverityFilter ? "Severity ✓" : "Severity",
        };
        AutomationProperties.SetName(
            submenu,
            _consoleFilter.HasSeverityFilter
                ? "Filter console entries by severity. A severity filter is active."
                : "Filter console entries by severity");

        // A null Severities set means no severity filter. Substituting an empty set leaves every
        // item unchecked and disables "Show all severities".
        var selected = _consoleFilter.Severities ?? new HashSet<ConsoleSeverity>();
        // Every ConsoleSeverity value is listed whether or not any entry has it, unlike the source
        // submenu, which lists only sources seen in the snapshot.
        foreach (ConsoleSeverity severity in Enum.GetValues<ConsoleSeverity>())
        {
            // Each click handler closes over its own severity value.
            var captured = severity;
            var item = new MenuItem
            {
                Header = ConsoleText.SeverityLabel(severity),
                IsCheckable = true,
                IsChecked = selected.Contains(severity),
            };
            item.Click += (_, _) => ToggleConsoleSeverity(captured);
            submenu.Items.Add(item);
        }

        submenu.Items.Add(CreateMenuSeparator());
        var showAll = new MenuItem { Header = "Show all severities", IsEnabled = selected.Count > 0 };
        showAll.Click += (_, _) =>
        {
            // Null, not an empty set, is how the filter records "no severity restriction".
            _consoleFilter = _consoleFilter with { Severities = null };
            RequestConsoleRender();
        };
        submenu.Items.Add(showAll);
        return submenu;
    }

    /// <summary>
    /// The current set is copied before it is changed, so the existing filter record is never
    /// mutated. Add returns false when the value is already present, which turns the call into a
    /// toggle. For example, starting from {Error}, toggling Error leaves an empty set, which is
    /// stored as null, so all severities show again.
    /// </summary>
    private void ToggleConsoleSeverity(ConsoleSeverity severity)
    {
        var selected = new HashSet<ConsoleSeverity>(_consoleFilter.Severities ?? new HashSet<ConsoleSeverity>());
        if (!selected.Add(severity))
        {
            selected.Remove(severity);
        }

        _consoleFilter = _consoleFilter with { Severities = selected.Count > 0 ? selected : null };
        RequestConsoleRender();
    }

    private MenuItem BuildConsoleSourceSubmenu()
    {
        var submenu = new MenuItem
        {
            Header = _consoleFilter.HasSourceFilter ? "Source ✓" : "Source",
        };
        AutomationProperties.SetName(
            submenu,
            _consoleFilter.HasSourceFilter
                ? "Filter console entries by source. A source filter is active."
                : "Filter console entries by source");

        // Only sources present in the current snapshot are offered, so the list grows as new kinds
        // of output arrive.
        var available = _consoleSnapshot.AvailableSources;
        var selected = _consoleFilter.Sources ?? new HashSet<ConsoleSource>();
        // The placeholder is added in addition to the normal items. The loop simply adds nothing,
        // and the separator and a disabled "Show all sources" still follow.
        if (available.Count == 0)
        {
            submenu.Items.Add(new MenuItem { Header = "No sources yet", IsEnabled = false });
        }

        foreach (ConsoleSource source in available)
        {
            var captured = source;
            var item = new MenuItem
            {
                Header = ConsoleText.SourceLabel(source),
                IsCheckable = true,
                IsChecked = selected.Contains(source),
            };
            item.Click += (_, _) => ToggleConsoleSource(captured);
            submenu.Items.Add(item);
        }

        submenu.Items.Add(CreateMenuSeparator());
        var showAll = new MenuItem { Header = "Show all sources", IsEnabled = selected.Count > 0 };
        showAll.Click += (_, _) =>
        {
            _consoleFilter = _consoleFilter with { Sources = null };
            RequestConsoleRender();
        };
        submenu.Items.Add(showAll);
        return submenu;
    }

    private void ToggleConsoleSource(ConsoleSource source)
    {
        // Same toggle rule as severities: copy, add or remove, and store null when the set ends up
        // empty.
        var selected = new HashSet<ConsoleSource>(_consoleFilter.Sources ?? new HashSet<ConsoleSource>());
        if (!selected.Add(source))
        {
            selected.Remove(source);
        }

        _consoleFilter = _consoleFilter with { Sources = selected.Count > 0 ? selected : null };
        RequestConsoleRender();
    }

    private MenuItem BuildConsoleSessionSubmenu()
    {
        var submenu = new MenuItem
        {
            Header = _consoleFilter.HasSessionFilter ? "Session ✓" : "Session",
        };
        AutomationProperties.SetName(
            submenu,
            _consoleFilter.HasSessionFilter
                ? "Choose which console session to show. A single session is shown."
                : "Choose which console session to show");

        // "All retained sessions" is checked exactly when no SessionId is set. Clicking it clears
        // the session filter.
        var allSessions = new MenuItem
        {
            Header = "All retained sessions",
            IsCheckable = true,
            IsChecked = !_consoleFilter.HasSessionFilter,
        };
        allSessions.Click += (_, _) =>
        {
            _consoleFilter = _consoleFilter with { SessionId = null };
            RequestConsoleRender();
        };
        submenu.Items.Add(allSessions);
        submenu.Items.Add(CreateMenuSeparator());

        // Sessions are listed in the reverse of the snapshot's Sessions order, after the "All"
        // item and separator.
        foreach (var session in Enumerable.Reverse<ConsoleSession>(_consoleSnapshot.Sessions))
        {
            var captured = session;
            var item = new MenuItem
            {
                Header = session.SelectorText,
                IsCheckable = true,
                IsChecked = _consoleFilter.SessionId == session.Id,
            };
            AutomationProperties.SetName(item, session.AccessibleName);
            item.Click += (_, _) =>
            {
                // Unlike severity and source, choosing a session replaces the filter instead of
                // toggling it. Clicking the already checked session keeps it selected.
                _consoleFilter = _consoleFilter with { SessionId = captured.Id };
                RequestConsoleRender();
            };
            submenu.Items.Add(item);
        }

        return submenu;
    }

    /// <summary>
    /// Flips the runtime flag and persists it. The settings are marked as explicitly changed before
    /// the value is written. Resuming also turns on follow-latest and scrolls at once; pausing
    /// leaves the scroll position where it is.
    /// </summary>
    private void ToggleConsoleAutoScroll()
    {
        _consoleAutoScrollEnabled = !_consoleAutoScrollEnabled;
        MarkSettingsExplicitlyChanged();
        _appSettings.ConsoleAutoScroll = _consoleAutoScrollEnabled;
        if (_consoleAutoScrollEnabled)
        {
            _consoleFollowLatest = true;
            ScrollConsoleToEnd();
        }

        ShowToolbarStatus(
            _consoleAutoScrollEnabled
                ? "Console auto-scroll resumed."
                : "Console auto-scroll paused. New entries are still being collected.",
            null,
            3.5);
        // The console status is re-rendered so it reflects the new auto-scroll state straight
        // away.
        RenderConsoleStatus();
    }

    /// <summary>
    /// An explicit command to move to the newest entry. Unlike the automatic scroll that
    /// follows new output, this always acts even while auto-scroll is paused, because the
    /// user asked for it rather than the panel assuming it.
    /// </summary>
    private void ScrollConsoleToNewest()
    {
        // Follow-latest is set before scrolling regardless of the auto-scroll setting, so the jump
        // happens even while auto-scroll is paused.
        _consoleFollowLatest = true;
        ScrollConsoleToEnd();
    }

    /// <summary>
    /// Double-click activates an entry: jump to its recorded location, and when there is none
    /// refuse visibly rather than selecting a row that did nothing.
    /// </summary>
    private void ConsoleList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        ActivateConsoleRow(ConsoleList.SelectedItem);
    }

    private void ConsoleList_KeyDown(object sender, KeyEventArgs e)
    {
        // Only the three keys below are marked handled; any other key continues through normal
        // routing.
        switch (e.Key)
        {
            case Key.Enter:
                e.Handled = true;
                ActivateConsoleRow(ConsoleList.SelectedItem);
                break;
            // The bitmask test only requires Ctrl to be among the pressed modifiers, so
            // Ctrl+Shift+C also copies.
            case Key.C when (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control:
                e.Handled = true;
                CopySelectedConsoleEntry();
                break;
            // This performs the same steps as ScrollConsoleToNewest, written inline.
            case Key.End when (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control:
                e.Handled = true;
                _consoleFollowLatest = true;
                ScrollConsoleToEnd();
                break;
        }
    }

    /// <summary>
    /// The one path for acting on an entry, shared by double-click and Enter.
    ///
    /// Old data, removed files, invalid paths, and unusable positions all come back as a
    /// definite status here rather than an exception or a silent no-op.
    /// </summary>
    internal void ActivateConsoleRow(object? row)
    {
        // A null or non-entry item is ignored without a status message.
        if (row is not ConsoleEntryRow entryRow)
        {
            return;
        }

        var location = entryRow.Entry.Location;
        // An entry with no location, or one not marked navigable, reports that there is nothing to
        // open and never calls navigation.
        if (location is null || !location.IsNavigable)
        {
            ShowToolbarStatus("This console entry records no source location.", null, 3.5);
            return;
        }

        SourceNavigationResult result;
        try
        {
            // End positions of zero or below are passed as null, meaning no end. For example,
            // EndLine 0 with EndColumn 7 sends EndLine null and EndColumn 7.
            result = NavigateToSource(new SourceNavigationRequest
            {
                FilePath = location.FilePath,
                Line = location.Line,
                Column = location.Column,
                EndLine = location.EndLine > 0 ? location.EndLine : null,
                EndColumn = location.EndColumn > 0 ? location.EndColumn : null,
                TargetKind = SourceNavigationTargetKind.Reference,
            });
        }
        catch (Exception ex)
        {
            // A stale path must never take the window down. Log it and say something.
            AppLog.Logger.Error(
                "Console",
                "Navigation from a console entry threw. target=" + location.CopyText,
                ex);
            ShowToolbarStatus("Could not open that location. See the log for details.", null, 3.5);
            return;
        }

        // Success stays silent, since the editor itself shows the result.
        if (result == SourceNavigationResult.Success)
        {
            return;
        }

        // Failures are logged with their classification and the target's copy text, then shown to
        // the user as a readable message.
        var kind = ClassifyNavigationResult(result);
        AppLog.Logger.Warning(
            "Console",
            $"Navigation from a console entry failed: {kind}. target={location.CopyText}",
            null);
        ShowToolbarStatus(DescribeConsoleNavigationFailure(result), null, 3.5);
    }

    /// <summary>
    /// Maps each navigation result to a toolbar message. Any result not listed, including ones
    /// added later, falls through to the generic message.
    /// </summary>
    private static string DescribeConsoleNavigationFailure(SourceNavigationResult result) =>
        result switch
        {
            SourceNavigationResult.FileNotFound => "That file no longer exists at its recorded path.",
            SourceNavigationResult.InvalidPath => "That entry records a path RTLStation cannot open.",
            SourceNavigationResult.NoLocation => "That entry records no source location.",
            SourceNavigationResult.OpenFailed => "That file could not be opened.",
            SourceNavigationResult.EditorUnavailable => "That location is outside the file as it stands now.",
            SourceNavigationResult.UnsupportedTarget => "That location cannot be opened in the editor.",
            _ => "Could not open that location.",
        };

    /// <summary>
    /// Candidate picker for declaration navigation. Ranking lives in
    /// <see cref="DeclarationCandidatePresenter"/>.
    /// </summary>
    internal bool ShowDeclarationCandidates(
        IReadOnlyList<HdlSymbolInfo> candidates,
        int offset,
        Action<HdlSymbolInfo> choose,
        bool requireDeclaration)
    {
        // False is returned when the menu could not be built or nothing in it can be chosen, so
        // the caller can fall back to other behaviour.
        var menu = BuildDeclarationCandidateMenu(candidates, choose, requireDeclaration, out var first);
        if (menu == null || first == null)
        {
            return false;
        }

        PlaceMenuAtOffset(menu, offset);
        // Focus moves to the first offerable item once the menu has opened, so keyboard users
        // start on a selectable entry.
        menu.Opened += (_, _) => first.Focus();
        menu.IsOpen = true;
        return true;
    }

    /// <summary>
    /// Builds (without opening) the picker menu. Null when there is nothing to offer or
    /// nothing offerable.
    /// </summary>
    internal ContextMenu? BuildDeclarationCandidateMenu(
        IReadOnlyList<HdlSymbolInfo> candidates,
        Action<HdlSymbolInfo> choose,
        bool requireDeclaration,
        out MenuItem? first)
    {
        // The out value is reset first, so an early return for an empty list reports no item.
        first = null;
        if (candidates.Count == 0)
        {
            return null;
        }

        // With no active tab the path is empty. It feeds both the ranking and the location text
        // shown beside each item.
        var currentPath = _activeTab?.FilePath ?? "";
        var menu = new ContextMenu();
        var ranked = DeclarationCandidatePresenter.Order(candidates, currentPath);
        foreach (var candidate in ranked)
        {
            var chosen = candidate;
            // When requireDeclaration is false every candidate is offerable. Otherwise only
            // candidates with a declaration available are. The rest are still added, with
            // offerable passed to CreateMenuItem.
            var offerable = !requireDeclaration || candidate.DeclarationAvailable;
            var item = CreateMenuItem(
                DeclarationCandidatePresenter.MenuHeader(candidate),
                () => choose(chosen),
                offerable);
            item.InputGestureText = DeclarationCandidatePresenter.LocationText(candidate, currentPath);
            AutomationProperties.SetName(item, DeclarationCandidatePresenter.AccessibleName(candidate, currentPath));
            menu.Items.Add(item);
            // First records the earliest offerable item in ranked order, not the earliest
            // candidate.
            if (offerable && first == null)
            {
                first = item;
            }
        }

        // The menu is discarded when no item is offerable. For example, three candidates that all
        // lack declarations with requireDeclaration true give null.
        return first != null ? menu : null;
    }

    /// <summary>
    /// Installs the delimiter-match renderer and applies the palette. Called once the editor control
    /// exists, before any document is loaded.
    /// </summary>
    internal void InitDelimiterMatching()
    {
        // The renderer is registered with the text view's background renderers so the match is
        // drawn beneath the text.
        _delimiterRenderer = new DelimiterMatchRenderer();
        Editor.TextArea.TextView.BackgroundRenderers.Add(_delimiterRenderer);
        ApplyDelimiterMatchTheme();
    }

    /// <summary>
    /// Re-evaluates which highlight the caret's context calls for and hands it to the renderer.
    /// Clears the highlight when bracket matching is off or the active tab has no cached tokens.
    /// </summary>
    internal void RefreshDelimiterMatch()
    {
        // Before InitDelimiterMatching runs there is no renderer, so refreshing is a no-op.
        if (_delimiterRenderer == null)
        {
            return;
        }

        if (!_appSettings.EnableBracketMatching)
        {
            SetDelimiterMatch(null);
            return;
        }

        var tab = _activeTab;
        // The comparison with true covers both a null tab and a tab that is not a text document.
        // Without cached tokens the matcher has nothing to scan.
        if (tab?.IsTextDocument != true || tab.CachedTokens == null)
        {
            SetDelimiterMatch(null);
            return;
        }

        // The match is computed from the cached tokens at the caret offset, and the result is
        // passed to the renderer whether or not a match was found.
        SetDelimiterMatch(TalnoLor.Editor.HdlDelimiterMatcher.FindAt(tab.CachedTokens, Editor.CaretOffset));
    }

    private void SetDelimiterMatch(TalnoLor.Editor.DelimiterMatch? match)
    {
        _delimiterRenderer.SetMatch(match);
        // Invalidating the Selection layer makes the text view redraw so the new highlight appears
        // without waiting for another change.
        Editor.TextArea.TextView.InvalidateLayer(ICSharpCode.AvalonEdit.Rendering.KnownLayer.Selection);
    }

    /// <summary>
    /// Anchors the menu at the editor position of the symbol instead of at the mouse cursor.
    ///
    /// A context menu opened from keyboard has no mouse position to use, so anchoring it to a
    /// character the user can see keeps the menu beside what it refers to. Falls back to
    /// opening at the cursor if the view cannot spatially resolve the offset.
    /// </summary>
    private void PlaceMenuAtOffset(ContextMenu menu, int offset)
    {
        try
        {
            var textView = Editor.TextArea.TextView;
            // The offset is clamped into the document. In a 300-character document, 500 becomes
            // 300 and -1 becomes 0.
            var safeOffset = Math.Clamp(offset, 0, Editor.Document.TextLength);
            var location = Editor.Document.GetLocation(safeOffset);
            // Visual lines must exist before GetVisualPosition can map a document location to a
            // point.
            textView.EnsureVisualLines();
            // LineBottom places the menu just below the symbol's line rather than over it.
            var position = textView.GetVisualPosition(
                new ICSharpCode.AvalonEdit.TextViewPosition(location),
                ICSharpCode.AvalonEdit.Rendering.VisualYPosition.LineBottom);
            // The visual position is in document coordinates. Subtracting the scroll offset
            // converts it to view coordinates: a Y of 400 with a vertical scroll of 250 gives an
            // offset of 150.
            var scroll = textView.ScrollOffset;
            menu.PlacementTarget = textView;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.RelativePoint;
            menu.HorizontalOffset = position.X - scroll.X;
            menu.VerticalOffset = position.Y - scroll.Y;
        }
        catch (Exception)
        {
            // If any step throws, the menu opens at the mouse pointer instead.
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
        }
    }
}
