/*
 * Design Inspector handling for the main window: caret moves, project-hierarchy rows and
 * Problems-panel diagnostics are each turned into an InspectorSelectionRequest and passed to
 * RunInspectorRequestAsync. That method checks the snapshot cache, builds a snapshot off the
 * request, and applies the result only if no newer request has started since, using the shared
 * _inspectorSequence counter. The fields _inspectorRequest, _inspectorSnapshot,
 * _inspectorPendingRequest, _inspectorCts and _inspectorCache hold the state that every entry
 * point, toolbar handler and invalidation hook reads or replaces. Invalidation hooks for a closing
 * tab, a replaced file analysis or a republished project analysis drop cache entries, then either
 * reissue the current request or mark the shown snapshot stale. InitDesignInspector creates the
 * caret-follow timer, so callers that run earlier reach it only through null-conditional calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TalnoLor.Diagnostics;
using TalnoLor.Editor;
using TalnoLor.HdlEngine.Symbols;
using TalnoLor.HdlEngine.SymbolInfo;
using TalnoLor.Inspector;
using TalnoLor.Logging;
using TalnoLor.Project;

namespace TalnoLor;

// MainWindow, part for .DesignInspector
public partial class MainWindow
{
    // ── Design Inspector ───────────────────────────────────────────

    internal void ApplyDelimiterMatchTheme()
    {
        // When no delimiter renderer exists yet, nothing is updated and the method returns
        // quietly.
        if (_delimiterRenderer is null) return;
        _delimiterRenderer.UpdateBrushes(
            ThemeColor("ThemeTreeActiveMarker", Colors.Gray),
            ThemeColor("ThemeErrorTextBrush", Colors.OrangeRed));
    }

    /// <summary>
    /// Returns the colour of a theme brush resource, or the fallback when the key is missing or the
    /// resource is not a SolidColorBrush.
    /// </summary>
    private static Color ThemeColor(string key, Color fallback)
    {
        return Application.Current.Resources[key] is SolidColorBrush brush ? brush.Color : fallback;
    }

    internal void InitDesignInspector()
    {
        // Debounce timer: every caret sync restarts it, so the inspector follows only after the
        // caret rests for InspectorFollowDelayMs.
        _inspectorFollowTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(InspectorFollowDelayMs)
        };
        _inspectorFollowTimer.Tick += (_, _) =>
        {
            // Stopping inside Tick makes the timer one-shot; without it the follow would repeat on
            // every interval.
            _inspectorFollowTimer!.Stop();
            FollowCaretInDesignInspector();
        };
        // Mouse clicks skip the debounce and follow at once through FollowCaretAfterEditorClick.
        Editor.TextArea.TextView.MouseLeftButtonUp += FollowCaretAfterEditorClick;

        // Restore persisted tab and view choice.
        int tab = InspectorTabs.IndexOf(_appSettings.InspectorDefaultTab);
        // The persisted tab name maps to -1 when unknown, and the count check guards against more
        // names than real tabs, so a bad setting leaves the default tab.
        if (tab >= 0 && tab < DesignInspectorTabs.Items.Count)
            DesignInspectorTabs.SelectedIndex = tab;
        // Only the exact ordinal value "List" picks the list view; null, other casing or any other
        // value falls back to the block view.
        if (string.Equals(_appSettings.InspectorTraceView, "List", StringComparison.Ordinal))
            DesignInspectorTraceListBtn.IsChecked = true;
        else
            DesignInspectorTraceBlockBtn.IsChecked = true;

        // Paints the initial state so the panel is not blank before the first request.
        RenderDesignInspector();
    }

    // ── Inspector entry points ─────────────────────────────────────

    internal void InspectSymbol(HdlSymbolInfo symbol, InspectorSelectionSource source)
    {
        // Explicit inspect commands pass activatePanel true, which brings the panel forward; caret
        // following and adjacent navigation pass false.
        InspectorSelectionRequest request = BuildSymbolRequest(symbol, source);
        RequestInspectorSelection(request, activatePanel: true);
    }

    internal void InspectProjectRow(RtlProjectHierarchyNode node)
    {
        // A row with an empty module name has nothing to project, so only a status message is
        // shown.
        if (node.ModuleName.Length == 0)
        {
            ShowToolbarStatus("This row names no design unit, so there is nothing to inspect.");
            return;
        }

        // Rows without an instance name become definition requests; instance rows prefer the
        // instantiation position, e.g. InstanceLine 0 falls back to node.Line and node.Column.
        InspectorSelectionRequest request = string.IsNullOrEmpty(node.InstanceName)
            // A top file or include has no instantiation identity — inspect it as a definition.
            ? new InspectorSelectionRequest
            {
                Kind = InspectorTargetKind.ModuleDefinition,
                Source = InspectorSelectionSource.ProjectModule,
                ProjectId = CurrentProjectId,
                FilePath = node.FilePath ?? "",
                ElaborationRevision = _hierarchyRevision.Current,
                HierarchyStamp = CurrentHierarchy.AnalysisStamp,
                ModuleName = node.ModuleName,
                Line = node.Line,
                Column = node.Column,
                DisplayName = node.ModuleName
            }
            : new InspectorSelectionRequest
            {
                Kind = InspectorTargetKind.ModuleInstance,
                Source = InspectorSelectionSource.ProjectInstance,
                ProjectId = CurrentProjectId,
                FilePath = node.InstanceFilePath ?? node.FilePath ?? "",
                ElaborationRevision = _hierarchyRevision.Current,
                HierarchyStamp = CurrentHierarchy.AnalysisStamp,
                ModuleName = node.ModuleName,
                InstanceName = node.InstanceName,
                Line = node.InstanceLine > 0 ? node.InstanceLine : node.Line,
                Column = node.InstanceLine > 0 ? node.InstanceColumn : node.Column,
                DisplayName = node.InstanceName
            };
        RequestInspectorSelection(request, activatePanel: true);
    }

    internal void InspectDiagnostic(ProblemsDiagnosticItem item)
    {
        // Diagnostics with these three ids are routed to include-file inspection, but only with a
        // non-empty path and an open project.
        if ((item.InternalId is "HDLX0009" or "HDLX0010" or "HDLX0022") &&
            item.FilePath.Length > 0 && ProjectService.IsProjectOpen)
        {
            InspectIncludeFile(item.FilePath, InspectorSelectionSource.ProblemsPanel);
            return;
        }

        // A diagnostic inside the active file may have a resolved symbol behind it.
        EditorTab? tab = _activeTab;
        // Symbol resolution is tried only when the diagnostic lies in the active text tab, that
        // tab has a symbol index, and the line is positive.
        if (tab is { IsTextDocument: true, SymbolIndex: { } index } &&
            item.FilePath.Length > 0 && tab.MatchesPath(item.FilePath) && item.Line > 0)
        {
            string token = TokenTextAt(item.Line, item.Column);
            if (token.Length > 0)
            {
                IReadOnlyList<HdlSymbolInfo> symbols = index.Resolve(item.Line, item.Column, token);
                // Exactly one match is required; zero or several matches fall through to
                // inspecting the plain source location.
                if (symbols.Count == 1)
                {
                    InspectorSelectionRequest request = BuildSymbolRequest(symbols[0],
                        InspectorSelectionSource.ProblemsPanel);
                    RequestInspectorSelection(request, activatePanel: true);
                    return;
                }
            }
        }

        // No symbol: inspect the diagnostic location itself, with a source-location snapshot.
        var location = new InspectorSelectionRequest
        {
            Kind = InspectorTargetKind.SourceLocation,
            Source = InspectorSelectionSource.ProblemsPanel,
            ProjectId = CurrentProjectId,
            FilePath = item.FilePath,
            DocumentRevision = -1,
            AnalysisVersion = -1,
            ElaborationRevision = _hierarchyRevision.Current,
            Line = item.Line,
            Column = item.Column,
            DisplayName = item.FileName.Length > 0 ? item.FileName : item.Message
        };
        // Stores the text describing where this location request came from, set only on this path.
        _inspectorProblemContext = BuildProblemContext(item);
        RequestInspectorSelection(location, activatePanel: true);
    }

    private static string BuildProblemContext(ProblemsDiagnosticItem item)
    {
        // Example: RuleId "R7" and message "x" give "From the Problems panel: R7 - x"; a null or
        // empty RuleId drops the prefix and the dash.
        return string.Create(CultureInfo.InvariantCulture,
            $"From the Problems panel: {(item.RuleId is { Length: > 0 } r ? r + " - " : "")}{item.Message}");
    }

    // ── Follow policy ──────────────────────────────────────────────

    internal void SyncDesignInspectorToCaret()
    {
        // While the navigation flag is set, caret moves are ignored, so the caret jumps it marks
        // do not trigger another follow.
        if (_inspectorNavigationInProgress)
            return;

        // Cheap pre-check before arming the timer; the full decision with resolved symbols happens
        // later in FollowCaretInDesignInspector.
        var decision = InspectorFollowPolicy.ShouldConsider(
            _appSettings.InspectorFollowsSelection,
            IsDesignInspectorVisible(), _inspectorPinned);
        if (decision != InspectorFollowDecision.Proceed)
            return;

        // Stop followed by Start restarts the interval, which makes the timer a debounce rather
        // than a periodic poll.
        _inspectorFollowTimer?.Stop();
        _inspectorFollowTimer?.Start();
    }

    private void FollowCaretAfterEditorClick(object sender, MouseButtonEventArgs e)
    {
        var decision = InspectorFollowPolicy.ShouldConsider(
            _appSettings.InspectorFollowsSelection,
            IsDesignInspectorVisible(), _inspectorPinned);
        if (decision != InspectorFollowDecision.Proceed)
            return;

        // Cancels a pending debounced tick so the click-driven follow is not repeated when the
        // timer fires.
        _inspectorFollowTimer?.Stop();
        FollowCaretInDesignInspector();
    }

    private void FollowCaretInDesignInspector()
    {
        EditorTab? tab = _activeTab;
        // Only text documents with a symbol index can resolve a caret position into a symbol.
        if (tab is not { IsTextDocument: true } || tab.SymbolIndex is not { } index)
            return;

        SymbolToken? token;
        // An out-of-range caret offset is treated as nothing to follow rather than an error.
        try { token = SymbolTokenAt(tab, Editor.CaretOffset); }
        catch (ArgumentOutOfRangeException) { return; }
        if (token is not { } t) return;

        IReadOnlyList<HdlSymbolInfo> symbols = index.Resolve(t.Line, t.Column, t.Text);
        // Zero or ambiguous matches produce InspectorSelectionRequest.None; Decide still receives
        // the count and the pending request to choose.
        InspectorSelectionRequest request = symbols.Count == 1
            ? BuildSymbolRequest(symbols[0], InspectorSelectionSource.EditorCaret)
            : InspectorSelectionRequest.None;

        InspectorFollowDecision decision = InspectorFollowPolicy.Decide(
            _appSettings.InspectorFollowsSelection,
            IsDesignInspectorVisible(),
            _inspectorPinned,
            symbols.Count,
            request,
            _inspectorPendingRequest);
        // Only UseResolvedSymbol leads to a request; every other decision keeps the current
        // inspector content.
        if (decision != InspectorFollowDecision.UseResolvedSymbol)
            return;

        RequestInspectorSelection(request, activatePanel: false);
    }
    // ── Request lifecycle ──────────────────────────────────────────

    private void RequestInspectorSelection(InspectorSelectionRequest request, bool activatePanel)
    {
        // Requests without a target are dropped before any sequence number or cancellation is
        // spent on them.
        if (!request.HasTarget) return;

        // Projection errors are distinguishable and assertable — never a crash.
        _ = RunInspectorRequestAsync(request, activatePanel);
    }

    private async Task RunInspectorRequestAsync(InspectorSelectionRequest request, bool activatePanel)
    {
        // Each request takes a new sequence number; e.g. request A gets 5 and B gets 6, so A
        // finishing later sees 6 and is discarded.
        long sequence = Interlocked.Increment(ref _inspectorSequence);
        // The pending request is recorded before earlier work is cancelled; CancelInspectorWork
        // also stops the follow timer.
        _inspectorPendingRequest = request;
        CancelInspectorWork();

        // The new source is stored so the next request or an invalidation hook can cancel this
        // build.
        var cts = new CancellationTokenSource();
        _inspectorCts = cts;
        CancellationToken token = cts.Token;

        if (activatePanel)
            ActivateDesignInspectorPanel();

        InspectorSnapshotCache.Key key = InspectorSnapshotCache.KeyFor(request);
        // A cache hit is applied directly, with no loading state shown.
        if (_inspectorCache.TryGet(key, out InspectorSnapshot? cached) && cached is not null)
        {
            ApplyInspectorSnapshot(request, cached, sequence);
            return;
        }

        // Shows a loading state before the build starts.
        ShowInspectorLoading(request);

        InspectorSnapshot snapshot;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the following field writes and
            // rendering depend on.
            snapshot = await BuildInspectorSnapshotAsync(request, token).ConfigureAwait(true);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            // An exception raised after cancellation counts as cancellation and is neither logged
            // nor shown.
            if (token.IsCancellationRequested) return;
            AppLog.Logger.Error(
                "DesignInspector",
                $"Inspector projection failed. {request.DescribeForLog()} pinned={_inspectorPinned} " +
                $"cache=miss sequence={sequence.ToString(CultureInfo.InvariantCulture)}",
                ex);
            ShowToolbarStatus("The Design Inspector could not read this item. See the log for details.");
            // The error snapshot still goes through ApplyInspectorSnapshot, so a newer request is
            // never overwritten by it.
            var error = InspectorSnapshot.Error(request,
                "This item could not be inspected. Try selecting it again after the next analysis.");
            ApplyInspectorSnapshot(request, error, sequence);
            return;
        }

        // Both checks are needed: the token covers cancellation, the sequence covers a newer
        // request that started after this build began.
        if (token.IsCancellationRequested) return;
        if (Interlocked.Read(ref _inspectorSequence) != sequence) return;

        // A snapshot whose project, revision or document moved on during the build is shown as
        // stale and not cached; error snapshots are never cached, so a retry rebuilds them.
        if (!IsInspectorRequestCurrent(request))
            snapshot = snapshot.AsStale();
        else if (snapshot.State != InspectorState.Error)
            _inspectorCache.Set(key, snapshot);

        ApplyInspectorSnapshot(request, snapshot, sequence);
    }

    // ── Symbols ────────────────────────────────────────────────────

    private static InspectorSignalTrace ProjectSignalTrace(
        HdlSymbolInfo symbol, ProjectHierarchySnapshot hierarchy, InspectorSelectionRequest request)
        => InspectorSignalTraceBuilder.Build(symbol, hierarchy.ModuleIndex, hierarchy.Constraints,
            request.Identity, hierarchy.AnalysisStamp, hierarchy.Scope);

    private InspectorSymbolDesignUnitResolver.Result ProjectSymbolDesignUnit(HdlSymbolInfo symbol)
    {
        if (symbol.Kind == HdlSymbolKind.Instance &&
            !string.IsNullOrEmpty(symbol.ModuleType))
        {
            return InspectorSymbolDesignUnitResolver.ResolveInstance(
                symbol.ModuleType!, symbol.Name, symbol.FilePath, symbol.Declaration?.Line ?? 0,
                CurrentHierarchy, _projectCheckDiagnostics);
        }
        // Modules, and unknown-kind symbols labelled exactly "Interface", resolve as definitions;
        // every other kind gets Result.None.
        if (symbol.Kind == HdlSymbolKind.Module ||
            (symbol.Kind == HdlSymbolKind.Unknown &&
             string.Equals(symbol.KindLabel, "Interface", StringComparison.Ordinal)))
        {
            return InspectorSymbolDesignUnitResolver.ResolveModule(
                symbol.Name, CurrentHierarchy, _projectCheckDiagnostics);
        }

        return InspectorSymbolDesignUnitResolver.Result.None;
    }

    private InspectorSnapshot ProjectDesignUnitSnapshot(InspectorSelectionRequest request, InspectorContext context,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked between projection stages so a superseded request stops early.
        cancellationToken.ThrowIfCancellationRequested();

        ProjectHierarchySnapshot hierarchy = CurrentHierarchy;
        RtlProjectModuleIndex? index = hierarchy.ModuleIndex;
        // Without a module index nothing can be projected, so the label follows the request kind
        // and the user is told to run Check Project.
        if (index is null)
        {
            return InspectorSnapshot.Unavailable(request,
                request.Kind == InspectorTargetKind.ModuleInstance ? "Module instance" : "Module",
                "No project analysis is available. Run Check Project to build the design hierarchy.");
        }

        // Instance requests need both an elaboration and a matching elaborated instance, for
        // effective parameter and port values.
        if (request.Kind == InspectorTargetKind.ModuleInstance)
        {
            RtlProjectElaborationResult? elaboration = hierarchy.Elaboration;
            if (elaboration is null)
            {
                return InspectorSnapshot.Unavailable(request, "Module instance",
                    "The project hierarchy is not elaborated, so this instance has no effective " +
                    "parameter or port values. Run Check Project.");
            }

            RtlProjectElaboratedInstance? instance = FindElaboratedInstance(elaboration, request);
            if (instance is null)
            {
                return InspectorSnapshot.Unavailable(request, "Module instance",
                    "This instance is not in the current elaboration. Run Check Project and try again.");
            }

            cancellationToken.ThrowIfCancellationRequested();
            InspectorDesignUnitData data = InspectorProjectProjection.FromInstance(instance, index);
            InspectorSnapshot snapshot = InspectorSnapshotBuilder.FromDesignUnit(request, data, context);
            cancellationToken.ThrowIfCancellationRequested();
            // The record copy adds instance connectivity; definition snapshots instead get a
            // module summary below.
            return snapshot with
            {
                Connectivity = InspectorConnectivityProjection.FromInstance(
                    instance, index, _projectCheckDiagnostics)
            };
        }

        // The primary module definition is tried first, then an interface definition with the same
        // name.
        RtlProjectModuleDefinition? definition = index.GetPrimaryDefinition(request.ModuleName)
            ?? (index.InterfaceDefinitionsByName.TryGetValue(request.ModuleName, out RtlProjectModuleDefinition? iface)
                ? iface : null);
        if (definition is null)
            return InspectorSnapshot.Unavailable(request, "Module", "No project file declares this design unit in the current analysis.");

        cancellationToken.ThrowIfCancellationRequested();
        InspectorDesignUnitData definitionData = InspectorProjectProjection.FromDefinition(definition, index);
        InspectorSnapshot definitionSnapshot = InspectorSnapshotBuilder.FromDesignUnit(request, definitionData, context);
        cancellationToken.ThrowIfCancellationRequested();
        return definitionSnapshot with
        {
            ModuleSummary = InspectorConnectivityProjection.FromDefinition(definition, hierarchy, _projectCheckDiagnostics)
        };
    }

    private static RtlProjectElaboratedInstance? FindElaboratedInstance(
        RtlProjectElaborationResult elaboration, InspectorSelectionRequest request)
    {
        // Matches the instance by module name, instance name, file path and line taken from the
        // request.
        return InspectorSymbolDesignUnitResolver.FindElaboratedInstance(
            elaboration, request.ModuleName, request.InstanceName, request.FilePath, request.Line);
    }

    // ── State application ──────────────────────────────────────────

    private void ApplyInspectorSnapshot(InspectorSelectionRequest request, InspectorSnapshot snapshot, long sequence)
    {
        // A late arrival must never repaint the inspector.
        if (Interlocked.Read(ref _inspectorSequence) != sequence) return;

        // Request and snapshot are replaced together only when the sequence check above passes, so
        // they always describe the same target.
        _inspectorRequest = request;
        _inspectorSnapshot = snapshot;
        RenderDesignInspector();
    }

    private void ShowInspectorLoading(InspectorSelectionRequest request)
    {
        // Trace rows are cleared only when the target changes, so reloading the same target keeps
        // its rows on screen.
        if (!request.SameTarget(_inspectorRequest))
            ClearInspectorTraceRows();

        // From an empty inspector a full loading snapshot is rendered; otherwise the previous
        // snapshot stays visible and only the state text is refreshed.
        if (_inspectorSnapshot.State == InspectorState.Empty)
        {
            _inspectorSnapshot = InspectorSnapshot.Loading(request);
            RenderDesignInspector();
            return;
        }
        DesignInspectorLoading.Visibility = Visibility.Collapsed;
        SetInspectorStateText(_inspectorSnapshot.StateLabel, _inspectorSnapshot.StateDescription);
    }

    private bool IsInspectorRequestCurrent(InspectorSelectionRequest request)
    {
        // A request from another project is never current.
        if (!string.Equals(CurrentProjectId, request.ProjectId, StringComparison.Ordinal))
            return false;
        // Negative revisions and stamps mean not recorded and skip their check; e.g.
        // ElaborationRevision -1 passes whatever the current revision is.
        if (request.ElaborationRevision >= 0 && request.ElaborationRevision != _hierarchyRevision.Current)
            return false;
        if (request.HierarchyStamp >= 0 && request.HierarchyStamp != CurrentHierarchy.AnalysisStamp)
            return false;

        // Include-file requests are current only while the include graph generation they recorded
        // is unchanged.
        if (request.Kind == InspectorTargetKind.IncludeFile)
            return request.AnalysisVersion == Interlocked.Read(ref _includeGraphGeneration);

        // Symbol requests need the same active document, an unchanged change counter and an equal
        // analysis version; a missing index counts as version -1.
        if (request.Kind == InspectorTargetKind.Symbol)
        {
            EditorTab? tab = _activeTab;
            if (tab is null || tab.DocumentId != request.DocumentId ||
                tab.DocumentChangeCounter != request.DocumentRevision)
            {
                return false;
            }
            long analysisVersion = tab.SymbolIndex?.AnalysisVersion ?? -1;
            return analysisVersion == request.AnalysisVersion;
        }
        // Other kinds, such as modules and source locations, are current once the project and
        // revision checks pass.
        return true;
    }

    // ── Toolbar ────────────────────────────────────────────────────

    private void DesignInspectorPinBtn_Click(object sender, RoutedEventArgs e)
    {
        // Unpinning immediately follows the caret so the inspector catches up with the editor.
        _inspectorPinned = !_inspectorPinned;
        ShowToolbarStatus(_inspectorPinned
            ? "Design Inspector pinned. It will keep this selection while the caret moves."
            : "Design Inspector unpinned. It will follow the editor selection.");
        RenderDesignInspector();
        if (!_inspectorPinned)
            FollowCaretInDesignInspector();
    }

    private void DesignInspectorPrevBtn_Click(object sender, RoutedEventArgs e)
    {
        InspectAdjacentSymbol(previous: true);
    }

    private void DesignInspectorNextBtn_Click(object sender, RoutedEventArgs e)
    {
        InspectAdjacentSymbol(previous: false);
    }

    private void DesignInspectorCopySummaryBtn_Click(object sender, RoutedEventArgs e)
    {
        // The status message appears only when the clipboard write succeeds.
        string text = InspectorSummaryFormatter.Build(_inspectorSnapshot);
        if (!TrySetClipboardText(text)) return;
        ShowToolbarStatus("Copied the Design Inspector summary to the clipboard.");
    }

    private void DesignInspectorCopyTraceBtn_Click(object sender, RoutedEventArgs e)
    {
        // The trace text is built from the current snapshot and its hierarchy for display.
        string text = InspectorTraceFormatter.Build(_inspectorSnapshot, TraceHierarchyForDisplay(_inspectorSnapshot));
        if (!TrySetClipboardText(text)) return;
        ShowToolbarStatus("Copied the signal trace to the clipboard.");
    }

    // ── Inspector state changes ────────────────────────────────────

    private (HdlSymbolInfoIndex Index, InspectorAdjacentSymbols Symbols)? InspectorAdjacentState()
    {
        // Adjacent navigation works only for a symbol request whose document is the active text
        // tab with a symbol index.
        if (_inspectorRequest.Kind != InspectorTargetKind.Symbol) return null;
        EditorTab? tab = _activeTab;
        if (tab is not { IsTextDocument: true } || tab.DocumentId != _inspectorRequest.DocumentId ||
            tab.SymbolIndex is not { } index)
        {
            return null;
        }
        // Neighbours are located in the file's declaration source order by the request's symbol
        // key.
        var adjacent = InspectorSymbolNavigator.Locate(index.DeclarationKeysInSourceOrder, _inspectorRequest.SymbolKey);
        return (index, adjacent);
    }

    private void InspectAdjacentSymbol(bool previous)
    {
        if (InspectorAdjacentState() is not { } state)
        {
            ShowToolbarStatus("Symbol navigation needs an analyzed symbol selected from the active file.");
            return;
        }
        var (index, adjacent) = state;

        // A null key at either end, or a key the index no longer knows, both give the "already at
        // the first/last" message.
        string? key = previous ? adjacent.PreviousKey : adjacent.NextKey;
        HdlSymbolInfo? symbol = key is null ? null : index.GetSymbol(key);
        if (symbol is null)
        {
            ShowToolbarStatus(previous
                ? "Already at the first symbol declared in this file."
                : "Already at the last symbol declared in this file.");
            return;
        }

        InspectorSelectionRequest request = BuildSymbolRequest(symbol, InspectorSelectionSource.AdjacentNavigation);
        // Stepping between symbols does not activate the panel.
        RequestInspectorSelection(request, activatePanel: false);
    }

    // ── Inspector invalidation ─────────────────────────────────────

    internal void CancelInspectorWork()
    {
        // Stopping the timer keeps a pending caret follow from starting new work after
        // invalidation.
        _inspectorFollowTimer?.Stop();
        // The field is cleared before Cancel and Dispose, so nothing later reaches the disposed
        // source through it.
        CancellationTokenSource? cts = _inspectorCts;
        _inspectorCts = null;
        if (cts is null) return;
        cts.Cancel();
        cts.Dispose();
    }

    /// <summary>A tab is closing: drop its entries and retire a pending request for it.</summary>
    internal void ReleaseInspectorStateForTab(EditorTab tab)
    {
        // Cache entries are dropped by document id and, when the tab has a path, by file.
        _inspectorCache.InvalidateDocument(tab.DocumentId);
        if (tab.FilePath is { Length: > 0 } path)
            _inspectorCache.InvalidateFile(path);

        // Only a symbol request from the closing document becomes unavailable; its kind label is
        // kept for display.
        if (_inspectorRequest.Kind == InspectorTargetKind.Symbol &&
            _inspectorRequest.DocumentId == tab.DocumentId)
        {
            CancelInspectorWork();
            _inspectorSnapshot = InspectorSnapshot.Unavailable(
                _inspectorRequest, _inspectorSnapshot.KindLabel,
                "The file this item came from is no longer open.");
            RenderDesignInspector();
        }
    }

    /// <summary>A file-local analysis generation was published for the inspected tab.</summary>
    internal void OnInspectorAnalysisReplaced(EditorTab tab)
    {
        // Cached snapshots for the file are invalid once its analysis is replaced.
        if (tab.FilePath is { Length: > 0 } path)
            _inspectorCache.InvalidateFile(path);

        // Only current or loading symbol snapshots of this document are affected; stale, error and
        // other kinds stay as they are.
        bool affected = _inspectorRequest.Kind == InspectorTargetKind.Symbol &&
                        _inspectorRequest.DocumentId == tab.DocumentId &&
                        _inspectorSnapshot.State is InspectorState.Current or InspectorState.Loading;
        if (!affected) return;

        // A visible inspector rebuilds at once; a hidden one is only marked stale, deferring the
        // work.
        if (IsDesignInspectorVisible())
            ReissueInspectorSelection();
        else
        {
            _inspectorSnapshot = _inspectorSnapshot.AsStale();
            RenderDesignInspector();
        }
    }

    /// <summary>The project hierarchy and constraints were republished.</summary>
    internal void OnInspectorProjectAnalysisPublished()
    {
        // The whole cache is cleared, since any entry may depend on the republished hierarchy or
        // constraints.
        _inspectorCache.Clear();
        if (!_inspectorRequest.HasTarget) return;

        // A visible inspector reissues any request with a target; SourceLocation has no case in
        // the switch, so it is left as it is.
        if (IsDesignInspectorVisible())
        {
            ReissueInspectorSelection();
            return;
        }

        // Hidden inspectors mark symbol, module and include-file snapshots stale when current or
        // loading; source-location snapshots are left unchanged.
        bool affected = _inspectorRequest.Kind is InspectorTargetKind.Symbol
            or InspectorTargetKind.ModuleDefinition or InspectorTargetKind.ModuleInstance ||
            _inspectorRequest.Kind == InspectorTargetKind.IncludeFile;
        affected = affected && _inspectorSnapshot.State is InspectorState.Current or InspectorState.Loading;
        if (!affected) return;

        _inspectorSnapshot = _inspectorSnapshot.AsStale();
        RenderDesignInspector();
    }

    /// <summary>
    /// Re-ask for whatever is currently selected, by the request's own semantic key
    /// rather than by name.
    /// </summary>
    private void ReissueInspectorSelection()
    {
        // Each kind is reissued by its own identity, not by display name.
        switch (_inspectorRequest.Kind)
        {
            case InspectorTargetKind.Symbol:
            {
                EditorTab? tab = _activeTab;
                if (tab is { IsTextDocument: true, SymbolIndex: { } index } &&
                    tab.DocumentId == _inspectorRequest.DocumentId)
                {
                    // The stored key is tried first, then a sole same-named declaration in the
                    // same document.
                    HdlSymbolInfo? symbol = index.GetSymbol(_inspectorRequest.SymbolKey)
                        // A key lost to a rename in the same file — fall back to a
                        // unique-by-name declaration, never to a different open file.
                        ?? FindSoleDeclarationNamed(index, _inspectorRequest.DisplayName);
                    if (symbol is not null)
                    {
                        RequestInspectorSelection(BuildSymbolRequest(symbol, _inspectorRequest.Source),
                            activatePanel: false);
                        return;
                    }
                }
                // When no symbol can be found again, a current or loading snapshot is marked stale
                // rather than cleared.
                if (_inspectorSnapshot.State is InspectorState.Current or InspectorState.Loading)
                {
                    _inspectorSnapshot = _inspectorSnapshot.AsStale();
                    RenderDesignInspector();
                }
                break;
            }
            case InspectorTargetKind.ModuleDefinition:
            case InspectorTargetKind.ModuleInstance:
                // Module requests are reissued with fresh revision and stamp so
                // IsInspectorRequestCurrent accepts them against the new analysis.
                RequestInspectorSelection(
                    _inspectorRequest with
                    {
                        ElaborationRevision = _hierarchyRevision.Current,
                        HierarchyStamp = CurrentHierarchy.AnalysisStamp
                    }, activatePanel: false);
                break;
            case InspectorTargetKind.IncludeFile:
                // Include-file requests take the current include graph generation as their
                // analysis version, matching the check in IsInspectorRequestCurrent.
                RequestInspectorSelection(
                    _inspectorRequest with
                    {
                        ElaborationRevision = _hierarchyRevision.Current,
                        AnalysisVersion = Interlocked.Read(ref _includeGraphGeneration)
                    }, activatePanel: false);
                break;
        }
    }

    // ── Fallbacks ──────────────────────────────────────────────────

    /// <summary>The unique declaration of a symbol with this name, or null when unknown or ambiguous.</summary>
    private static HdlSymbolInfo? FindSoleDeclarationNamed(HdlSymbolInfoIndex index, string name)
    {
        // An empty name never matches, so the rename fallback cannot pick an unnamed declaration.
        if (name.Length == 0) return null;
        HdlSymbolInfo? found = null;
        foreach (string key in index.DeclarationKeysInSourceOrder)
        {
            HdlSymbolInfo? candidate = index.GetSymbol(key);
            if (candidate is null || !string.Equals(candidate.Name, name, StringComparison.Ordinal))
                continue;
            // A second match makes the name ambiguous; e.g. two declarations named "clk" return
            // null.
            if (found is not null) return null;   // ambiguous
            found = candidate;
        }
        return found;
    }
}
