/*
 * Flattens a trace forest into list rows: an origin row at depth 0, then each root and its
 * descendants depth first. Each row carries its depth, role, texts and fold state. Folds come from
 * the caller's collapsed-key set, read on each build, so a fold takes effect when the rows are
 * rebuilt. Limit and hierarchy notes follow the tree.
 */
namespace TalnoLor.Inspector;

/// <summary>
/// The list view of a trace: the origin, then its writers above and readers below as an indented
/// tree in forest order; the children of a folded row are left out.
/// </summary>
internal static class InspectorTraceTreeRowBuilder
{
    public static List<InspectorListRow> Build(InspectorTraceHierarchy hierarchy, IReadOnlySet<string> collapsedKeys)
    {
        var rows = new List<InspectorListRow>();
        if (!hierarchy.IsPresent) return rows;
        // An unavailable trace becomes a single note row, with no origin or nodes.
        if (hierarchy.UnavailableReason is { Length: > 0 } reason)
        {
            rows.Add(new InspectorNoteRow(reason));
            return rows;
        }

        if (hierarchy.Origin is { } origin)
        {
            // The origin row is built from the symbol key rather than a node key, and it is never
            // foldable: no children, always expanded.
            rows.Add(new InspectorTraceTreeRow("origin|" + origin.SymbolKey, 0, InspectorTraceTreeRole.Origin,
                origin.Name, origin.Scope.ModuleName, origin.Link, HasChildren: false, IsExpanded: true));
        }

        foreach (InspectorTraceNode root in hierarchy.Roots)
            Add(rows, root, 1, collapsedKeys);

        if (hierarchy.LimitNote is { Length: > 0 } limit) rows.Add(new InspectorNoteRow(limit));
        foreach (string note in hierarchy.Notes) rows.Add(new InspectorNoteRow(note));
        return rows;
    }

    private static void Add(List<InspectorListRow> rows, InspectorTraceNode node, int depth, IReadOnlySet<string> collapsedKeys)
    {
        bool hasChildren = node.Children.Count > 0;
        // A key absent from the set counts as expanded, so an empty set shows the whole tree.
        bool expanded = !collapsedKeys.Contains(node.Key);
        rows.Add(new InspectorTraceTreeRow(node.Key, depth, RoleOf(node), InspectorTraceNodeText.Text(node),
            InspectorTraceNodeText.Detail(node), node.Link, hasChildren, expanded));
        // A folded row is still listed and only its descendants are skipped. hasChildren reflects
        // the real children even when folded, so the row can still offer unfolding.
        if (!hasChildren || !expanded) return;
        foreach (InspectorTraceNode child in node.Children)
            Add(rows, child, depth + 1, collapsedKeys);
    }

    /// <summary>
    /// Both instance crossings map to the Instance role. Any kind not listed falls back to Signal.
    /// </summary>
    private static InspectorTraceTreeRole RoleOf(InspectorTraceNode node) => node.Kind switch
    {
        InspectorTraceNodeKind.Writer => InspectorTraceTreeRole.Driver,
        InspectorTraceNodeKind.Read => InspectorTraceTreeRole.Read,
        InspectorTraceNodeKind.Port => InspectorTraceTreeRole.Port,
        InspectorTraceNodeKind.EnterInstance or InspectorTraceNodeKind.LeaveInstance => InspectorTraceTreeRole.Instance,
        InspectorTraceNodeKind.Pin => InspectorTraceTreeRole.Pin,
        InspectorTraceNodeKind.Notice => InspectorTraceTreeRole.Notice,
        _ => InspectorTraceTreeRole.Signal,
    };
}
