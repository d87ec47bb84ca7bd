/*
 * Drives the Problems panel's right-click menu, its suppression and restore commands, its export
 * menu and its quick fix. A single ContextMenu serves every row. Before it opens, the clicked row
 * is selected and each entry is enabled or disabled by its Tag, with a tooltip giving the reason.
 * Commands read the selection when clicked rather than capturing a row. Suppression goes through
 * ApplySuppression, which measures the impact and asks for confirmation on broad scopes. It then
 * either saves a change to the open project or edits only the active tab's ignored sets, and both
 * paths end by refreshing the panel and the editor markers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using TalnoLor.CodeActions;
using TalnoLor.Diagnostics;

namespace TalnoLor;

// Problems panel: context menu, suppressions and export UI.
public partial class MainWindow
{
    // ─────────────────────────────────────────────────────────────────────────
    // CONTEXT MENU
    // ─────────────────────────────────────────────────────────────────────────

    private ContextMenu BuildProblemsContextMenu()
    {
        // Each entry's Tag must equal a case label in RetargetProblemsContextMenu, or the entry is
        // never enabled or disabled per row. The two folder entries have no click handler because
        // FillFolderSubmenu rebuilds their children on every opening.
        return new ContextMenu
        {
            Items =
            {
                MakeProblemCommand("Open Problem",
                    r => NavigateToProblem(r.Item)),
                MakeProblemCommand("Inspect in Design Inspector",
                    r => InspectDiagnostic(r.Item)),
                MakeProblemCommand("Quick Fix...",
                    r => ExecuteQuickFixForProblem(r.Item)),
                MakeProblemCommand("Expand Related Locations",
                    r => SetProblemsRelatedExpanded(r, true)),
                MakeProblemCommand("Collapse Related Locations",
                    r => SetProblemsRelatedExpanded(r, false)),
                new Separator(),
                MakeProblemCommand("Copy Full Diagnostics",
                    r => CopyDiagnosticToClipboard(r.Item.Diagnostic)),
                new Separator(),
                MakeProblemCommand("Suppress This Diagnostic",
                    r => ApplySuppression(r.Item, SuppressionScopeKind.ThisDiagnostic, false)),
                MakeProblemCommand("Suppress Same Rule in Current File",
                    r => ApplySuppression(r.Item, SuppressionScopeKind.SameRuleInFile, false)),
                new MenuItem { Header = SuppressFolderHeader, Tag = SuppressFolderHeader },
                MakeProblemCommand("Suppress Same Rule in Current Project",
                    r => ApplySuppression(r.Item, SuppressionScopeKind.SameRuleInProject, false)),
                MakeProblemCommand("Restore This Diagnostic",
                    r => ApplySuppression(r.Item, SuppressionScopeKind.ThisDiagnostic, true)),
                MakeProblemCommand("Restore Same Rule in Current File",
                    r => ApplySuppression(r.Item, SuppressionScopeKind.SameRuleInFile, true)),
                new MenuItem { Header = RestoreFolderHeader, Tag = RestoreFolderHeader },
                MakeProblemCommand("Restore Same Rule in Current Project",
                    r => ApplySuppression(r.Item, SuppressionScopeKind.SameRuleInProject, true)),
                new Separator(),
                MakeMenuCommand("Export Visible Results...",
                    () => ShowExportMenu(ProblemsExportBtn, DiagnosticExportSource.VisibleResults)),
                MakeMenuCommand("Export Complete Session...",
                    () => ShowExportMenu(ProblemsExportBtn, DiagnosticExportSource.CompleteSession)),
                new Separator(),
                MakeProblemCommand("Open Containing Folder",
                    r => OpenContainingFolder(r.Item))
            }
        };
    }

    // Builds a context-menu entry that acts on whatever row the menu is opened for.
    // It captures nothing per row because the
    // ContextMenu is shared by every row: each handler asks the panel what is currently selected
    // instead, and the opening gesture is expected to have selected the right-clicked row first.
    private MenuItem MakeProblemCommand(string header, Action<ProblemsDiagnosticRow> action)
    {
        // The Tag repeats the header so RetargetProblemsContextMenu can find this entry by text.
        var item = new MenuItem { Header = header, Tag = header };
        item.Click += (_, _) =>
        {
            // If nothing is selected when the click arrives, the command does nothing instead of
            // acting on a stale row.
            if (SelectedProblemRow() is { } row)
            {
                action(row);
            }
        };
        return item;
    }

    /// <summary>
    /// Export entries do not depend on a row, so they skip the selection lookup and always run.
    /// </summary>
    private static MenuItem MakeMenuCommand(string header, Action action)
    {
        var item = new MenuItem { Header = header, Tag = header };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// Runs before the shared menu opens, so that the selection and each entry's enabled state
    /// match the row under the pointer.
    /// </summary>
    private void ProblemsListBox_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        var list = (ListBox)sender;
        // Walks up from the clicked element to its ListBoxItem and selects that row, storing its
        // identity in panel state. A right-click on empty list space keeps the existing selection.
        if (FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject)?.DataContext
            is ProblemsDiagnosticRow clicked)
        {
            list.SelectedItem = clicked;
            _problemsState.SelectedIdentity = clicked.Item.Identity;
        }
        if (SelectedProblemRow() is not { } row)
        {
            // Marking the event handled cancels the opening, so no menu appears when there is no
            // row to act on.
            e.Handled = true;
            return;
        }
        RetargetProblemsContextMenu(list, row);
    }

    private void RetargetProblemsContextMenu(ListBox listBox, ProblemsDiagnosticRow row)
    {
        var item = row.Item;
        var projectOwned = IsProjectOwned(item.Diagnostic);
        var hasRule = item.RuleId is { Length: > 0 };
        // A rule-wide file scope needs a rule id and either project ownership or a file path,
        // since the tab-only fallback works without a project. Example: rule "W1" on "a.v" outside
        // the project gives fileScope true and projectScope false.
        var fileScope = hasRule && (projectOwned || item.FilePath.Length > 0);
        // Project and folder scopes need the file inside the open project, matching the early
        // returns in RunSuppress and RunRestore.
        var projectScope = hasRule && projectOwned;
        var hasRelatedLocations = item.RelatedLocationCount > 0;

        // Separators are skipped by OfType, and the menu is assumed to be attached to the list
        // already.
        foreach (var menuItem in listBox.ContextMenu!.Items.OfType<MenuItem>())
        {
            // An entry without a string Tag falls to "", which matches no case and keeps its
            // current state.
            var tag = menuItem.Tag as string ?? "";
            switch (tag)
            {
                case "Open Problem":
                    SetEnabled(menuItem, item.CanNavigate,
                        "This diagnostic has no associated file to open.");
                    break;
                case "Quick Fix...":
                    SetEnabled(menuItem, CanOfferQuickFix(item),
                        "RTLStation has no quick fix for this diagnostic, or its file is not open.");
                    break;
                case "Expand Related Locations":
                    SetEnabled(menuItem, hasRelatedLocations && !row.IsRelatedExpanded,
                        "This diagnostic has no related locations.");
                    break;
                case "Collapse Related Locations":
                    SetEnabled(menuItem, hasRelatedLocations && row.IsRelatedExpanded,
                        "This diagnostic has no related locations.");
                    break;
                case "Open Containing Folder":
                    SetEnabled(menuItem, item.FilePath.Length > 0,
                        "This diagnostic has no associated file.");
                    break;
                case "Suppress This Diagnostic":
                    SetEnabled(menuItem, !item.IsIgnored,
                        "This diagnostic is already suppressed.");
                    break;
                case "Suppress Same Rule in Current File":
                    SetEnabled(menuItem, fileScope,
                        hasRule ? "Requires an open project containing this file."
                                : "This diagnostic has no rule id, so a rule-wide scope is undefined.");
                    break;
                case "Suppress Same Rule in Current Project":
                    SetEnabled(menuItem, projectScope,
                        hasRule ? "Requires an open project containing this file."
                                : "This diagnostic has no rule id, so a rule-wide scope is undefined.");
                    break;
                case "Restore This Diagnostic":
                    SetEnabled(menuItem, item.IsIgnored,
                        "This diagnostic is not suppressed.");
                    break;
                case "Restore Same Rule in Current File":
                    SetEnabled(menuItem, fileScope,
                        hasRule ? "Requires an open project containing this file."
                                : "This diagnostic has no rule id, so a rule-wide scope is undefined.");
                    break;
                case "Restore Same Rule in Current Project":
                    SetEnabled(menuItem, projectScope,
                        hasRule ? "Requires an open project containing this file."
                                : "This diagnostic has no rule id, so a rule-wide scope is undefined.");
                    break;
                // These labels are constants, so the same switch handles the folder submenus
                // alongside the plain entries.
                case SuppressFolderHeader:
                case RestoreFolderHeader:
                    // Both folder submenus are filled again for this row, with isRestore chosen by
                    // which header matched.
                    FillFolderSubmenu(menuItem, item, tag == RestoreFolderHeader, projectScope,
                        hasRule ? "Requires an open project containing this file."
                                : "This diagnostic has no rule id, so a rule-wide scope is undefined.");
                    break;
                // Export availability comes from the panel's projection and snapshot, not from the
                // row, but it is refreshed on every opening.
                case "Export Visible Results...":
                    SetEnabled(menuItem, _problemsProjection.HasVisibleDiagnostics,
                        "There are no visible diagnostics to export.");
                    break;
                case "Export Complete Session...":
                    SetEnabled(menuItem, !_problemsSnapshot.IsEmpty,
                        "The current session has no diagnostics to export.");
                    break;
            }
        }
    }

    private void FillFolderSubmenu(
        MenuItem parent, ProblemsDiagnosticItem item, bool isRestore, bool projectScope, string scopeTip)
    {
        // Clearing first stops folders left from a previously clicked row from staying in the
        // submenu.
        parent.Items.Clear();
        if (!projectScope)
        {
            SetEnabled(parent, false, scopeTip);
            return;
        }
        // These are the candidate folders for suppression; a file sitting directly in the project
        // root yields none.
        var folders = ProjectFoldersHolding(item.Diagnostic);
        if (folders.Count == 0)
        {
            SetEnabled(parent, false, "Folder scope applies to files in a folder inside the project folder.");
            return;
        }
        if (isRestore)
        {
            // Only the folder rules that currently cover this file are offered for restore.
            var storedRel = StoredRelPathFor(item.Diagnostic);
            // For restore, the list is replaced by the folder rules for this rule id that
            // currently cover the file, compared on a normalized relative path. Without a stored
            // path or an open project, the list is empty.
            folders = storedRel is null
                ? Array.Empty<string>()
                : (ProjectService.Project is { } project
                    ? DiagnosticSuppressionService.CoveringFolderRules(
                        project, item.RuleId!,
                        RtlDiagnosticKeyBuilder.NormalizeRelPathForCompare(storedRel))
                    : Array.Empty<string>());
            if (folders.Count == 0)
            {
                SetEnabled(parent, false, $"No folder rule for {item.RuleId} covers this file.");
                return;
            }
        }
        foreach (var folder in folders)
        {
            // Each sub-item carries its own folder string, and its click reads the selection again
            // at click time.
            var captured = folder;
            // Doubled underscores keep folder names from being read as access keys.
            var sub = new MenuItem { Header = captured.Replace("_", "__") + "/" };
            sub.Click += (_, _) =>
            {
                if (SelectedProblemRow() is { } row)
                {
                    ApplySuppression(row.Item, SuppressionScopeKind.SameRuleInFolder, isRestore, captured);
                }
            };
            parent.Items.Add(sub);
        }
        // An empty tip is fine here because SetEnabled clears the tooltip whenever the item is
        // enabled.
        SetEnabled(parent, enabled: true, "");
    }

    // Folders (strictly inside the project folder) holding the diagnostic's project file.
    private IReadOnlyList<string> ProjectFoldersHolding(HdlSyntaxError err)
    {
        // Only paths that resolve as project-relative qualify, so files outside the project folder
        // get no folder scope.
        var storedPath = StoredRelPathFor(err);
        if (storedPath is null || ProjectService.ProjectDirectory is null
            || TalnoLor.Project.ProjectPathPolicy.Resolve(ProjectService.ProjectDirectory, storedPath).Kind
                != TalnoLor.Project.ProjectPathKind.ProjectRelative)
        {
            return Array.Empty<string>();
        }
        // Backslashes are unified first. Example: "rtl\core\alu.v" becomes segments [rtl, core,
        // alu.v], and the loop yields "rtl/core" then "rtl". The list runs deepest first and never
        // includes the file name itself.
        var segments = storedPath.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        var list = new List<string>();
        for (var i = segments.Length - 1; i >= 1; i--)
        {
            list.Add(string.Join("/", segments, 0, i));
        }
        return list;
    }

    /// <summary>
    /// ShowOnDisabled lets the reason appear on a greyed-out item, and the tooltip is removed once
    /// the item is enabled.
    /// </summary>
    private static void SetEnabled(MenuItem item, bool enabled, string disabledTip)
    {
        item.IsEnabled = enabled;
        item.ToolTip = enabled ? null : disabledTip;
        ToolTipService.SetShowOnDisabled(item, !enabled);
    }

    /// <summary>
    /// Opens the shared menu for the current selection without a right-click. Setting IsOpen
    /// directly does not raise ContextMenuOpening, so the entries are retargeted here.
    /// </summary>
    internal void OpenProblemsContextMenuForSelection()
    {
        var listBox = CurrentProblemsListBox();
        if (SelectedProblemRow() is not { } row)
        {
            return;
        }
        var menu = listBox.ContextMenu;
        if (menu is null)
        {
            return;
        }
        RetargetProblemsContextMenu(listBox, row);
        // The menu is anchored under the selected row's container. If that container is not
        // realized (for example, virtualized), the list box itself is used.
        menu.PlacementTarget
            = listBox.ItemContainerGenerator.ContainerFromItem(row) as UIElement ?? listBox;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }

    private void CopyDiagnosticToClipboard(HdlSyntaxError err)
    {
        // The copy text is built by ProblemsPanelOrganizer from the full diagnostic, not from the
        // row's displayed text.
        TrySetClipboardText(ProblemsPanelOrganizer.BuildCopyText(err));
    }

    private void OpenContainingFolder(ProblemsDiagnosticItem item)
    {
        // Diagnostics without a file path do nothing; the menu entry is also disabled for them.
        if (item.FilePath.Length == 0) return;

        try
        {
            var normalizedPath = NormalizeFilePath(item.FilePath);
            var result = WindowsFileExplorerService.RevealInExplorer(normalizedPath);

            // A missing file and an invalid path share one message naming the file, while any
            // other non-success result gets a generic message.
            if (result == FileExplorerResult.FileNotFound || result == FileExplorerResult.InvalidPath)
            {
                ShowToolbarStatus($"File '{item.FileName}' could not be found on disk.");
                return;
            }
            if (result != FileExplorerResult.Success)
            {
                ShowToolbarStatus($"Could not open the containing folder.");
            }
        }
        catch (Exception ex)
        {
            // Failures are logged with the full path and reported in the toolbar rather than
            // propagated to the menu click.
            TalnoLor.Logging.AppLog.Logger.Warning("Navigation",
                $"Could not open the containing folder for '{item.FilePath}'.", ex);
            ShowToolbarStatus($"Could not open the containing folder.");
        }
    }

    /// <summary>
    /// Project ownership needs an open project, a non-empty path and membership of that path in the
    /// project. It decides where suppressions are stored.
    /// </summary>
    private bool IsProjectOwned(HdlSyntaxError err) =>
        ProjectService.IsProjectOpen
            && !string.IsNullOrEmpty(err.FilePath)
            && IsFileInProject(err.FilePath);

    // Runs one suppression command. Project-owned diagnostics persist to the project;
    // everything else mutates only the active tab.
    internal void ApplySuppression(
        ProblemsDiagnosticItem item, SuppressionScopeKind scope, bool isRestore,
        string? folder = null)
    {
        var projectOwned = IsProjectOwned(item.Diagnostic);
        // Project-owned diagnostics are saved through the project; all others only change the
        // active tab's in-memory sets.
        var target = projectOwned
            ? SuppressionPersistenceTarget.ProjectFile
            : SuppressionPersistenceTarget.CurrentTabOnly;

        // Folder scope: the directory the selected folder maps to, for the plural-aware
        // confirmation and the computed rule path.
        var folderAbsolute = folder is null || ProjectService.ProjectDirectory is null
            ? null
            : Path.Combine(ProjectService.ProjectDirectory, folder);

        // The impact is computed from the current snapshot and visible items before anything
        // changes, so the confirmation describes the state the user sees.
        var impact = SuppressionImpactCalculator.Compute(
            item, scope, isRestore, _problemsSnapshot, _problemsProjection.VisibleItems,
            target, folderAbsolute,
            folder is null ? "" : folder + "/");

        // When nothing matches, only a status message appears and no suppression data is touched.
        if (!impact.HasEffect)
        {
            ShowToolbarStatus(isRestore
                ? "No suppressed diagnostics match that scope."
                : "No diagnostics match that scope.");
            return;
        }
        // Only the broader scopes ask for confirmation, and the dialog defaults to Cancel; a
        // single diagnostic is applied at once.
        if (scope != SuppressionScopeKind.ThisDiagnostic)
        {
            var confirm = RtlMessageBox.Show(
                this,
                impact.BuildConfirmationText(),
                $"{(isRestore ? "Restore diagnostics" : "Suppress diagnostics")} - {SuppressionImpact.ScopeLabel(scope)}",
                MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel);
            if (confirm != MessageBoxResult.OK) return;
        }

        if (isRestore) RunRestore(item, scope, projectOwned, folder);
        else RunSuppress(item, scope, projectOwned, folder);
    }

    private void RunSuppress(
        ProblemsDiagnosticItem item, SuppressionScopeKind scope, bool projectOwned,
        string? folder = null)
    {
        var err = item.Diagnostic;
        switch (scope)
        {
            case SuppressionScopeKind.ThisDiagnostic:
                if (projectOwned)
                {
                    RunProjectSuppressionCommand("Suppress This Diagnostic",
                        p => DiagnosticSuppressionService.IgnoreIndividual(p, err, ProjectService.ProjectDirectory));
                }
                else
                {
                    if (_activeTab is null) return;
                    // Adds the diagnostic's key to the tab's ignored set; this is not written to
                    // any project.
                    _activeTab.IgnoredDiagnosticKeys.Add(err.DiagnosticKey);
                    AfterSuppressionChange();
                }
                break;
            case SuppressionScopeKind.SameRuleInFile:
                // Without a rule id there is no rule-wide scope, so the command silently does
                // nothing.
                if (item.RuleId is not { Length: > 0 } fileRule) return;
                if (projectOwned)
                {
                    // If the file cannot be expressed as a stored project path, the file-scope
                    // rule is not created.
                    var rel = StoredRelPathFor(err);
                    if (rel is null) return;
                    RunProjectSuppressionCommand("Suppress Same Rule in Current File",
                        p => DiagnosticSuppressionService.IgnoreFileScope(p, fileRule, rel));
                }
                else
                {
                    if (_activeTab is null) return;
                    // For a file outside a project, the tab holds only that file, so a tab-level
                    // ignored rule id acts as the file scope.
                    _activeTab.IgnoredRuleIds.Add(fileRule);
                    AfterSuppressionChange();
                }
                break;
            case SuppressionScopeKind.SameRuleInProject:
                if (item.RuleId is not { Length: > 0 } projectRule) return;
                if (!projectOwned) return;   // single-file project scope is disallowed
                RunProjectSuppressionCommand("Suppress Same Rule in Current Project",
                    p => DiagnosticSuppressionService.IgnoreProjectScope(p, projectRule));
                break;
            case SuppressionScopeKind.SameRuleInFolder:
                if (item.RuleId is not { Length: > 0 } folderRule) return;
                // Folder scope needs both a project-owned file and the folder chosen in the
                // submenu.
                if (!projectOwned || folder is null) return;
                RunProjectSuppressionCommand(SuppressFolderHeader,
                    p => DiagnosticSuppressionService.IgnoreFolderScope(p, folderRule, folder));
                break;
        }
    }

    private void RunRestore(
        ProblemsDiagnosticItem item, SuppressionScopeKind scope, bool projectOwned,
        string? folder = null)
    {
        var err = item.Diagnostic;
        switch (scope)
        {
            case SuppressionScopeKind.ThisDiagnostic:
                if (projectOwned)
                {
                    RunProjectSuppressionCommand("Restore This Diagnostic",
                        p => DiagnosticSuppressionService.RestoreIndividual(p, err, ProjectService.ProjectDirectory));
                    // After an individual restore, this reports whether a broader rule still hides
                    // the diagnostic.
                    ReportRemainingSuppression(item);
                }
                else
                {
                    if (_activeTab is null) return;
                    _activeTab.IgnoredDiagnosticKeys.Remove(err.DiagnosticKey);
                    AfterSuppressionChange();
                    ReportRemainingSuppression(item);
                }
                break;
            case SuppressionScopeKind.SameRuleInFile:
                if (item.RuleId is not { Length: > 0 } fileRule) return;
                if (projectOwned)
                {
                    var rel = StoredRelPathFor(err);
                    if (rel is null) return;
                    RunProjectSuppressionCommand("Restore Same Rule in Current File",
                        p => DiagnosticSuppressionService.RestoreFileScope(p, fileRule, rel));
                }
                else
                {
                    if (_activeTab is null) return;
                    // Removing the rule id alone would leave per-diagnostic keys hiding some
                    // items, so they are cleared below as well.
                    _activeTab.IgnoredRuleIds.Remove(fileRule);
                    // Also clear per-diagnostic suppression for this rule+file (unsaved state).
                    foreach (var other in _activeTab.SyntaxErrors)
                    {
                        // Every error of this rule in the active tab loses its individual key, not
                        // only the clicked one.
                        if (other.RuleId == fileRule) _activeTab.IgnoredDiagnosticKeys.Remove(other.DiagnosticKey);
                    }
                    AfterSuppressionChange();
                }
                break;
            case SuppressionScopeKind.SameRuleInProject:
                if (item.RuleId is not { Length: > 0 } projectRule) return;
                if (!projectOwned) return;
                RunProjectSuppressionCommand("Restore Same Rule in Current Project",
                    p => DiagnosticSuppressionService.RestoreProjectScope(p, projectRule));
                break;
            case SuppressionScopeKind.SameRuleInFolder:
                if (item.RuleId is not { Length: > 0 } folderRule) return;
                if (!projectOwned || folder is null) return;
                RunProjectSuppressionCommand(RestoreFolderHeader,
                    p => DiagnosticSuppressionService.RestoreFolderScope(p, folderRule, folder));
                // The clicked diagnostic may still be covered by another folder or project rule,
                // so that is reported.
                ReportRemainingSuppression(item);
                break;
        }
    }

    private void ReportRemainingSuppression(ProblemsDiagnosticItem item)
    {
        // If this diagnostic is still hidden by another rule, say so (hidden-by-another-rule message).
        if (!_problemsSnapshot.ByIdentity.TryGetValue(item.Identity, out var current)) return;
        if (!current.IsIgnored) return;
        var reason = current.SuppressionDescription;
        // Prefers the snapshot's own suppression description and falls back to a generic message
        // when none is given.
        ShowToolbarStatus(reason is { Length: > 0 }
            ? $"Still hidden: {reason}"
            : "This diagnostic is still hidden by a broader suppression rule.");
    }

    private void RunProjectSuppressionCommand(string commandName, Func<RtlProject, bool> change)
    {
        // The project service applies the change delegate and saves. Only the SaveFailed outcome
        // triggers a warning here.
        var outcome = ProjectService.ApplySuppressionChangeAndSave(change);
        if (outcome == SuppressionSaveOutcome.SaveFailed)
        {
            RtlMessageBox.Show(
                this,
                $"Could not save the project after '{commandName}'. The change was rolled back and the project file on disk is unchanged.",
                "Problems",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        // The dirty indicators, the panel and the markers refresh after every outcome, so the UI
        // reflects whatever state the project is left in.
        UpdateProjectDirtyIndicators();
        UpdateProblemsPanel();
        ApplyErrorMarkersForActiveTab();
    }

    private void AfterSuppressionChange()
    {
        // The panel is updated before the markers are reapplied for the active tab.
        UpdateProblemsPanel();
        ApplyErrorMarkersForActiveTab();
    }

    /// <summary>Refreshes the Problems panel after a suppression change made in Settings.</summary>
    internal void OnSuppressionsChangedFromSettings()
    {
        // Settings changes reuse the same refresh that tab-only suppressions use.
        AfterSuppressionChange();
    }

    // Stored (project-relative) path of the diagnostic's file, or null.
    private string? StoredRelPathFor(HdlSyntaxError err)
    {
        // Without a project directory there is no stored path, and callers treat null as "no
        // project-relative location".
        if (ProjectService.ProjectDirectory is null) return null;
        // Any exception from the path conversion becomes null, so folder and file scopes are
        // skipped instead of failing the menu.
        try { return RtlProjectFileStore.ToStoredPath(ProjectService.ProjectDirectory, err.FilePath); }
        catch { return null; }
    }

    /// <summary>
    /// Whether an export includes diagnostics that a suppression is currently hiding. A UX
    /// preference in app settings (<see cref="AppSettings.ProblemsExportIncludeIgnored"/>),
    /// never project data: project suppressions already shape what the project itself reports.
    /// </summary>
    private bool ProblemsExportIncludeIgnored
    {
        get => _appSettings.ProblemsExportIncludeIgnored;
        set
        {
            // Writing an unchanged value returns early, so the settings are not marked as
            // explicitly changed.
            if (_appSettings.ProblemsExportIncludeIgnored == value) return;
            MarkSettingsExplicitlyChanged();
            _appSettings.ProblemsExportIncludeIgnored = value;
        }
    }

    private void ProblemsExportBtn_Click(object sender, RoutedEventArgs e)
    {
        // Passing null shows both the visible-results and complete-session submenus.
        ShowExportMenu(ProblemsExportBtn, null);
    }

    // A two-level menu (visible results / complete session), each with its format options, so the
    // two scopes are unambiguous and every format writes the same selected data.
    //
    // <paramref name="source"/> restricts the menu to one scope; pass null to show both submenus.
    internal void ShowExportMenu(UIElement placementTarget, DiagnosticExportSource? source)
    {
        // A fresh menu is built for each export.
        var menu = new ContextMenu { PlacementTarget = placementTarget, Placement = PlacementMode.Bottom };

        // Availability is read once while the menu is built, and the menu is discarded after use.
        var hasVisible = _problemsProjection.HasVisibleDiagnostics;
        var hasSession = !_problemsSnapshot.IsEmpty;

        // A null source, or a match with this scope, includes the submenu; an explicit other scope
        // leaves it out.
        if (source is null or DiagnosticExportSource.VisibleResults)
        {
            menu.Items.Add(BuildExportSubmenu(
                "Export Visible Results",
                "Writes exactly what the panel is showing: the active tab, the search and every filter.",
                DiagnosticExportSource.VisibleResults, hasVisible,
                "There are no visible diagnostics to export."));
        }
        if (source is null or DiagnosticExportSource.CompleteSession)
        {
            menu.Items.Add(BuildExportSubmenu(
                "Export Complete Session",
                "Writes the whole current analysis session, regardless of the tab, search and filters.",
                DiagnosticExportSource.CompleteSession, hasSession,
                "The current session has no diagnostics to export."));
        }
        menu.Items.Add(new Separator());

        // Whether suppressed diagnostics are included; the choice is recorded in the exported file.
        var includeIgnored = new MenuItem
        {
            Header = "Include Ignored Diagnostics",
            IsCheckable = true,
            IsChecked = ProblemsExportIncludeIgnored,
            ToolTip = "When off, suppressed diagnostics are left out of the export. The choice is recorded in the exported file either way.",
        };
        // The accessible name states the current choice, because the check mark alone is not
        // announced as included or excluded.
        AutomationProperties.SetName(includeIgnored,
            $"Include ignored diagnostics in exports, currently {(ProblemsExportIncludeIgnored ? "included" : "excluded")}");
        // Clicking flips the app setting itself; the next export menu is built fresh and reads the
        // new value.
        includeIgnored.Click += (_, _) => ProblemsExportIncludeIgnored = !ProblemsExportIncludeIgnored;
        menu.Items.Add(includeIgnored);

        menu.IsOpen = true;
    }

    // ─────────────────────────────────────────────────────────────────────────
    // QUICK FIX
    // ─────────────────────────────────────────────────────────────────────────

    private bool CanOfferQuickFix(ProblemsDiagnosticItem item) =>
        CodeActionService.HasProvider(item.InternalId) && QuickFixTabFor(item) is not null;

    // The open tab of the problem's file, when its analysis describes the text it holds now.
    private EditorTab? QuickFixTabFor(ProblemsDiagnosticItem item) =>
        _openTabs.FirstOrDefault(t => t.IsTextDocument && item.FilePath.Length > 0 && t.MatchesPath(item.FilePath)
            && t.CodeActionContext is { } context && context.DescribesRevision(t.DocumentId, t.DocumentChangeCounter));

    // Computes the fix, shows it in the preview window, and applies it as one undo step when the user accepts.
    private void ExecuteQuickFixForProblem(ProblemsDiagnosticItem item)
    {
        // Quick fixes need the file open in a tab whose analysis matches the text the tab holds
        // now.
        if (QuickFixTabFor(item) is not { } tab)
        {
            ShowToolbarStatus("Open the file and run Check File (F7) before applying a quick fix.");
            return;
        }

        string text = tab.Document.Text;
        // Only the first action offered for this diagnostic is used.
        CodeAction? action = CodeActionService.GetActions(tab.CodeActionContext!, item.Diagnostic, text).Actions.FirstOrDefault();
        CodeActionPreview? preview = action is null ? null : CodeActionPreviewBuilder.Build(action, text);
        // Missing actions, missing previews and empty previews all lead to the same "no quick fix"
        // status.
        if (action is null || preview is null || preview.IsEmpty)
        {
            ShowToolbarStatus("RTLStation has no quick fix for this diagnostic.");
            return;
        }

        var window = new QuickFixPreviewWindow(preview) { Owner = this };
        // The edit applies only when the dialog returns true and the window also reports an apply
        // request.
        if (window.ShowDialog() != true || !window.ApplyRequested)
            return;
        // The edits are applied against the live document. The outcome fails when the text no
        // longer matches what the fix was computed from, and then nothing is changed.
        SourceEditOutcome outcome = SourceEditApplier.ApplyTo(tab.Document, action.Edits);
        ShowToolbarStatus(outcome.Succeeded
            ? "Applied: " + action.Title
            : "The file changed after the fix was computed, so nothing was applied.");
    }
}
