/*
 * Turns an immutable per-refresh snapshot of diagnostics plus the panel state into the rows and
 * counts the Problems panel shows. Project narrows the active and ignored lists by the search
 * query and counts severities over the narrowed active list. It then picks the current tab's
 * items, sorts them by source position, groups them according to the tab, and flattens the groups
 * into header and item rows, leaving out the items of collapsed groups. ProblemsWorkspaceSnapshot
 * is built once per refresh from engine diagnostics and suppression state: it splits items into
 * active and ignored, tallies active severities and indexes items by identity, and Project only
 * reads from it.
 */
using TalnoLor.HdlEngine.Diagnostics;

namespace TalnoLor.Diagnostics;

internal static class ProblemsViewProjection
{
    /// <summary>
    /// The result mixes two bases. AllCount, the severity counts and IgnoredCount reflect the
    /// search, while UnfilteredTabCount uses the snapshot's pre-search totals. For example, a
    /// search that hides 3 of 10 errors on the Errors tab yields ErrorCount 7 and
    /// UnfilteredTabCount 10. rowCache is only passed on to the paged row builder.
    /// </summary>
    public static ProblemsProjectionResult Project(
        ProblemsWorkspaceSnapshot snapshot,
        ProblemsPanelState state,
        ProblemsRowCache? rowCache = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(state);

        // Normalized once and handed to both Narrow calls, so the active and ignored lists are
        // matched against the same form of the query.
        string query = ProblemsDiagnosticItem.NormalizeQuery(state.SearchQuery);

        List<ProblemsDiagnosticItem> active = Narrow(snapshot.ActiveItems, query);
        List<ProblemsDiagnosticItem> ignored = Narrow(snapshot.IgnoredItems, query);

        // Counts come from the searched active list, so tab badges follow the search, and ignored
        // items never add to them.
        int errorCount = active.Count(i => i.Severity == HdlDiagnosticSeverity.Error);
        int warningCount = active.Count(i => i.Severity == HdlDiagnosticSeverity.Warning);
        int infoCount = active.Count(i => i.Severity == HdlDiagnosticSeverity.Info);

        IReadOnlyList<ProblemsDiagnosticItem> tabItems;
        int unfilteredTabCount;

        // The default branch serves the All tab and any other tab value: every narrowed active
        // item, with the snapshot's full active count as the unfiltered total.
        switch (state.ActiveTab)
        {
            case ProblemsTab.Errors:
                tabItems = active.Where(i => i.Severity == HdlDiagnosticSeverity.Error).ToList();
                unfilteredTabCount = snapshot.ActiveErrorCount;
                break;
            case ProblemsTab.Warnings:
                tabItems = active.Where(i => i.Severity == HdlDiagnosticSeverity.Warning).ToList();
                unfilteredTabCount = snapshot.ActiveWarningCount;
                break;
            case ProblemsTab.Info:
                tabItems = active.Where(i => i.Severity == HdlDiagnosticSeverity.Info).ToList();
                unfilteredTabCount = snapshot.ActiveInfoCount;
                break;
            case ProblemsTab.Ignored:
                tabItems = ignored;
                unfilteredTabCount = snapshot.IgnoredItems.Count;
                break;
            default:
                tabItems = active;
                unfilteredTabCount = snapshot.ActiveItems.Count;
                break;
        }

        // Sort once; group iteration preserves this order.
        List<ProblemsDiagnosticItem> sorted = Sort(tabItems, ProblemsSortMode.SourcePosition);

        // Project itself only ever asks for None or Severity; the File, Module and RuleId modes of
        // BuildGroups are reached only when it is called directly.
        ProblemsGroupMode effectiveMode = EffectiveGroupMode(state);
        IReadOnlyList<Group> groups = BuildGroups(sorted, effectiveMode);

        (IReadOnlyList<ProblemsRow> rows, IReadOnlyList<string> groupKeys) = Flatten(groups, state, rowCache);

        // VisibleItems holds every sorted tab item, including those inside collapsed groups,
        // whereas Rows omits them.
        return new ProblemsProjectionResult
        {
            Rows = rows,
            VisibleItems = sorted,
            AllCount = active.Count,
            ErrorCount = errorCount,
            WarningCount = warningCount,
            InfoCount = infoCount,
            IgnoredCount = ignored.Count,
            UnfilteredTabCount = unfilteredTabCount,
            GroupKeys = groupKeys
        };
    }

    /// <summary>
    /// Severity tabs render through the same tree as All; grouping is suppressed
    /// there so Errors/Warnings/Info keep their simple filtered-list user model.
    /// </summary>
    internal static ProblemsGroupMode EffectiveGroupMode(ProblemsPanelState state)
        => state.ActiveTab is ProblemsTab.Errors or ProblemsTab.Warnings or ProblemsTab.Info
            ? ProblemsGroupMode.None
            : ProblemsGroupMode.Severity;

    /// <summary>
    /// Keeps source order; the capacity is the source count because that is the most the result can
    /// hold. Which items match is decided entirely by MatchesSearch.
    /// </summary>
    private static List<ProblemsDiagnosticItem> Narrow(
        IReadOnlyList<ProblemsDiagnosticItem> source,
        string loweredQuery)
    {
        var result = new List<ProblemsDiagnosticItem>(source.Count);

        foreach (ProblemsDiagnosticItem item in source)
            if (item.MatchesSearch(loweredQuery))
                result.Add(item);

        return result;
    }

    /// <summary>
    /// Copies into a new list so the caller's list, possibly one held by the snapshot, is not
    /// reordered. List.Sort is not stable, so items the comparer ranks equal may come out in either
    /// order.
    /// </summary>
    internal static List<ProblemsDiagnosticItem> Sort(
        IReadOnlyList<ProblemsDiagnosticItem> items,
        ProblemsSortMode mode)
    {
        var list = new List<ProblemsDiagnosticItem>(items);
        list.Sort(ProblemsSortComparers.For(mode));

        return list;
    }

    /// <summary>
    /// Key names the group for expansion state and GroupKeys. An empty Header marks the single
    /// headerless group, which Flatten treats as always expanded and gives no header row.
    /// </summary>
    internal sealed class Group
    {
        public Group(string key, string header, List<ProblemsDiagnosticItem> items)
        {
            Key = key;
            Header = header;
            Items = items;
        }

        public string Key { get; }
        public string Header { get; }
        public List<ProblemsDiagnosticItem> Items { get; }
    }

    /// <summary>
    /// An empty list yields no groups at all, so Flatten emits no rows, not even a header. None or
    /// any unlisted mode falls through to one group holding the whole list.
    /// </summary>
    internal static IReadOnlyList<Group> BuildGroups(
        List<ProblemsDiagnosticItem> sorted,
        ProblemsGroupMode mode)
    {
        if (sorted.Count == 0)
            return Array.Empty<Group>();

        return mode switch
        {
            ProblemsGroupMode.File => GroupByFile(sorted),
            ProblemsGroupMode.Module => GroupByModule(sorted),
            ProblemsGroupMode.Severity => GroupBySeverity(sorted),
            ProblemsGroupMode.RuleId => GroupByRule(sorted),

            // No grouping: one headerless group carrying every row.
            _ => new[] { new Group(string.Empty, string.Empty, sorted) }
        };
    }

    /// <summary>
    /// Buckets by FileGroupKey in first-appearance order, then labels each bucket from its first
    /// item. An empty file name becomes "Project". A name shared by more than one bucket, compared
    /// ignoring case, gets its parent folder appended, or the display path if there is no parent.
    /// Any other name is shown bare. Example: buckets for a/top.vhd and b/Top.vhd both count toward
    /// "top.vhd", giving "top.vhd (a)" and "Top.vhd (b)".
    /// </summary>
    private static IReadOnlyList<Group> GroupByFile(List<ProblemsDiagnosticItem> sorted)
    {
        var buckets = OrderedBuckets(sorted, i => i.FileGroupKey);

        // Disambiguate only when names actually collide (two files named the
        // same). Precomputed so this stays linear in file count rather than the
        // quadratic per-bucket scan it replaces: grouping 10s of thousands of
        // diagnostics across thousands of files is otherwise O(files²).
        var nameCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach ((string _, List<ProblemsDiagnosticItem> items) in buckets)
        {
            string name = items[0].FileName;

            // Empty names are left out of the tally so they can never count as a collision; they
            // take the "Project" label instead.
            if (name.Length > 0)
                nameCounts[name] = nameCounts.TryGetValue(name, out int c) ? c + 1 : 1;
        }

        var groups = new List<Group>(buckets.Count);

        foreach ((string key, List<ProblemsDiagnosticItem> items) in buckets)
        {
            ProblemsDiagnosticItem first = items[0];
            string label;

            if (first.FileName.Length == 0)
            {
                label = "Project";
            }
            else if (nameCounts.TryGetValue(first.FileName, out int cnt) && cnt > 1)
            {
                string? parent = SafeParentName(first.FilePath);
                label = string.IsNullOrEmpty(parent)
                    ? first.DisplayPath
                    : first.FileName + " (" + parent + ")";
            }
            else
            {
                label = first.FileName;
            }

            groups.Add(new Group(key, Header(label, items.Count), items));
        }

        return groups;
    }

    /// <summary>
    /// Buckets by ModuleGroupKey, then orders the groups by key rather than by source position. The
    /// bucket whose first item has no module name is held back and appended after the sort.
    /// </summary>
    private static IReadOnlyList<Group> GroupByModule(List<ProblemsDiagnosticItem> sorted)
    {
        List<(string Key, List<ProblemsDiagnosticItem> Items)> buckets =
            OrderedBuckets(sorted, i => i.ModuleGroupKey);

        var groups = new List<Group>(buckets.Count);
        Group? noDesignUnit = null;

        foreach ((string key, List<ProblemsDiagnosticItem> items) in buckets)
        {
            var group = new Group(key, Header(items[0].ModuleGroupLabel, items.Count), items);

            if (items[0].ModuleName is null)
                noDesignUnit = group; // Pinned last.
            else
                groups.Add(group);
        }

        // The comparison is by UTF-16 code unit, so a key starting with 'Z' sorts before one
        // starting with 'a'.
        groups.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));

        if (noDesignUnit is not null)
            groups.Add(noDesignUnit);

        return groups;
    }

    /// <summary>
    /// Produces at most three groups in the fixed order Errors, Warnings, Info, each found by a
    /// separate pass over the list.
    /// </summary>
    private static IReadOnlyList<Group> GroupBySeverity(List<ProblemsDiagnosticItem> sorted)
    {
        var groups = new List<Group>(3);

        AddSeverityGroup(groups, sorted, HdlDiagnosticSeverity.Error, "Errors");
        AddSeverityGroup(groups, sorted, HdlDiagnosticSeverity.Warning, "Warnings");
        AddSeverityGroup(groups, sorted, HdlDiagnosticSeverity.Info, "Info");

        return groups;
    }

    private static void AddSeverityGroup(
        List<Group> groups,
        List<ProblemsDiagnosticItem> sorted,
        HdlDiagnosticSeverity severity,
        string label)
    {
        // Filtering the already sorted list keeps each group in source-position order.
        List<ProblemsDiagnosticItem> items = sorted.Where(i => i.Severity == severity).ToList();

        if (items.Count == 0)
            return;

        // The key is the enum name, for example "Error", and that is what expansion state is
        // looked up by; an empty severity adds no group.
        groups.Add(new Group(severity.ToString(), Header(label, items.Count), items));
    }

    /// <summary>
    /// Buckets by RuleGroupKey. Buckets whose first item has a non-empty RuleId become "Rule X (n)"
    /// groups sorted ordinally by key; a bucket without one is labelled "Unmapped" and placed after
    /// them.
    /// </summary>
    private static IReadOnlyList<Group> GroupByRule(List<ProblemsDiagnosticItem> sorted)
    {
        var buckets = OrderedBuckets(sorted, i => i.RuleGroupKey);

        var groups = new List<Group>(buckets.Count);
        Group? unmapped = null;

        foreach ((string key, List<ProblemsDiagnosticItem> items) in buckets)
        {
            string? rule = items[0].RuleId;

            if (rule is { Length: > 0 })
                groups.Add(new Group(key, Header("Rule " + rule, items.Count), items));
            else
                unmapped = new Group(key, Header("Unmapped", items.Count), items);
        }

        groups.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));

        if (unmapped is not null)
            groups.Add(unmapped);

        return groups;
    }


    /// <summary>
    /// Bucket preserving first-encounter order. <paramref name="sorted"/> is
    /// already in final order, so within-bucket order stays sorted.
    /// </summary>
    private static List<(string Key, List<ProblemsDiagnosticItem> Items)> OrderedBuckets(
        List<ProblemsDiagnosticItem> sorted,
        Func<ProblemsDiagnosticItem, string> keySelector)
    {
        // The map stores each key's index into the bucket list, giving constant-time lookup while
        // the list keeps encounter order. Example: keys A, B, A give [A with 2 items, B with 1].
        var buckets = new List<(string, List<ProblemsDiagnosticItem>)>();
        var map = new Dictionary<string, int>(StringComparer.Ordinal);

        foreach (ProblemsDiagnosticItem item in sorted)
        {
            string key = keySelector(item);

            if (map.TryGetValue(key, out int index))
                buckets[index].Item2.Add(item);
            else
            {
                map[key] = buckets.Count;
                buckets.Add((key, new List<ProblemsDiagnosticItem> { item }));
            }
        }

        return buckets;
    }

    /// <summary>
    /// Example: "Errors (12)"; the count is formatted with the current culture.
    /// </summary>
    private static string Header(string label, int count)
        => string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0} ({1})", label, count);

    /// <summary>
    /// Parent-directory lookup only runs for buckets that collide on file name,
    /// (typically a handful), never per row. Never throws: a pathless or odd
    /// file (including null-origin ProjectWide items) must degrade to no
    /// disambiguation, never break grouping.
    /// </summary>
    private static string? SafeParentName(string filePath)
    {
        // For "src/a/top.vhd", GetDirectoryName gives "src/a" and GetFileName gives "a". A path
        // with no directory part makes GetDirectoryName return null, GetFileName passes that null
        // through, and the caller falls back to DisplayPath.
        try
        {
            return Path.GetFileName(Path.GetDirectoryName(filePath));
        }
        catch (ArgumentException)
        {
            return null;
        }
        catch (PathTooLongException)
        {
            return null;
        }
    }

    /// <summary>
    /// Each group with a header adds its key to groupKeys whether or not it is expanded, then adds
    /// a header row carrying its expansion state. Collapsed groups contribute only that header. The
    /// headerless group keeps expanded true and emits its items directly. Each item row is flagged
    /// with whether its identity is in ExpandedRelatedIdentities.
    /// </summary>
    private static (IReadOnlyList<ProblemsRow> Rows, IReadOnlyList<string> GroupKeys) Flatten(
        IReadOnlyList<Group> groups,
        ProblemsPanelState state,
        ProblemsRowCache? cache)
    {
        var pagedRows = new ProblemsPagedRows(cache);

        var groupKeys = new List<string>(groups.Count);

        foreach (Group group in groups)
        {
            bool grouped = group.Header.Length > 0;
            bool expanded = true;

            if (grouped)
            {
                groupKeys.Add(group.Key);
                expanded = state.IsGroupExpanded(group.Key);
                pagedRows.AddHeader(new ProblemsGroupRow(group.Key, group.Header, group.Items.Count)
                {
                    IsExpanded = expanded
                });
            }

            if (!expanded)
                continue;

            foreach (ProblemsDiagnosticItem item in group.Items)
                pagedRows.AddItem(item, state.ExpandedRelatedIdentities.Contains(item.Identity));
        }

        return (pagedRows, groupKeys);
    }
}

/// <summary>
/// Immutable per-refresh data. Projection (filter/sort/group) derives a
/// lightweight projection from it; this object itself is never mutated.
/// </summary>
internal sealed class ProblemsWorkspaceSnapshot
{
    public ProblemsSessionInfo Session { get; }
    /// <summary>
    /// Holds every item in input order, both active and ignored; ActiveItems and IgnoredItems
    /// partition it.
    /// </summary>
    public IReadOnlyList<ProblemsDiagnosticItem> AllItems { get; }
    public IReadOnlyList<ProblemsDiagnosticItem> ActiveItems { get; }
    public IReadOnlyList<ProblemsDiagnosticItem> IgnoredItems { get; }

    /// <summary>O(1) identity lookup. Ordinal: identities are case-sensitive.</summary>
    public IReadOnlyDictionary<string, ProblemsDiagnosticItem> ByIdentity { get; }

    /// <summary>
    /// Computed in the constructor over active items only; ignored items and any severity other
    /// than these three are not counted.
    /// </summary>
    public int ActiveErrorCount { get; }
    public int ActiveWarningCount { get; }
    public int ActiveInfoCount { get; }

    public bool IsEmpty => AllItems.Count == 0;

    /// <summary>
    /// A single pass splits items into active and ignored, tallies active severities and indexes
    /// every item, ignored ones included, by identity. When identities repeat, the first item keeps
    /// the dictionary slot.
    /// </summary>
    private ProblemsWorkspaceSnapshot(
        ProblemsSessionInfo session,
        IReadOnlyList<ProblemsDiagnosticItem> allItems)
    {
        Session = session;
        AllItems = allItems;

        var active = new List<ProblemsDiagnosticItem>(allItems.Count);
        var ignored = new List<ProblemsDiagnosticItem>();
        var map = new Dictionary<string, ProblemsDiagnosticItem>(allItems.Count, StringComparer.Ordinal);

        foreach (ProblemsDiagnosticItem item in allItems)
        {
            if (item.IsIgnored)
                ignored.Add(item);
            else
            {
                active.Add(item);

                switch (item.Severity)
                {
                    case HdlDiagnosticSeverity.Error: ActiveErrorCount++; break;
                    case HdlDiagnosticSeverity.Warning: ActiveWarningCount++; break;
                    case HdlDiagnosticSeverity.Info: ActiveInfoCount++; break;
                }
            }

            // De-dup: a repeat is ignored rather than thrown on.
            map.TryAdd(item.Identity, item);
        }

        ActiveItems = active;
        IgnoredItems = ignored;
        ByIdentity = map;
    }

    /// <summary>
    /// A null or empty diagnostics list still returns a snapshot carrying the given session. With
    /// no suppression index nothing is ignored and no suppression text is attached. An item is
    /// marked stale when the whole session is stale or its own file is.
    /// </summary>
    public static ProblemsWorkspaceSnapshot Build(
        IReadOnlyList<HdlSyntaxError> diagnostics,
        DiagnosticSuppressionIndex? suppression,
        ProblemsSessionInfo session)
    {
        if (diagnostics is null || diagnostics.Count == 0)
            return new ProblemsWorkspaceSnapshot(session, Array.Empty<ProblemsDiagnosticItem>());

        string? activeCanonical = string.IsNullOrEmpty(session.ActiveFilePath)
            ? null
            : RtlDiagnosticIdentity.CanonicalPath(session.ActiveFilePath);

        var items = new List<ProblemsDiagnosticItem>(diagnostics.Count);

        foreach (HdlSyntaxError d in diagnostics)
        {
            bool ignored = suppression?.IsIgnored(d) ?? false;

            items.Add(new ProblemsDiagnosticItem(
                d,
                ResolveScope(d, session, activeCanonical),
                session.SessionId,
                session.IsStale || session.IsStaleFile(d.FilePath),
                ignored,
                ignored ? DescribeSuppression(d, suppression) : null,
                session.ProjectRoot));
        }

        return new ProblemsWorkspaceSnapshot(session, items);
    }

    /// <summary>
    /// Sessions other than ActiveProject put every item in ActiveFile scope. Otherwise,
    /// project-analyzer diagnostics are ProjectWide and the rest ProjectFile.
    /// </summary>
    private static ProblemsDiagnosticScope ResolveScope(
        HdlSyntaxError d,
        ProblemsSessionInfo session,
        string? activeCanonical)
    {
        if (session.Kind != DiagnosticSessionKind.ActiveProject)
            return ProblemsDiagnosticScope.ActiveFile;

        if (ProblemsDiagnosticItem.IsProjectAnalyzerDiagnostic(d))
            return ProblemsDiagnosticScope.ProjectWide;

        return ProblemsDiagnosticScope.ProjectFile;
    }

    private static string? DescribeSuppression(
        HdlSyntaxError d,
        DiagnosticSuppressionIndex? index)
    {
        if (index is null)
            return null;

        return index.DescribeSuppression(d);
    }

    /// <summary>
    /// A single shared empty instance tied to ProblemsSessionInfo.None.
    /// </summary>
    public static ProblemsWorkspaceSnapshot Empty { get; } =
        new(ProblemsSessionInfo.None, Array.Empty<ProblemsDiagnosticItem>());

    /// <summary>
    /// Items to project as editor markers for one file: every ACTIVE diagnostic
    /// located in that exact file (case-sensitive ordinal, matching the document
    /// keys used elsewhere). A null or empty path yields no items. Deciding which
    /// files it is safe to mark at all (document state, project scope) is the
    /// caller's job.
    /// </summary>
    public IReadOnlyList<ProblemsDiagnosticItem> MarkerItemsForFile(string? canonicalFilePath)
    {
        if (string.IsNullOrEmpty(canonicalFilePath))
            return Array.Empty<ProblemsDiagnosticItem>();

        return ActiveItems
            .Where(i => string.Equals(i.CanonicalPath, canonicalFilePath, StringComparison.Ordinal))
            .ToList();
    }
}
