/*
 * Runs the single-editor check off the UI thread and publishes its result back onto the editor tab
 * it came from. ExecuteActiveFileCheck picks a route by language (VHDL structural check,
 * constraint dialect, include fragment analysed through its host files, or full
 * Verilog/SystemVerilog analysis) and fills an ActiveFileCheckOutcome. ApplyActiveFileCheckResult
 * accepts that outcome only if its revision still matches the tab, stores it on the tab, and
 * refreshes the markers, Problems panel and status bar only for the active tab. The rest keeps the
 * line markers, the hover box and the syntax highlighters in step with the active tab's tracked
 * diagnostics and suppression index. BuildProjectSourceOverrides and CaptureIncludeFragmentHosts
 * supply unsaved editor text to the analysers so they read the buffers instead of the copies on
 * disk.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TalnoLor.Project;

namespace TalnoLor
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Runs one editor's check, off the UI thread. <paramref name="onStage"/> reports
        /// progress: "Parsing" as soon as the parser starts.
        /// </summary>
        private static ActiveFileCheckOutcome ExecuteActiveFileCheck(ActiveFileCheckInput input, CancellationToken cancellationToken, Action<string>? onStage = null)
        {
            // Project-wide scope is rejected outright rather than quietly handled as a single
            // file, so a misrouted request fails loudly instead of publishing partial results.
            if (input.Scope != TalnoLor.Analysis.AnalysisKind.ActiveFile)
                throw new InvalidOperationException(
                    "ExecuteActiveFileCheck only serves AnalysisKind.ActiveFile requests; project-scope analysis runs through RtlProjectAnalysisService.CheckProject.");
            var outcome = new ActiveFileCheckOutcome();
            // A missing language and a disabled language both produce a Disabled outcome, but a
            // capability is attached only when the language is known, because DisabledFor needs a
            // concrete value.
            if (!input.Language.HasValue || !input.LanguageEnabled)
            {
                outcome.Disabled = true;
                if (input.Language.HasValue)
                    outcome.Capability = TalnoLor.HdlEngine.Diagnostics.HdlAnalysisCapability.DisabledFor(input.Language.Value);
                return outcome;
            }
            // Untitled buffers have no path, so this placeholder is the file name the checkers
            // report against.
            var fileName = input.FilePath ?? "(untitled)";

            // VHDL gets only the structural syntax check and never reaches the full engine, so its
            // outcome carries no rule stats, structure items, symbol index or code-action context.
            if (input.Language.Value == RtlLanguage.Vhdl)
            {
                // When the VHDL structural check is switched off, the outcome is Disabled but
                // still carries a capability that says why, unlike the unknown-dialect constraint
                // case below.
                if (!input.VhdlStructuralCheckEnabled)
                {
                    outcome.Disabled = true;
                    outcome.Capability = TalnoLor.HdlEngine.Diagnostics.HdlAnalysisCapability.VhdlStructuralCheckDisabled();
                    return outcome;
                }

                // The stage is reported before the synchronous check so the UI can show progress
                // while it runs.
                onStage?.Invoke("Parsing");
                outcome.Diagnostics = VhdlSyntaxChecker.Check(fileName, input.Text);
                outcome.Capability = TalnoLor.HdlEngine.Diagnostics.HdlAnalysisCapability.VhdlLimitedStructural();
                return outcome;
            }

            // Constraint files are checked by dialect, and the dialect comes from the path, so an
            // untitled constraint buffer or an unknown extension can yield null.
            if (input.Language.Value == RtlLanguage.Constraint)
            {
                var dialect = TalnoLor.ConstraintEngine.ConstraintDialects.FromPath(input.FilePath);
                // With no recognised dialect there is nothing to parse, and the outcome is
                // Disabled with no capability set.
                if (dialect is null)
                {
                    outcome.Disabled = true;
                    return outcome;
                }

                onStage?.Invoke("Parsing");
                var constraintResult = TalnoLor.ConstraintEngine.ConstraintAnalysisService.Check(fileName, input.Text, dialect.Value, cancellationToken);
                outcome.Diagnostics = constraintResult.Diagnostics;
                // Navigation targets are attached to the constraint structure only when the design
                // data can prove that a port is absent. Otherwise the raw structure is used, so
                // navigation never points at design objects that cannot be resolved.
                outcome.StructureItems = input.Constraints is { CanProvePortAbsence: true }
                    ? TalnoLor.Constraints.ConstraintNavigationResolver.AttachTargets(
                        constraintResult.Structure, constraintResult.Document, input.Constraints)
                    : constraintResult.Structure;
                // The capability follows the same CanProvePortAbsence test as the structure items,
                // so the reported analysis level matches what was actually attached.
                outcome.Capability = input.Constraints is { CanProvePortAbsence: true }
                    ? TalnoLor.HdlEngine.Diagnostics.HdlAnalysisCapability.ConstraintWithDesignCheck()
                    : TalnoLor.HdlEngine.Diagnostics.HdlAnalysisCapability.ConstraintStructural();
                return outcome;
            }

            // A non-null host list marks the file as an include fragment, which is analysed inside
            // the files that include it and not on its own. The full single-file path below is
            // skipped entirely.
            if (input.IncludeFragmentHosts is not null)
                return ExecuteIncludeFragmentCheck(input, input.IncludeFragmentHosts, outcome, cancellationToken, onStage);

            // The nulls leave the engine's optional inputs unset for a standalone check. The token
            // and onStage are passed through so cancellation and progress reach the engine's own
            // stages.
            var result = TalnoLor.HdlEngine.HdlAnalysisService.Check(fileName, input.Text, input.Language.Value, input.ProjectDirectory, null, null, null, input.IncludeDirectories, null, cancellationToken, onStage, input.ProjectMemberDirectories);
            outcome.Diagnostics = result.Diagnostics;
            outcome.RuleStats = result.RuleStats;
            outcome.StructureItems = result.Structure;
            outcome.Capability = TalnoLor.HdlEngine.Diagnostics.HdlAnalysisCapability.Full(input.Language.Value);

            // The symbol index is stamped with project id, document revision and analysis version,
            // so later consumers can tell which snapshot it describes.
            outcome.SymbolIndex = TalnoLor.HdlEngine.SymbolInfo.HdlSymbolInfoExtractor.Build(result, fileName, input.ProjectId, input.DocumentRevision, input.AnalysisVersion, cancellationToken);
            // The code-action context is built from the same check result and revision as the
            // diagnostics, so quick fixes line up with the markers being published.
            outcome.CodeActionContext = TalnoLor.CodeActions.CodeActionContext.FromCheckResult(result, input.DocumentId, fileName, input.DocumentRevision, input.Language.Value);
            return outcome;
        }

        private static ActiveFileCheckOutcome ExecuteIncludeFragmentCheck(ActiveFileCheckInput input, IReadOnlyList<TalnoLor.Editor.IncludeContextHost> hosts, ActiveFileCheckOutcome outcome, CancellationToken cancellationToken, Action<string>? onStage)
        {
            // The caller reaches this method only after the null and disabled language cases have
            // returned, so the default value is never used in practice.
            var language = input.Language.GetValueOrDefault();
            // Reported before analysis because the host files may be parsed too, which can take
            // noticeably longer than the fragment alone.
            onStage?.Invoke("Parsing");
            // The request bundles the fragment text with its hosts, whose open-buffer text
            // CaptureIncludeFragmentHosts already captured, plus the project search paths and the
            // snapshot stamps used by the symbol index.
            var request = new TalnoLor.Editor.IncludeContextRequest(
                input.FilePath,
                input.Text,
                hosts,
                input.ProjectDirectory,
                input.IncludeDirectories,
                input.ProjectMemberDirectories,
                input.ProjectId,
                input.DocumentRevision,
                input.AnalysisVersion);
            var context = TalnoLor.Editor.IncludeContextAnalyzer.Analyze(request, cancellationToken);

            // A fragment with no known parent cannot be analysed in context. It is marked Disabled
            // with an include-only capability instead of being checked standalone, which would
            // report errors that exist only outside its includers.
            if (context.Kind == TalnoLor.Editor.IncludeContextKind.NoKnownParent)
            {
                outcome.Disabled = true;
                outcome.Capability = TalnoLor.HdlEngine.Diagnostics.HdlAnalysisCapability.IncludeOnlyFragment(language);
                return outcome;
            }

            // Only file names are shown to the user, so two includers in different folders with
            // the same name read alike here.
            var includerNames = string.Join(", ", context.Includers.Select(Path.GetFileName));
            // Diagnostics and symbols come from the in-context analysis, not from parsing the
            // fragment alone.
            outcome.Diagnostics = context.Diagnostics;
            outcome.SymbolIndex = context.SymbolIndex;
            outcome.FragmentContext = context.Context;
            outcome.FragmentIncluders = context.Includers;
            outcome.Capability = TalnoLor.HdlEngine.Diagnostics.HdlAnalysisCapability.Full(language);
            // One includer gives a short notice. With several, the first in the list is named as
            // the context, and the count and full list follow. For example, hosts top.v and tb.v
            // give "Analyzed as part of top.v, the first of 2 project files that include it
            // (top.v, tb.v); ...".
            outcome.Notice = context.Kind == TalnoLor.Editor.IncludeContextKind.Single
                ? $"Analyzed as part of {includerNames}, the project file that includes it."
                : $"Analyzed as part of {Path.GetFileName(context.Includers[0])}, the first of {context.Includers.Count} project " +
                  $"files that include it ({includerNames}); problems from every one are shown.";
            return outcome;
        }

        /// <summary>
        /// Finds which project files include <paramref name="fragmentPath"/>, together
        /// with each host's open editor buffer when one exists.
        /// Empty when there is no index to ask, no host includes the file, or the
        /// path cannot be normalized.
        /// </summary>
        private IReadOnlyList<TalnoLor.Editor.IncludeContextHost> CaptureIncludeFragmentHosts(string? fragmentPath)
        {
            // A scope-specific module index is preferred; the current hierarchy's index is the
            // fallback. Both can be null when nothing has been indexed.
            var index = _scopeModuleIndex ?? CurrentHierarchy.ModuleIndex;
            var includersByFile = index?.IncludersByFile;
            // This pattern covers both a null map and an empty one, so no path normalisation is
            // attempted when there is nothing to look up.
            if (includersByFile is not { Count: > 0 })
                return Array.Empty<TalnoLor.Editor.IncludeContextHost>();
            string normalized;
            // Any exception from normalisation is caught and treated as "no hosts", so the caller
            // goes on to the full single-file check instead of failing.
            try
            {
                normalized = RtlProjectModuleIndexBuilder.NormalizePath(fragmentPath!);
            }
            catch
            {
                return Array.Empty<TalnoLor.Editor.IncludeContextHost>();
            }
            // The lookup key is the normalised path, so it matches only if the index was built
            // with the same normalisation.
            if (!includersByFile.TryGetValue(normalized, out var hosts))
                return Array.Empty<TalnoLor.Editor.IncludeContextHost>();
            var result = new List<TalnoLor.Editor.IncludeContextHost>(hosts.Count);
            // The ordinal records each host's position in the index's order. The analyser's notice
            // treats the first host as the one the fragment is analysed as part of.
            var ordinal = 0;
            foreach (var host in hosts)
            {
                // Matching uses the project's same-file rule rather than string equality, so
                // differently written paths to one file still find the open tab.
                var openTab = _openTabs.FirstOrDefault(t => t.IsTextDocument && t.FilePath is not null && RtlProjectFilePolicy.AreSameFile(t.FilePath, host.IncluderPath));
                // An open host contributes its buffer text: the active tab's text comes from the
                // editor control, any other tab's from its stored content. A null means the
                // analyser reads the host from disk.
                var openText = openTab is null ? null : (ReferenceEquals(openTab, _activeTab) ? Editor.Text : openTab.Content);
                result.Add(new TalnoLor.Editor.IncludeContextHost(host.IncluderPath, host.Language, openText, host.IncludeCount, ordinal++));
            }
            return result;
        }

        /// <summary>
        /// Publishes one editor's check result on the UI thread: only if that specific
        /// required snapshot - carried as <paramref name="analysedRevision"/> rather
        /// than re-read from the holder - has not been superseded while it was running,
        /// then stores the result against that editor and - when that editor is
        /// active - refreshes the visible markers and the Problems panel.
        /// </summary>
        private void ApplyActiveFileCheckResult(EditorTab tab, ActiveFileCheckOutcome outcome, long analysedRevision)
        {
            // Anything other than Accept (for example, a newer edit arriving while the check ran)
            // drops the outcome without touching the tab. The stale result can then never
            // overwrite newer markers.
            if (TalnoLor.Diagnostics.DiagnosticPublicationModel.ResolveRevisionPublication(
                    analysedRevision, tab.AnalyzedChangeCounter)
                != TalnoLor.Diagnostics.RevisionPublicationAction.Accept)
                return;

            // A disabled outcome clears the active-file baseline, so marker tracking falls back to
            // an unknown baseline for this tab.
            tab.ActiveFileBaseline = outcome.Disabled ? null : outcome.Baseline;
            if (outcome.Disabled)
            {
                // Disabled clears the existing collection in place, while a normal result replaces
                // the reference with the outcome's list.
                tab.SyntaxErrors.Clear();
            }
            else
            {
                tab.SyntaxErrors = outcome.Diagnostics;
                tab.LastRuleStats = outcome.RuleStats;
                // A null structure keeps the previous items. The VHDL route never sets them, so a
                // VHDL tab keeps whatever structure it already had.
                if (outcome.StructureItems is not null) tab.StructureItems = outcome.StructureItems;
            }

            // These four are assigned whether or not the outcome is disabled, so a disabled
            // outcome replaces the tab's symbol and fragment state with whatever it carries.
            tab.SymbolIndex = outcome.SymbolIndex;
            tab.CodeActionContext = outcome.CodeActionContext;
            tab.FragmentContext = outcome.FragmentContext;
            tab.FragmentIncluders = outcome.FragmentIncluders;
            // Runs after the new symbol index is stored on the tab, so the handler sees the
            // replacement.
            OnSemanticIndexReplaced(tab);
            // Recording the analysed revision is what later calls to ResolveRevisionPublication
            // compare against. It also tells the tab which snapshot its diagnostics describe.
            tab.AnalyzedChangeCounter = analysedRevision;
            tab.AnalysisEverRan = true;
            tab.AnalysisFailed = false;
            tab.AnalysisCancelled = false;

            // Background tabs keep their stored result but skip all visible refreshes.
            // SyncSyntaxErrorsForActiveTab re-applies their markers when they become active.
            if (!ReferenceEquals(tab, _activeTab)) return;

            // Publishing an active-file result moves the diagnostic session on before markers are
            // applied, because ResolveDiagnosticBaseline branches on the session kind.
            _diagnosticSession = TalnoLor.Diagnostics.DiagnosticPublicationModel.ResolveSessionAfterActiveFilePublish(_diagnosticSession, indexAvailable: true);
            ApplyErrorMarkersForActiveTab();
            // A completion summary exists only for enabled checks; a disabled outcome leaves it
            // null.
            _lastAnalysisCompletionSummary = outcome.Disabled ? null : TalnoLor.HdlAnalysisCompletionSummary.Build(
                TalnoLor.HdlAnalysisCompletionState.Completed, 1,
                tab.SyntaxErrors, "1.0.74");

            // These refreshes come after the markers so the panel, structure view, FSM view and
            // status bar all read the tab state just stored.
            UpdateProblemsPanel();
            TriggerStructureParse();
            if (IsFsmPanelVisible()) RefreshFsmView();
            UpdateStatusBar();
        }

        /// <summary>
        /// The unsaved text of open project files and include fragments, keyed by
        /// normalized path, so the resolver reads it instead of the copy on disk.
        /// Null when no project is open or no such tab has unsaved changes.
        /// </summary>
        internal Dictionary<string, string>? BuildProjectSourceOverrides()
        {
            // Without an open project there is no resolver to feed, so null is returned rather
            // than an empty map.
            if (!ProjectService.IsProjectOpen) return null;

            Dictionary<string, string>? overrides = null;
            foreach (var tab in _openTabs)
            {
                // Only text tabs with a path and unsaved edits matter, because saved tabs already
                // match the copy on disk.
                if (!tab.IsTextDocument || tab.FilePath is null
                    || !tab.HasUnsavedChanges)
                    continue;
                // Project members, include-only fragments and include fragments qualify. Any other
                // open file is left out, so it cannot shadow a project file.
                if (!IsFileInProject(tab.FilePath)
                    && !RtlProjectFilePolicy.IsIncludeOnlyFragment(tab.FilePath)
                    && !IsIncludeFragment(tab.FilePath))
                    continue;

                // The map is created lazily, so a project with no dirty relevant tabs yields null.
                // The comparer makes keys that differ only in letter case collide.
                overrides ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // The active tab's text comes from the editor control and other tabs' from their
                // stored content, the same split CaptureIncludeFragmentHosts uses.
                var text = ReferenceEquals(tab, _activeTab) ? Editor.Text : tab.Content;
                // Keys are normalised paths, so two tabs that normalise to the same key leave only
                // the later tab's text.
                overrides[RtlProjectModuleIndexBuilder.NormalizePath(tab.FilePath)] = text;
            }

            return overrides;
        }

        /// <summary>
        /// Called when the active tab changes. Hides the hover box and re-applies
        /// the error markers for the active tab.
        /// </summary>
        internal void SyncSyntaxErrorsForActiveTab()
        {
            // The hover box is hidden first because it may still describe the previous tab's line.
            HideErrorOverlay();
            // Before the marker renderer exists there is nothing to draw; the overlay has already
            // been hidden above.
            if (_errorMarkerRenderer is null) return;

            // A non-text tab, or no tab at all, gets all line tints removed instead of the
            // previous editor's markers.
            if (_activeTab is null || !_activeTab.IsTextDocument)
            {
                ClearErrorRenderers();
                return;
            }

            ApplyErrorMarkersForActiveTab();
        }

        /// <summary>
        /// Removes the live syntax diagnostics associated with a tab being closed.
        /// </summary>
        internal void CleanupSyntaxErrorsForTab(EditorTab tab)
        {
            // Every per-tab diagnostic state is emptied, including ignore lists and both
            // baselines, and tracking is detached from the document so it stops following edits.
            tab.SyntaxErrors.Clear();
            tab.IgnoredDiagnosticKeys.Clear();
            tab.IgnoredRuleIds.Clear();
            tab.LastRuleStats = null;
            tab.StructureItems = null;
            tab.DiagnosticTracking.Detach();
            tab.ActiveFileBaseline = null;
            tab.ProjectBaseline = null;

            tab.SymbolIndex = null;
            // The symbol index is nulled before the symbol-related state is released for this tab.
            ReleaseSymbolStateForTab(tab);

            // Visible decorations are cleared only when the closing tab is the one shown, because
            // other tabs' markers are not on screen.
            if (ReferenceEquals(tab, _activeTab))
            {
                HideErrorOverlay();
                ClearErrorRenderers();
            }
        }

        private HdlSyntaxError? DiagnosticAtOffset(int offset)
        {
            // Snapshot of the active tab for the guard below.
            var active = _activeTab;
            if (active is null || !active.IsTextDocument) return null;
            // An offset equal to TextLength is accepted, so a caret at the very end of the
            // document still maps to its last line.
            if (offset < 0 || offset > Editor.Document.TextLength) return null;

            var location = Editor.Document.GetLocation(offset);
            var suppression = BuildSuppressionIndexForSession();
            var tracking = _activeTab!.DiagnosticTracking;
            // A tracked diagnostic uses its current, edit-adjusted line and is dropped when
            // tracking reports it invalid. Only diagnostics that tracking does not know fall back
            // to their original reported line. Suppressed ones are removed in both cases.
            var candidates = GetActiveTabDiagnosticsForDisplay()
                .Where(err => (tracking.TryGetCurrentLine(err, out var line, out var valid)
                        ? valid && line == location.Line
                        : err.Line == location.Line)
                    && !suppression.IsIgnored(err))
                .ToList();
            if (candidates.Count == 0) return null;

            // Among diagnostics on the caret's line, the winner is chosen by distance from the
            // caret column, then severity, then column. For example, with the caret at column 10,
            // an error at column 8 with length 5 spans 8 to 12 and scores 0, and a warning at
            // column 15 scores 5, so the error wins.
            return candidates
                .OrderBy(err =>
                {
                    // A diagnostic with no usable column gets a very large distance, so it ranks
                    // behind every diagnostic with a real position. int.MaxValue is not used, so a
                    // diagnostic that really is that far away does not tie with the unknown
                    // column.
                    if (err.Column <= 0) return int.MaxValue / 2;
                    var start = err.Column;
                    // Zero, negative or missing lengths count as one character, so the span is
                    // never empty.
                    var end = err.Column + Math.Max(1, err.Length ?? 1) - 1;
                    if (location.Column < start) return start - location.Column;
                    if (location.Column > end) return location.Column - end;
                    return 0;
                })
                .ThenBy(err => err.Severity switch
                {
                    HdlDiagnosticSeverity.Error => 0,
                    HdlDiagnosticSeverity.Warning => 1,
                    _ => 2
                })
                .ThenBy(err => err.Column)
                .First();
        }

        internal void RevealProblemsPanelIfEnabled()
        {
            // The panel is revealed only when the user setting asks for it; otherwise this method
            // does nothing.
            if (!_appSettings.RevealProblemsOnError) return;
            SetPanelButtonActive(PanelBtnProblems);
            OpenRightPanel("Problems");
        }

        /// <summary>
        /// Constraint files by their dialect, otherwise the language the file
        /// extension names.
        /// </summary>
        private static RtlLanguage? DetectLanguage(string? filePath) =>
            ConstraintEngine.ConstraintDialects.IsParsable(filePath)
                ? RtlLanguage.Constraint
                : RtlLanguageDetector.DetectFromExtension(filePath);

        /// <summary>
        /// Effective language for checking/formatting/structure. For a Verilog or
        /// SystemVerilog file in the open project, the project entry's language
        /// overrides the extension when it names Verilog or SystemVerilog; in every
        /// other case the extension detector decides.
        /// </summary>
        internal RtlLanguage? EffectiveHdlLanguage(string? filePath)
        {
            // The extension result is used as the fallback in every branch below.
            var extension = DetectLanguage(filePath);
            // Only Verilog-family extensions may be overridden, so VHDL and constraint files
            // always keep their detected language.
            var extensionIsAuthorable = extension is RtlLanguage.Verilog or RtlLanguage.SystemVerilog;
            // A null path or a closed project leaves the extension's choice untouched.
            if (!extensionIsAuthorable || filePath is null || !ProjectService.IsProjectOpen)
                return extension;
            var entry = RtlProjectCompilationUnits.FindEntry(ProjectService.Project, filePath);
            // The project entry's language is sanitised first. The override is used only if it
            // names Verilog or SystemVerilog: for example, a .v file whose project entry says
            // SystemVerilog is checked as SystemVerilog, while an entry naming any other language
            // is ignored.
            var projectLanguage = RtlProjectFilePolicy.SanitizeLanguageOverride(entry?.Language);
            return projectLanguage is RtlLanguage.Verilog or RtlLanguage.SystemVerilog ? projectLanguage : extension;
        }

        /// <summary>
        /// Lists exactly the four languages that have a check route in ExecuteActiveFileCheck.
        /// </summary>
        private static bool IsLanguageCheckSupported(RtlLanguage lang) => lang is RtlLanguage.Verilog or RtlLanguage.SystemVerilog or RtlLanguage.Vhdl or RtlLanguage.Constraint;

        private void ApplyErrorMarkersForActiveTab()
        {
            // With no renderer yet, tracking is not republished either.
            if (_errorMarkerRenderer is null) return;

            // Displayed diagnostics are published into tracking first, so CurrentMarkers below
            // reflects the latest result anchored to the right baseline.
            var displayed = GetActiveTabDiagnosticsForDisplay();
            var suppression = BuildSuppressionIndexForSession();
            var tracking = _activeTab?.DiagnosticTracking;
            if (tracking is not null && _activeTab is not null)
                tracking.Publish(displayed, ResolveDiagnosticBaseline(_activeTab));
            // Suppressed diagnostics are filtered at marker time, so changing the ignore set only
            // needs a marker refresh, not a new analysis. No active tab produces an empty map.
            var markers = tracking is not null
                ? EditorLineMarkerCalculator.BuildLineErrorMap(tracking.CurrentMarkers(e => !suppression.IsIgnored(e)))
                : new Dictionary<int, bool>();
            _errorMarkerRenderer.SetLineMarkers(markers);
            // The background layer holds the line tints, so it is invalidated and the view redrawn
            // for the new map to appear.
            Editor.TextArea.TextView.InvalidateLayer(ICSharpCode.AvalonEdit.Rendering.KnownLayer.Background);
            Editor.TextArea.TextView.Redraw();
        }

        /// <summary>
        /// The baseline tells tracking which text snapshot the diagnostics were computed against.
        /// </summary>
        private DiagnosticBaseline ResolveDiagnosticBaseline(EditorTab tab)
        {
            // In the project session a stored project baseline wins. Without one, the tab's
            // current document is used only if it has neither unsaved nor external changes,
            // because only then does it match what the project analysis read from disk.
            if (_diagnosticSession == DiagnosticSessionKind.ActiveProject)
            {
                if (tab.ProjectBaseline is { } projectBaseline)
                    return projectBaseline;
                return tab.HasUnsavedChanges || tab.IsExternallyModified
                    ? DiagnosticBaseline.Unknown
                    : DiagnosticBaseline.Current(tab.Document);
            }
            // Outside the project session, the baseline stored from the last accepted active-file
            // check is used, or Unknown when that check was disabled or never ran.
            return tab.ActiveFileBaseline ?? DiagnosticBaseline.Unknown;
        }

        /// <summary>
        /// Re-evaluates the anchored diagnostics after layout or text changes
        /// without replacing the tab's current analysis result.
        /// </summary>
        private void RefreshTrackedDiagnosticMarkers()
        {
            if (_errorMarkerRenderer is null) return;
            var tab = _activeTab;
            if (tab is null || !tab.IsTextDocument) return;
            // The dirty flag is read and reset in one step, so repeated layout passes without
            // intervening changes skip the rebuild.
            if (!tab.DiagnosticTracking.ConsumeLayoutDirty()) return;

            // Markers come from tracking as already published; nothing is republished here, so the
            // analysis result itself is unchanged.
            var suppression = BuildSuppressionIndexForSession();
            _errorMarkerRenderer.SetLineMarkers(EditorLineMarkerCalculator.BuildLineErrorMap(
                tab.DiagnosticTracking.CurrentMarkers(e => !suppression.IsIgnored(e))));
            // Only the background layer is invalidated here, with no full Redraw as in
            // ApplyErrorMarkersForActiveTab.
            Editor.TextArea.TextView.InvalidateLayer(ICSharpCode.AvalonEdit.Rendering.KnownLayer.Background);

            // A visible hover tooltip may otherwise retain stale text when the
            // editor scrolls or a selection update changes the visual lines.
            if (ReferenceEquals(_overlayTab, tab))
                HideErrorOverlay();
        }

        /// <summary>
        /// Removes every red line tint - used when an editor has nothing to mark.
        /// </summary>
        private void ClearErrorRenderers()
        {
            // An empty line map rather than null, so the renderer keeps working and simply draws
            // no tints.
            _errorMarkerRenderer?.SetLineMarkers(new Dictionary<int, bool>());
            Editor.TextArea.TextView.InvalidateLayer(ICSharpCode.AvalonEdit.Rendering.KnownLayer.Background);
            Editor.TextArea.TextView.Redraw();
        }

        /// <summary>
        /// With no renderer, decorations are reported as visible.
        /// </summary>
        internal bool ProblemDecorationsVisible => _errorMarkerRenderer?.DecorationsVisible ?? true;

        /// <summary>
        /// Shows or hides the problem decorations and the hover box together, and
        /// redraws. The diagnostics themselves stay, so the Problems list keeps
        /// working with the marks hidden.
        /// </summary>
        internal void SetProblemDecorationsVisible(bool visible)
        {
            // Nothing happens when there is no renderer or the state would not change, so repeated
            // calls do not redraw.
            if (_errorMarkerRenderer is null || _errorMarkerRenderer.DecorationsVisible == visible) return;
            _errorMarkerRenderer.DecorationsVisible = visible;
            // Hiding the decorations also hides any open hover box, because that box belongs to
            // them.
            if (!visible) HideErrorOverlay();
            Editor.TextArea.TextView.InvalidateLayer(ICSharpCode.AvalonEdit.Rendering.KnownLayer.Background);
            Editor.TextArea.TextView.Redraw();
        }

        /// <summary>
        /// Shows the message box for the error line under the mouse, or hides it
        /// when the pointer is not on one of those lines.
        /// </summary>
        private void TextArea_MouseMove(object sender, MouseEventArgs e)
        {
            // The pointer position is taken relative to the text view, the same frame the
            // visual-line bounds are converted into below.
            var pos = e.GetPosition(Editor.TextArea.TextView);
            var textView = Editor.TextArea.TextView;

            // Find the visual line at this mouse Y; VisualTop is in document
            // coordinates, so the scroll offset is subtracted first.
            int hitLine = -1;
            // Any exception while walking the visual lines leaves hitLine at -1, which hides the
            // overlay below.
            try
            {
                double scrollY = textView.ScrollOffset.Y;
                foreach (var vl in textView.VisualLines)
                {
                    // For example, a line with VisualTop 400 and a scroll offset of 380 appears at
                    // Y 20 on screen.
                    double lineY = vl.VisualTop - scrollY;
                    double lineBottom = lineY + vl.Height;
                    if (pos.Y >= lineY && pos.Y < lineBottom)
                    {
                        hitLine = vl.FirstDocumentLine.LineNumber;
                        break;
                    }
                }
            }
            catch { }

            // The pointer being between lines, or decorations being hidden, both close the box.
            if (hitLine < 0 || !ProblemDecorationsVisible)
            {
                HideErrorOverlay();
                return;
            }

            var suppression = BuildSuppressionIndexForSession();
            // Lines come from diagnostic tracking, so edits made after the check still map each
            // message to its shifted line. Suppressed entries are removed.
            var errors = (_activeTab?.DiagnosticTracking.DiagnosticsOnLine(hitLine) ?? Enumerable.Empty<HdlSyntaxError>())
                .Where(err => !suppression.IsIgnored(err)).ToList();
            if (errors.Count == 0)
            {
                HideErrorOverlay();
                return;
            }

            // Skip the rebuild when the pointer is still on the same bad line of
            // the same tab.
            if (_overlayLine == hitLine && ReferenceEquals(_overlayTab, _activeTab)
                && ErrorOverlayBox.Visibility == Visibility.Visible)
                return;

            // Fill the box with every problem from this line.
            _overlayLine = hitLine;
            // The owning tab is recorded so the rebuild check and RefreshTrackedDiagnosticMarkers
            // can tell the box belongs to this editor.
            _overlayTab = _activeTab;
            ErrorOverlayContent.Children.Clear();
            // This brush is resolved once per rebuild and set directly, while the rule line below
            // uses a resource reference that follows later theme changes.
            var mutedBrush = (System.Windows.Media.Brush)Application.Current.Resources["ThemeMutedTextBrush"];
            for (int i = 0; i < errors.Count; i++)
            {
                var err = errors[i];
                var location = ProblemsPanelOrganizer.LocationText(err);
                var icon = ProblemsPanelOrganizer.SeverityIcon(err.Severity);
                // Every problem after the first is spaced 6 units from the one above.
                var gap = i > 0 ? 6 : 0;

                var label = new TextBlock
                {
                    Text = $"{icon}  {location}  -  {err.DisplayMessage}",
                    FontFamily = Typography.CodeFont,
                    FontSize = Typography.Body,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 460,
                    Margin = new Thickness(0, gap, 0, 0)
                };
                // A resource reference is used so the label colour follows the severity brush if
                // the theme changes while the box is open.
                label.SetResourceReference(TextBlock.ForegroundProperty, ProblemsPanelOrganizer.SeverityBrushKey(err.Severity));
                ErrorOverlayContent.Children.Add(label);

                // The classification line is indented under its message.
                var rule = new TextBlock
                {
                    Text = ProblemsPanelOrganizer.ClassificationLine(err),
                    FontFamily = Typography.CodeFont,
                    FontSize = Typography.Label,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 460,
                    Margin = new Thickness(Metrics.Space16, Metrics.Space2, 0, 0)
                };
                rule.SetResourceReference(TextBlock.ForegroundProperty, "ThemeMutedTextBrush");
                ErrorOverlayContent.Children.Add(rule);

                // Details are optional and shown only when present.
                if (!string.IsNullOrEmpty(err.Details))
                {
                    ErrorOverlayContent.Children.Add(new TextBlock
                    {
                        Text = err.Details,
                        FontFamily = Typography.CodeFont,
                        FontSize = Typography.Label,
                        Foreground = mutedBrush,
                        TextWrapping = TextWrapping.Wrap,
                        MaxWidth = 460,
                        Margin = new Thickness(Metrics.Space16, Metrics.Space2, 0, 0)
                    });
                }

                // The origin line is always added, one per problem.
                ErrorOverlayContent.Children.Add(new TextBlock
                {
                    Text = ProblemsPanelOrganizer.OriginLabel(err),
                    FontFamily = Typography.CodeFont,
                    FontSize = Typography.Label,
                    Foreground = mutedBrush,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 460,
                    Margin = new Thickness(Metrics.Space16, Metrics.Space2, 0, 0)
                });

                // A null suggestion adds no line, so problems without a fix take no extra space.
                var suggestionLine = ProblemsPanelOrganizer.BuildSuggestionLine(err);
                if (suggestionLine is not null)
                {
                    ErrorOverlayContent.Children.Add(new TextBlock
                    {
                        Text = suggestionLine,
                        FontFamily = Typography.CodeFont,
                        FontSize = Typography.Label,
                        Foreground = mutedBrush,
                        TextWrapping = TextWrapping.Wrap,
                        MaxWidth = 460,
                        Margin = new Thickness(18, 1, 0, 0)
                    });
                }
            }

            // Put the box just below and to the right of the pointer, nudged
            // back inside the view if that would push it off the edge.
            var tip = e.GetPosition(ErrorOverlayCanvas);
            // The children were just replaced, so the old size says nothing about
            // how tall the new messages are. Measure first.
            ErrorOverlayBox.Visibility = Visibility.Visible;
            // The box is made visible before measuring so it takes part in layout, then measured
            // at 480 wide with unbounded height. The 460 MaxWidth on its text blocks leaves room
            // for the box's own padding.
            ErrorOverlayBox.Measure(new Size(480, double.PositiveInfinity));
            var boxWidth = ErrorOverlayBox.DesiredSize.Width;
            var boxHeight = ErrorOverlayBox.DesiredSize.Height;
            // Keeps the box from being pushed off the left edge of a narrow editor.
            var boxX = Math.Max(0, Math.Min(tip.X + 10, ErrorOverlayCanvas.ActualWidth - boxWidth - 4));
            // The default places the box 20 units below the pointer.
            var boxY = tip.Y + 20;
            // If the box would overflow the bottom, it flips above the pointer. For example,
            // canvas height 400, box height 120, pointer Y 300: 320 + 120 > 396, so Y becomes
            // max(0, 300 - 120 - 6) = 174.
            if (boxY + boxHeight > ErrorOverlayCanvas.ActualHeight - 4)
                boxY = Math.Max(0, tip.Y - boxHeight - 6);
            Canvas.SetLeft(ErrorOverlayBox, boxX);
            Canvas.SetTop(ErrorOverlayBox, boxY);
        }

        private void TextArea_MouseLeave(object sender, MouseEventArgs e)
        {
            HideErrorOverlay();
        }

        internal void HideErrorOverlay()
        {
            // Visibility is changed only when needed, which avoids triggering layout when the box
            // is already collapsed.
            if (ErrorOverlayBox.Visibility != Visibility.Collapsed)
                ErrorOverlayBox.Visibility = Visibility.Collapsed;
            // Resetting the line and tab forces the next hover to rebuild the box, even on the
            // same line as before.
            _overlayLine = -1;
            _overlayTab = null;
        }

        private void ApplySyntaxHighlighting(string? filePath)
        {
            var view = Editor.TextArea.TextView;

            // Existing HDL and constraint highlighters are removed first so switching files never
            // stacks two highlighters. The lists are copied because the collection is changed
            // while iterating.
            foreach (var existing in view.LineTransformers.OfType<TalnoLor.Editor.HdlHighlighter>().ToList())
                view.LineTransformers.Remove(existing);
            foreach (var existing in view.LineTransformers.OfType<ConstraintEngine.ConstraintHighlighter>().ToList())
                view.LineTransformers.Remove(existing);

            // With no path, an untitled active tab's chosen language applies; with no active tab,
            // plain text.
            var language = filePath is null
                ? (_activeTab is { } active ? LanguageOf(active) : TalnoLor.Editor.EditorLanguage.PlainText)
                : TalnoLor.Editor.EditorLanguageResolver.Resolve(filePath);

            // Plain text gets no highlighter, leaving the view with none after the removals above.
            if (language == TalnoLor.Editor.EditorLanguage.PlainText) return;

            if (language == TalnoLor.Editor.EditorLanguage.Constraint)
            {
                // Constraint files use their own highlighter and skip the HDL mapping below.
                view.LineTransformers.Add(new ConstraintEngine.ConstraintHighlighter(CurrentHighlightPalette()));
                return;
            }

            var highlighting = TalnoLor.Editor.EditorLanguageResolver.ToHighlighting(language);
            // A language with no HDL highlighting mapping is left unhighlighted rather than given
            // an empty highlighter.
            if (highlighting != TalnoLor.HdlLanguage.None)
                view.LineTransformers.Add(new TalnoLor.Editor.HdlHighlighter(highlighting, CurrentHighlightPalette()));
        }

        /// <summary>
        /// Language of the active text tab, or plain text when none is open.
        /// </summary>
        internal TalnoLor.Editor.EditorLanguage ActiveEditorLanguage =>
            _activeTab is { IsTextDocument: true } ? LanguageOf(_activeTab) : TalnoLor.Editor.EditorLanguage.PlainText;

        /// <summary>
        /// Tab's language: the language chosen for an untitled tab, otherwise the
        /// one its path resolves to.
        /// </summary>
        internal TalnoLor.Editor.EditorLanguage LanguageOf(EditorTab tab) =>
            tab.FilePath is null && tab.UntitledLanguage is { } untitledLanguage
                ? TalnoLor.Editor.EditorLanguageResolver.FromRtlLanguage(untitledLanguage)
                : TalnoLor.Editor.EditorLanguageResolver.Resolve(tab.FilePath);

        private HdlHighlightPalette CurrentHighlightPalette()
        {
            // Each configured colour that fails to parse falls back to the matching default from a
            // fresh settings object, so one bad value does not break the palette.
            var highlighting = _editorSettingsService.Current.Highlighting;
            var defaults = new EditorHighlightSettings();
            return new HdlHighlightPalette(
                EditorSettingsValidator.ParseColorOrDefault(highlighting.KeywordColor, defaults.KeywordColor),
                EditorSettingsValidator.ParseColorOrDefault(highlighting.CommentColor, defaults.CommentColor),
                EditorSettingsValidator.ParseColorOrDefault(highlighting.StringColor, defaults.StringColor),
                EditorSettingsValidator.ParseColorOrDefault(highlighting.NumberColor, defaults.NumberColor),
                EditorSettingsValidator.ParseColorOrDefault(highlighting.PreprocessorColor, defaults.PreprocessorColor));
        }

        internal void RefreshSyntaxHighlighting()
        {
            // Only text tabs are re-highlighted, using the tab's path, so an untitled tab takes
            // the null-path branch of ApplySyntaxHighlighting.
            if (_activeTab is { IsTextDocument: true })
                ApplySyntaxHighlighting(_activeTab.FilePath);
        }

        private void AttachTabContextMenu(Border border, EditorTab tab)
        {
            var cm = new ContextMenu();
            // The menu items are rebuilt every time the menu opens, so they reflect the tab's
            // state at that moment and not when it was attached.
            cm.Opened += (_, _) => BuildTabContextMenuItems(cm, tab);
            border.ContextMenu = cm;
        }

    }
}
