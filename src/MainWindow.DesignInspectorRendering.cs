/*
 * Keeps the Design Inspector panel in step with the open project and the editor selection.
 * Hierarchy and project-close notifications drop cached snapshots and either mark the shown
 * snapshot stale or reset the panel. Selection requests are stamped with document, analysis and
 * hierarchy revisions, and the context built from them carries a language label, display path,
 * status text and a state with an optional Partial reason. The render methods fill the
 * connectivity, trace and references lists from a snapshot or show a placeholder. Click, key, fold
 * and view-toggle handlers change the section or trace view state, then re-render from the current
 * _inspectorSnapshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using TalnoLor.Inspector;
using TalnoLor.Project;

namespace TalnoLor
{
    public partial class MainWindow
    {
        // ------------------------------------------------------------------
        // Project and hierarchy notifications
        // ------------------------------------------------------------------

        /// <summary>
        /// The project hierarchy changed. Every cached snapshot is dropped, and a
        /// displayed instance or module snapshot that was current or partial is
        /// shown as stale.
        /// </summary>
        internal void OnInspectorHierarchyChanged()
        {
            // The cache is cleared for every target kind, so symbol snapshots go too; symbol
            // selections are not marked here, and DescribeInspectorState compares their hierarchy
            // stamps instead.
            _inspectorCache.Clear();
            // Only module targets are marked. A snapshot already Stale or Unavailable is left
            // alone and causes no render.
            if (_inspectorRequest.Kind is InspectorTargetKind.ModuleInstance or InspectorTargetKind.ModuleDefinition &&
                _inspectorSnapshot.State is InspectorState.Current or InspectorState.Partial)
            {
                // The stale snapshot replaces the field before rendering, so the render reads the
                // new state.
                _inspectorSnapshot = _inspectorSnapshot.AsStale();
                RenderDesignInspector();
            }
        }

        /// <summary>
        /// The project is closing or reopening, so every request for its stamps is gone.
        /// The open editor still holds a request built against the old project, so dropping
        /// only the cache would let that selection render and cache again one edit later under
        /// the new project's revision.
        /// Both request slots are cleared and in-flight work cancelled so
        /// nothing from the old session runs; re-selection starts clean.
        /// </summary>
        internal void ClearInspectorForProject(string projectId)
        {
            // Cancelling before invalidating means work started under the old session is stopped
            // before its cache entries are dropped.
            CancelInspectorWork();
            _inspectorCache.InvalidateProject(projectId);
            // Ordinal match: a displayed request from another project id is kept as it is.
            if (string.Equals(_inspectorRequest.ProjectId, projectId, StringComparison.Ordinal))
            {
                // The panel goes back to no selection and an empty snapshot, and the pin is
                // released so the next selection is not held back.
                _inspectorRequest = InspectorSelectionRequest.None;
                _inspectorSnapshot = InspectorSnapshot.Empty;
                _inspectorPinned = false;
                RenderDesignInspector();
            }

            // The pending request is not on screen, so it is cleared without a render.
            if (string.Equals(_inspectorPendingRequest.ProjectId, projectId, StringComparison.Ordinal))
            {
                _inspectorPendingRequest = InspectorSelectionRequest.None;
            }
        }

        /// <summary>
        /// Whether the Design Inspector panel is the open panel.
        /// </summary>
        internal bool IsDesignInspectorVisible()
        {
            // The name must equal the one ActivateDesignInspectorPanel passes to OpenRightPanel;
            // an open right panel showing another panel returns false.
            return _rightPanelOpen && _activePanelName == "DesignInspector";
        }

        // ------------------------------------------------------------------
        // Panel activation and request construction
        // ------------------------------------------------------------------

        private void ActivateDesignInspectorPanel()
        {
            // The button is marked active before the panel opens.
            SetPanelButtonActive(PanelBtnDesignInspector);
            OpenRightPanel("DesignInspector", true);
        }

        /// <summary>
        /// Document fields come from the active tab when one exists and otherwise from the symbol;
        /// with no active tab the DocumentId is Guid.Empty and DocumentRevision is the symbol's
        /// own. With no declaration, Line and Column are 0.
        /// </summary>
        private InspectorSelectionRequest BuildSymbolRequest(
            TalnoLor.HdlEngine.SymbolInfo.HdlSymbolInfo symbol,
            InspectorSelectionSource source)
        {
            // Read once, so every field describes the same tab even if _activeTab changes.
            EditorTab document = _activeTab;
            TalnoLor.HdlEngine.SymbolInfo.HdlSymbolLocation? declaration = symbol.Declaration;
            return new InspectorSelectionRequest
            {
                Kind = InspectorTargetKind.Symbol,
                Source = source,
                ProjectId = CurrentProjectId,
                DocumentId = document?.DocumentId ?? Guid.Empty,
                FilePath = symbol.FilePath,
                DocumentRevision = document?.DocumentChangeCounter ?? symbol.DocumentRevision,
                // The analysis the symbol provider published; the tab's counter
                // may already have moved past it during an open edit.
                AnalysisVersion = document?.SymbolIndex?.AnalysisVersion ?? symbol.AnalysisVersion,
                ElaborationRevision = _hierarchyRevision.Current,
                HierarchyStamp = CurrentHierarchy.AnalysisStamp,
                SymbolKey = symbol.SymbolKey,
                Line = declaration?.Line ?? 0,
                Column = declaration?.Column ?? 0,
                DisplayName = symbol.Name
            };
        }

        // ------------------------------------------------------------------
        // Selection state model and the explaining Partial state
        // ------------------------------------------------------------------

        private InspectorContext BuildInspectorContext(InspectorSelectionRequest request)
        {
            (InspectorState state, string? partialReason) = DescribeInspectorState(request);
            // State and reason come from the same DescribeInspectorState call, so a Partial state
            // always arrives with its reason.
            return new InspectorContext(
                LanguageLabel: InspectorLanguageLabel(request),
                DisplayPath: InspectorDisplayPath(request.FilePath),
                AnalysisStatusText: InspectorAnalysisStatus(request),
                State: state,
                PartialReason: partialReason);
        }

        /// <summary>
        /// Module targets use the language of the module's primary definition. With no module index
        /// or no definition, the label is resolved from the request's file path.
        /// </summary>
        private string InspectorLanguageLabel(InspectorSelectionRequest request)
        {
            if (request.Kind is InspectorTargetKind.ModuleInstance or InspectorTargetKind.ModuleDefinition)
            {
                RtlProjectModuleDefinition? definition = CurrentHierarchy.ModuleIndex?.GetPrimaryDefinition(request.ModuleName);
                if (definition != null)
                {
                    return definition.Language switch
                    {
                        RtlLanguage.Verilog => "Verilog",
                        RtlLanguage.SystemVerilog => "SystemVerilog",
                        RtlLanguage.Vhdl => "VHDL (limited)",
                        _ => "Unknown HDL mode"
                    };
                }
            }

            TalnoLor.Editor.EditorLanguage language =
                TalnoLor.Editor.EditorLanguageResolver.Resolve(request.FilePath);
            // PlainText shares the "Unknown HDL mode" label with unrecognised module languages.
            return language == TalnoLor.Editor.EditorLanguage.PlainText
                ? "Unknown HDL mode"
                : TalnoLor.Editor.EditorLanguageResolver.DisplayName(language);
        }

        // The project-dependent leaf: project-relative path, or "(no file)" when empty.
        private string InspectorDisplayPath(string filePath)
        {
            // An empty path is handled before any Path call.
            if (filePath.Length == 0)
            {
                return "(no file)";
            }

            string projectDirectory = ProjectService.ProjectDirectory;
            try
            {
                // Relative only when the target is inside the project folder;
                // a target elsewhere shows its file name, not a ".." path.
                if (projectDirectory is { Length: > 0 })
                {
                    // Both paths are made absolute so the containment test and the relative path
                    // compare like with like.
                    string fullFile = Path.GetFullPath(filePath);
                    string fullProject = Path.GetFullPath(projectDirectory);

                    if (ProjectPathPolicy.IsContainedIn(fullFile, fullProject))
                    {
                        // Backslashes become forward slashes, so project C:\p and file
                        // C:\p\rtl\top.sv display as "rtl/top.sv".
                        return Path.GetRelativePath(fullProject, fullFile).Replace('\\', '/');
                    }
                }

                // Reached when there is no project directory or the file lies outside it;
                // C:\lib\x.v then displays as "x.v".
                return Path.GetFileName(filePath);
            }
            catch (Exception ex) when (ex is ArgumentException or PathTooLongException or NotSupportedException)
            {
                // Paths outside the current filesystem cannot be relativized;
                // the absolute path is the correct display value.
                return filePath;
            }
        }

        /// <summary>
        /// Status text is chosen by target kind: include graph for include files, hierarchy state
        /// for modules, and the active tab's analysis for everything else.
        /// </summary>
        private string InspectorAnalysisStatus(InspectorSelectionRequest request)
        {
            if (request.Kind == InspectorTargetKind.IncludeFile)
            {
                RtlIncludeGraph? graph = CurrentIncludeGraph;
                // The property pattern also rejects a null graph.
                return graph is { IsEmpty: false }
                    ? "Include graph from the last project refresh"
                    : "No include graph";
            }

            if (request.Kind is InspectorTargetKind.ModuleInstance or InspectorTargetKind.ModuleDefinition)
            {
                // Any state not listed, including one added later, reads "No analysis".
                return CurrentHierarchy.State switch
                {
                    ProjectHierarchyState.Elaborated => "Elaborated",
                    ProjectHierarchyState.Elaborating => "Analyzing",
                    ProjectHierarchyState.StructuralFallback => "Syntax-only (structural)",
                    ProjectHierarchyState.ElaborationFailedWithFallback => "Elaboration incomplete",
                    ProjectHierarchyState.Unavailable => "Unavailable",
                    _ => "No analysis"
                };
            }

            // Symbol targets are described by the active tab, not by the request's DocumentId.
            EditorTab? document = _activeTab;
            if (document?.SymbolIndex == null)
            {
                return "No semantic information";
            }

            // A change counter that differs from the analyzed counter means the text was edited
            // after its last analysis.
            return document.DocumentChangeCounter != document.AnalyzedChangeCounter
                ? "Edited since the last analysis"
                : "Current - semantic information available";
        }

        // Classifies the selection's state and, for a Partial state, the reason
        // shown to the user; no reason when the snapshot is current or stale.
        private (InspectorState State, string? Reason) DescribeInspectorState(
            InspectorSelectionRequest request)
        {
            // Checks run in order and the first match wins: include targets, then module targets,
            // then symbol checks for edits, hierarchy stamp and analysis version.
            if (request.Kind == InspectorTargetKind.IncludeFile)
            {
                RtlIncludeGraph? graph = CurrentIncludeGraph;
                if (graph == null || graph.IsEmpty)
                {
                    return (InspectorState.Partial, "the include graph has not been built yet");
                }

                // Reached only with a non-empty graph, so an unbuilt graph always reports its own
                // reason first.
                if (ProjectRefreshRequired)
                {
                    return (InspectorState.Partial,
                        "the project has changed since the include graph was built; refresh the project to update it");
                }

                // Only text tabs with unsaved changes whose path is in the graph count; a dirty
                // file outside the graph leaves the state Current.
                bool dirtyMemberEdited = _openTabs.Any(t =>
                    t.IsTextDocument &&
                    t.HasUnsavedChanges &&
                    t.FilePath is { } path &&
                    graph.ContainsFile(path));
                if (dirtyMemberEdited)
                {
                    return (InspectorState.Partial,
                        "a file in the include graph has unsaved edits, which the graph does not include until saved");
                }

                return (InspectorState.Current, null);
            }

            if (request.Kind is InspectorTargetKind.ModuleInstance or InspectorTargetKind.ModuleDefinition)
            {
                // Any hierarchy state other than an accepted elaboration leaves
                // widths/params possibly unresolved.
                if (CurrentHierarchy.State != ProjectHierarchyState.Elaborated)
                {
                    // This covers Elaborating and both fallback states as well as Unavailable.
                    return (InspectorState.Partial,
                        "the project hierarchy is not elaborated, so parameter and width values may be unresolved");
                }

                // Hierarchy ports carry no line numbers, so trace and connectivity
                // stay current.
                return (InspectorState.Current, null);
            }

            EditorTab? document = _activeTab;

            // With no active tab this check is skipped.
            if (document != null && document.DocumentChangeCounter != document.AnalyzedChangeCounter)
            {
                return (InspectorState.Stale, null);
            }

            // A negative request stamp skips the comparison; a request stamped 5 against a current
            // stamp of 7 is Stale.
            if (request.HierarchyStamp >= 0 && request.HierarchyStamp != CurrentHierarchy.AnalysisStamp)
            {
                return (InspectorState.Stale, null);
            }

            // Trace and connectivity sections use backend source spans and child locations.
            if (CurrentHierarchy.ModuleIndex != null &&
                (document?.SymbolIndex?.AnalysisVersion ?? -1L) >
                CurrentHierarchy.AnalysisStamp)
            {
                // With no tab or no symbol index the version is taken as -1, so version 12 against
                // stamp 9 gives Partial while -1 against stamp 9 does not.
                return (InspectorState.Partial,
                    "this file's analysis is newer than the project hierarchy, so trace and connectivity may describe older line numbers until the project re-analyzes");
            }

            return (InspectorState.Current, null);
        }

        /// <summary>
        /// Line and column are 1-based. Returns "" for a non-text tab, a line of 0 or below, a line
        /// past the end, or an out-of-range offset.
        /// </summary>
        private string TokenTextAt(int line, int column)
        {
            EditorTab? tab = _activeTab;
            if (tab is not { IsTextDocument: true } || line <= 0)
            {
                return "";
            }

            try
            {
                ICSharpCode.AvalonEdit.Document.TextDocument document = Editor.Document;
                if (line > document.LineCount)
                {
                    return "";
                }

                ICSharpCode.AvalonEdit.Document.DocumentLine docLine = document.GetLineByNumber(line);
                // The column is clamped into the line: on a 40-character line, column 0 gives the
                // line start and column 200 the line end, and column 5 gives offset +4.
                int offset = docLine.Offset + Math.Max(0, Math.Min(column - 1, docLine.Length));
                return SymbolTokenAt(tab, offset)?.Text ?? "";
            }
            catch (ArgumentOutOfRangeException)
            {
                return "";
            }
        }

        // ------------------------------------------------------------------
        // Rendering
        // ------------------------------------------------------------------

        internal void RenderInspectorConnectivity(InspectorSnapshot snapshot)
        {
            // The section fold keys identify their target, so a new selection gets
            // the documented defaults instead of inheriting the previous one's.
            _inspectorSectionViewState.ResetIfNewTarget(InspectorSectionTargetKey(snapshot));

            // Rows are built with the section view state so folded sections stay folded.
            List<InspectorListRow> rows = InspectorListRowBuilder.BuildConnectivity(
                snapshot, _inspectorSectionViewState);

            bool hasRows = rows.Count > 0;
            // With no rows the source is cleared, so the list never shows rows from the previous
            // selection.
            DesignInspectorConnectivityList.ItemsSource = hasRows ? rows : null;
            DesignInspectorConnectivityList.Visibility = hasRows ? Visibility.Visible : Visibility.Collapsed;
            DesignInspectorConnectivityPlaceholder.Visibility = hasRows ? Visibility.Collapsed : Visibility.Visible;
            if (hasRows)
            {
                return;
            }

            // Unavailable means nothing is selected; any other state means an item is selected
            // that has no connectivity.
            string placeholder = snapshot.State == InspectorState.Unavailable
                ? "Select a module or an instance to see its connectivity."
                : "No connectivity information is available for this item. A module carries a design summary and an instance carries its port mapping; run Check Project (Shift+F7) to elaborate instances.";
            DesignInspectorConnectivityPlaceholder.Text = placeholder;
            // The placeholder's automation name matches its text, so assistive tools read the
            // current message.
            AutomationProperties.SetName(DesignInspectorConnectivityPlaceholder, placeholder);
        }

        /// <summary>
        /// Only the list and the visibility change; the placeholder keeps whatever text it last
        /// had.
        /// </summary>
        internal void ClearInspectorTraceRows()
        {
            DesignInspectorTraceList.ItemsSource = null;
            DesignInspectorTraceList.Visibility = Visibility.Collapsed;
            DesignInspectorTracePlaceholder.Visibility = Visibility.Visible;
        }

        internal void RenderInspectorTrace(InspectorSnapshot snapshot)
        {
            // The filtered hierarchy is used for the reset too, so a trace that is hidden counts
            // as the empty trace.
            InspectorTraceHierarchy hierarchy = TraceHierarchyForDisplay(snapshot);
            _inspectorTraceViewState.ResetIfNewTrace(hierarchy);

            // The selection is captured by key before the item source goes away,
            // and restored as a fresh projection once the new rows are in place.
            string? selectedKey = SelectedInspectorTraceKey();

            // Only the exact, case-sensitive value "List" selects tree rows that honour collapsed
            // keys; any other value, including "Block", selects block rows.
            List<InspectorListRow> rows = string.Equals(_appSettings.InspectorTraceView, "List", StringComparison.Ordinal)
                ? InspectorTraceTreeRowBuilder.Build(hierarchy, _inspectorTraceViewState.CollapsedKeys)
                : InspectorTraceBlockRowBuilder.Build(hierarchy);

            bool hasRows = rows.Count > 0;
            DesignInspectorTraceList.ItemsSource = hasRows ? rows : null;
            DesignInspectorTraceList.Visibility = hasRows ? Visibility.Visible : Visibility.Collapsed;
            DesignInspectorTracePlaceholder.Visibility = hasRows ? Visibility.Collapsed : Visibility.Visible;
            if (hasRows)
            {
                // Selection is restored only when rows exist; an empty render leaves nothing
                // selected.
                RestoreInspectorTraceSelection(rows, selectedKey);
                return;
            }

            string placeholder = snapshot.State == InspectorState.Unavailable
                ? "Select a signal or port to follow it through the design hierarchy. Run Check Project first to build the hierarchy."
                : "No trace is available for this item. Select a signal or port from the editor.";
            DesignInspectorTracePlaceholder.Text = placeholder;
            AutomationProperties.SetName(DesignInspectorTracePlaceholder, placeholder);
        }

        /// <summary>
        /// A trace with an empty identity is shown without the identity or stamp checks. Otherwise
        /// a trace built for another target, or stamped 4 while the hierarchy is at 6, yields
        /// InspectorTraceHierarchy.None; a negative trace stamp skips the stamp check.
        /// </summary>
        private InspectorTraceHierarchy TraceHierarchyForDisplay(InspectorSnapshot snapshot)
        {
            InspectorSignalTrace trace = snapshot.Trace;
            if (trace.TargetIdentity.Length == 0)
            {
                return trace.Hierarchy;
            }

            // A trace built for another target would annotate rows with this target's
            // ports, so it is not display material.
            if (!string.Equals(trace.TargetIdentity, snapshot.Request.Identity, StringComparison.Ordinal))
            {
                return InspectorTraceHierarchy.None;
            }

            if (trace.HierarchyStamp >= 0 && trace.HierarchyStamp != CurrentHierarchy.AnalysisStamp)
            {
                return InspectorTraceHierarchy.None;
            }

            return trace.Hierarchy;
        }

        internal void RenderInspectorReferences(InspectorSnapshot snapshot)
        {
            // Include data takes precedence and goes into the same reference list, even when the
            // snapshot also has references.
            if (snapshot.Includes.IsPresent)
            {
                List<InspectorListRow> includeRows = BuildInspectorIncludeRows(snapshot);
                DesignInspectorSymbolPlaceholder.Visibility = Visibility.Collapsed;
                DesignInspectorReferenceList.Visibility = Visibility.Visible;
                DesignInspectorReferenceList.ItemsSource = includeRows;
                return;
            }

            // A zero or negative total shows the placeholder instead of an empty list.
            if (snapshot.References.TotalCount <= 0)
            {
                DesignInspectorReferenceList.ItemsSource = null;
                DesignInspectorReferenceList.Visibility = Visibility.Collapsed;
                DesignInspectorSymbolPlaceholder.Visibility = Visibility.Visible;
                string placeholder = snapshot.State == InspectorState.Unavailable
                    ? "Select a symbol to see its references."
                    : "No references found for this symbol.";
                DesignInspectorSymbolPlaceholder.Text = placeholder;
                AutomationProperties.SetName(DesignInspectorSymbolPlaceholder, placeholder);
                return;
            }

            DesignInspectorSymbolPlaceholder.Visibility = Visibility.Collapsed;
            DesignInspectorReferenceList.Visibility = Visibility.Visible;
            // Built with the section view state, so "refs:" sections open or folded by the user
            // keep that state.
            DesignInspectorReferenceList.ItemsSource = InspectorListRowBuilder.BuildReferences(snapshot, _inspectorSectionViewState);
        }

        // ------------------------------------------------------------------
        // Interaction and view preference
        // ------------------------------------------------------------------

        private void DesignInspectorList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Activates whatever item is selected when the double-click arrives, which may be
            // null.
            if (sender is ListBox listBox)
            {
                ActivateInspectorRow(listBox.SelectedItem);
            }
        }

        private void DesignInspectorList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is not ListBox listBox)
            {
                return;
            }

            // A click on a trace, reference or tree row selects and activates it;
            // a click inside a tree row's toggle area expands or collapses it instead.
            ListBoxItem? listBoxItem = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
            // Header rows and any other row types are ignored, so clicks on them neither select
            // nor activate.
            if (listBoxItem?.DataContext is not (InspectorTraceListRow or InspectorReferenceListRow
                or InspectorTraceNodeRow or InspectorTraceTreeRow))
            {
                return;
            }

            object row = listBoxItem.DataContext;
            // Selection is set before the toggle; when this list is the trace list,
            // RenderInspectorTrace reads that selection by key and restores it on the rebuilt
            // rows.
            listBox.SelectedItem = row;
            // Only tree rows have a toggle area; a click elsewhere on a tree row activates it.
            if (row is InspectorTraceTreeRow treeRow && IsWithinTraceTreeToggleArea(e.OriginalSource as DependencyObject))
            {
                SetInspectorTraceRowExpanded(treeRow, !treeRow.IsExpanded);
                return;
            }

            ActivateInspectorRow(row);
        }

        private void DesignInspectorList_KeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not ListBox listBox)
            {
                return;
            }

            // Keys not matched here are not marked handled, so the list keeps its default
            // navigation. Right on an already expanded row and Left on a collapsed one fall
            // through the same way.
            switch (e.Key)
            {
                case Key.Enter:
                    e.Handled = true;
                    ActivateInspectorRow(listBox.SelectedItem);
                    break;
                // A bitmask test, so Ctrl+Shift+C also copies.
                case Key.C when (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control:
                    e.Handled = true;
                    CopyInspectorRow(listBox.SelectedItem);
                    break;
                case Key.Right when listBox.SelectedItem is InspectorTraceTreeRow { HasChildren: true } rightTree
                                    && !rightTree.IsExpanded:
                    e.Handled = true;
                    SetInspectorTraceRowExpanded(rightTree, true);
                    break;
                case Key.Left when listBox.SelectedItem is InspectorTraceTreeRow { HasChildren: true } leftTree
                                 && leftTree.IsExpanded:
                    e.Handled = true;
                    SetInspectorTraceRowExpanded(leftTree, false);
                    break;
            }
        }

        // The toggle writes only its closed enumeration ("Block" or "List") as an
        // app setting — never a path or identifier — and persists best-effort.
        private void DesignInspectorTraceView_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can be raised while the window is still loading, before the trace list
            // exists; the handler returns then.
            if (DesignInspectorTraceList == null)
            {
                return;
            }

            // Any sender other than the List button selects "Block".
            string view = ReferenceEquals(sender, DesignInspectorTraceListBtn) ? "List" : "Block";
            // Re-checking the current view neither saves nor renders.
            if (string.Equals(_appSettings.InspectorTraceView, view, StringComparison.Ordinal))
            {
                return;
            }

            _appSettings.InspectorTraceView = view;
            PersistInspectorTracePreference();
            // The setting is updated before the render, which reads it to choose the row builder.
            RenderInspectorTrace(_inspectorSnapshot);
        }

        private void PersistInspectorTracePreference()
        {
            // When saving is not attempted, the new view still applies in memory for this session.
            if (!_settingsPersistence.ShouldAttemptSave)
            {
                return;
            }

            // A failed save shows its warning, or a default message, in the toolbar status with
            // the value 3.5; the in-memory setting is kept.
            SettingsSaveResult saved = SettingsService.Save(_appSettings, null, null, null);
            if (!saved.Succeeded)
            {
                ShowToolbarStatus(
                    saved.Warning ?? "RTLStation could not save your settings.",
                    null,
                    3.5);
            }
        }

        // Identifies the selection target whose section fold state is kept.
        private static string InspectorSectionTargetKey(InspectorSnapshot snapshot)
        {
            // Joins kind, path, module, instance name and instance path with '|', so two instances
            // that differ only by instance path get separate fold state.
            InspectorSelectionRequest request = snapshot.Request;
            return string.Join(
                '|',
                request.Kind,
                request.FilePath,
                request.ModuleName,
                request.InstanceName,
                request.InstancePath);
        }

        private void InspectorSectionFold_Click(object sender, RoutedEventArgs e)
        {
            // Only collapsible header rows toggle; any other sender is ignored.
            if (sender is not FrameworkElement { DataContext: InspectorHeaderRow header } || !header.IsCollapsible)
            {
                return;
            }

            _inspectorSectionViewState.Toggle(header.Key);

            // Keys starting with "refs:" belong to the references list; every other key re-renders
            // connectivity only.
            if (header.Key.StartsWith("refs:", StringComparison.Ordinal))
            {
                RenderInspectorReferences(_inspectorSnapshot);
                return;
            }

            RenderInspectorConnectivity(_inspectorSnapshot);
        }

        internal void SetInspectorTraceRowExpanded(InspectorTraceTreeRow row, bool expanded)
        {
            // Include rows take their own path before the HasChildren test below.
            if (row.Key.StartsWith("include|", StringComparison.Ordinal))
            {
                SetInspectorIncludeRowExpanded(row, expanded);
                return;
            }

            if (!row.HasChildren)
            {
                return;
            }

            // A false result from SetExpanded skips the re-render.
            if (!_inspectorTraceViewState.SetExpanded(row.Key, expanded))
            {
                return;
            }

            // Keyboard focus is captured before the item source is replaced and
            // restored afterwards, so Left/Right navigation stays coherent.
            bool hadFocus = DesignInspectorTraceList.IsKeyboardFocusWithin;
            RenderInspectorTrace(_inspectorSnapshot);
            if (hadFocus)
            {
                FocusSelectedInspectorTraceRow();
            }
        }

        private string? SelectedInspectorTraceKey()
        {
            // Node rows take the node's key and tree rows their own key; any other selection has
            // no key and is not restored.
            return DesignInspectorTraceList.SelectedItem switch
            {
                InspectorTraceNodeRow nodeRow => nodeRow.Node.Key,
                InspectorTraceTreeRow rowModel => rowModel.Key,
                _ => null
            };
        }

        // The selection is restored by key on every render.
        private void RestoreInspectorTraceSelection(List<InspectorListRow> rows, string? key)
        {
            // With no previous selection, nothing is selected after the render.
            if (key == null)
            {
                return;
            }

            // The first row with a matching key wins; if the key is gone, the list is left without
            // a selection.
            foreach (InspectorListRow row in rows)
            {
                string? rowKey = row switch
                {
                    InspectorTraceNodeRow nodeRow => nodeRow.Node.Key,
                    InspectorTraceTreeRow treeRow => treeRow.Key,
                    _ => null
                };

                if (string.Equals(rowKey, key, StringComparison.Ordinal))
                {
                    DesignInspectorTraceList.SelectedItem = row;
                    DesignInspectorTraceList.ScrollIntoView(row);
                    return;
                }
            }
        }

        private void FocusSelectedInspectorTraceRow()
        {
            ListBox list = DesignInspectorTraceList;
            if (list.SelectedItem == null)
            {
                // With nothing selected, focus goes to the list itself.
                _ = list.Focus();
                return;
            }

            // Forcing layout lets the new rows get their containers, so ContainerFromItem can find
            // the selected row after the source was replaced.
            list.UpdateLayout();
            if (list.ItemContainerGenerator.ContainerFromItem(list.SelectedItem) is ListBoxItem container)
            {
                _ = container.Focus();
            }
            else
            {
                // If no container exists for the row, focus falls back to the list.
                _ = list.Focus();
            }
        }

        // The toggle area is a named element inside the row template; reaching the
        // row container first means the click landed outside it.
        internal static bool IsWithinTraceTreeToggleArea(DependencyObject? source)
        {
            // Walks up from the clicked element until it runs out of parents.
            for (DependencyObject? current = source; current != null; current = ParentOf(current))
            {
                // Stopping at the row container means an element with that name outside this row
                // is never matched.
                if (current is ListBoxItem)
                {
                    return false;
                }

                if (current is FrameworkElement element
                    && string.Equals(element.Name, "TraceTreeToggleArea", StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
