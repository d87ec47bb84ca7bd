/*
 * Connects the editor control to the rest of the main window: edits, settings changes, and symbol
 * and `include navigation. Each text edit marks the active tab dirty and bumps its
 * DocumentChangeCounter. That counter is the revision stamp later checked by the async commands
 * and by the token cache. Symbol commands ask ResolveSymbol for a Resolved, Ambiguous or
 * Unavailable outcome. Unavailable starts a syntax check. After the check, the tab identity,
 * revision and token text are re-checked before resolving again. Context-menu commands read the
 * request and result stored by CaptureContextMenuSymbol, so that must run before the menu's items
 * are used.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TalnoLor.Editor;
using TalnoLor.HdlEngine.Lexer;
using TalnoLor.HdlEngine.Preprocessor;
using TalnoLor.HdlEngine.SymbolInfo;
using TalnoLor.Inspector;
using TalnoLor.Project;

namespace TalnoLor;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// A tab in hex view is skipped, so the text editor's selection is left alone while hex bytes
    /// are on screen.
    /// </summary>
    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        if (_activeTab is { IsHexView: true }) return;
        Editor.TextArea.Focus();
        Editor.SelectAll();
    }

    private void WordWrapToggle_Checked(object sender, RoutedEventArgs e)
    {
        // SyncEditorToggleButtons sets IsChecked with this flag raised. Without the check, that
        // programmatic change would call SetWordWrap again and raise another SettingsChanged from
        // inside the first one.
        if (_syncingWordWrap) return;
        _editorSettingsService.SetWordWrap(true);
    }

    private void WordWrapToggle_Unchecked(object sender, RoutedEventArgs e)
    {
        if (_syncingWordWrap) return;
        _editorSettingsService.SetWordWrap(false);
    }

    private void ShowWhitespaceToggle_Checked(object sender, RoutedEventArgs e)
    {
        // Same re-entry guard as word wrap, using the whitespace toggle's own flag.
        if (_syncingShowWhitespace) return;
        _editorSettingsService.SetShowWhitespace(true);
    }

    private void ShowWhitespaceToggle_Unchecked(object sender, RoutedEventArgs e)
    {
        if (_syncingShowWhitespace) return;
        _editorSettingsService.SetShowWhitespace(false);
    }

    private void Editor_TextChanged(object sender, EventArgs e)
    {
        // Text replaced while a file is loading is not an edit, so none of the dirty-state work
        // below runs.
        if (_isLoading) return;
        // The pattern matches only a non-null tab, so a null _activeTab still passes. It still
        // marks unsaved changes and refreshes the window-level views, but skips the per-tab block.
        if (_activeTab is { IsTextDocument: false }) return;

        ActiveTabHasUnsavedChanges = true;
        InvalidateSymbolHover();
        InvalidateCompletionRequest();
        if (_activeTab is not null)
        {
            // Incremented on every edit. IsPrecededByDot and the after-check commands compare
            // against it to detect stale tokens or a document edited during an await.
            _activeTab.DocumentChangeCounter++;
            // Only files belonging to the project bump the project source revision; loose files
            // leave it unchanged.
            if (_activeTab.FilePath is { } path && IsFileInProject(path))
            {
                BumpProjectSourceRevision();
            }
            RefreshTabHeader(_activeTab);
            var tab = _activeTab;
            // The fourth argument marks an untitled document, which has no path. The text is
            // captured on every keystroke so recovery holds the latest content.
            _recoveryService.NotifyDirty(tab.DocumentId, tab.FilePath, tab.DisplayName, tab.FilePath is null,
                CaptureTextForRecovery(tab));
        }

        UpdateTitle();
        UpdateStatusBar();
        RefreshWordHighlights();
        UpdateScrollMarkers();
        RefreshTrackedDiagnosticMarkers();
        RefreshProblemsStaleStateOnce();
        RequestFoldingUpdate();
        RefreshDelimiterMatch();
        // A check is scheduled only while live checking is on. OnEditorSettingsChanged sets the
        // timer's debounce interval.
        if (_editorSettingsService.Current.EnableLiveSyntaxCheck)
        {
            ScheduleSyntaxCheck();
        }
    }

    internal EditorSettingsService EditorSettingsService => _editorSettingsService;

    /// <summary>
    /// Must run before any handler touches _editorSettingsService. Both subscriptions fire on every
    /// settings change, applying the settings and flagging them as user-changed for persistence.
    /// </summary>
    internal void InitEditorSettingsService()
    {
        _editorSettingsService = new EditorSettingsService(_appSettings.Editor);
        _editorSettingsService.SettingsChanged += OnEditorSettingsChanged;
        _editorSettingsService.SettingsChanged += _ => MarkSettingsExplicitlyChanged();
    }

    internal void MarkSettingsExplicitlyChanged()
    {
        _settingsPersistence.UserExplicitlyChangedSettings = true;
    }

    /// <summary>
    /// Pushes one settings snapshot into the editor, every open tab, the toolbar toggles and each
    /// renderer that exists, then redraws once at the end.
    /// </summary>
    private void OnEditorSettingsChanged(EditorSettings settings)
    {
        _editorSettingsService.ApplyToEditor(Editor);
        // Turning autocomplete off also closes a completion popup that is already open.
        if (!settings.EnableAutocomplete)
        {
            CloseCompletionWindow();
        }

        // Word wrap is copied to every open tab, not just the active one, so switching tabs keeps
        // the new setting.
        foreach (var tab in _openTabs)
        {
            tab.WordWrap = settings.WordWrap;
        }

        SyncEditorToggleButtons(settings);
        UpdateEditorCommandButtons();

        if (_errorMarkerRenderer is not null)
        {
            // A fresh EditorHighlightSettings supplies the fallback colours. A colour string that
            // fails to parse falls back to the default instead of breaking the renderer.
            var defaults = new EditorHighlightSettings();
            _errorMarkerRenderer.UpdateColors(
                EditorSettingsValidator.ParseColorOrDefault(settings.Highlighting.ErrorUnderlineColor, defaults.ErrorUnderlineColor),
                EditorSettingsValidator.ParseColorOrDefault(settings.Highlighting.WarningUnderlineColor, defaults.WarningUnderlineColor));
            _errorMarkerRenderer.ShowUnderline = settings.ShowDiagnosticUnderlines;
            _errorMarkerRenderer.ShowFullLineHighlight = settings.ShowFullLineDiagnosticHighlight;
        }

        if (_currentLineRenderer is not null)
        {
            _currentLineRenderer.Enabled = settings.HighlightCurrentLine;
            // The caret's line is re-sent so the highlight appears at once when enabled, without
            // waiting for the caret to move.
            _currentLineRenderer.SetCurrentLine(Editor.TextArea.Caret.Line);
        }

        if (_syntaxCheckTimer is not null)
        {
            // The debounce interval is always updated. The timer is only stopped here when
            // checking is disabled and is never started, so re-enabling takes effect at the next
            // edit.
            _syntaxCheckTimer.Interval = TimeSpan.FromMilliseconds(settings.LiveSyntaxCheckDebounceMs);
            if (!settings.EnableLiveSyntaxCheck)
            {
                _syntaxCheckTimer.Stop();
            }
        }

        RefreshSyntaxHighlighting();
        Editor.TextArea.TextView.Redraw();
        UpdateStatusBar();
    }

    /// <summary>
    /// Each flag is raised only around its own IsChecked assignment, so the Checked/Unchecked
    /// handlers ignore exactly these programmatic changes.
    /// </summary>
    private void SyncEditorToggleButtons(EditorSettings settings)
    {
        _syncingWordWrap = true;
        WordWrapToggle.IsChecked = settings.WordWrap;
        _syncingWordWrap = false;

        _syncingShowWhitespace = true;
        ShowWhitespaceToggle.IsChecked = settings.ShowWhitespace;
        _syncingShowWhitespace = false;
    }

    internal void IncreaseEditorFontSize()
    {
        // Steps by one point. Any range limit is left to SetFontSize.
        _editorSettingsService.SetFontSize(_editorSettingsService.Current.FontSize + 1);
    }

    internal void DecreaseEditorFontSize()
    {
        _editorSettingsService.SetFontSize(_editorSettingsService.Current.FontSize - 1);
    }

    internal void ResetEditorFontSize()
    {
        // The default size is read from a new EditorSettings, so the reset follows whatever that
        // type's default is.
        _editorSettingsService.SetFontSize(new EditorSettings().FontSize);
    }

    private string ContextMenuSymbol => SymbolAt(_contextMenuOffset);

    /// <summary>
    /// Returns an empty string, not null, when there is no tab or no token at the offset. Callers
    /// test Length == 0 for "no name here".
    /// </summary>
    private string SymbolAt(int offset)
    {
        return _activeTab is { } tab && SymbolTokenAt(tab, offset) is { } token ? token.Text : "";
    }

    /// <summary>
    /// Where <paramref name="symbol"/> is declared, or <see langword="null"/> when no
    /// declaration is known. Ports, signals and other declarations in the active document
    /// come from the HDL structure index; a module resolves through the project module
    /// index instead.
    /// </summary>
    internal EditorDeclarationTarget? ResolveDeclaration(string symbol)
    {
        // Empty names, missing or non-text tabs, and languages without HDL structure give no
        // target.
        if (string.IsNullOrEmpty(symbol) || _activeTab is null || !_activeTab.IsTextDocument
            || !EditorLanguageResolver.SupportsHdlStructure(ActiveEditorLanguage))
        {
            return null;
        }

        var item = FindStructureItem(symbol);
        // A structure item with a line of zero or less counts as unknown and falls through to the
        // module index.
        if (item is not null && item.LineNumber > 0)
        {
            // A null FilePath means the active document; column 0 leaves the column unspecified.
            return new EditorDeclarationTarget(
                FilePath: null,
                Line: item.LineNumber,
                Column: 0,
                Description: $"Declaration of '{symbol}'");
        }

        // ModuleIndex can be null, in which case modules are not resolvable and the result is
        // null.
        var definition = CurrentHierarchy.ModuleIndex?.GetPrimaryDefinition(symbol);
        if (definition is not null && !string.IsNullOrEmpty(definition.FilePath))
        {
            return new EditorDeclarationTarget(
                definition.FilePath,
                definition.Line,
                definition.Column,
                $"Module '{symbol}'");
        }

        return null;
    }

    /// <summary>
    /// Both fields are cleared first, so a menu opened on whitespace or a non-text tab cannot reuse
    /// the previous symbol. Resolution runs synchronously with no cancellation.
    /// </summary>
    private void CaptureContextMenuSymbol()
    {
        _contextMenuSymbolResult = null;
        _contextMenuSymbolRequest = null;
        if (_activeTab is not { IsTextDocument: true } tab) return;
        if (SymbolTokenAt(tab, _contextMenuOffset) is not { } token) return;
        var request = BuildSymbolRequest(tab, token);
        _contextMenuSymbolRequest = request;
        _contextMenuSymbolResult = ResolveSymbol(tab, request, CaptureElaborationContext(), CancellationToken.None);
    }

    /// <summary>
    /// Only a Resolved outcome that carries a Symbol counts; Ambiguous and Unavailable results give
    /// null.
    /// </summary>
    private HdlSymbolInfo? ContextMenuSymbolInfo()
        => _contextMenuSymbolResult is { Outcome: HdlSymbolInfoOutcome.Resolved, Symbol: { } symbol } ? symbol : null;

    private HdlSymbolLocation? ContextMenuDeclarationTarget()
    {
        var symbol = ContextMenuSymbolInfo();
        return symbol is { DeclarationAvailable: true, Declaration: { } target} ? target : null;
    }

    /// <summary>
    /// Gives the captured symbol only if IsSymbolRequestCurrent still accepts its request for the
    /// active tab. Otherwise it tells the user to rerun and gives null.
    /// </summary>
    private HdlSymbolInfo? CurrentContextMenuSymbol()
    {
        var symbol = ContextMenuSymbolInfo();
        if (symbol is null) return null;
        if (_contextMenuSymbolRequest is not { } request || !IsSymbolRequestCurrent(_activeTab, request))
        {
            ShowToolbarStatus("The document or its analysis changed - run the command again.", seconds: 3.5);
            return null;
        }
        return symbol;
    }

    /// <summary>
    /// Checks run in order: Ambiguous offers a choice, a current resolved declaration navigates,
    /// Unavailable checks first, and anything else falls back to name-based lookup. The Ambiguous
    /// branch uses the captured candidates without the staleness check.
    /// </summary>
    private void GoToDeclaration_Click(object sender, RoutedEventArgs e)
    {

        if (_contextMenuSymbolResult is { Outcome: HdlSymbolInfoOutcome.Ambiguous } ambiguous)
        {
            // ShowDeclarationCandidates returns false when it shows nothing. The last argument is
            // true for navigation here and false in the references path.
            if (!ShowDeclarationCandidates(ambiguous.Candidates!, _contextMenuOffset, NavigateToCandidateDeclaration, true))
            {
                ShowToolbarStatus("More than one declaration matches this name here. RTLStation will not choose one for you.", seconds: 3.5);
            }

            return;
        }
        if (CurrentContextMenuSymbol() is { DeclarationAvailable: true, Declaration: { } target })
        {
            NavigateToSymbolDeclaration(target);
            return;
        }
        if (_contextMenuSymbolResult is { Outcome: HdlSymbolInfoOutcome.Unavailable })
        {
            // Fire-and-forget: the click returns at once and the async method reports its own
            // status.
            _ = GoToDeclarationAfterCheckAsync(_contextMenuOffset);
            return;
        }

        GoToDeclarationAt(_contextMenuOffset);
    }

    private void ShowInDesignInspector_Click(object sender, RoutedEventArgs e)
    {
        if (CurrentContextMenuSymbol() is not { } symbol) return;
        PinSymbolToDesignInspector(symbol);
    }

    private void ShowReferences_Click(object sender, RoutedEventArgs e)
    {
        // Once a symbol was resolved at menu time, this never falls back to the async search. A
        // stale capture just shows the rerun message from CurrentContextMenuSymbol.
        if (ContextMenuSymbolInfo() is not null)
        {
            if (CurrentContextMenuSymbol() is { } symbol) PinSymbolToDesignInspector(symbol, "Symbol");
            return;
        }
        _ = FindAllReferencesAfterCheckAsync(_contextMenuOffset);
    }

    /// <summary>
    /// True only for a non-empty name in a text tab whose language has HDL structure.
    /// </summary>
    private bool CanFindReferencesForToken(string symbol)
        => symbol.Length > 0
            && _activeTab is { IsTextDocument: true }
            && EditorLanguageResolver.SupportsHdlStructure(ActiveEditorLanguage);

    /// <summary>
    /// Resolves the symbol at offset and pins it to the Design Inspector's Symbol view. When
    /// analysis is unavailable it runs a syntax check once, then resolves again.
    /// </summary>
    internal async Task FindAllReferencesAfterCheckAsync(int offset)
    {
        if (_activeTab is not { IsTextDocument: true } tab) return;
        if (!EditorLanguageResolver.SupportsHdlStructure(ActiveEditorLanguage))
        {
            ShowToolbarStatus("This file type has no HDL symbols to search.", seconds: 3.5);
            return;
        }

        if (SymbolTokenAt(tab, offset) is not { } token)
        {
            ShowToolbarStatus("Place the cursor on a name to find its references.", seconds: 3.5);
            return;
        }

        // The revision is captured before the await so edits made during the check can be
        // detected.
        var revision = tab.DocumentChangeCounter;
        var resolved = ResolveSymbol(tab, BuildSymbolRequest(tab, token), CaptureElaborationContext(), CancellationToken.None);
        if (resolved.Outcome == HdlSymbolInfoOutcome.Unavailable)
        {
            ShowToolbarStatus($"Checking {tab.DisplayName} to find references to '{token.Text}'...", seconds: 3.5);
            await RunSyntaxCheckAsync(tab);
            // Both the switch of active tab and any edit abort here, because offset may no longer
            // point at the same name.
            if (!ReferenceEquals(tab, _activeTab) || tab.DocumentChangeCounter != revision)
            {
                ShowToolbarStatus("The document changed while it was being checked - run Find All References again.", seconds: 3.5);
                return;
            }

            // The token is re-read at the same offset and compared ordinally. For example, if
            // "clk" became "clk2" at that offset, the search stops instead of resolving a
            // different name.
            if (SymbolTokenAt(tab, offset) is not { } recheckedToken
                || !string.Equals(recheckedToken.Text, token.Text, StringComparison.Ordinal))
            {
                ShowToolbarStatus("The name under the cursor could not be re-read - run Find All References again.", seconds: 3.5);
                return;
            }

            resolved = ResolveSymbol(tab, BuildSymbolRequest(tab, recheckedToken), CaptureElaborationContext(), CancellationToken.None);
        }

        if (resolved is
            { Outcome: HdlSymbolInfoOutcome.Resolved, Symbol: { } symbol })
        {
            PinSymbolToDesignInspector(symbol, "Symbol");
            return;
        }
        // Candidates are shown with navigation off, and choosing one pins it rather than jumping
        // to it.
        if (resolved.Outcome == HdlSymbolInfoOutcome.Ambiguous)
        {
            if (!ShowDeclarationCandidates(
                resolved.Candidates!,
                offset,
                chosen => PinSymbolToDesignInspector(chosen, "Symbol"),
                false))
            {
                ShowToolbarStatus("More than one declaration matches this name here. RTLStation will not choose one for you.",
                    seconds: 3.5);
            }

            return;
        }

        // Falls back to a generic message when the resolver gives no explanation.
        ShowToolbarStatus(
            resolved.Explanation ?? "No symbol named '" + token.Text + "' is bound at this position.",
            seconds: 3.5);
    }

    /// <summary>
    /// The null test covers a picker callback passing nothing. A candidate without a recorded
    /// location reports that instead of navigating.
    /// </summary>
    private void NavigateToCandidateDeclaration(HdlSymbolInfo candidate)
    {
        if (candidate is not null && candidate.DeclarationAvailable && candidate.Declaration is { } target)
            NavigateToSymbolDeclaration(target);
        else
            ShowToolbarStatus(
                "The current analysis recorded no declaration location",
                seconds: 3.5);
    }

    private void ShowTrace_Click(object sender, RoutedEventArgs e)
    {
        if (CurrentContextMenuSymbol() is not { } symbol) return;
        PinSymbolToDesignInspector(symbol, "Trace");
    }

    // The Navigate menu's forms of the context menu's commands: they act at the caret.
    private void RenameSymbolAtCaret_Click(object sender, RoutedEventArgs e) => RenameSymbolCommand();

    /// <summary>
    /// Fire-and-forget on the caret offset, like the context-menu form but without a captured
    /// symbol.
    /// </summary>
    private void ShowReferencesAtCaret_Click(object sender, RoutedEventArgs e) => _ = FindAllReferencesAfterCheckAsync(Editor.CaretOffset);

    private void ShowTraceAtCaret_Click(object sender, RoutedEventArgs e)
    {
        if (CaretSymbol() is { } symbol) PinSymbolToDesignInspector(symbol, "Trace");
    }

    private void ShowInDesignInspectorAtCaret_Click(object sender, RoutedEventArgs e)
    {
        if (CaretSymbol() is { } symbol) PinSymbolToDesignInspector(symbol);
    }

    /// <summary>
    /// Resolves fresh at the caret with no syntax check. Ambiguous and Unavailable outcomes give
    /// null, so the callers silently do nothing.
    /// </summary>
    private HdlSymbolInfo? CaretSymbol()
        => _activeTab is { IsTextDocument: true } tab && SymbolTokenAt(tab, Editor.CaretOffset) is { } token
            && ResolveSymbol(tab, BuildSymbolRequest(tab, token), CaptureElaborationContext(), CancellationToken.None)
                is { Outcome: HdlSymbolInfoOutcome.Resolved, Symbol: { } symbol }
            ? symbol : null;

    /// <summary>
    /// Same ordering as the context-menu command, but resolved at the caret. No tab, no token, or a
    /// Resolved symbol without a declaration all end in the name-based GoToDeclarationAt.
    /// </summary>
    internal void GoToDeclarationCommand()
    {
        if (_activeTab is { IsTextDocument: true } tab
            && SymbolTokenAt(tab, Editor.CaretOffset) is { } token)
        {
            var resolved = ResolveSymbol(
                tab,
                BuildSymbolRequest(tab, token),
                CaptureElaborationContext(),
                CancellationToken.None);
            if (resolved.Outcome == HdlSymbolInfoOutcome.Unavailable)
            {
                _ = GoToDeclarationAfterCheckAsync(Editor.CaretOffset);
                return;
            }
            if (resolved.Outcome == HdlSymbolInfoOutcome.Ambiguous)
            {
                if (!ShowDeclarationCandidates(
                    resolved.Candidates!,
                    Editor.CaretOffset,
                    NavigateToCandidateDeclaration,
                    true))
                {
                    ShowToolbarStatus(
                        "More than one declaration matches this name here. RTLStation will not choose one for you.",
                        seconds: 3.5);
                }
                return;
            }
            if (resolved is { Outcome: HdlSymbolInfoOutcome.Resolved, Symbol:
                { DeclarationAvailable: true, Declaration: { } target } })
            {
                NavigateToSymbolDeclaration(target);
                return;
            }
        }

        GoToDeclarationAt(Editor.CaretOffset);
    }

    internal void InspectSymbolCommand()
    {
        InspectSymbolAt(Editor.CaretOffset);
    }

    /// <summary>
    /// `include lines are handled first, then name-based candidates from
    /// ProjectDeclarationCandidates.
    /// </summary>
    private void GoToDeclarationAt(int offset)
    {
        if (IncludeTargetAt(offset, out var requestedTarget) is { } includeTarget)
        {
            // A resolved `include is followed like any other source reference.
            NavigateEditorToFileAndLine(includeTarget, line: 1, column: 1);
            return;
        }

        // An `include whose target could not be resolved is not looked up as a symbol.
        if (requestedTarget != null)
        {
            // GoToIncludedFileAt repeats the lookup and reports every location it searched.
            GoToIncludedFileAt(offset);
            return;
        }

        var symbol = SymbolAt(offset);
        // Zero candidates gives a message that depends on whether any name was under the offset,
        // more than one asks the user to pick, and exactly one navigates.
        var candidates = ResolveDeclarationCandidates(symbol, offset);
        if (candidates.Count == 0)
        {
            ShowToolbarStatus(symbol.Length == 0
                ? "Place the cursor on a name to go to its declaration."
                : $"No declaration of '{symbol}' is known. Run Check File (F7), or Check Project for a module in another file.",
                seconds: 3.5);
        }
        else if (candidates.Count > 1)
        {
            if (!ShowDeclarationCandidates(candidates, offset, NavigateToResolvedDeclaration, true))
            {
                ShowToolbarStatus("More than one declaration matches this name here. RTLStation will not choose one for you.",
                    seconds: 3.5);
            }
        }
        else
        {
            NavigateToResolvedDeclaration(candidates[0]);
        }
    }

    /// <summary>
    /// Returns an empty list rather than null when the name, tab or language rules out a lookup.
    /// Narrower project lookups are tried before the plain name search.
    /// </summary>
    internal IReadOnlyList<HdlSymbolInfo> ResolveDeclarationCandidates(string symbol, int offset)
    {
        if (string.IsNullOrEmpty(symbol)
            || _activeTab is not { IsTextDocument: true } tab
            || !EditorLanguageResolver.SupportsHdlStructure(ActiveEditorLanguage))
        {
            return Array.Empty<HdlSymbolInfo>();
        }

        // A named port (`.y(...)`) resolves in the instantiated module's declaration, and so
        // does the module name of an instantiation.
        if (CurrentHierarchy.ModuleIndex is { } moduleIndex && tab.FilePath is { Length: > 0 } filePath)
        {
            if (SymbolTokenAt(tab, offset) is { } token)
            {
                // A name after a dot may be a named port connection.
                if (IsPrecededByDot(tab, token))
                {
                    var formal = ProjectDeclarationCandidates.ForNamedFormal(
                        filePath, token.Line, token.Column, symbol, moduleIndex);
                    // An empty result from the formal lookup is not final; the name is then tried
                    // as an instantiation type.
                    if (formal.Count > 0)
                    {
                        return formal;
                    }
                }

                // Otherwise the name may be the type of an instantiation.
                var instantiated = ProjectDeclarationCandidates.ForInstantiationType(
                    filePath, token.Line, token.Column, symbol, moduleIndex);
                if (instantiated.Count > 0)
                {
                    return instantiated;
                }
            }
        }

        // An untitled document passes an empty path, so only the structure items and module index
        // narrow the search.
        return ProjectDeclarationCandidates.ForName(
            symbol, tab.FilePath ?? "", GetStructureItemsForActiveTab(), CurrentHierarchy.ModuleIndex);
    }


    // Whether the nearest non-trivia token before the given one is a dot. Works only from
    // the lexer tokens cached for the current document revision.
    private static bool IsPrecededByDot(EditorTab tab, Editor.SymbolToken token)
    {
        // Cached tokens from an older revision would give wrong offsets, so a stale or missing
        // cache answers false.
        var tokens = tab.CachedTokens;
        if (tokens is null || tab.CachedTokensRevision != tab.DocumentChangeCounter) return false;

        // Binary-search the token the caret is on by its start offset.
        var lo = 0;
        var hi = tokens.Count - 1;
        var index = -1;
        while (lo <= hi)
        {
            // For example, with five tokens the first probe is index 2. The loop narrows lo or hi
            // until a start offset equals the token's start.
            var mid = (lo + hi) / 2;
            var startOffset = tokens[mid].StartOffset;
            if (startOffset == token.StartOffset)
            {
                index = mid;
                break;
            }
            if (startOffset < token.StartOffset) lo = mid + 1;
            else hi = mid - 1;
        }

        // If no token starts at that offset, index stays -1, the loop starts at -2 and never runs,
        // and the answer is false.
        for (var i = index - 1; i >= 0; i--)
        {
            if (tokens[i].IsTrivia) continue;
            // Whitespace and other trivia are skipped, so ". y" and ".y" both count as preceded by
            // a dot.
            return tokens[i].Kind == TokenKind.Dot;
        }
        return false;
    }

    private void NavigateToResolvedDeclaration(HdlSymbolInfo candidate)
    {
        // A declaration without a line cannot be navigated to, so only a status message is shown.
        if (candidate.Declaration is not { HasLine: true } target)
        {
            ShowToolbarStatus("The current analysis recorded no declaration location", seconds: 3.5);
            return;
        }

        // Read as empty path OR (active path set AND same file). Both cases move within the active
        // document, using the line only and dropping the column.
        if (string.IsNullOrEmpty(target.FilePath)
            || _activeTab?.FilePath is { Length: > 0 } activePath
                && RtlProjectFilePolicy.AreSameFile(target.FilePath, activePath))
        {
            NavigateWithinActiveDocument(target.Line);
        }
        else
        {
            NavigateEditorToFileAndLine(target.FilePath, target.Line, target.Column);
        }
    }

    /// <summary>
    /// Runs a syntax check before resolving at offset, then navigates or offers candidates. Any
    /// other outcome falls back to GoToDeclarationAt.
    /// </summary>
    internal async Task GoToDeclarationAfterCheckAsync(int offset)
    {
        if (_activeTab is not { IsTextDocument: true } tab) return;

        // With no token, for example on an `include path, the name-based path runs at once without
        // a check.
        if (SymbolTokenAt(tab, offset) is not { } token)
        {
            GoToDeclarationAt(offset);
            return;
        }

        var revision = tab.DocumentChangeCounter;
        ShowToolbarStatus($"Checking {tab.DisplayName} to find the declaration of '{token.Text}'...",
            seconds: 3.5);
        await RunSyntaxCheckAsync(tab);

        // Aborts if the user switched tabs or edited during the await, since offset may have
        // moved.
        if (!ReferenceEquals(tab, _activeTab) || tab.DocumentChangeCounter != revision)
        {
            ShowToolbarStatus("The document changed while it was being checked - run Go to Declaration again.",
                seconds: 3.5);
            return;
        }

        if (SymbolTokenAt(tab, offset) is not { } recheckedToken
            || !string.Equals(recheckedToken.Text, token.Text, StringComparison.Ordinal))
        {
            ShowToolbarStatus("The name under the cursor could not be re-read - run Go to Declaration again.",
                seconds: 3.5);
            return;
        }

        var resolved = ResolveSymbol(
            tab,
            BuildSymbolRequest(tab, recheckedToken),
            CaptureElaborationContext(),
            CancellationToken.None);
        if (resolved is
            { Outcome: HdlSymbolInfoOutcome.Resolved, Symbol: { DeclarationAvailable: true, Declaration: { } target } })
        {
            NavigateToSymbolDeclaration(target);
            return;
        }
        if (resolved.Outcome == HdlSymbolInfoOutcome.Ambiguous)
        {
            if (!ShowDeclarationCandidates(
                resolved.Candidates!,
                offset,
                NavigateToCandidateDeclaration,
                true))
            {
                ShowToolbarStatus(
                    "More than one declaration matches this name here. RTLStation will not choose one for you.",
                    seconds: 3.5);
            }
            return;
        }

        // A resolved symbol without a declaration, or an Unavailable outcome even after the check,
        // ends in the name-based lookup.
        GoToDeclarationAt(offset);
    }

    private void GoToIncludedFile_Click(object sender, RoutedEventArgs e) => GoToIncludedFileAt(_contextMenuOffset);

    /// <summary>Opens the file the `include directive at <paramref name="offset"/> names, or reports every location searched.</summary>
    private void GoToIncludedFileAt(int offset)
    {
        if (IncludeTargetAt(offset, out string? requested) is { } target)
        {
            NavigateEditorToFileAndLine(target, line: 1, column: 1);
            return;
        }

        // A null requested means the line is not an `include, or no target name was read from it.
        if (requested == null)
        {
            ShowToolbarStatus("Place the cursor on an `include line to open the file it includes.", seconds: 3.5);
            return;
        }

        // A non-null requested is set only after IncludeTargetAt saw a text tab with a non-empty
        // path, which is why the null-forgiving operators below hold. The directive is resolved
        // again with its line number to get a report of the searched locations.
        var line = Editor.Document.GetLineByOffset(offset);
        if (HdlPreprocessor.ResolveIncludeDirective(Editor.Document.GetText(line), _activeTab!.FilePath!,
                ProjectService.ProjectDirectory, ProjectService.Project?.IncludeDirectories,
                ProjectSourceAccess.BuildMemberIncludeRoots(ProjectService.ProjectDirectory,
                    ProjectService.Project?.RtlFiles.Select(f => f.FilePath)), line.LineNumber) is { } resolution)
            ReportUnresolvedInclude(resolution);
    }

    /// <summary>
    /// The file named by the `include directive on the line at <paramref name="offset"/>,
    /// or <see langword="null"/> when the line holds no resolvable `include.
    /// </summary>
    private string? IncludeTargetAt(int offset, out string? requested)
    {
        // Cleared first so every early return leaves requested null, which callers read as "not an
        // include line".
        requested = null;
        if (_activeTab is not { IsTextDocument: true, FilePath: { Length: > 0 } filePath })
        {
            return null;
        }

        // An offset equal to TextLength is allowed, so a caret at the very end of the document
        // still finds its line.
        if (offset < 0 || offset > Editor.Document.TextLength)
        {
            return null;
        }

        var line = Editor.Document.GetText(Editor.Document.GetLineByOffset(offset));
        // Leading whitespace is trimmed so indented directives count. The match is ordinal and
        // case-sensitive.
        if (!line.TrimStart().StartsWith("`include", StringComparison.Ordinal))
        {
            return null;
        }

        return HdlPreprocessor.ResolveIncludeForNavigation(
            line,
            filePath,
            ProjectService.ProjectDirectory,
            ProjectService.Project?.IncludeDirectories,
            ProjectSourceAccess.BuildMemberIncludeRoots(
                ProjectService.ProjectDirectory,
                ProjectService.Project?.RtlFiles.Select(f => f.FilePath)),
            out requested);
    }

    /// <summary>
    /// Looks the name up only in this file's HDL structure, not the project's, and reports when it
    /// is missing.
    /// </summary>
    private void InspectSymbolAt(int offset)
    {
        if (!EditorLanguageResolver.SupportsHdlStructure(ActiveEditorLanguage))
        {
            ShowToolbarStatus("This file type has no HDL structure to inspect.", seconds: 3.5);
            return;
        }

        var symbol = SymbolAt(offset);
        // RevealStructureItem returns true once it has shown the item, which ends the command.
        if (RevealStructureItem(symbol))
            return;

        ShowToolbarStatus(
            symbol.Length == 0
                ? "Place the cursor on a name to inspect it."
                : $"'{symbol}' is not in this file's HDL structure.",
            seconds: 3.5);
    }

    private void NavigateWithinActiveDocument(int line)
    {
        // The origin is recorded before the caret moves, so back-navigation returns to where the
        // jump started.
        RecordNavigationOrigin(_activeTab?.FilePath, line);
        try
        {
            var clamped = Math.Clamp(line, 1, Editor.Document.LineCount);
            var targetOffset = Editor.Document.GetLineByNumber(clamped).Offset;
            // Folds are expanded before the caret is placed so the target line is not hidden
            // inside a collapsed region.
            ExpandFoldsAt(targetOffset);
            Editor.CaretOffset = targetOffset;
            Editor.ScrollToLine(clamped);
            Editor.Focus();
        }
        catch
        {

        }
    }
}
