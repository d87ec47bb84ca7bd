/*
 * Filters a console snapshot's entries for display and produces the count and empty-state texts
 * that go with the filtered list. ConsoleFilter holds optional severity, source and session
 * selections plus a free-text query, where an empty set or a blank query counts as no filter.
 * ConsoleViewProjection.Project applies those selections to each entry while keeping retention
 * notices regardless, and DropUnavailableSelections prunes selections the snapshot no longer
 * offers. ConsoleProjection counts only message entries in its result text.
 */
using System.Globalization;

namespace TalnoLor.ConsoleModel;

internal readonly partial record struct ConsoleFilter
{
    /// <summary>
    /// default(ConsoleFilter) would leave Query null; None sets it to an empty string so it is a
    /// non-null, inactive filter.
    /// </summary>
    public static readonly ConsoleFilter None = default(ConsoleFilter) with { Query = string.Empty };

    public IReadOnlySet<ConsoleSeverity>? Severities { get; init; }
    public IReadOnlySet<ConsoleSource>? Sources { get; init; }
    public long? SessionId { get; init; }
    public string Query { get; init; }

    public bool HasSeverityFilter => Severities is { Count: > 0 };
    public bool HasSourceFilter => Sources is { Count: > 0 };
    public bool HasQuery => !String.IsNullOrWhiteSpace(Query);
    public bool IsActive => HasSeverityFilter || HasSourceFilter || HasSessionFilter || HasQuery;
    /// <summary>
    /// Adds one per active kind of filter, so a filter with three severities and a query counts 2,
    /// not 4.
    /// </summary>
    public int ActiveFilterCount =>
        (HasSeverityFilter ? 1 : 0) + (HasSourceFilter ? 1 : 0) +
        (HasSessionFilter ? 1 : 0) + (HasQuery ? 1 : 0);
}

internal sealed record ConsoleProjection
{
    public static readonly ConsoleProjection Empty = new();

    public IReadOnlyList<ConsoleEntry> Entries { get; init; } = [];
    public int TotalCount { get; init; }
    /// <summary>
    /// Counts only Message entries, so retention notices kept in Entries do not inflate the shown
    /// count; TotalCount comes from the snapshot's message count.
    /// </summary>
    public int ShownCount => Entries.Count(e => e.Kind == ConsoleEntryKind.Message);
    public bool IsFiltered { get; init; }
    /// <summary>
    /// With a filter active the text reads like "3 of 10 entries"; otherwise it gives the shown
    /// count alone, with singular wording for exactly one.
    /// </summary>
    public string ResultText => IsFiltered
        ? string.Create(CultureInfo.InvariantCulture, $"{ShownCount} of {TotalCount} entries")
        : ShownCount is 1 ? "1 entry" : string.Create(CultureInfo.InvariantCulture, $"{ShownCount} entries");
    public string AccessibleResultText => string.Create(CultureInfo.InvariantCulture, $"{ResultText} shown. Filtering hides entries; it does not remove them.");
}

internal static class ConsoleViewProjection
{
    public static ConsoleProjection Project(ConsoleSnapshot snapshot, ConsoleFilter filter)
    {
        // The query is normalised once here rather than for every entry.
        string query = ConsoleEntry.NormalizeQuery(filter.Query);
        List<ConsoleEntry> visible = new(snapshot.Entries.Count);

        foreach (ConsoleEntry entry in snapshot.Entries)
        {
            // Retention notices bypass every filter and keep their place among the surviving
            // entries.
            if (entry.Kind == ConsoleEntryKind.RetentionNotice)
            {
                visible.Add(entry);
                continue;
            }
            // Each selection filters only when present; an empty severity or source set behaves
            // like no filter, matching HasSeverityFilter and HasSourceFilter.
            if (filter.SessionId is { } sessionId && entry.SessionId != sessionId) continue;
            if (filter.Severities is { Count: > 0 } severities && !severities.Contains(entry.Severity)) continue;
            if (filter.Sources is { Count: > 0 } sources && !sources.Contains(entry.Source)) continue;
            if (!entry.Matches(query)) continue;

            visible.Add(entry);
        }

        // A lone retention notice with no matching messages is removed, so the list is empty and
        // the view can show its empty-state text instead.
        if (visible.Count is 1 && visible[0].Kind == ConsoleEntryKind.RetentionNotice)
            visible.Clear();

        return new ConsoleProjection
        {
            Entries = visible,
            TotalCount = snapshot.MessageCount,
            IsFiltered = filter.IsActive
        };
    }

    /// <summary>
    /// Severities are left untouched; only the session and sources are checked. Example: sources
    /// {A, B} with only A available become {A}, and if none are available the source filter becomes
    /// null rather than an empty set.
    /// </summary>
    public static ConsoleFilter DropUnavailableSelections(ConsoleSnapshot snapshot, ConsoleFilter filter)
    {
        ConsoleFilter result = filter;
        if (filter.SessionId is { } sessionId && snapshot.FindSession(sessionId) is null)
            result = result with { SessionId = null };
        if (filter.Sources is { Count: > 0 } sources)
        {
            HashSet<ConsoleSource> available = snapshot.AvailableSources.ToHashSet();
            HashSet<ConsoleSource> retained = sources.Where(available.Contains).ToHashSet();
            if (retained.Count != sources.Count)
                result = result with { Sources = retained.Count > 0 ? retained : null };
        }
        return result;
    }

    /// <summary>
    /// Gives the generic description when the snapshot has no messages or no filter is active, and
    /// the no-match text only when messages exist but an active filter hides them all.
    /// </summary>
    public static string DescribeEmpty(ConsoleFilter filter, ConsoleSnapshot snapshot)
    {
        if (snapshot.MessageCount == 0)
            return "Application, analysis, project and file activity appears here.";
        return filter.IsActive
            ? "No entries match the current search and filters. Stored entries are unchanged."
            : "Application, analysis, project and file activity appears here.";
    }
}
