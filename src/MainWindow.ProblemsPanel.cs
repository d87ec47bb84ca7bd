using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using TalnoLor.Analysis;
using TalnoLor.Diagnostics;
using TalnoLor.Logging;

namespace TalnoLor
{
    /// <summary>
    /// Partial class: the Problems panel (VS Code-style diagnostics list) plus its export affordance.
    /// <para/>
    /// The panel is a thin host of <see cref="ProblemsWorkspaceSnapshot"/> and
    /// <see cref="ProblemsViewProjection"/>: the workspace snapshot is rebuilt on a panel update and the
    /// projection on every view refresh. Automation names and the rail badge model are set on every surface.
    /// <para/>
    /// Selection and scroll restore reconcile by stable identity.
    /// </summary>
    public partial class MainWindow
    {
        #region Export plumbing

        /// <summary>
        /// Builds one headered export submenu: three format items that carry the format eagerly and the
        /// requested source at click time. A disabled submenu carries its disabled reason as a tooltip.
        /// </summary>
        private MenuItem BuildExportSubmenu(string header, string helpText, DiagnosticExportSource source,
            bool enabled, string disabledTip)
        {
            var parent = new MenuItem { Header = header, IsEnabled = enabled };
            AutomationProperties.SetName(parent, header);
            AutomationProperties.SetHelpText(parent, helpText);
            if (!enabled)
            {
                parent.ToolTip = disabledTip;
                // Without this, WPF shows no tooltip on a disabled element, and the disabled
                // reason would never appear.
                ToolTipService.SetShowOnDisabled(parent, true);
            }
            foreach (var format in new[]
                     {
                         DiagnosticExportFormat.Json,
                         DiagnosticExportFormat.Sarif,
                         DiagnosticExportFormat.PlainText
                     })
            {
                var captured = format;
                var item = new MenuItem
                {
                    Header = ExportFileNameBuilder.FormatLabel(format) + "...",
                    ToolTip = helpText
                };
                AutomationProperties.SetName(item,
                    header + " as " + ExportFileNameBuilder.FormatLabel(format));
                // The handler uses the loop's copied format, so each item exports its own format.
                item.Click += (_, _) => ExportDiagnostics(source, captured);
                parent.Items.Add(item);
            }
            return parent;
        }

        /// <summary>
        /// Exports diagnostics of the requested source: Save As suggests a file name built from the request,
        /// the bytes come from the request's diagnostics, and a failed build or write reports inline.
        /// Never silent.
        /// </summary>
        internal void ExportDiagnostics(DiagnosticExportSource source, DiagnosticExportFormat format)
        {
            // The request is resolved at click time from the current snapshot, visible items and
            // tab. Export order is always source position, whatever the panel shows.
            var request = ProblemsExportRequest.Resolve(
                _problemsSnapshot, _problemsProjection.VisibleItems, _problemsState.ActiveTab,
                source, format, ProblemsExportIncludeIgnored,
                ProblemsSortMode.SourcePosition, DateTimeOffset.UtcNow);

            // Decide before touching any dialog: an empty choice reports inline and exits.
            if (!request.HasItems)
            {
                ShowToolbarStatus(
                    "There are no diagnostics to export for that choice.", null, 3.5);
                return;
            }

            var suggestedName = ExportFileNameBuilder.Build(request);
            var path = _userDecisions.AskExportPath(suggestedName,
                ExportFileNameBuilder.FilterFor(format), ProjectService.ProjectDirectory);
            // A null or empty path means the dialog was cancelled.
            if (string.IsNullOrEmpty(path))
            {
                return; // cancelling the dialog writes nothing
            }

            string content;
            try
            {
                // Only formatting is guarded here; write failures come back through the write
                // result instead of an exception.
                content = SerializeExport(request);
            }
            catch (Exception ex)
            {
                AppLog.Logger.Error("Export", $"Could not build the {format} diagnostic export.", ex);
                ShowToolbarStatus(
                    "The diagnostics could not be formatted for export.", StatusErrorBrush(), 3.5);
                return;
            }

            var write = DiagnosticExportFileWriter.Write(path, content);
            if (write.Succeeded)
            {
                var count = request.Items.Count;
                ShowToolbarStatus(
                    $"Exported {count} diagnostic{(count == 1 ? "" : "s")} " +
                    $"to {Path.GetFileName(path)}.",
                    StatusSuccessBrush(), 3.5);
            }
            else
            {
                // A failed write without its own message still reports something, so the export is
                // never silent.
                ShowToolbarStatus(write.UserMessage ?? "The export could not be written.",
                    StatusErrorBrush(), 3.5);
            }
        }

        /// <summary>
        /// Builds the selected export through the format's own exporter, from the request's diagnostics,
        /// project context and ignore set.
        /// </summary>
        private static string SerializeExport(ProblemsExportRequest request)
        {
            var diagnostics = request.Diagnostics;
            var context = request.BuildContext();
            var ignored = request.IgnoredIdentities;
            var projectRoot = request.Session.ProjectRoot;
            var projectName = request.Session.ExportProjectName;
            return request.Format switch
            {
                DiagnosticExportFormat.Sarif =>
                    HdlDiagnosticSarifExporter.Export(diagnostics, projectRoot, context, ignored),
                DiagnosticExportFormat.PlainText =>
                    HdlDiagnosticTextReportExporter.Export(diagnostics, projectRoot, context, ignored),
                _ => HdlDiagnosticJsonExporter.Export(diagnostics, projectRoot, projectName, context, ignored)
            };
        }

        #endregion

        #region Initialization

        /// <summary>
        /// One-time setup for the Problems panel: restores the tab preference, wires the list
        /// activation/context-menu handlers, and selects the restored tab.
        /// </summary>
        internal void InitProblemsPanel()
        {
            _problemsState.ActiveTab =
                ProblemsPanelState.ParseTab(_appSettings.ProblemsActiveTab);
            // Every list gets its own context menu instance from BuildProblemsContextMenu.
            foreach (var list in AllProblemsListBoxes())
            {
                list.MouseLeftButtonUp += ProblemsListBox_MouseLeftButtonUp;
                list.ContextMenuOpening += ProblemsListBox_ContextMenuOpening;
                list.ContextMenu = BuildProblemsContextMenu();
            }

            // Selecting the tab runs under the refresh guard, so the restored tab is not persisted
            // again or refreshed twice.
            SelectProblemsTabItem(_problemsState.ActiveTab);
            SyncProblemsToolbar();
        }

        #endregion

        #region Refresh orchestration

        /// <summary>
        /// Rebuilds the source workspace snapshot, then renders views from a fresh projection and
        /// updates the rail badge.
        /// </summary>
        internal void UpdateProblemsPanel()
        {
            _problemsSnapshot = BuildProblemsSnapshot();
            // Records whether the rendered panel reflects staleness. RefreshProblemsStaleStateOnce
            // relies on this to decide whether another render is needed.
            _problemsShowsStale = _problemsSnapshot.Session.IsStale;
            // Row cache entries whose identity is absent from the new snapshot are dropped, so the
            // cache never outgrows the current diagnostics.
            _problemsRowCache.Retain(_problemsSnapshot.ByIdentity);
            RefreshProblemsView();
            RenderProblemsRailBadge();
        }

        /// <summary>
        /// Covers the post-analysis edit that changes nothing counted or listed: when the panel does not
        /// yet show the stale state and the completed session has gone stale, re-render once on a
        /// background dispatcher turn so the header catches up. Queued at most once.
        /// </summary>
        private void RefreshProblemsStaleStateOnce()
        {
            if (_problemsShowsStale || _problemsStaleRefreshQueued)
                return;
            // With no session kind there is no completed session that could go stale.
            if (_diagnosticSession == DiagnosticSessionKind.None)
                return;

            // Every kind other than ActiveProject maps to the current-file scope.
            var scope = _diagnosticSession == DiagnosticSessionKind.ActiveProject
                ? AnalysisScope.ActiveProject
                : AnalysisScope.CurrentFile;
            var session = _analysisCoordinator.CompletedSession(scope);
            if (session == null || !session.IsStaleFor(CurrentDocumentRevision, CurrentProjectRevision))
                return;

            // Set before queueing so repeated edits in the same turn queue only one render.
            _problemsStaleRefreshQueued = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Cleared before the check, so a later edit can queue again even if this render is
                // skipped.
                _problemsStaleRefreshQueued = false;
                // Re-render only if the panel does not already show the stale state.
                if (!_problemsShowsStale)
                    UpdateProblemsPanel();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Renders the title-bar rail badge from the same snapshot the panel shows: one model (text,
        /// class, automation name), with the visual class resolved through theme-resource references.
        /// </summary>
        private void RenderProblemsRailBadge()
        {
            var badge = ProblemsRailBadgeModel.Build(
                _problemsSnapshot.ActiveErrorCount, _problemsSnapshot.ActiveWarningCount);
            PanelBtnProblemsBadge.Visibility =
                badge.Visible ? Visibility.Visible : Visibility.Collapsed;
            PanelBtnProblemsBadgeText.Text = badge.Text;
            PanelBtnProblemsBadge.SetResourceReference(Border.BackgroundProperty,
                badge.IsErrorStyle ? "ThemeBadgeErrorBg" : "ThemeBadgeWarningBg");
            PanelBtnProblemsBadgeText.SetResourceReference(TextBlock.ForegroundProperty,
                badge.IsErrorStyle ? "ThemeBadgeErrorFg" : "ThemeBadgeWarningFg");
            // AutomationProperties.Name carries the whole badge as one spoken phrase (never color alone).
            AutomationProperties.SetName(PanelBtnProblems, badge.AccessibleName);
        }

        /// <summary>
        /// Renders the tabs, rows, group headers, and honest empty-state text from one projection, and
        /// preserves the viewport anchor and selected diagnostic across the rebuild.
        /// </summary>
        private void RefreshProblemsView()
        {
            // Capture has to read the outgoing projection's rows to turn the scroll offset into a
            // row key, so it runs before the projection is replaced.
            var state = CaptureProblemsViewState();

            _problemsProjection = ProblemsViewProjection.Project(
                _problemsSnapshot, _problemsState, _problemsRowCache);
            // Expansion state is pruned against the new group keys and identities, so groups and
            // diagnostics that disappeared do not accumulate.
            _problemsState.PruneExpansionState(
                _problemsProjection.GroupKeys, _problemsSnapshot.ByIdentity);

            RenderProblemsHeader();
            RenderProblemsTabHeaders();
            RenderProblemsRows();
            SyncProblemsToolbar();

            // Restore runs after the rows are rendered, so it resolves identities against the new
            // ItemsSource.
            RestoreProblemsViewState(state);
        }

        /// <summary>
        /// Builds the source workspace from the session's diagnostics, its suppression index and the
        /// session info block.
        /// </summary>
        private ProblemsWorkspaceSnapshot BuildProblemsSnapshot()
        {
            var diagnostics = GetSessionDiagnostics();
            var suppressions = BuildSuppressionIndexForSession();
            return ProblemsWorkspaceSnapshot.Build(diagnostics, suppressions, BuildProblemsSessionInfo());
        }

        /// <summary>
        /// The panel's session block: the visible kind, completed diagnostic session (with its outcome and
        /// staleness), the outcome of a later ended session, the running flag, and the target
        /// display name.
        /// </summary>
        private ProblemsSessionInfo BuildProblemsSessionInfo()
        {
            var scope = _diagnosticSession == DiagnosticSessionKind.ActiveProject
                ? AnalysisScope.ActiveProject
                : AnalysisScope.CurrentFile;
            var completed = _analysisCoordinator.CompletedSession(scope);
            var ended = _analysisCoordinator.LastEndedSession(scope);
            var current = _analysisCoordinator.CurrentSession(scope);

            return new ProblemsSessionInfo
            {
                Kind = _diagnosticSession,
                SessionId = completed?.SessionId ?? -1,
                Outcome = completed?.Outcome,
                IsStale = completed?.IsStaleFor(CurrentDocumentRevision, CurrentProjectRevision) == true,
                LastEndedOutcome = ended != null && ended.SessionId != (completed?.SessionId ?? -1)
                    ? ended.Outcome
                    : null,
                IsRunning = current is { IsRunning: true },
                TargetDisplayName = completed?.TargetDisplayName
                    ?? (_activeTab is { IsTextDocument: true } ? _activeTab.DisplayName : ""),
                ProjectName = ProjectService.Project?.ProjectName ?? "",
                ProjectRoot = ProjectService.ProjectDirectory,
                ActiveFilePath = _activeTab is { IsTextDocument: true, FilePath.Length: > 0 }
                    ? _activeTab.FilePath
                    : null,
                CompletionSummary = _lastAnalysisCompletionSummary,
                StaleFiles = ProblemsStaleFiles()
            };
        }

        /// <summary>
        /// The stale-file union: the snapshot's stale file set, widened — when the project
        /// diagnostics were restored from the snapshot — with every open text document that has unsaved
        /// changes.
        /// </summary>
        private IReadOnlySet<string> ProblemsStaleFiles()
        {
            // Without a snapshot restore, the stale set is returned as is.
            if (!_projectDiagnosticsRestoredFromSnapshot)
                return _snapshotStaleFiles;

            // The copy is made lazily, only when a path new to the set appears. When nothing is
            // added, the original set instance is returned.
            HashSet<string>? union = null;
            foreach (var tab in _openTabs)
            {
                if (!tab.IsTextDocument || !tab.HasUnsavedChanges)
                    continue;
                var path = tab.FilePath;
                if (path == null || path.Length == 0)
                    continue;
                string normalized;
                try
                {
                    // A path that cannot be normalized skips only that tab; it never fails the
                    // whole session block.
                    normalized = RtlProjectModuleIndexBuilder.NormalizePath(path);
                }
                catch
                {
                    continue;
                }

                if (!_snapshotStaleFiles.Contains(normalized))
                    (union ??= new HashSet<string>(_snapshotStaleFiles, StringComparer.OrdinalIgnoreCase))
                        .Add(normalized);
            }
            return union ?? _snapshotStaleFiles;
        }

        /// <summary>
        /// The visible banner summary is the exact string the coordinator publishes — never
        /// recomposed.
        /// </summary>
        private void RenderProblemsHeader()
        {
            // A null summary renders as "" and collapses the banner, so no empty strip is shown.
            ProblemsCompletionSummaryText.Text = _lastAnalysisCompletionSummary ?? "";
            ProblemsCompletionSummaryText.Visibility = string.IsNullOrEmpty(_lastAnalysisCompletionSummary)
                ? Visibility.Collapsed
                : Visibility.Visible;
            AutomationProperties.SetName(ProblemsCompletionSummaryText, _lastAnalysisCompletionSummary ?? "");
        }

        /// <summary>
        /// All / Errors / Warnings / Info / Ignored counts from the projection, with matching automation
        /// names.
        /// </summary>
        private void RenderProblemsTabHeaders()
        {
            var p = _problemsProjection;
            ProblemsAllTab.Header = $"All ({p.AllCount})";
            ProblemsErrorsTab.Header = $"Errors ({p.ErrorCount})";
            ProblemsWarningsTab.Header = $"Warnings ({p.WarningCount})";
            ProblemsInfoTab.Header = $"Info ({p.InfoCount})";
            ProblemsIgnoredTab.Header = $"Ignored ({p.IgnoredCount})";

            SetTabAutomationName(ProblemsAllTab, "All problems", p.AllCount);
            SetTabAutomationName(ProblemsErrorsTab, "Errors", p.ErrorCount);
            SetTabAutomationName(ProblemsWarningsTab, "Warnings", p.WarningCount);
            SetTabAutomationName(ProblemsInfoTab, "Info", p.InfoCount);
            SetTabAutomationName(ProblemsIgnoredTab, "Ignored problems", p.IgnoredCount);
        }

        private static void SetTabAutomationName(TabItem tab, string label, int count)
        {
            AutomationProperties.SetName(tab,
                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    "{0}, {1} {2}", label, count, count == 1 ? "problem" : "problems"));
        }

        /// <summary>
        /// Shows exactly one list surface for the active tab; inactive lists and placeholders are hidden,
        /// and an empty tab shows the honest state and no list.
        /// </summary>
        private void RenderProblemsRows()
        {
            var activeList = CurrentProblemsListBox();
            var activePlaceholder = CurrentProblemsPlaceholder();
            foreach (var list in AllProblemsListBoxes())
            {
                if (!ReferenceEquals(list, activeList))
                {
                    // Detach inactive sources: a hidden surface must not keep the shared
                    // rows reachable.
                    if (list.ItemsSource != null)
                        list.ItemsSource = null;
                    list.Visibility = Visibility.Collapsed;
                }
            }
            foreach (var ph in AllProblemsPlaceholders())
            {
                if (!ReferenceEquals(ph, activePlaceholder))
                    ph.Visibility = Visibility.Collapsed;
            }

            // An empty projection shows the placeholder and no list, so a blank list never stands
            // in for an explanation.
            if (_problemsProjection.Rows.Count == 0)
            {
                activeList.ItemsSource = null;
                activeList.Visibility = Visibility.Collapsed;
                var emptyText = BuildProblemsEmptyStateText();
                activePlaceholder.Text = emptyText;
                AutomationProperties.SetName(activePlaceholder, emptyText);
                activePlaceholder.Visibility = Visibility.Visible;
            }
            else
            {
                activePlaceholder.Visibility = Visibility.Collapsed;
                activeList.Visibility = Visibility.Visible;
                activeList.ItemsSource = _problemsProjection.Rows;
            }
        }

        /// <summary>
        /// Honest empty state: distinguishes filter misses from genuinely clean sessions, and a
        /// stale/cancelled/failed session with no surfaced results never reads as a clean zero.
        /// </summary>
        private string BuildProblemsEmptyStateText()
        {
            var session = _problemsSnapshot.Session;
            if (!session.HasSession)
                return "No analysis has run yet. Press F7 to check the active file, " +
                       "or Shift+F7 to check the project.";

            // The tab has diagnostics before filtering, so the emptiness comes from the view, not
            // the analysis, and must not read as "none found".
            if (_problemsProjection.UnfilteredTabCount > 0)
                return _problemsState.ActiveFilterCount > 0
                    ? "No diagnostics match the current search. Clear the search to show them all again."
                    : "No diagnostics to show in this tab.";

            // Staleness takes precedence over a cancelled or failed later run; only one qualifier
            // is shown.
            var qualifier = session.IsStale
                ? " These results are stale - the source has changed since this check."
                : session.LastEndedOutcome == AnalysisOutcome.Cancelled
                    ? " The last check was cancelled; the previous results are still shown."
                    : session.LastEndedOutcome == AnalysisOutcome.Failed
                        ? " The last check failed; the previous results are still shown."
                        : "";

            return _problemsState.ActiveTab switch
            {
                ProblemsTab.Errors => "No errors found." + qualifier,
                ProblemsTab.Warnings => "No warnings found." + qualifier,
                ProblemsTab.Info => "No info diagnostics found." + qualifier,
                ProblemsTab.Ignored => "No ignored diagnostics." + qualifier,
                _ => "No problems found." + qualifier
            };
        }

        /// <summary>
        /// Captures the current panel's selected diagnostic, top-visible row key, and keyboard focus
        /// before a rebuild. An empty viewport leaves the key null.
        /// </summary>
        private ProblemsViewStateSnapshot CaptureProblemsViewState()
        {
            var list = CurrentProblemsListBox();
            // When nothing is selected in the list, the identity kept from an earlier rebuild
            // carries forward. This lets a selection survive passing through an empty tab or
            // filter.
            var selectedKey = (list.SelectedItem as ProblemsDiagnosticRow)?.Item.Identity
                              ?? _problemsState.SelectedIdentity;

            string? topKey = null;
            var scrollViewer = FindDescendant<ScrollViewer>(list);
            if (scrollViewer != null && _problemsProjection.Rows.Count > 0)
            {
                // The scroll offset is used as a row index, rounded to the nearest row. An offset
                // outside the current rows leaves topKey null, so restore falls back to the
                // selected row.
                var firstIndex = (int)Math.Round(scrollViewer.VerticalOffset);
                if (firstIndex >= 0 && firstIndex < _problemsProjection.Rows.Count)
                    topKey = _problemsProjection.Rows[firstIndex].RowKey;
            }

            var listHadFocus = list.IsKeyboardFocusWithin;

            _problemsState.SelectedIdentity = selectedKey;
            _problemsState.TopVisibleIdentity = topKey;
            return new ProblemsViewStateSnapshot(selectedKey, topKey, listHadFocus);
        }

        /// <summary>
        /// Restores the captured anchor by identity: selection returns only when the diagnostic
        /// survived, the viewport lands on the same row key when present or on the selected row when not,
        /// and focus follows only when the list itself owned it before.
        /// </summary>
        private void RestoreProblemsViewState(ProblemsViewStateSnapshot state)
        {
            var listBox = CurrentProblemsListBox();
            // With no rows there is nothing to select. The identity is kept in state so the
            // selection can return once rows come back, for example after the search is cleared.
            if (_problemsProjection.Rows.Count == 0)
            {
                _problemsState.SelectedIdentity = state.SelectedIdentity;
                return;
            }

            ProblemsDiagnosticRow? selectedRow = null;
            var selectedIdentity = state.SelectedIdentity;
            if (selectedIdentity != null && selectedIdentity.Length > 0)
                selectedRow = _problemsProjection.RowForIdentity(selectedIdentity);
            listBox.SelectedItem = selectedRow;

            var targetIndex = -1;
            var topKey = state.TopVisibleKey;
            if (topKey != null && topKey.Length > 0)
                targetIndex = IndexOfRowKey(topKey);
            if (targetIndex < 0 && selectedRow != null)
                targetIndex = IndexOfRowKey(selectedRow.RowKey);

            // A newer restore supersedes an older still-queued one (rapid tab switches, repeated
            // rebuilds): only the latest captured generation may move the viewport or focus.
            var generation = ++_problemsViewGeneration;
            if (targetIndex >= 0)
            {
                var scrollViewer = FindDescendant<ScrollViewer>(listBox);
                var captured = targetIndex;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (generation != _problemsViewGeneration) return;
                    // Uses the same offset-as-row-index convention as CaptureProblemsViewState.
                    scrollViewer?.ScrollToVerticalOffset(captured);
                    if (selectedRow != null)
                        listBox.ScrollIntoView(selectedRow);
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }

            if (state.ListHadFocus && selectedRow != null)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (generation != _problemsViewGeneration) return;
                    // ContainerFromItem returns null when the row's container is not realized; in
                    // that case focus is simply not moved.
                    var item = listBox.ItemContainerGenerator.ContainerFromItem(selectedRow) as ListBoxItem;
                    item?.Focus();
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        private int IndexOfRowKey(string rowKey)
        {
            return _problemsProjection.IndexOfRowKey(rowKey);
        }

        /// <summary>
        /// Export availability from the current snapshot, set while the refresh guard is up
        /// so panel syncs never loop back into handler work.
        /// </summary>
        private void SyncProblemsToolbar()
        {
            // The guard is up so that handlers fired by this sync return early instead of starting
            // handler work.
            _problemsRefreshing = true;
            try
            {
                ProblemsExportBtn.IsEnabled = _problemsSnapshot.Session.HasSession;
            }
            finally
            {
                _problemsRefreshing = false;
            }
        }

        /// <summary>
        /// Best-effort UI persistence: skipped when saving should not be attempted, save failures surface
        /// explicitly.
        /// </summary>
        private void PersistProblemsPreference()
        {
            // Saving is skipped outright when persistence says not to try; a failed save only
            // shows a status message and never throws.
            if (!_settingsPersistence.ShouldAttemptSave)
                return;
            var result = SettingsService.Save(_appSettings);
            if (!result.Succeeded)
                ShowToolbarStatus(result.Warning ?? "RTLStation could not save your settings.", null,
                    3.5);
        }

        #endregion

        #region Filters, tabs, refresh actions

        /// <summary>
        /// Clears the panel filters and the search box without mutating tab or sort.
        /// </summary>
        internal void ClearProblemsFilters()
        {
            // Nothing to clear means no rebuild.
            if (!_problemsState.HasClearableFilters)
                return;
            _problemsSearchTimer?.Stop();
            // Invalidates any debounced query still waiting, so an old search cannot reapply after
            // the filters are cleared.
            _problemsSearchQueryId++;
            _problemsState.ClearFilters();
            // Under the refresh guard, emptying the box does not raise a fresh debounced search;
            // the view is refreshed directly below instead.
            _problemsRefreshing = true;
            try
            {
                ProblemsSearchBox.Text = "";
            }
            finally
            {
                _problemsRefreshing = false;
            }
            RefreshProblemsView();
        }

        private void ProblemsTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignore bubbled selection changes from child controls; only the tab control's own selection drives the tab.
            if (!ReferenceEquals(e.OriginalSource, ProblemsTabControl))
                return;
            // Programmatic tab selection through SelectProblemsTabItem raises this event under the
            // guard; it is ignored here so it does not persist or refresh.
            if (_problemsRefreshing)
                return;

            var tab = ProblemsTabControl.SelectedItem switch
            {
                TabItem ti when ti == ProblemsErrorsTab => ProblemsTab.Errors,
                TabItem ti when ti == ProblemsWarningsTab => ProblemsTab.Warnings,
                TabItem ti when ti == ProblemsInfoTab => ProblemsTab.Info,
                TabItem ti when ti == ProblemsIgnoredTab => ProblemsTab.Ignored,
                _ => ProblemsTab.All
            };

            // Reselecting the current tab neither writes settings nor rebuilds.
            if (tab == _problemsState.ActiveTab)
                return;

            _problemsState.ActiveTab = tab;
            _appSettings.ProblemsActiveTab = ProblemsPanelState.ToSetting(tab);
            PersistProblemsPreference();
            RefreshProblemsView();
        }

        internal void SelectProblemsTabItem(ProblemsTab tab)
        {
            _problemsRefreshing = true;
            try
            {
                var target = tab switch
                {
                    ProblemsTab.Errors => ProblemsErrorsTab,
                    ProblemsTab.Warnings => ProblemsWarningsTab,
                    ProblemsTab.Info => ProblemsInfoTab,
                    ProblemsTab.Ignored => ProblemsIgnoredTab,
                    _ => ProblemsAllTab
                };
                ProblemsTabControl.SelectedItem = target;
            }
            finally
            {
                _problemsRefreshing = false;
            }
        }

        /// <summary>
        /// Moves the active tab by <paramref name="delta"/>, wrapping
        /// All → Errors → Warnings → Info → Ignored → All, and focuses the new tab's list.
        /// </summary>
        internal void MoveProblemsTab(int delta)
        {
            var order = new[]
            {
                ProblemsTab.All, ProblemsTab.Errors, ProblemsTab.Warnings, ProblemsTab.Info, ProblemsTab.Ignored
            };
            // An active tab not in the order is treated as All.
            var index = Array.IndexOf(order, _problemsState.ActiveTab);
            if (index < 0)
                index = 0;
            // C# % keeps the sign of the dividend, so the length is added back before the second
            // modulo to wrap negative steps. From All (index 0) with delta -1: ((0 - 1) % 5 + 5) %
            // 5 = 4, which is Ignored. From Ignored with delta +1: (5 % 5 + 5) % 5 = 0, which is
            // All.
            var next = ((index + delta) % order.Length + order.Length) % order.Length;
            if (order[next] == _problemsState.ActiveTab)
                return;
            // State is updated first, so the guarded SelectProblemsTabItem call and the explicit
            // refresh both see the new tab.
            _problemsState.ActiveTab = order[next];
            _appSettings.ProblemsActiveTab = ProblemsPanelState.ToSetting(order[next]);
            PersistProblemsPreference();
            SelectProblemsTabItem(order[next]);
            RefreshProblemsView();
            // Focus moves after the refresh, so it lands on the list that is now visible.
            CurrentProblemsListBox().Focus();
        }

        private void ProblemsSearchToggleBtn_Click(object sender, RoutedEventArgs e)
        {
            var show = ProblemsSearchRow.Visibility != Visibility.Visible;
            ProblemsSearchRow.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (show)
                ProblemsSearchBox.Focus();
            else if (ProblemsSearchBox.Text.Length > 0)
                ProblemsSearchBox.Text = "";
        }

        private void ProblemsSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_problemsRefreshing)
                return;
            ScheduleProblemsSearch(ProblemsSearchBox.Text);
        }

        /// <summary>
        /// The panel's 150 ms search debounce: the latest query text is recorded with its query id so a
        /// superseded query never recomputes the view.
        /// </summary>
        internal void ScheduleProblemsSearch(string query)
        {
            var id = ++_problemsSearchQueryId;
            // The timer is created once and runs at Background priority, so search recomputation
            // yields to input and rendering.
            _problemsSearchTimer ??= new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(ProblemsSearchDebounceMs)
            };
            // Stopping and restarting resets the interval, so the debounce counts from the latest
            // keystroke rather than the first.
            _problemsSearchTimer.Stop();
            // The timer is reused across keystrokes. Detaching before attaching keeps exactly one
            // Tick handler on it; otherwise each schedule would add another handler and a single
            // tick would run the search several times.
            _problemsSearchTimer.Tick -= OnProblemsSearchTick;
            _pendingProblemsSearch = (id, query);
            _problemsSearchTimer.Tick += OnProblemsSearchTick;
            _problemsSearchTimer.Start();
        }

        private void OnProblemsSearchTick(object? sender, EventArgs e)
        {
            _problemsSearchTimer?.Stop();
            var (id, query) = _pendingProblemsSearch;
            // Only the newest scheduled query may apply. Bumping the id elsewhere, as
            // ClearProblemsFilters does, cancels a pending tick without touching the timer's
            // handler.
            if (id != _problemsSearchQueryId)
                return; // typing superseded before the timer fired
            // An unchanged query skips the rebuild, so typing a character and deleting it again
            // costs nothing.
            if (string.Equals(_problemsState.SearchQuery, query, StringComparison.Ordinal))
                return;
            _problemsState.SearchQuery = query;
            RefreshProblemsView();
        }

        private void ProblemsSearchBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Escape)
                return;
            e.Handled = true;
            ProblemsSearchRow.Visibility = Visibility.Collapsed;
            if (ProblemsSearchBox.Text.Length > 0)
                ProblemsSearchBox.Text = "";
            // Focus returns to the toggle because the collapsed search box can no longer hold
            // keyboard focus.
            ProblemsSearchToggleBtn.Focus();
        }

        private void ProblemsSearchClearBtn_Click(object sender, RoutedEventArgs e)
        {
            // Clearing raises TextChanged, so the filter is removed through the normal debounced
            // path.
            ProblemsSearchBox.Text = "";
            ProblemsSearchBox.Focus();
        }

        #endregion
    }
}
