/*
 * Turns an include summary into flat tree rows: each non-empty section gets a heading at depth 0
 * and, unless its key is in the collapsed set, child rows at depth 1, with chain edges at depth 2.
 * Every key starts with the include| prefix followed by the section name and indexes, so a heading
 * or chain stays folded across rebuilds while its key remains in the set. An absent summary gives
 * no rows, and one with an unavailable reason gives only that note.
 */
using System.Globalization;
using System.IO;

namespace TalnoLor.Inspector;

/// <summary>
/// The include relationships of a file as a tree: who includes it, the chains down to it, what it
/// includes and its unresolved includes; each row opens the `include line it stands for.
/// </summary>
internal static class InspectorIncludeRowBuilder
{
    internal const string KeyPrefix = "include|";

    public static List<InspectorListRow> Build(InspectorIncludeSummary includes, IReadOnlySet<string> collapsedKeys)
    {
        var rows = new List<InspectorListRow>();
        if (!includes.IsPresent) return rows;
        if (includes.UnavailableReason is { Length: > 0 } reason)
        {
            rows.Add(new InspectorNoteRow(reason));
            return rows;
        }

        Section(rows, collapsedKeys, "includers", "Included by", includes.Includers.Count, () =>
            includes.Includers.Select((e, i) => Row("includers|" + i, 1, InspectorTraceTreeRole.File,
                FileName(e.IncluderPath), LineText(e.Line), Link(e.IncluderPath, e.Line, includes.FilePath))));

        // When the chain search was cut short, ChainCount is only a lower bound, so the heading
        // counts the chains actually held; otherwise it shows the full count even when fewer
        // chains are listed.
        int chainCount = includes.ChainSearchTruncated ? includes.Chains.Count : includes.ChainCount;
        // No children are passed here because each chain is itself a foldable row with edge rows
        // under it, added below only when the heading is expanded.
        if (Section(rows, collapsedKeys, "chains", "Include chains", chainCount, () => []))
        {
            for (int c = 0; c < includes.Chains.Count; c++)
            {
                RtlIncludeChain chain = includes.Chains[c];
                string key = KeyPrefix + "chains|" + c.ToString(CultureInfo.InvariantCulture);
                // Each chain has its own key, so it folds on its own; a collapsed chain keeps its
                // summary row but skips its edge rows.
                bool expanded = !collapsedKeys.Contains(key);
                rows.Add(new InspectorTraceTreeRow(key, 1, InspectorTraceTreeRole.File,
                    string.Join(" > ", chain.Files.Select(FileName)), "", null, chain.Edges.Count > 0, expanded));
                if (!expanded) continue;
                for (int e = 0; e < chain.Edges.Count; e++)
                {
                    RtlIncludeEdge edge = chain.Edges[e];
                    rows.Add(Row("chains|" + c.ToString(CultureInfo.InvariantCulture) + "|" + e.ToString(CultureInfo.InvariantCulture), 2,
                        InspectorTraceTreeRole.File, FileName(edge.IncluderPath) + " includes " + FileName(edge.IncludedPath),
                        LineText(edge.Line), Link(edge.IncluderPath, edge.Line, includes.FilePath)));
                }
            }

            // With a ChainCount of 12 and 10 chains held, the note reads "2 more chains are not
            // listed."
            if (includes.ChainCount > includes.Chains.Count)
                rows.Add(new InspectorNoteRow(string.Create(CultureInfo.InvariantCulture,
                    $"{includes.ChainCount - includes.Chains.Count} more chains are not listed.")));
        }

        Section(rows, collapsedKeys, "includes", "Includes", includes.Includes.Count, () =>
            includes.Includes.Select((e, i) => Row("includes|" + i, 1, InspectorTraceTreeRole.File,
                FileName(e.IncludedPath), LineText(e.Line), Link(includes.FilePath, e.Line, includes.FilePath))));

        Section(rows, collapsedKeys, "unresolved", "Unresolved includes", includes.Unresolved.Count, () =>
            includes.Unresolved.Select((u, i) => Row("unresolved|" + i, 1, InspectorTraceTreeRole.Notice,
                u.RequestedPath ?? "", u.Reason is { Length: > 0 } why ? LineText(u.Line) + " - " + why : LineText(u.Line),
                Link(u.IncluderPath, u.Line, includes.FilePath))));

        return rows;
    }

    /// <summary>Adds a section heading and, when expanded, its rows; true when the section is shown expanded.</summary>
    private static bool Section(List<InspectorListRow> rows, IReadOnlySet<string> collapsedKeys, string name, string title,
        int count, Func<IEnumerable<InspectorTraceTreeRow>> children)
    {
        // Empty sections get no heading at all and report not expanded, so the chains loop adds
        // nothing when there are zero chains.
        if (count == 0) return false;
        string key = KeyPrefix + name;
        bool expanded = !collapsedKeys.Contains(key);
        rows.Add(new InspectorTraceTreeRow(key, 0, InspectorTraceTreeRole.Origin,
            string.Create(CultureInfo.InvariantCulture, $"{title} ({count})"), "", null, HasChildren: true, expanded));
        // children is invoked only when the section is expanded, so the rows of a collapsed
        // section are never built.
        if (expanded) rows.AddRange(children());
        return expanded;
    }

    private static InspectorTraceTreeRow Row(string key, int depth, InspectorTraceTreeRole role, string text, string detail, InspectorSourceLink? link)
        => new(KeyPrefix + key, depth, role, text, detail, link, HasChildren: false, IsExpanded: true);

    /// <summary>
    /// Column 0 is passed because an edge carries only a line; a row with no path or with a line
    /// below 1 gets no link.
    /// </summary>
    private static InspectorSourceLink? Link(string filePath, int line, string inspectedFile)
        => filePath.Length > 0 && line > 0
            ? new InspectorSourceLink(filePath, line, 0, !RtlProjectFilePolicy.AreSameFile(filePath, inspectedFile))
            : null;

    private static string LineText(int line) => string.Create(CultureInfo.InvariantCulture, $"line {line}");

    private static string FileName(string path)
    {
        // Falls back to the full path when it has no file-name part, such as a path ending in a
        // separator, or when the path is rejected as invalid.
        try { return Path.GetFileName(path) is { Length: > 0 } name ? name : path; }
        catch (ArgumentException) { return path; }
    }
}
