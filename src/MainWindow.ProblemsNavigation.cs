using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using TalnoLor.Diagnostics;
using TalnoLor.Logging;

namespace TalnoLor;

/// <summary>
/// The Problems panel's keyboard, mouse, and navigation wiring. Pure projection state lives on
/// <see cref="ProblemsPanelState"/>; this file only translates key/mouse events into panel operations and routes targets through
/// <see cref="SourceNavigationRequest"/>.
/// </summary>
public partial class MainWindow
{
    /// <summary>Builds the screen-reader name for one diagnostic row.</summary>
    internal static string BuildDiagnosticAccessibleName(HdlSyntaxError err)
        => ProblemsDiagnosticItem.BuildAccessibleName(err, false, false);

    /// <summary>
    /// Mouse-up on a group header toggles the group. On a diagnostic row it selects the row and
    /// navigates to it.
    /// </summary>
    private void ProblemsListBox_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A related-location row is its own button; its click must never also navigate the
        // enclosing diagnostic row's main target.
        if (IsWithinRelatedLocationArea(e.OriginalSource as DependencyObject)) return;
        if (FindAncestor<System.Windows.Controls.ListBoxItem>(e.OriginalSource as DependencyObject) is not { } listBoxItem) return;
        switch (listBoxItem.DataContext)
        {
            case ProblemsGroupRow group:
                ToggleProblemsGroup(group);
                break;
            case ProblemsDiagnosticRow row:
                ((System.Windows.Controls.ListBox)sender).SelectedItem = row;
                _problemsState.SelectedIdentity = row.Item.Identity;
                NavigateToProblem(row.Item);
                break;
        }
    }

    /// <summary>
    /// True when a click originated inside a related-location button or the related summary text. Such clicks must not also
    /// navigate the enclosing diagnostic row.
    /// </summary>
    internal static bool IsWithinRelatedLocationArea(DependencyObject? source)
    {
        // Walks up from the clicked element. Reaching the ListBoxItem first means the click was on
        // the row body.
        for (var current = source; current is not null; current = ParentOf(current))
        {
            // Reached the row itself without meeting a related-location button first.
            if (current is System.Windows.Controls.ListBoxItem) return false;
            if (current is FrameworkElement element)
            {
                if (element.DataContext is ProblemsRelatedLocationLine) return true;
                // This compares against an element name that the row template must keep. Renaming
                // that element in the template makes summary clicks also navigate.
                if (string.Equals(element.Name, "RelatedSummaryText", StringComparison.Ordinal)) return true;
            }
        }
        return false;
    }

    private void ProblemsRelatedSummary_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ProblemsDiagnosticRow row }) return;
        SetProblemsRelatedExpanded(row, !row.IsRelatedExpanded);
    }

    private void ProblemsRelatedLocation_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ProblemsRelatedLocationLine line }) return;
        if (!line.CanNavigate || line.Related is null) return;
        NavigateToRelatedLocation(line.Related);
    }

    internal void SetProblemsRelatedExpanded(ProblemsDiagnosticRow row, bool expanded)
    {
        row.IsRelatedExpanded = expanded;
        // Expansion is recorded both on the row and by identity in the panel state.
        if (expanded) _problemsState.ExpandedRelatedIdentities.Add(row.Item.Identity);
        else _problemsState.ExpandedRelatedIdentities.Remove(row.Item.Identity);
    }

    internal void ToggleProblemsGroup(ProblemsGroupRow group)
    {
        // Collapsing or expanding a group changes which rows exist, so the view is rebuilt.
        _problemsState.SetGroupExpanded(group.GroupKey, !group.IsExpanded);
        RefreshProblemsView();
    }

    /// <summary>
    /// Ctrl+PageUp/PageDown switch between Problems tabs even when keyboard focus is elsewhere in the panel (e.g. on a header
    /// checkbox); everything else stays inside the focused ListBox so group/related keys keep their own semantics.
    /// </summary>
    private void ProblemsPanel_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (ProblemsSearchBox.IsKeyboardFocusWithin) return;     // Let the search box keep its normal caret keys.
        var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        switch (e.Key)
        {
            // Tab switching is handled before the list-focus check, so it also works from header
            // controls.
            case Key.PageUp when ctrl: e.Handled = true; MoveProblemsTab(-1); return;
            case Key.PageDown when ctrl: e.Handled = true; MoveProblemsTab(1); return;
        }
        // The remaining keys act only when the current list has focus. Any key not handled here
        // falls through to the ListBox.
        if (!CurrentProblemsListBox().IsKeyboardFocusWithin) return;
        switch (e.Key)
        {
            case Key.Enter when SelectedProblemRow() is { } enterRow: e.Handled = true; NavigateToProblem(enterRow.Item); break;
            // Right expands only a collapsed row that has related locations. Otherwise the ListBox
            // keeps its default handling.
            case Key.Right when SelectedProblemRow() is { HasRelatedLocations: true, IsRelatedExpanded: false } right: e.Handled = true; SetProblemsRelatedExpanded(right, true); break;
            case Key.Left when SelectedProblemRow() is { IsRelatedExpanded: true } left: e.Handled = true; SetProblemsRelatedExpanded(left, false); break;
            case Key.Apps: e.Handled = true; OpenProblemsContextMenuForSelection(); break;
            // WPF reports F10 as Key.System with SystemKey F10, so both forms of Shift+F10 are
            // matched.
            case Key.System when e.SystemKey == Key.F10 && (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift:
            case Key.F10 when (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift:
                e.Handled = true;
                OpenProblemsContextMenuForSelection();
                break;
        }
    }

    internal ProblemsDiagnosticRow? SelectedProblemRow()
        => CurrentProblemsListBox().SelectedItem as ProblemsDiagnosticRow;

    /// <summary>
    /// Next/previous problem: opens the Problems panel, moves from the selected row to the adjacent visible diagnostic, reveals
    /// it and navigates to it. At either end of the current view the move stops with a status message.
    /// </summary>
    internal void MoveToAdjacentProblem(int delta)
    {
        if (!_rightPanelOpen || _activePanelName != "Problems")
        {
            SetPanelButtonActive(PanelBtnProblems);
            OpenRightPanel("Problems");
        }
        var visible = _problemsProjection.VisibleItems;
        if (visible.Count == 0) { ShowToolbarStatus("There are no problems matching the current view.", seconds: 3.5); return; }
        var selectedIdentity = SelectedProblemRow()?.Item.Identity ?? _problemsState.SelectedIdentity;
        // The list selection comes first, then the remembered identity. An identity that is not in
        // the current view is cleared.
        var currentIndex = selectedIdentity is null ? -1 : IndexOfIdentity(visible, selectedIdentity);
        if (currentIndex < 0) _problemsState.SelectedIdentity = null;
        // With nothing selected, the move starts from an end. Example: with 5 visible items, delta
        // 1 picks index 0 and delta -1 picks index 4. From index 4, delta 1 gives 5, which is out
        // of range, so a message is shown instead.
        var target = currentIndex < 0 ? (delta > 0 ? 0 : visible.Count - 1) : currentIndex + delta;
        if (target < 0 || target >= visible.Count)
        {
            ShowToolbarStatus(delta > 0 ? "Already at the last problem in the current view." : "Already at the first problem in the current view.", seconds: 3.5);
            return;
        }
        var next = visible[target];
        RevealProblemRow(next);
        NavigateToProblem(next);
    }

    /// <summary>
    /// Make a specific row selected, expanded (owning group) if currently hidden in a collapsed group, scrolled into view, and
    /// keyboard focused on the active tab's list so arrow navigation can continue from here.
    /// </summary>
    private void RevealProblemRow(ProblemsDiagnosticItem target)
    {
        _problemsState.SelectedIdentity = target.Identity;
        // A negative index means the row is not in the row list, because its group is collapsed.
        if (_problemsProjection.IndexOfRowKey(target.Identity) < 0)
        {
            // Its owning group is collapsed: expand only that group.
            ExpandGroupContaining(target);
            RefreshProblemsView();
        }
        var list = CurrentProblemsListBox();
        // If the row is still missing after expanding, the selected identity stays recorded but
        // nothing is focused.
        if (_problemsProjection.RowForIdentity(target.Identity) is { } row)
        {
            list.SelectedItem = row;
            list.ScrollIntoView(row);
            list.Focus();
        }
    }

    /// <summary>
    /// Shows a diagnostic in the Problems panel: switches to the tab for the diagnostic's severity, clears the filters only when
    /// the diagnostic is missing from the visible set, then reveals it. A diagnostic that is no longer reported produces a
    /// status message instead.
    /// </summary>
    internal void ShowDiagnosticInProblemsPanel(HdlSyntaxError diagnostic)
    {
        if (!_rightPanelOpen || _activePanelName != "Problems")
        {
            SetPanelButtonActive(PanelBtnProblems);
            OpenRightPanel("Problems");
        }
        // A severity outside the three known ones opens the All tab.
        var tab = diagnostic.Severity switch
        {
            HdlDiagnosticSeverity.Error => ProblemsTab.Errors,
            HdlDiagnosticSeverity.Warning => ProblemsTab.Warnings,
            HdlDiagnosticSeverity.Info => ProblemsTab.Info,
            _ => ProblemsTab.All,
        };
        if (_problemsState.ActiveTab != tab)
        {
            _problemsState.ActiveTab = tab;
            SelectProblemsTabItem(tab);
            // The view is refreshed before the visibility check below, so it sees the rows of the
            // new tab.
            RefreshProblemsView();
        }
        var identity = diagnostic.DiagnosticKey;
        if (!_problemsSnapshot.ByIdentity.TryGetValue(identity, out var item))
        {
            ShowToolbarStatus("That problem is no longer reported.", seconds: 3.5);
            return;
        }
        var visible = _problemsProjection.VisibleItems.Any(i => string.Equals(i.Identity, identity, StringComparison.Ordinal));
        // Filters are cleared only when they hide this diagnostic, so an existing search survives
        // whenever possible.
        if (!visible) ClearProblemsFilters();
        RevealProblemRow(item);
    }

    /// <summary>Index of the item with <paramref name="identity"/> in <paramref name="items"/>, or -1.</summary>
    private static int IndexOfIdentity(IReadOnlyList<ProblemsDiagnosticItem> items, string identity)
    {
        for (var i = 0; i < items.Count; i++)
            if (string.Equals(items[i].Identity, identity, StringComparison.Ordinal)) return i;
        return -1;
    }

    /// <summary>Expand whichever owning group the current grouping mode places <paramref name="item"/> under.</summary>
    private void ExpandGroupContaining(ProblemsDiagnosticItem item)
    {
        var mode = ProblemsViewProjection.EffectiveGroupMode(_problemsState);
        var key = mode switch
        {
            ProblemsGroupMode.File => item.FileGroupKey,
            ProblemsGroupMode.Module => item.ModuleGroupKey,
            ProblemsGroupMode.Severity => item.SeverityGroupKey,
            ProblemsGroupMode.RuleId => item.RuleGroupKey,
            _ => "",
        };
        // Grouping modes without a key expand nothing.
        if (key.Length > 0) _problemsState.SetGroupExpanded(key, true);
    }

    /// <summary>Next/previous problem commands.</summary>
    internal void NextProblemCommand() => MoveToAdjacentProblem(1);
    internal void PreviousProblemCommand() => MoveToAdjacentProblem(-1);

    /// <summary>
    /// Navigates to the selected diagnostic's location through <see cref="SourceNavigationRequest"/>; a diagnostic without a
    /// location or a failed navigation is logged and reported in the status bar.
    /// </summary>
    internal void NavigateToProblem(ProblemsDiagnosticItem item)
    {
        if (!item.CanNavigate)
        {
            ReportNavigationFailure(NavigationFailureKind.NoLocation, item);
            return;
        }
        var failure = ClassifyNavigationResult(NavigateToSource(new SourceNavigationRequest
        {
            FilePath = item.FilePath,
            Line = item.Line,
            Column = item.Column,
            EndLine = item.EndLine,
            EndColumn = item.EndColumn,
            Length = item.Length > 0 ? item.Length : null,
            TargetKind = SourceNavigationTargetKind.Diagnostic,
            TrackedDiagnostic = item.Diagnostic,
        }));
        if (failure != NavigationFailureKind.None) ReportNavigationFailure(failure, item);
    }

    /// <summary>
    /// Navigates to a related diagnostic location; a failed navigation is logged and reported in the status bar.
    /// File text is never changed here.
    /// </summary>
    private void NavigateToRelatedLocation(HdlRelatedLocation related)
    {
        var failure = ClassifyNavigationResult(NavigateToSource(new SourceNavigationRequest
        {
            FilePath = related.FilePath,
            Line = related.Line,
            Column = related.Column,
            Length = related.Length > 0 ? related.Length : null,
            TargetKind = SourceNavigationTargetKind.Reference,
        }));
        if (failure == NavigationFailureKind.None) return;
        // Related locations use the rule id or the role as their label, and are never reported as
        // stale.
        var report = NavigationFailureReport.For(failure, Path.GetFileName(related.FilePath), related.FilePath, related.Line, related.Column,
            related.RuleId ?? related.Role, _problemsSnapshot.Session.ScopeLabel, false, null);
        AppLog.Logger.Warning("Navigation", report.BuildLogMessage());
        ShowToolbarStatus(report.UserMessage, StatusErrorBrush(), 3.5);
    }

    private void ReportNavigationFailure(NavigationFailureKind kind, ProblemsDiagnosticItem item)
    {
        var report = NavigationFailureReport.For(kind, item.FileName, item.FilePath, item.Line, item.Column,
            item.RuleId ?? item.InternalId ?? "", _problemsSnapshot.Session.ScopeLabel, item.IsStale, null);
        AppLog.Logger.Warning("Navigation", report.BuildLogMessage());
        ShowToolbarStatus(report.UserMessage, StatusErrorBrush(), 3.5);
    }
}
