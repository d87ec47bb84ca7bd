using System;
using System.Collections.Generic;

namespace TalnoLor.Diagnostics;

/// <summary>
/// The Problems panel's view state that survives refreshes: active tab, search, selection,
/// collapsed groups and expanded related-location sections.
/// </summary>
internal sealed class ProblemsPanelState
{
    /// <summary>
    /// Collapsed keys are stored rather than expanded ones, so a group never seen before starts
    /// expanded.
    /// </summary>
    private readonly HashSet<string> _collapsedGroups = new(StringComparer.Ordinal);

    public ProblemsTab ActiveTab { get; set; } = ProblemsTab.All;

    public string SearchQuery { get; set; } = "";

    public string? SelectedIdentity { get; set; }

    public string? TopVisibleIdentity { get; set; }

    /// <summary>Identities whose related-location section is open.</summary>
    public HashSet<string> ExpandedRelatedIdentities { get; } = new(StringComparer.Ordinal);

    /// <summary>Number of active narrowing filters (the search box).</summary>
    public int ActiveFilterCount => string.IsNullOrWhiteSpace(SearchQuery) ? 0 : 1;

    public bool HasClearableFilters => ActiveFilterCount > 0;

    /// <summary>
    /// Only the search is cleared; the tab, selection and expansion state are kept.
    /// </summary>
    public void ClearFilters() => SearchQuery = "";

    /// <summary>Groups are expanded unless the user collapsed them.</summary>
    public bool IsGroupExpanded(string groupKey) => !_collapsedGroups.Contains(groupKey);

    public void SetGroupExpanded(string groupKey, bool expanded)
    {
        if (expanded) _collapsedGroups.Remove(groupKey);
        else _collapsedGroups.Add(groupKey);
    }

    /// <summary>Forgets collapsed groups and open sections that the current projection no longer has.</summary>
    public void PruneExpansionState(
        IReadOnlyList<string> groupKeys,
        IReadOnlyDictionary<string, ProblemsDiagnosticItem> liveIdentities)
    {
        var liveGroups = new HashSet<string>(groupKeys, StringComparer.Ordinal);
        // Run after each projection so the sets do not grow with keys from sessions that are gone.
        _collapsedGroups.RemoveWhere(k => !liveGroups.Contains(k));
        ExpandedRelatedIdentities.RemoveWhere(id => !liveIdentities.ContainsKey(id));
    }

    /// <summary>Reads the saved tab setting; an unknown or empty value falls back to All.</summary>
    public static ProblemsTab ParseTab(string? setting)
        => Enum.TryParse(setting, ignoreCase: true, out ProblemsTab tab) && Enum.IsDefined(tab)
            ? tab
            : ProblemsTab.All;

    /// <summary>
    /// Writes the enum name, which ParseTab reads back case-insensitively.
    /// </summary>
    public static string ToSetting(ProblemsTab tab) => tab.ToString();
}
