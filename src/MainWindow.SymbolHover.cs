/*
 * Shows hover cards for HDL identifiers in the editor and runs the syntax checks that keep the
 * symbol data fresh. On a hover, the code snapshots the active tab, the token, the project id, the
 * document revision and the analysis version into a request. It resolves that request on a
 * threadpool thread against the tab's symbol index and the shared _symbolInfoCache, and enriches
 * parameters and instances from the captured elaborated hierarchy. The card is rendered only if
 * the request still matches the live editor state when the work returns; _symbolHoverCts makes
 * sure only the newest hover request can finish. The same partial class also wires the debounced
 * live syntax check and the F7 active-file check, which summarises the diagnostics that are not
 * suppressed.
 */
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Folding;
using Microsoft.Win32;
using TalnoLor.Editor;
using TalnoLor.ConsoleModel;
using TalnoLor.HdlEngine.Diagnostics;
using TalnoLor.HdlEngine.Symbols;
using TalnoLor.HdlEngine.SymbolInfo;
using TalnoLor.Inspector;
using TalnoLor.Logging;
using TalnoLor.Project;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;

namespace TalnoLor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Bounds for the card width. PositionSymbolHoverCard clamps the canvas width minus 16 into
        /// this range: a 300 px canvas gives 284, and a 200 px canvas gives 184, which is raised to
        /// 220.
        /// </summary>
        private const double HoverCardMinWidth = 220.0;
        private const double HoverCardMaxWidth = 480.0;

        /// <summary>
        /// Release IntelliSense runtime state owned by a closed tab, so cached and hover
        /// data cannot survive as orphaned state.
        /// </summary>
        internal void ReleaseSymbolStateForTab(EditorTab tab)
        {
            // A null or empty path skips cache invalidation, because the cache keys are built from
            // the request's file path.
            string path = tab.FilePath;
            if (path is { Length: > 0 })
                _symbolInfoCache.InvalidateFile(path);

            // Only the active tab can own the visible card or the hovered token, so hover state
            // for any other tab needs no reset.
            if (ReferenceEquals(tab, _activeTab))
                InvalidateSymbolHover();

            // Inspector state for the tab is released after the symbol state, whether or not the
            // tab was active.
            ReleaseInspectorStateForTab(tab);
        }

        /// <summary>
        /// Resolve the hovered Identifier on a threadpool thread and show the result only
        /// while the request still describes the active document and the same token.
        /// </summary>
        private async Task ResolveAndShowSymbolHoverAsync()
        {
            // The tab is captured before any await, because _activeTab can change while resolution
            // runs; IsSymbolRequestCurrent later compares this captured tab with the live one.
            var tab = _activeTab;
            if (tab is not { IsTextDocument: true })
                return;
            if (_hoveredSymbolToken is not SymbolToken token)
                return;

            // The request and the elaboration snapshot are built on the UI thread, so the
            // background work reads fixed identity values instead of live window fields.
            var request = BuildSymbolRequest(tab, token);
            var elaboration = CaptureElaborationContext();

            // Cancelling the previous source before installing a new one leaves only the newest
            // request's token live. An older request that is still awaiting sees cancellation and
            // returns without showing anything.
            CancelSymbolHoverWork();
            var cts = new CancellationTokenSource();
            _symbolHoverCts = cts;
            var ct = cts.Token;

            HdlSymbolInfoResult result;
            try
            {
                // Passing ct to Task.Run skips the delegate if it is already cancelled.
                // ResolveSymbol also throws on cancellation from inside, and both paths land in
                // the OperationCanceledException catch.
                result = await Task.Run(() => ResolveSymbol(tab, request, elaboration, ct), ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation means a newer hover superseded this one, so it ends silently with
                // no log entry.
                return;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and no card is shown, which leaves the existing UI
                // untouched.
                AppLog.Logger.Error("SymbolHover", "Symbol resolution failed.", ex);
                return;
            }

            // A result that finished after cancellation was requested is still discarded.
            if (ct.IsCancellationRequested)
                return;
            // The exact tuple must still match: a keystroke (revision), a Check File (version),
            // or a mouse move off the same token while resolving must all discard this result.
            if (!IsSymbolRequestCurrent(tab, request))
                return;
            // The hovered token may have moved to another token, or been cleared, during the
            // await, even when the document itself did not change.
            if (!SymbolTokenResolver.SameToken(_hoveredSymbolToken, token))
                return;
            // The card may stay when the pointer is on the card itself; otherwise a pointer that
            // left the text view means nothing should appear.
            if (!Editor.TextArea.TextView.IsMouseOver && !SymbolHoverCard.IsMouseOver)
                return;

            ShowSymbolHoverResult(request, result);
        }

        /// <summary>
        /// Maps each outcome to a card model. Ambiguous and Unavailable pass true as the third
        /// Message argument and Unresolved passes false. A result's own Explanation takes
        /// precedence over the default wording.
        /// </summary>
        private void ShowSymbolHoverResult(SymbolHoverRequest request, HdlSymbolInfoResult result)
        {
            SymbolHoverCardModel model;
            HdlSymbolInfo shownInfo = null;
            switch (result.Outcome)
            {
                case HdlSymbolInfoOutcome.Resolved when result.Symbol is { } info:
                    shownInfo = info;
                    model = SymbolHoverCardBuilder.Build(info);
                    break;
                case HdlSymbolInfoOutcome.Ambiguous:
                    model = SymbolHoverCardModel.Message(request.TokenText,
                        "More than one declaration matches this name here. RTLStation will not choose one for you.", true);
                    break;
                case HdlSymbolInfoOutcome.Unavailable:
                    model = SymbolHoverCardModel.Message(request.TokenText,
                        result.Explanation ?? "Symbol information unavailable - run Check File (F7).", true);
                    break;
                case HdlSymbolInfoOutcome.Unresolved:
                    model = SymbolHoverCardModel.Message(request.TokenText,
                        result.Explanation ?? "The current analysis did not bind this name to a declaration.", false);
                    break;
                default: // A Resolved result whose payload is null has nothing to show.
                    HideSymbolHoverCard(keepHoveredToken: false);
                    return;
            }
            // These are recorded only when a card is actually rendered. For message cards
            // shownInfo stays null, so only a resolved symbol leaves info behind for later use.
            _shownSymbolRequest = request;
            _shownSymbolInfo = shownInfo;
            RenderSymbolHoverCard(model);
        }

        /// <summary>
        /// The visible card is a bounded floating view onto structured source information.
        /// Fixed header/footer rows keep the title and file path available while the middle
        /// sections scroll independently, preserving section boundaries and formatting.
        /// </summary>
        private void RenderSymbolHoverCard(SymbolHoverCardModel model)
        {
            // An empty kind label collapses its element so no blank row is reserved in the header.
            SymbolHoverTitle.Text = model.Title;
            SymbolHoverKind.Text = model.KindLabel;
            SymbolHoverKind.Visibility = model.KindLabel.Length > 0
                ? Visibility.Visible
                : Visibility.Collapsed;

            // The card element is reused between hovers, so the previous rows must be removed
            // before the new sections are added.
            SymbolHoverContent.Children.Clear();
            foreach (var element in BuildSymbolSectionElements(model))
                SymbolHoverContent.Children.Add(element);

            // Gives screen readers a name for the card that matches its current content.
            AutomationProperties.SetName(SymbolHoverCard, model.AccessibleName);
            SymbolHoverCard.Visibility = Visibility.Visible;
            // Positioning runs after the content is filled and the card made visible, so the
            // Measure call inside sees the new rows.
            PositionSymbolHoverCard();
        }

        private void PositionSymbolHoverCard()
        {
            // Before the canvas has been laid out its ActualWidth is 0, so the full maximum width
            // is used instead of a clamped one.
            var canvasWidth = SymbolHoverCanvas.ActualWidth;
            var canvasHeight = SymbolHoverCanvas.ActualHeight;
            var maxWidth = canvasWidth > 0
                ? Math.Max(HoverCardMinWidth, Math.Min(HoverCardMaxWidth, canvasWidth - 16))
                : HoverCardMaxWidth;
            SymbolHoverCard.MaxWidth = maxWidth;
            SymbolHoverCard.Width = maxWidth;

            // Measuring with unbounded height at the fixed width yields the card's natural height,
            // which is used to decide whether it fits below the token.
            SymbolHoverCard.Measure(new Size(maxWidth, double.PositiveInfinity));
            var cardWidth = maxWidth;
            var cardHeight = SymbolHoverCard.DesiredSize.Height;

            // Sit below the token. When a syntax-error overlay is visible above the card,
            // shift it down to clear that overlay instead of covering it.
            var cardTop = _symbolHoverAnchor.Y + 22;
            if (ErrorOverlayBox.Visibility == Visibility.Visible)
                cardTop += ErrorOverlayBox.ActualHeight + 6;

            // Keep both horizontal bounds valid; Math.Max/Min avoids an ArgumentException
            // if a future caller makes the reserved margin exceed the host width.
            var left = Math.Max(0, Math.Min(_symbolHoverAnchor.X + 12, canvasWidth - cardWidth - 4));
            if (cardTop + cardHeight > canvasHeight - 4)
                cardTop = Math.Max(0, _symbolHoverAnchor.Y - cardHeight - 8);

            // Canvas attached properties place the card; the card's own Margin is not used for
            // positioning.
            Canvas.SetLeft(SymbolHoverCard, left);
            Canvas.SetTop(SymbolHoverCard, cardTop);
        }

        /// <summary>
        /// Build the visible section/row view. Presentation-only.
        /// Section separation is calm whitespace (no ticket-style title/value boxes).
        /// </summary>
        internal IEnumerable<UIElement> BuildSymbolSectionElements(SymbolHoverCardModel model)
        {
            // Rows are materialised into a list so the caller can add them to the panel in order
            // after clearing it.
            var list = new List<UIElement>();
            // Only the first section's header gets the small Space2 top margin; later headers get
            // Space8. Because first is cleared after the first section even when that section has
            // no header, the next header still gets the larger gap.
            bool first = true;
            foreach (var section in model.Sections)
            {
                if (section.Header.Length > 0)
                {
                    list.Add(new TextBlock
                    {
                        Text = section.Header.ToUpperInvariant(),
                        FontSize = Typography.Caption,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = GetThemeBrush("ThemeMutedTextBrush"),
                        Margin = new Thickness(0, first ? Metrics.Space2 : Metrics.Space8, 0, Metrics.Space2)
                    });
                }
                first = false;
                foreach (var row in section.Rows)
                    list.Add(BuildSymbolRowElement(row));
            }
            return list;
        }

        /// <summary>
        /// Notice and Warning rows, and rows with an empty label, become one wrapped text block.
        /// All other rows use a label column plus a value.
        /// </summary>
        private UIElement BuildSymbolRowElement(HoverRow row)
        {
            // Value-only rows (Diagnostics) and label-less rows are full-width wrapped text.
            bool fullWidth = row.Kind == HoverRowKind.Notice
                || row.Kind == HoverRowKind.Warning
                || row.Label.Length == 0;
            if (fullWidth)
            {
                return new TextBlock
                {
                    Text = row.Value,
                    FontSize = Typography.Label,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 1),
                    Foreground = row.Kind == HoverRowKind.Warning ? GetThemeBrush("ThemeWarningStrongBrush") : GetThemeBrush("ThemeMutedTextBrush")
                };
            }

            // The label is docked left at a fixed width and LastChildFill lets the code-font value
            // take the remaining width and wrap. Rows of kind Unknown use a distinct brush.
            return new DockPanel
            {
                Margin = new Thickness(0, 1, 0, 1),
                LastChildFill = true,
                Children =
                {
                    LabelBlock(row.Label),
                    new TextBlock
                    {
                        Text = row.Value,
                        FontFamily = Typography.CodeFont,
                        FontSize = Typography.Body,
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = row.Kind == HoverRowKind.Unknown ? GetThemeBrush("ThemeHoverUnknownBrush") : GetThemeBrush("ThemeTextBrush")
                    }
                }
            };
        }

        /// <summary>
        /// The fixed InspectorLabelWidth keeps values aligned across rows, and long labels are cut
        /// with an ellipsis instead of pushing the value aside.
        /// </summary>
        private TextBlock LabelBlock(string label)
        {
            var labelBlock = new TextBlock
            {
                Text = label.Length > 0 ? label : "",
                FontSize = Typography.Label,
                Width = InspectorLabelWidth,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = GetThemeBrush("ThemeMutedTextBrush"),
                Margin = new Thickness(0, 1, 8, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            // The Dock.Left attachment is what makes the DockPanel treat this block as the left
            // column and not as the fill child.
            DockPanel.SetDock(labelBlock, Dock.Left);
            return labelBlock;
        }

        /// <summary>Close the pop-up without restarting hover and go to the symbol's declaration.</summary>
        internal void NavigateToSymbolDeclaration(HdlSymbolLocation location)
        {
            HideSymbolHoverCard(keepHoveredToken: false);
            // A line of 0 or less means no usable declaration was recorded, so the user gets a
            // status message instead of a jump.
            if (location.Line <= 0)
            {
                ShowToolbarStatus("No reliable declaration location is recorded for this symbol.",
                    seconds: 3.5);
                return;
            }
            // A declaration without a file, or one in the active document, scrolls in place;
            // any other file is opened at the declaration.
            if (location.FilePath.Length == 0
                || _activeTab is { FilePath: { } ownerPath }
                && RtlProjectFilePolicy.AreSameFile(location.FilePath, ownerPath))
            {
                // Reached when the declaration has no file, or when the active tab has a path
                // naming the same file; && binds tighter than ||, so the path check applies only
                // to the second case.
                NavigateWithinActiveDocument(location.Line);
                return;
            }
            // Only the cross-file navigation passes the column; in-place navigation uses the line
            // alone.
            NavigateEditorToFileAndLine(location.FilePath, location.Line, location.Column);
        }

        /// <summary>
        /// The normalized project file path, or empty when no project is loaded. It forms part of
        /// the request identity and is compared ordinally.
        /// </summary>
        internal string CurrentProjectId =>
            ProjectService.Project?.ProjectFilePath is { Length: > 0 } projectFile
                ? RtlProjectFilePolicy.NormalizePath(projectFile)
                : "";

        /// <summary>Stamp a new, monotonically increasing semantic analysis version.</summary>
        internal long NextSemanticAnalysisVersion()
        {
            // Interlocked makes each caller on any thread get a distinct value, larger than every
            // value handed out before it.
            return Interlocked.Increment(ref _semanticAnalysisVersion);
        }

        /// <summary>Captured together for one Symbol Hover resolution.</summary>
        internal SymbolElaborationContext CaptureElaborationContext()
        {
            // The hierarchy and its revision are read together, so enrichment and the stamped
            // ElaborationRevision describe the same snapshot.
            return new SymbolElaborationContext(CurrentHierarchy, _hierarchyRevision.Current);
        }

        /// <summary>
        /// Map a caret offset to its Identifier, or null when the offset is not under a usable
        /// one or the cached tokens are stale (tokenization of the *current* editor text).
        /// </summary>
        internal SymbolToken? SymbolTokenAt(EditorTab tab, int offset)
        {
            // Non-text tabs and negative offsets have no token.
            if (tab is not { IsTextDocument: true } || offset < 0)
                return null;

            if (tab.CachedTokens == null)
                return null;

            // Tokens built for an older change counter would map offsets into outdated text, so
            // they give no token until retokenized.
            if (tab.CachedTokensRevision != tab.DocumentChangeCounter)
                return null;

            return SymbolTokenResolver.Resolve(tab.CachedTokens, offset);
        }

        internal SymbolHoverRequest BuildSymbolRequest(EditorTab tab, SymbolToken token)
        {
            // A tab with no symbol index stamps -1 as its analysis version, the same sentinel
            // IsSymbolRequestCurrent uses, so an unanalyzed document still matches its own
            // request. An untitled tab uses an empty file path.
            return new SymbolHoverRequest(
                CurrentProjectId,
                tab.DocumentId,
                tab.FilePath ?? "",
                tab.DocumentChangeCounter,
                tab.SymbolIndex?.AnalysisVersion ?? -1,
                token.StartOffset,
                token.Length,
                token.Line,
                token.Column,
                token.Text);
        }

        /// <summary>
        /// True while the Symbol Hover request still describes the active document, its current
        /// revision, its newest analysis, and the same project root.
        /// </summary>
        internal bool IsSymbolRequestCurrent(EditorTab tab, SymbolHoverRequest request)
        {
            // Every field must match: switching tabs, editing, a new analysis or a change of
            // project invalidates the request.
            return tab is not null
                && ReferenceEquals(tab, _activeTab)
                && tab.DocumentId == request.DocumentId
                && tab.DocumentChangeCounter == request.DocumentRevision
                && (tab.SymbolIndex?.AnalysisVersion ?? -1) == request.AnalysisVersion
                && string.Equals(CurrentProjectId, request.ProjectId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Resolve through the new compact index and, for single results only, enrich lazily
        /// from the cached authoritative elaboration owned by RTLStation. Runs on a threadpool
        /// thread; never touches WPF.
        /// </summary>
        internal HdlSymbolInfoResult ResolveSymbol(EditorTab tab,
            SymbolHoverRequest request,
            SymbolElaborationContext elaboration,
            CancellationToken ct)
        {
            // The index is read from the tab on the background thread. Its own DocumentRevision is
            // checked next against the request, so an index built for different text is rejected.
            var index = tab.SymbolIndex;
            if (index == null)
                return HdlSymbolInfoResult.Unavailable("Symbol information unavailable - run Check File (F7).");

            // A result for any other document revision is stale: hover for that snapshot
            // are dead even if the analysis version still matches.
            if (index.DocumentRevision != request.DocumentRevision)
                return HdlSymbolInfoResult.Unavailable("Analysis not current - run Check File (F7) to refresh symbol information.");

            // The key includes the analysis version, the document revision and the token span. A
            // new analysis or an edit therefore produces new keys and never hits entries for the
            // old state.
            var key = new SymbolInfoCache.Key(
                request.ProjectId,
                request.FilePath,
                request.AnalysisVersion,
                request.DocumentRevision,
                request.TokenStartOffset,
                request.TokenLength);
            // Only single resolutions are written to the cache further down, so a hit is always
            // returned as Resolved; ambiguous results are recomputed on each hover.
            if (_symbolInfoCache.TryGet(key, out var cached) && cached is not null)
                return HdlSymbolInfoResult.Resolved(cached);

            // Checks cancellation before the index lookup and the enrichment that follows.
            ct.ThrowIfCancellationRequested();
            var candidates = index.Resolve(request.Line, request.Column, request.TokenText);
            // No candidate means the analysis ran but did not bind the name, which differs from
            // the Unavailable case of having no analysis at all.
            if (candidates.Count == 0)
                return HdlSymbolInfoResult.Unresolved("The current analysis did not bind this name to a declaration.");
            if (candidates.Count > 1)
            {
                // Each candidate is stamped and enriched, but the list is not cached.
                return HdlSymbolInfoResult.Ambiguous(
                    candidates.Select(c => Stamp(c, request, elaboration, index, ct)).ToList());
            }

            var resolved = Stamp(candidates[0], request, elaboration, index, ct);
            _symbolInfoCache.Set(key, resolved);
            return HdlSymbolInfoResult.Resolved(resolved);
        }

        /// <summary>Stamp request identity and the request-bound reference snapshot onto a result.</summary>
        private HdlSymbolInfo Stamp(HdlSymbolInfo info, SymbolHoverRequest request,
            SymbolElaborationContext elaboration, HdlSymbolInfoIndex index, CancellationToken ct)
        {
            // The with-expression builds a new record, and the token span comes from the request
            // instead of the index entry. Reference availability and count are both looked up by
            // SymbolKey.
            var stamped = info with
            {
                TokenStartOffset = request.TokenStartOffset,
                TokenLength = request.TokenLength,
                ElaborationRevision = elaboration.HierarchyRevision,
                ReferencesAvailable = index.HasReferences(info.SymbolKey),
                ReferenceCount = index.GetReferences(info.SymbolKey).Count
            };
            // Only parameters and instances read the elaborated hierarchy; every other kind is
            // returned as stamped.
            return info.Kind switch
            {
                HdlSymbolKind.Parameter => EnrichParameter(stamped, elaboration, ct),
                HdlSymbolKind.Instance => EnrichInstance(stamped, elaboration, ct),
                _ => stamped
            };
        }

        /// <summary>
        /// Enrich a parameter Symbol Hover with its module's published elaborated overrides.
        /// Only a *complete* cached graph whose definition matches authoritatively
        /// (project-wide reference search rules) contributes values; otherwise
        /// Unavailable/NotElaborated/Unknown and the card says exactly why.
        /// </summary>
        private static HdlSymbolInfo EnrichParameter(HdlSymbolInfo info,
            SymbolElaborationContext elaboration, CancellationToken ct)
        {
            // Without an authoritative elaboration, no values are shown and the state says
            // Unavailable.
            if (!elaboration.IsAuthoritative)
                return info with { ElaborationState = HdlElaborationState.Unavailable };

            var moduleIndex = elaboration.Hierarchy.ModuleIndex;
            // When no module name can be derived from the scope path, the info is returned with
            // its ElaborationState unchanged.
            var moduleName = ProjectReferenceSearch.ModuleNameOf(info.ScopePath);
            if (moduleName == null)
                return info;

            // The declaration's own file is preferred over the hovered file, and the line falls
            // back to 0 when no declaration is known.
            var declaredFile = info.Declaration?.FilePath is { Length: > 0 } declared ? declared : info.FilePath;
            var definition = ProjectReferenceSearch.MatchDefinition(moduleIndex, moduleName, declaredFile,
                info.Declaration?.Line ?? 0, isUnit: false);
            // A module that has no matching definition in the module index has not been
            // elaborated.
            if (definition == null)
                return info with { ElaborationState = HdlElaborationState.NotElaborated };

            List<HdlParameterEffectiveValue> values = [];
            // Only instances whose ResolvedDefinition is the very same object as the matched
            // definition contribute values. Each contributes at most its first binding whose name
            // matches ordinally, tagged with its instance path.
            foreach (var elaborated in elaboration.Hierarchy.Elaboration.Instances)
            {
                ct.ThrowIfCancellationRequested();
                if (!ReferenceEquals(elaborated.Instance.ResolvedDefinition, definition))
                    continue;
                var binding = InspectorProjectProjection.BuildParameterBindings(elaborated, moduleIndex)
                    .FirstOrDefault(b => string.Equals(b.Name, info.Name, StringComparison.Ordinal));
                if (binding != null)
                    values.Add(new HdlParameterEffectiveValue(elaborated.InstancePath, binding));
            }

            // At least one value makes the state Available. A definition with no bound instances
            // yields Unavailable and an empty list.
            return info with
            {
                ElaborationState = values.Count > 0 ? HdlElaborationState.Available : HdlElaborationState.Unavailable,
                EffectiveValues = values
            };
        }

        /// <summary>
        /// Enrich an instance Symbol Hover with its elaborated instance path(s) by matching
        /// elaborated instances by source file + declaration line, and confirming the
        /// Identifier is the *name* of the elaborated instance (exact, or the elaborated name
        /// is the declared name plus an array-index suffix). Parameter overrides come from
        /// the first matching elaborated instance.
        /// </summary>
        private HdlSymbolInfo EnrichInstance(HdlSymbolInfo info,
            SymbolElaborationContext elaboration, CancellationToken ct)
        {
            if (!elaboration.IsAuthoritative)
                return info with { ElaborationState = HdlElaborationState.Unavailable };

            var graph = elaboration.Hierarchy.Elaboration;
            var moduleIndex = elaboration.Hierarchy.ModuleIndex;
            var declLine = info.Declaration?.Line ?? 0;

            List<RtlProjectElaboratedInstance> matches = [];
            foreach (var elaborated in graph.Instances)
            {
                ct.ThrowIfCancellationRequested();
                var reference = elaborated.Instance;
                // The line comparison comes first, which skips most instances cheaply before the
                // file and name checks.
                if (reference.Line != declLine)
                    continue;
                // An instance is accepted if its file is the hovered file or the declaration's
                // file; with no declared file, only the hovered file counts.
                if (!RtlProjectFilePolicy.AreSameFile(reference.FilePath, info.FilePath))
                {
                    if (info.Declaration?.FilePath is not { Length: > 0 } declaredPath
                        || !RtlProjectFilePolicy.AreSameFile(reference.FilePath, declaredPath))
                        continue;
                }
                if (!IsSameInstanceName(reference.InstanceName, info.Name))
                    continue;
                matches.Add(elaborated);
            }

            // No elaborated instance matched this declaration, so the card reports NotElaborated.
            if (matches.Count == 0)
                return info with { ElaborationState = HdlElaborationState.NotElaborated };

            // Empty paths are dropped and duplicates removed ordinally, so an instance reached
            // twice under the same path is listed once.
            var paths = matches.Select(m => m.InstancePath).Where(p => !string.IsNullOrEmpty(p))
                .Distinct(StringComparer.Ordinal).ToList();
            return info with
            {
                ElaborationState = paths.Count > 0 ? HdlElaborationState.Available : HdlElaborationState.Unavailable,
                InstancePaths = paths,
                ParameterOverrides = BuildParameterOverrides(matches[0], moduleIndex)
            };
        }

        /// <summary>
        /// Example: declared "u_fifo" matches "u_fifo" and "u_fifo[3]", but not "u_fifo2", because
        /// the character at index 6 is '2' and not '['. The length check keeps that index in range.
        /// </summary>
        private static bool IsSameInstanceName(string elaborated, string declared)
        {
            return string.Equals(elaborated, declared, StringComparison.Ordinal)
                || (elaborated.Length > declared.Length
                    && elaborated.StartsWith(declared, StringComparison.Ordinal)
                    && elaborated[declared.Length] == '[');
        }

        /// <summary>
        /// Uses the same binding projection that parameter enrichment uses, so both cards report
        /// overrides the same way.
        /// </summary>
        private static IReadOnlyList<HdlParameterOverrideInfo> BuildParameterOverrides(
            RtlProjectElaboratedInstance elaborated, RtlProjectModuleIndex moduleIndex)
        {
            return InspectorProjectProjection.BuildParameterBindings(elaborated, moduleIndex);
        }

        /// <summary>
        /// Initialize syntax-error tracking: current-line and marker renderers, debounce timer.
        /// </summary>
        internal void InitSyntaxErrorSystem()
        {
            // Settings are read once here; the renderers and the timer keep these values until
            // they are changed elsewhere.
            var settings = _editorSettingsService.Current;

            _currentLineRenderer = new CurrentLineHighlightRenderer
            {
                Enabled = settings.HighlightCurrentLine
            };
            Editor.TextArea.TextView.BackgroundRenderers.Add(_currentLineRenderer);

            _errorMarkerRenderer = new ErrorLineMarkerRenderer
            {
                ShowUnderline = settings.ShowDiagnosticUnderlines,
                ShowFullLineHighlight = settings.ShowFullLineDiagnosticHighlight
            };
            var defaults = new EditorHighlightSettings();
            // Each configured colour that cannot be parsed falls back to the default
            // EditorHighlightSettings colour.
            _errorMarkerRenderer.UpdateColors(
                EditorSettingsValidator.ParseColorOrDefault(
                    settings.Highlighting.ErrorUnderlineColor,
                    defaults.ErrorUnderlineColor),
                EditorSettingsValidator.ParseColorOrDefault(
                    settings.Highlighting.WarningUnderlineColor,
                    defaults.WarningUnderlineColor));
            Editor.TextArea.TextView.BackgroundRenderers.Add(_errorMarkerRenderer);

            // The debounce delay comes from the settings in milliseconds.
            _syntaxCheckTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(settings.LiveSyntaxCheckDebounceMs)
            };
            // Stopping on tick makes each scheduled burst fire once. The active tab is read when
            // the timer fires, not when the check was scheduled, and the task is not awaited.
            _syntaxCheckTimer.Tick += (_, _) =>
            {
                _syntaxCheckTimer.Stop();
                if (_activeTab != null && _activeTab.IsTextDocument)
                    _ = RunSyntaxCheckAsync(_activeTab);
            };
        }

        /// <summary>
        /// Hook the editor's pointer events that drive the Symbol Hover card.
        /// </summary>
        internal void InitSyntaxOverlay()
        {
            // These handlers update the hovered token and trigger hover resolution or hiding.
            Editor.TextArea.TextView.MouseMove += TextArea_MouseMove;
            Editor.TextArea.TextView.MouseLeave += TextArea_MouseLeave;
        }

        /// <summary>
        /// Debounce automatic syntax checking.
        /// </summary>
        internal void ScheduleSyntaxCheck()
        {
            // Calls made before InitSyntaxErrorSystem has created the timer do nothing.
            if (_syntaxCheckTimer == null) return;
            // Stop then Start restarts the full interval, so a burst of edits yields one check
            // after the last one.
            _syntaxCheckTimer.Stop();
            _syntaxCheckTimer.Start();
        }

        /// <summary>
        /// Guided active-file check command (Check Syntax / F7).
        /// </summary>
        internal async Task CheckSyntaxForActiveFileAsync()
        {
            // With no text tab active, the user gets both a toolbar status and a console entry.
            if (_activeTab == null || !_activeTab.IsTextDocument)
            {
                ShowToolbarStatus("No active file to check.",
                    (Brush)System.Windows.Application.Current.Resources["ThemeMutedTextBrush"], 3.5);
                AddConsoleMessage("Check Syntax: no active file to check.", ConsoleMessageType.Info,
                    ConsoleSource.FileAnalysis, ConsoleCategory.Analysis);
                return;
            }

            // The tab is captured so the summary can be skipped if the user switched tabs during
            // the awaited check.
            var tab = _activeTab;
            ShowToolbarStatus("Checking active file...",
                (Brush)System.Windows.Application.Current.Resources["ThemeMutedTextBrush"], 3.5);
            // The F7 path passes useConsoleRunSession: true; the timer-driven check uses the
            // default.
            await RunSyntaxCheckAsync(tab, useConsoleRunSession: true);
            if (!ReferenceEquals(tab, _activeTab))
                return;

            // An include fragment that no project source includes gets only the context message,
            // with no counts and no announcement.
            if (RtlProjectFilePolicy.IsIncludeOnlyFragment(tab.FilePath) || IsIncludeFragment(tab.FilePath))
            {
                if (tab.FragmentIncluders is not { Count: > 0 })
                {
                    ShowToolbarStatus(
                        "No project source includes this file, so it has no analysis context.",
                        (Brush)System.Windows.Application.Current.Resources["ThemeMutedTextBrush"], 3.5);
                    return;
                }
            }

            // Suppressed diagnostics are excluded before counting. Example: 7 visible, 2 errors
            // and 3 warnings give info = 2.
            var errors = tab.SyntaxErrors;
            var suppression = BuildSuppressionIndexForTab(tab);
            var visible = errors.Where(e => !suppression.IsIgnored(e)).ToList();
            int total = visible.Count;
            int errs = visible.Count(e => e.Severity == HdlDiagnosticSeverity.Error);
            int warns = visible.Count(e => e.Severity == HdlDiagnosticSeverity.Warning);
            int info = total - errs - warns;
            if (total == 0)
            {
                ShowToolbarStatus("Active file check complete - no problems found.",
                    StatusSuccessBrush(), 3.5);
            }
            else
            {
                var summary = ProblemsPanelOrganizer.CheckSummaryCounts(errs, warns, info);
                ShowToolbarStatus($"Active file check complete - {summary}.",
                    errs > 0 ? StatusErrorBrush() : (warns > 0 ? StatusWarningBrush() : StatusSuccessBrush()),
                    3.5);
                RevealProblemsPanelIfEnabled();
            }
            // The announcement is made on both the clean and the problem paths, with the visible
            // counts.
            AnnounceAnalysisComplete("Active file", errs, warns);
        }
    }
}
