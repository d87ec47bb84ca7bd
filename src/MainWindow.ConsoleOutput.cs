/*
 * Builds autocomplete requests and shows their popup, and also drives the bottom read-only console
 * panel of the main window. For completion, BuildCompletionContext makes one caret probe over the
 * tab's tokens and joins it with analysis artifacts from ResolveCompletionAnalysis, which uses an
 * include fragment first, then a root source map. ShowCompletionWindow then themes and sizes the
 * popup, and the window clears _completionWindow when it closes. Console writes go through
 * AppendConsoleEntry into _consoleBuffer under a session; the fallback is the application session
 * that InitConsole starts, so entries made before InitConsole are dropped. Buffer changes,
 * possibly from other threads, are marshalled to the dispatcher and coalesced into one
 * RenderConsole pass that snapshots, filters, renders and auto-scrolls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using TalnoLor.CodeActions;
using TalnoLor.Completion;
using TalnoLor.ConsoleModel;
using TalnoLor.HdlEngine.Lexer;
using TalnoLor.HdlEngine.Preprocessor;
using TalnoLor.Logging;

namespace TalnoLor
{
    public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        // MIGRIRANO: Advanced Autocomplete Motor (UI sloj).
        // Backend parsing + context detection + provideri sada žive u HdlEngine/Completion.
        private CompletionContext BuildCompletionContext(EditorTab tab, IReadOnlyList<Token> tokens, long tokensRevision)
        {
            int caret = Math.Clamp(Editor.CaretOffset, 0, Editor.Document.TextLength);
            TextLocation caretLoc = Editor.Document.GetLocation(caret);

            // caret lifecycle i prefix odredjuju se jednim odgovorom. Nijedan deo
            // ovog metoda ne trazi granice ili prefiks lexerom ponovo.
            CaretProbeResult probe = CompletionCaretProbe.Probe(
                tokens, tokensRevision, tab.DocumentChangeCounter, caret);

            // leksikaliziran/preprocesovan include-fragment ima sopstveni
            // token som, indeks korenskih linija i SourceMap. Svaki silazni context/provider/
            // exclusion rad tada koristi TACNO te umetnute artefakte.
            (CodeActionContext? analysis, int caretLine, IReadOnlyList<HdlMacroDefinition> macros) =
                ResolveCompletionAnalysis(tab, caretLoc.Line);

            // AnalysisIsStale is true whenever the last analysis ran on an older edit counter than
            // the current text. Project keeps the published hierarchy but swaps in
            // _scopeModuleIndex when one is set. Instantiation is resolved from the same token
            // list the probe used.
            CompletionContext context = new CompletionContext
            {
                DocumentId = tab.DocumentId,
                FilePath = tab.FilePath,
                DocumentRevision = tab.DocumentChangeCounter,
                // Explicitan Verilog/SystemVerilog fajl odlucuje o jeziku; ostali idu po tabu.
                Language = EffectiveHdlLanguage(tab.FilePath) is { } hdl
                        && (hdl == RtlLanguage.Verilog || hdl == RtlLanguage.SystemVerilog)
                    ? (hdl == RtlLanguage.SystemVerilog
                        ? TalnoLor.Editor.EditorLanguage.SystemVerilog
                        : TalnoLor.Editor.EditorLanguage.Verilog)
                    : LanguageOf(tab),
                CaretOffset = caret, CaretLine = caretLine, CaretColumn = caretLoc.Column,
                Prefix = probe.Prefix,
                ReplacementStartOffset = probe.ReplacementStartOffset,
                ReplacementLength = probe.ReplacementLength,
                IsInComment = probe.IsInComment, IsInString = probe.IsInString,
                IsInNumericLiteral = probe.IsInNumericLiteral,
                TokensAreCurrent = probe.TokensAreCurrent,
                AnalysisIsStale = tab.AnalyzedChangeCounter != tab.DocumentChangeCounter,
                Analysis = analysis,
                Symbols = tab.SymbolIndex,
                Project = ProjectService.IsProjectOpen
                    // Samo modulska projekcija iz OBJAVLJENOG skupa; drugi snippet polja
                    // (Packages/TopModule/UnresolvedInstantiations) ostaju outline-stabilni.
                    ? CurrentHierarchy with { ModuleIndex = _scopeModuleIndex ?? CurrentHierarchy.ModuleIndex }
                    : null,
                Instantiation = InstantiationContextResolver.Resolve(tokens, caret),
                IncludeSnippets = _editorSettingsService.Current.ShowCompletionSnippets,
                IsMacroPosition = probe.IsMacroPosition,
                Macros = macros
            };
            return context;
        }

        /// <summary>
        /// artefakti za kompletiranje/potpis iznutra preprocesovanog include fragmenta.
        /// Bez fragmenta vraca sacuvani artefakt sa caret-om u transformisanom (aktivnom) root-source-u.
        /// </summary>
        private static (CodeActionContext? analysis, int caretLine, IReadOnlyList<HdlMacroDefinition> macros) ResolveCompletionAnalysis(
            EditorTab tab, int caretLine)
        {
            // A fragment context wins over the tab's own analysis, so completion inside an include
            // uses the fragment's parse, scopes and source map.
            TalnoLor.Editor.IncludeFragmentContext? frag = tab.FragmentContext;
            if (frag != null)
            {
                int? expanded = TalnoLor.Editor.IncludeCaretTranslator.FragmentLineToExpanded(
                    frag.SourceMap, frag.Instance, caretLine);
                // If the fragment line has no mapping in the expanded source, the caret is pinned
                // to the instance's first expanded line. Completion still gets a valid position
                // and macro set instead of failing.
                int fragLine = expanded ?? frag.Instance.FirstExpandedLine;
                // DocumentRevision here is the analyzed counter, not the current edit counter,
                // because the fragment artifacts belong to that analysis.
                return (new CodeActionContext
                {
                    DocumentId = tab.DocumentId,
                    FilePath = frag.FragmentPath,
                    DocumentRevision = tab.AnalyzedChangeCounter,
                    Language = frag.Language,
                    Parse = frag.Parse,
                    Scopes = frag.Scopes,
                    References = frag.References,
                    SourceMap = frag.SourceMap
                }, fragLine,
                   TalnoLor.Editor.IncludeCaretTranslator.MacrosVisibleAt(frag.MacroEvents, fragLine));
            }

            CodeActionContext? analysis = tab.CodeActionContext;
            // With a source map, the root caret line is converted to its line in the preprocessed
            // source. Macros are then taken as visible at that expanded line, so only definitions
            // seen before that point are offered.
            if (analysis?.SourceMap != null)
            {
                int? expanded = TalnoLor.Editor.IncludeCaretTranslator.RootLineToExpanded(
                    analysis.SourceMap, caretLine);
                int activeLine = expanded ?? caretLine;
                return (analysis, activeLine,
                   TalnoLor.Editor.IncludeCaretTranslator.MacrosVisibleAt(analysis.MacroEvents, activeLine));
            }
            // Without a source map there is no line translation and no macro list, so macro
            // completion has nothing to offer.
            return (tab.CodeActionContext, caretLine, Array.Empty<HdlMacroDefinition>());
        }

        /// <summary>
        /// The popup replaces the span [ReplacementStartOffset, ReplacementStartOffset +
        /// ReplacementLength). For example, start 10 and length 3 makes the end offset 13.
        /// </summary>
        private void ShowCompletionWindow(CompletionResult result)
        {
            // CloseWhenCaretAtBeginning closes the popup once the caret moves back to StartOffset,
            // for example after the typed prefix is backspaced away.
            _completionWindow = new CompletionWindow(Editor.TextArea)
            {
                StartOffset = result.ReplacementStartOffset,
                EndOffset = result.ReplacementStartOffset + result.ReplacementLength,
                CloseWhenCaretAtBeginning = true
            };

            // Each engine item is wrapped for AvalonEdit, and list order follows result.Items.
            foreach (CompletionItem item in result.Items)
                _completionWindow.CompletionList.CompletionData.Add(new HdlCompletionData(item));

            // Inicijalni fokus select-a prvi relevantan item po prefiksu.
            _completionWindow.CompletionList.SelectItem(Editor.Document.GetText(
                result.ReplacementStartOffset,
                Math.Max(0, Math.Min(Editor.CaretOffset, Editor.Document.TextLength) - result.ReplacementStartOffset)));

            // Theme and width are set before Show so the popup does not open with default colours
            // first.
            ApplyCompletionTheme(_completionWindow);
            // za providere koji nose detalj tipa/veze (instance-port, net, var)
            // prozor ide na sirinu koja ga prikazuje; ostali ostaju kompaktni.
            SizeForDetails(_completionWindow, result);
            // The Closed handler clears _completionWindow, which is the only place the field is
            // reset after a popup is shown.
            _completionWindow.Closed += CompletionWindowClosed;
            _completionWindow.Show();
        }

        // Prikaz-mehanizam za detalj stavke (entitet/port na drugoj liniji) je vec ugradjen u
        // HdlCompletionData; ovde se samo prozor sizuje kad rezultat sadrzi detalje.
        private static void SizeForDetails(CompletionWindow window, CompletionResult result)
        {
            // A single item with a non-empty Detail is enough to widen the window. Otherwise the
            // default width set by CompletionWindow stays.
            bool any = false;
            foreach (CompletionItem item in result.Items)
            {
                if (!string.IsNullOrEmpty(item.Detail)) { any = true; break; }
            }
            if (!any)
            {
                return;
            }

            window.Width = 340;
        }

        private static void ApplyCompletionTheme(CompletionWindow window)
        {
            // Resource references rather than fixed brushes mean a later theme swap recolours the
            // open popup.
            window.SetResourceReference(Control.BackgroundProperty, "ThemeSurfaceElevatedBg");
            window.SetResourceReference(Control.BorderBrushProperty, "ThemeBorderBrush");
            window.SetResourceReference(Control.ForegroundProperty, "ThemeTextBrush");
            // Uklanjamo template-injected dark ListBox tint pre nego što idu lokalne teme.
            window.CompletionList.Background = System.Windows.Media.Brushes.Transparent;
            // ApplyTemplate creates the inner ListBox part now; without it, the first
            // ApplyCompletionListTheme call would find no ListBox and return early.
            window.CompletionList.ApplyTemplate();
            ApplyCompletionListTheme(window);
            // Loaded re-applies list styling once the popup is in the visual tree, covering a
            // ListBox that only exists after loading.
            window.Loaded += (_, _) => ApplyCompletionListTheme(window);   // re-apply on load / app theme swap
        }

        private static void ApplyCompletionListTheme(CompletionWindow window)
        {
            // The list part may not exist yet, so this method is run twice: once right after
            // ApplyTemplate and once on Loaded.
            CompletionListBox? listBox = window.CompletionList.ListBox;
            if (listBox is null) return;
            listBox.Background = System.Windows.Media.Brushes.Transparent;
            listBox.BorderThickness = new Thickness(0);
            listBox.SetResourceReference(Control.ForegroundProperty, "ThemeTextBrush");
            // Disabling horizontal scrolling keeps long entries inside the popup width.
            ScrollViewer.SetHorizontalScrollBarVisibility(listBox, ScrollBarVisibility.Disabled);
            // The application-wide ListBoxItem style, when one exists, replaces the container
            // style so rows match other themed lists.
            if (Application.Current?.TryFindResource(typeof(ListBoxItem)) is Style style)
                listBox.ItemContainerStyle = style;
        }

        /// <summary>
        /// The handler is detached so a closed window holds no reference back to MainWindow.
        /// </summary>
        private void CompletionWindowClosed(object? sender, EventArgs e)
        {
            if (sender is CompletionWindow win)
                win.Closed -= CompletionWindowClosed;

            // The field is cleared only when it still points at this window, so a newer popup
            // opened before the old one closed is not lost.
            if (_completionWindow == sender)
                _completionWindow = null;
        }

        // MIGRIRANO: Bottom panel konzola kao IDE read-only output panel.
        // Kanonski tok: mutator -> changed -> jedan coalesced paint -> list render.
        // Nema direktnog Console.Text pisanja izvan RenderConsole.

        /// <summary>
        /// Inicijalizuje konzolu. Mora se pozvati jednom pri ucitavanju prozora,
        /// nakon sto su xaml kontrole i glavne servis stabilni.
        /// </summary>
        internal void InitConsole()
        {
            // The application session must exist before any message is added, because
            // AppendConsoleEntry drops entries that have no session.
            _applicationConsoleSession = _consoleBuffer.StartSession(ConsoleSessionType.Application, "RTLStation", DateTimeOffset.Now);
            // The entry limit and auto-scroll flag come from saved settings before the Changed
            // subscription, so the first render already uses them.
            _consoleBuffer.SetMaxEntries(_appSettings.ConsoleMaxEntries);
            _consoleAutoScrollEnabled = _appSettings.ConsoleAutoScroll;
            _consoleBuffer.Changed += OnConsoleBufferChanged;

            InitConsoleSearch();
            ApplyConsoleWordWrap(_appSettings.ConsoleWordWrap);
            // This startup line lands in the application session and raises Changed, which queues
            // a render.
            AddConsoleMessage("RTLStation 1.0.74 started.", ConsoleMessageType.Info,
                ConsoleSource.Application, ConsoleCategory.Startup);
            // An explicit render request also covers the empty-placeholder state when nothing has
            // changed yet.
            RequestConsoleRender();
        }

        /// <summary>
        /// Detaches the buffer and search bar handlers that InitConsole attached; it should pair
        /// with one InitConsole call.
        /// </summary>
        internal void ReleaseConsole()
        {
            _consoleBuffer.Changed -= OnConsoleBufferChanged;
            ReleaseConsoleSearch();
        }

        private void OnConsoleBufferChanged()
        {
            // Changed may fire off the UI thread; those calls are posted at Background priority
            // and then join the same coalesced render path.
            if (Dispatcher.CheckAccess())
                RequestConsoleRender();
            else
                Dispatcher.BeginInvoke(new Action(RequestConsoleRender), DispatcherPriority.Background);
        }

        /// <summary>
        /// Short form: Application source, General category, no details and no location.
        /// </summary>
        internal void AddConsoleMessage(string message, ConsoleMessageType type = ConsoleMessageType.Info)
            => AddConsoleMessage(message, type, ConsoleSource.Application, ConsoleCategory.General, null);

        internal void AddConsoleMessage(string message, ConsoleMessageType type,
            ConsoleSource source, ConsoleCategory category, string? details = null,
            ConsoleSourceLocation? location = null)
        {
            // Every plain message, block or run start clears _lastConsoleWarningSignature before
            // appending.
            _lastConsoleWarningSignature = null;
            AppendConsoleEntry(ConsoleText.FromMessageType(type), source, category, message, details, location);
        }

        /// <summary>
        /// A block becomes one entry: the first line is the message and the rest are joined as
        /// details. For example, ["A","B","C"] gives message "A" and details "B" and "C" on
        /// separate lines; a one-line block has null details, and an empty list adds nothing.
        /// </summary>
        internal void AddConsoleBlock(IReadOnlyList<string> lines)
        {
            if (lines.Count == 0) return;
            string message = lines[0];
            string? details = lines.Count > 1 ? string.Join(Environment.NewLine, lines.Skip(1)) : null;
            _lastConsoleWarningSignature = null;
            AppendConsoleEntry(ConsoleSeverity.Information, ConsoleSource.ProjectAnalysis,
                ConsoleCategory.Analysis, message, details, null);
        }

        internal ConsoleRunSession BeginConsoleRun(long runId, string operationType, string targetLabel)
        {
            _lastConsoleWarningSignature = null;
            // The session type is chosen by a case-insensitive "Project" substring, so
            // "ProjectAnalysis" counts as a project run and any other operation name counts as a
            // file run.
            ConsoleSessionType type = operationType.Contains("Project", StringComparison.OrdinalIgnoreCase)
                ? ConsoleSessionType.ProjectAnalysis : ConsoleSessionType.FileAnalysis;
            ConsoleSession consoleSession = _consoleBuffer.StartSession(type, targetLabel, DateTimeOffset.Now);
            // The run object stores the buffer session id, and later writes and the footer find
            // their session through that id.
            ConsoleRunSession session = new ConsoleRunSession(runId, operationType, targetLabel, DateTimeOffset.Now)
            {
                ConsoleSessionId = consoleSession.Id
            };
            AppendConsoleEntry(ConsoleSeverity.Information, SourceFor(type), ConsoleCategory.Analysis,
                operationType + " started - " + targetLabel, null, null, consoleSession);
            return session;
        }

        internal void WriteConsoleRunLine(ConsoleRunSession session, string message, ConsoleMessageType type = ConsoleMessageType.Info)
        {
            // WriteLine refuses output once the run has reached a terminal state; such lines are
            // only logged, never shown.
            if (!session.WriteLine(message, type))
            {
                AppLog.Logger.Warning("Console", $"Rejected late console output for Run {session.RunId} (already {session.State}): {message}");
                return; // ne dozvoljava izlaz posle terminalnog stanja
            }
            // Run output goes to the run's own session, or to the application session when that id
            // is no longer in the buffer.
            AppendConsoleEntry(ConsoleText.FromMessageType(type),
                SourceForRun(session), ConsoleCategory.Analysis, message, null, null, FindConsoleSession(session));
        }

        /// <summary>
        /// Complete, Cancel and Fail differ only in the target state and the transition they try on
        /// the run.
        /// </summary>
        internal void CompleteConsoleRun(ConsoleRunSession session, int errors, int warnings, int information)
            => FinishConsoleRun(session, ConsoleSessionState.Completed, s => s.TryComplete(errors, warnings, information));

        internal void CancelConsoleRun(ConsoleRunSession session, int errors, int warnings, int information)
            => FinishConsoleRun(session, ConsoleSessionState.Canceled, s => s.TryCancel(errors, warnings, information));

        internal void FailConsoleRun(ConsoleRunSession session, int errors, int warnings, int information)
            => FinishConsoleRun(session, ConsoleSessionState.Failed, s => s.TryFail(errors, warnings, information));

        private void FinishConsoleRun(ConsoleRunSession session, ConsoleSessionState state, Func<ConsoleRunSession, bool> transition)
        {
            if (session == null) return;
            // The transition runs first and acts as a guard: a second finish on the same run fails
            // here and appends no footer.
            if (!transition(session))
            {
                AppLog.Logger.Warning("Console", $"Ignored duplicate terminal state for Run {session.RunId} (already {session.State}).");
                return; // duplo stanje -> no-op
            }
            ConsoleSession? cs = FindConsoleSession(session);
            string? footer = session.BuildFooterText();
            // The footer is appended before the session ends so it belongs inside that session. A
            // failed run logs it as an error; any other end state logs it as information.
            if (!string.IsNullOrEmpty(footer))
                AppendConsoleEntry(state == ConsoleSessionState.Failed ? ConsoleSeverity.Error : ConsoleSeverity.Information,
                    SourceForRun(session), ConsoleCategory.Analysis, footer, null, null, cs);
            if (cs != null) _consoleBuffer.EndSession(cs, state, DateTimeOffset.Now);
        }

        private ConsoleSession? FindConsoleSession(ConsoleRunSession run)
        {
            // Linear search by id; when nothing matches, the application session is returned, so
            // callers rarely get null.
            foreach (ConsoleSession session in _consoleBuffer.Sessions)
                if (session.Id == run.ConsoleSessionId) return session;
            return _applicationConsoleSession;
        }

        private static ConsoleSource SourceFor(ConsoleSessionType type)
            => type == ConsoleSessionType.ProjectAnalysis
                ? ConsoleSource.ProjectAnalysis : ConsoleSource.FileAnalysis;

        /// <summary>
        /// A null OperationType counts as a file run; otherwise the same "Project" substring test
        /// as BeginConsoleRun applies.
        /// </summary>
        private static ConsoleSource SourceForRun(ConsoleRunSession run)
            => (run.OperationType?.Contains("Project", StringComparison.OrdinalIgnoreCase) ?? false)
                ? ConsoleSource.ProjectAnalysis : ConsoleSource.FileAnalysis;

        private void AppendConsoleEntry(ConsoleSeverity severity, ConsoleSource source, ConsoleCategory category,
            string message, string? details, ConsoleSourceLocation? location, ConsoleSession? session = null)
        {
            // With no session given, the application session is used. If that is still null
            // (before InitConsole), the entry is silently dropped.
            ConsoleSession? cs = session ?? _applicationConsoleSession;
            if (cs == null) return;
            _consoleBuffer.Append(cs, message, severity, source, category, DateTimeOffset.Now,
                details, location);
        }

        /// <summary>
        /// Thin wrappers that stamp the current local time; callers own the matching
        /// EndConsoleSession.
        /// </summary>
        internal ConsoleSession BeginConsoleSession(ConsoleSessionType type, string displayName)
            => _consoleBuffer.StartSession(type, displayName, DateTimeOffset.Now);

        internal void EndConsoleSession(ConsoleSession session, ConsoleSessionState state)
            => _consoleBuffer.EndSession(session, state, DateTimeOffset.Now);

        // Zahtev za paint; uvek koalescira na UI dispatcher-u.
        internal void RequestConsoleRender()
        {
            // While a render is queued, further requests are ignored, so a burst of appends
            // produces one RenderConsole call.
            if (_consoleRenderPending)
                return;

            _consoleRenderPending = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The flag is cleared before rendering, so a change raised during RenderConsole
                // queues a fresh pass instead of being lost.
                _consoleRenderPending = false;
                RenderConsole();
            }), DispatcherPriority.Background);
        }

        private void RenderConsole()
        {
            // Projekcija se gradi nad snapshot-om i primenjuje tek ako je generacija jos aktuelna.
            long generation = ++_consoleProjectionGeneration;
            // Work is done on a buffer snapshot, and filter selections that no longer exist in it
            // are dropped before projecting.
            _consoleSnapshot = _consoleBuffer.Snapshot();
            _consoleFilter = ConsoleViewProjection.DropUnavailableSelections(_consoleSnapshot, _consoleFilter);
            ConsoleProjection projection = ConsoleViewProjection.Project(_consoleSnapshot, _consoleFilter);
            // The projection is used only if no later RenderConsole has advanced the generation
            // counter meanwhile.
            if (generation != _consoleProjectionGeneration)
                return;

            _consoleProjection = projection;
            var rows = ConsoleListRowBuilder.Build(projection, _consoleSnapshot, _appSettings.ConsoleShowTimestamps);
            // With no rows the list is hidden and a placeholder explains why, based on the filter
            // and snapshot. The automation name carries the same text for screen readers.
            var hasRows = rows.Count > 0;
            ConsoleList.ItemsSource = hasRows ? rows : null;
            ConsoleList.Visibility = hasRows ? Visibility.Visible : Visibility.Collapsed;
            ConsolePlaceholderText.Visibility = hasRows ? Visibility.Collapsed : Visibility.Visible;
            if (!hasRows)
            {
                string placeholder = ConsoleViewProjection.DescribeEmpty(_consoleFilter, _consoleSnapshot);
                ConsolePlaceholderText.Text = placeholder;
                AutomationProperties.SetName(ConsolePlaceholderText, placeholder);
            }

            // Status is refreshed on every render, then a scroll to the end is requested if
            // following is on.
            RenderConsoleStatus();
            RequestConsoleScrollToEnd();
        }

        private void RenderConsoleStatus()
        {
            // The status is the projection result text plus optional suffixes, for example " ·
            // auto-scroll paused (collection continues) · filtered" when both conditions hold.
            string status = _consoleProjection.ResultText;
            if (!_consoleAutoScrollEnabled)
                status += " · auto-scroll paused (collection continues)";
            if (_consoleFilter.IsActive)
                status += " · filtered";
            ConsoleStatusText.Text = status;
            AutomationProperties.SetName(ConsoleStatusText, "");
        }

        private void ConsoleList_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Scroll events caused by content growth are ignored so that new rows do not switch
            // following off.
            if (e.ExtentHeightChange != 0)
                return; // izmena visine sadrzaja, ne korisnicko skrolovanje
            // Distance from the bottom, for example extent 1000, viewport 200 and offset 795 gives
            // 5. Following stays on only while that distance is within the tolerance.
            double bottom = e.ExtentHeight - e.ViewportHeight - e.VerticalOffset;
            _consoleFollowLatest = bottom <= ConsoleScrollBottomTolerance; // auto-follow samo ako je na samom dnu
        }

        private void RequestConsoleScrollToEnd()
        {
            // Scrolling needs both the auto-scroll setting and the user being at the bottom; the
            // pending flag coalesces requests.
            if (!_consoleAutoScrollEnabled || !_consoleFollowLatest)
                return;

            if (_consoleScrollPending)
                return;

            _consoleScrollPending = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _consoleScrollPending = false;
                // Both conditions are checked again in the callback because the user may have
                // scrolled up or paused auto-scroll before it ran.
                if (_consoleAutoScrollEnabled && _consoleFollowLatest)
                    ScrollConsoleToEnd();
            }), DispatcherPriority.Background);
        }

        internal void ScrollConsoleToEnd()
        {
            // An empty list has no last item to scroll to.
            if (ConsoleList.Items.Count == 0)
                return;
            ConsoleList.ScrollIntoView(ConsoleList.Items[ConsoleList.Items.Count - 1]);
        }

        // --- Unutrasnja podesavanja konzole (Options dijalog) ---

        internal bool GetConsoleWordWrapSetting() => _appSettings.ConsoleWordWrap;

        /// <summary>
        /// The setting is persisted and applied at once. Disabling the horizontal scrollbar
        /// constrains row width so long lines wrap, while Auto lets them scroll sideways.
        /// </summary>
        internal void OnConsoleWordWrapSettingChanged(bool wordWrap)
        {
            MarkSettingsExplicitlyChanged();
            _appSettings.ConsoleWordWrap = wordWrap;
            ApplyConsoleWordWrap(wordWrap);
        }

        private void ApplyConsoleWordWrap(bool wordWrap)
            => ScrollViewer.SetHorizontalScrollBarVisibility(ConsoleList,
                wordWrap ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto);

        internal int GetConsoleMaxEntriesSetting() => _consoleBuffer.MaxEntries;

        internal void OnConsoleMaxEntriesSettingChanged(int maxEntries)
        {
            // The requested limit is clamped first, and an unchanged clamped value makes no
            // settings change; the clamped value is what gets saved.
            int clamped = ConsoleBuffer.ClampMaxEntries(maxEntries);
            if (clamped == _consoleBuffer.MaxEntries)
                return;
            MarkSettingsExplicitlyChanged();
            _appSettings.ConsoleMaxEntries = clamped;
            _consoleBuffer.SetMaxEntries(clamped);
        }

        internal bool GetConsoleShowTimestampsSetting() => _appSettings.ConsoleShowTimestamps;

        /// <summary>
        /// Rows are built with the timestamp flag, so a change needs a full re-render.
        /// </summary>
        internal void ApplyConsoleTimestampVisibility(bool showTimestamps)
        {
            if (_appSettings.ConsoleShowTimestamps == showTimestamps)
                return;
            MarkSettingsExplicitlyChanged();
            _appSettings.ConsoleShowTimestamps = showTimestamps;
            RequestConsoleRender();
        }

        internal bool GetConsoleAutoScrollSetting() => _appSettings.ConsoleAutoScroll;

        /// <summary>
        /// Enabling auto-scroll resumes following and jumps to the end at once; both enabling and
        /// disabling refresh the status suffix.
        /// </summary>
        internal void OnConsoleAutoScrollSettingChanged(bool enabled)
        {
            if (_consoleAutoScrollEnabled == enabled)
                return;
            MarkSettingsExplicitlyChanged();
            _appSettings.ConsoleAutoScroll = enabled;
            _consoleAutoScrollEnabled = enabled;
            if (enabled)
            {
                _consoleFollowLatest = true;
                ScrollConsoleToEnd();
            }
            RenderConsoleStatus();
        }

        // Console search + status footer = reusable PanelSearchBar (same as Build/VCD/History).
        private void InitConsoleSearch()
        {
            // Query changes and dismissal both go through the filter and the coalesced render;
            // ReleaseConsoleSearch removes the same handlers.
            ConsoleSearchBar.SearchTargetName = "console output";
            ConsoleSearchBar.QueryChanged += OnConsoleSearchQueryChanged;
            ConsoleSearchBar.Dismissed += OnConsoleSearchDismissed;
        }

        private void ReleaseConsoleSearch()
        {
            ConsoleSearchBar.QueryChanged -= OnConsoleSearchQueryChanged;
            ConsoleSearchBar.Dismissed -= OnConsoleSearchDismissed;
        }

        private void OnConsoleSearchQueryChanged(object sender, EventArgs e)
        {
            // Only the query part of the filter record is replaced; other selections stay.
            _consoleFilter = _consoleFilter with { Query = ConsoleSearchBar.Query };
            RequestConsoleRender();
        }

        private void OnConsoleSearchDismissed(object sender, EventArgs e)
        {
            // Dismissing the bar clears the query, so the list shows the unsearched view again.
            _consoleFilter = _consoleFilter with { Query = "" };
            RequestConsoleRender();
        }

        internal void FocusConsoleSearchCommand()
        {
            // The bar is opened before focusing, so the query box can take focus.
            ConsoleSearchBar.Open();
            ConsoleSearchBar.FocusQuery();
        }
    }
}
