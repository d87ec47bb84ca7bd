using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace TalnoLor.Diagnostics;

/// <summary>
/// The Problems tree models. Rows are the bindable items of the tree over
/// <see cref="ProblemsPagedRows"/>.
/// <para>
/// Related locations are child ROWS (<see cref="ProblemsRelatedLocationLine"/>), not
/// one ever-growing multiline block: the parent row's height does not depend on how
/// many related locations a diagnostic has or on whether the section is expanded.
/// </para>
/// <para>
/// File/group identity is NEVER rendered as a color-only mark: it always appears in
/// the ROW TEXT (the group headers, the diagnostic's file/position line).
/// </para>
/// </summary>
internal abstract class ProblemsRow : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Notifications are raised synchronously on the calling thread for any bound listener.
    /// </summary>
    protected void Raise(string propertyName)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// The row's lifetime identity in the retained <see cref="ProblemsPagedRows"/>
    /// window — the item identity for result rows, the group key for group rows.
    /// </summary>
    public abstract string RowKey { get; }

    /// <summary>Accessible text for keyboard users of this row.</summary>
    public abstract string AccessibleName { get; }
}

/// <summary>
/// A file-group header row. Clicking does not navigate: it toggles
/// collapse of its diagnostics. The file is shown in the row text and the
/// "Expand all"/"Collapse all" commands act on these rows.
/// </summary>
/// <param name="GroupKey">The group's resolved canonical file path (flat groups) or the
/// module tag (module tree groups) — retained-window lifetime key.</param>
/// <param name="Header">The short file name / module name.</param>
/// <param name="Count">The number of visible diagnostics in the group.</param>
internal sealed class ProblemsGroupRow : ProblemsRow
{
    public ProblemsGroupRow(string groupKey, string header, int count)
    {
        GroupKey = groupKey;
        Header = header;
        Count = count;
    }

    public string GroupKey { get; }
    public string Header { get; }
    public int Count { get; }

    /// <summary>
    /// Groups start expanded; a new group row built on reprojection is expanded again.
    /// </summary>
    private bool _isExpanded = true;

    // Two-way: TreeView writes back when the user toggles a group.
    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // Guard against two-way write-backs of an unchanged value, which would otherwise raise
            // three notifications each time.
            if (_isExpanded == value) return;
            _isExpanded = value;
            Raise(nameof(IsExpanded));
            // The accessible name and the glyph both carry the expansion state.
            Raise(nameof(AccessibleName));
            Raise(nameof(ExpanderGlyph));
        }
    }

    /// <summary>"▾" expanded / "▸" collapsed — shown in the row text.</summary>
    public string ExpanderGlyph => IsExpanded ? "▾" : "▸";

    public override string RowKey => GroupKey;

    public override string AccessibleName
    {
        get
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // Example: "Header, 1 problem, expanded" or "Header, 3 problems, collapsed". Formatted
            // with the current culture, so large counts may carry group separators.
            return string.Format(culture, "{0}, {1} {2}, {3}",
                Header,
                Count,
                Count == 1 ? "problem" : "problems",
                IsExpanded ? "expanded" : "collapsed");
        }
    }
}

/// <summary>
/// One diagnostic row. The row is stable (cached per diagnostic in
/// <see cref="ProblemsRowCache"/>) and rebinds to whichever result instance currently
/// owns its identity, so a newer result refreshes the LIVE row.
/// <para>
/// The multi-line content block is composed from these properties by the template:
/// location/position line, metadata, primary message, details, suggestion, state,
/// then the related-location section.
/// </para>
/// </summary>
internal sealed class ProblemsDiagnosticRow : ProblemsRow
{
    /// <summary>
    /// Product cap for related-location child rows rooted under one diagnostic.
    /// The truncation line below keeps the evidence discoverable; exports
    /// remain the complete source.
    /// </summary>
    internal const int MaxDisplayedRelatedLocations = 20;

    // ---- rebindable surface of the live diagnostic instance ---------------------
    private ProblemsDiagnosticItem _item;

    public ProblemsDiagnosticRow(ProblemsDiagnosticItem item)
    {
        _item = item;
    }

    /// <summary>The live diagnostic instance this row currently projects.</summary>
    public ProblemsDiagnosticItem Item => _item;

    /// <summary>
    /// Rebind to another live instance carrying the same identity (a back-to-back
    /// analysis replaces the diagnostics with NEW instances — the row must pick up
    /// the newest instance's fields, not keep the first instance forever).
    /// </summary>
    internal void Rebind(ProblemsDiagnosticItem item)
    {
        // Rebinding to the same instance is a no-op, which keeps the cached related lines and
        // avoids a burst of notifications.
        if (ReferenceEquals(_item, item)) return;
        _item = item;
        // The cached child rows were built from the old item; clearing them forces a lazy rebuild
        // from the new one on next read.
        _relatedLines = null;
        // Raise every presentation property so an unvirtualized container refreshes;
        // virtualized containers re-read at their next materialization.
        Raise(nameof(Item));
        Raise(nameof(SeverityGlyph));
        Raise(nameof(HeaderLine));
        Raise(nameof(MetadataLine));
        Raise(nameof(MessageLine));
        Raise(nameof(DetailsLine));
        Raise(nameof(SuggestionLine));
        Raise(nameof(StateLine));
        Raise(nameof(RelatedSummary));
        Raise(nameof(HasRelatedLocations));
        Raise(nameof(AccessibleName));
        // IsRelatedExpanded is deliberately not reset, so an open subsection survives rebinding.
        // While collapsed, RelatedLines is always empty, so there is nothing to refresh.
        if (_isRelatedExpanded) Raise(nameof(RelatedLines));
    }

    // ---- related-location section (collapsed by default) ----
    private bool _isRelatedExpanded;
    private IReadOnlyList<ProblemsRelatedLocationLine>? _relatedLines;

    /// <summary>
    /// The Related-Locations subsection expand/collapse state (default
    /// collapsed; survives retained-row rebinding within the session).
    /// </summary>
    public bool IsRelatedExpanded
    {
        get => _isRelatedExpanded;
        set
        {
            if (_isRelatedExpanded == value) return;
            _isRelatedExpanded = value;
            Raise(nameof(IsRelatedExpanded));
            // The summary text carries the ▸/▾ glyph, so it changes with every toggle.
            Raise(nameof(RelatedSummary));
            // Only an expansion has to publish the child rows; a collapse leaves
            // the container to update on its own.
            if (value) Raise(nameof(RelatedLines));
        }
    }

    /// <summary>True when the diagnostic has at least one recorded related location.</summary>
    public bool HasRelatedLocations => _item.RelatedLocationCount > 0;

    // ---- content properties composed by the template ----------------------------

    /// <summary>The severity icon for the diagnostic's severity.</summary>
    public string SeverityGlyph => ProblemsPanelOrganizer.SeverityIcon(_item.Severity);

    /// <summary>
    /// Location/position line. Carries the file name (the row identity rule, no
    /// color-only marks).
    /// </summary>
    public string HeaderLine
    {
        get
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            string location = _item.Column > 0
                ? string.Format(culture, "Line {0}, Col {1}", _item.Line, _item.Column)
                : string.Format(culture, "Line {0}", _item.Line);
            // A diagnostic with an empty file name shows "(project)", so the header never starts
            // blank.
            string fileText = _item.FileName.Length > 0 ? _item.FileName : "(project)";
            // Language origin: two same-tool results from source files of different
            // languages are otherwise indistinguishable.
            return $"{fileText}  |  {location}  |  {_item.Diagnostic.LangLabel}";
        }
    }

    /// <summary>source · origin · confidence metadata line.</summary>
    public string MetadataLine => ProblemsPanelOrganizer.MetadataLine(_item.Diagnostic);

    /// <summary>The primary (category + detail) message — the strongest text.</summary>
    public string MessageLine => _item.Message;

    /// <summary>The tool's detail text.</summary>
    public string? DetailsLine => _item.Details;

    /// <summary>The "suggestion:" note, or null.</summary>
    public string? SuggestionLine => ProblemsPanelOrganizer.BuildSuggestionLine(_item.Diagnostic);

    /// <summary>Stale/ignored presentation state, or null for a current, non-ignored result.</summary>
    public string? StateLine
    {
        get
        {
            // Checked first so a result that is both ignored and stale gets one combined state
            // text instead of either half.
            if (_item.IsIgnored && _item.IsStale) return "(ignored - stale result)";
            if (_item.IsIgnored) return "(ignored)";
            if (_item.IsStale) return "(stale result)";
            return null;
        }
    }

    /// <summary>
    /// The "Related locations ▸/▾ (n)" toggle text, or empty for a diagnostic with no
    /// related locations (the child rows only exist while the summary row is expanded).
    /// </summary>
    public string RelatedSummary
    {
        get
        {
            int count = _item.RelatedLocationCount;
            // Empty, not null, when there are no related locations.
            if (count == 0) return "";
            string glyph = IsRelatedExpanded ? "▾" : "▸";
            // Example: "▸ 1 related location" collapsed, "▾ 3 related locations" expanded.
            return count == 1
                ? $"{glyph} 1 related location"
                : string.Format(CultureInfo.CurrentCulture, "{0} {1} related locations", glyph, count);
        }
    }

    /// <summary>
    /// The related-location child rows — ONE PER related location. Capped: display
    /// shows up to <see cref="MaxDisplayedRelatedLocations"/> children; the last row
    /// states how many more exist and that exports include them. Empty while
    /// collapsed (no child nodes exist).
    /// </summary>
    public IReadOnlyList<ProblemsRelatedLocationLine> RelatedLines
    {
        get
        {
            // While collapsed nothing is built or cached, so child rows exist only under an
            // expanded summary.
            if (!IsRelatedExpanded) return System.Array.Empty<ProblemsRelatedLocationLine>();
            // Built once per bound item and kept across collapse and expand. Only Rebind discards
            // the cache.
            return _relatedLines ??= BuildRelatedLines();
        }
    }

    private IReadOnlyList<ProblemsRelatedLocationLine> BuildRelatedLines()
    {
        IReadOnlyList<HdlRelatedLocation> related = _item.RelatedLocations;
        // Example: 25 related locations give 20 location rows plus "... and 5 more (all 25 are
        // included in exports)", 21 in all. The +1 capacity makes room for that truncation line.
        int displayed = System.Math.Min(related.Count, MaxDisplayedRelatedLocations);
        var rows = new List<ProblemsRelatedLocationLine>(displayed + 1);
        for (int i = 0; i < displayed; i++)
        {
            var loc = related[i];
            // Only a related location with a non-empty file path can be navigated.
            rows.Add(new ProblemsRelatedLocationLine("↳ " + ProblemsPanelOrganizer.RelatedLocationText(_item.Diagnostic, loc), loc, !string.IsNullOrEmpty(loc.FilePath)));
        }

        if (related.Count > displayed)
        {
            rows.Add(new ProblemsRelatedLocationLine(
                string.Format(CultureInfo.CurrentCulture, "... and {0} more (all {1} are included in exports)", related.Count - displayed, related.Count),
                related: null, canNavigate: false));
        }

        return rows;
    }

    /// <summary>
    /// The identity also keys ProblemsRowCache and RowForIdentity, so the row key stays the same
    /// across rebinds to same-identity instances.
    /// </summary>
    public override string RowKey => _item.Identity;

    /// <summary>Combined accessible name for keyboard users.</summary>
    public override string AccessibleName => _item.BuildAccessibleName();
}

/// <summary>
/// One related-location child row of a diagnostic: the rendered text plus the
/// related record for navigation. <see cref="Related"/> is <c>null</c> for the
/// synthetic truncation line; <see cref="CanNavigate"/> is true only for related
/// locations that carry a file path.
/// </summary>
/// <param name="text">The bounded related-location text.</param>
/// <param name="related">The related record, or <c>null</c> for the truncation line.</param>
/// <param name="canNavigate">Whether activating the row means "jump to the related file".</param>
internal sealed class ProblemsRelatedLocationLine
{
    public ProblemsRelatedLocationLine(string text, HdlRelatedLocation? related, bool canNavigate)
    {
        Text = text;
        Related = related;
        CanNavigate = canNavigate;
    }

    public string Text { get; }
    public HdlRelatedLocation? Related { get; }
    public bool CanNavigate { get; }

    /// <summary>Screen-reader text: the node text itself.</summary>
    public string AccessibleName => Text;
}
