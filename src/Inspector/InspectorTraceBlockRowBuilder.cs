namespace TalnoLor.Inspector;

/// <summary>
/// The block view of a trace: the nodes in forest order, gathered into one block per module they
/// stand in, with a connector row wherever the signal crosses into a child or up to a parent.
/// </summary>
internal static class InspectorTraceBlockRowBuilder
{
    public static List<InspectorListRow> Build(InspectorTraceHierarchy hierarchy)
    {
        var rows = new List<InspectorListRow>();
        // An absent projection gives an empty list.
        if (!hierarchy.IsPresent) return rows;
        // A reason replaces the whole view: no nodes, limit note or notes follow it.
        if (hierarchy.UnavailableReason is { Length: > 0 } reason)
        {
            rows.Add(new InspectorNoteRow(reason));
            return rows;
        }

        string? module = hierarchy.Origin?.Scope.ModuleName;
        if (module is not null) rows.Add(new InspectorTraceGroupRow("module " + module));

        foreach (InspectorTraceNode node in hierarchy.Descendants())
        {
            string nodeModule = node.Scope.ModuleName;
            // A node with no module name stays in the current block. A new block opens only when
            // the module name changes.
            if (nodeModule.Length > 0 && !string.Equals(nodeModule, module, StringComparison.Ordinal))
            {
                // No connector comes before the first block when the origin had no module.
                if (module is not null)
                    rows.Add(new InspectorTraceTransitionRow(node.Move, TransitionText(node.Move, nodeModule)));
                rows.Add(new InspectorTraceGroupRow("module " + nodeModule));
                module = nodeModule;
            }

            rows.Add(new InspectorTraceNodeRow(node, InspectorTraceNodeText.Text(node), InspectorTraceNodeText.Detail(node)));
        }

        if (hierarchy.LimitNote is { Length: > 0 } limit) rows.Add(new InspectorNoteRow(limit));
        foreach (string note in hierarchy.Notes) rows.Add(new InspectorNoteRow(note));
        return rows;
    }

    /// <summary>
    /// Moves other than these three read "in" plus the module name.
    /// </summary>
    private static string TransitionText(InspectorTraceMove move, string module) => move switch
    {
        InspectorTraceMove.IntoChild => "into " + module,
        InspectorTraceMove.IntoParent => "up to " + module,
        InspectorTraceMove.DesignBoundary => "across the design boundary to " + module,
        _ => "in " + module,
    };
}
