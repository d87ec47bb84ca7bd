/*
 * Walks the trace forest depth first, one line per node with its text, detail and source link. It
 * uses InspectorTraceNodeText, so the clipboard wording matches the views. Nothing is folded here:
 * every child is written.
 */
using System.Text;

namespace TalnoLor.Inspector;

/// <summary>A signal trace as plain text for the clipboard: the origin, then the traced nodes indented by depth.</summary>
internal static class InspectorTraceFormatter
{
    public static string Build(InspectorSnapshot snapshot, InspectorTraceHierarchy hierarchy)
    {
        var sb = new StringBuilder(512);
        sb.Append("Trace of ").Append(snapshot.Title).Append('\n');
        // When the trace is unavailable, only the heading and the reason are written, with no
        // origin, nodes or notes.
        if (hierarchy.UnavailableReason is { Length: > 0 } reason)
            return sb.Append(reason).Append('\n').ToString();

        if (hierarchy.Origin is { } origin)
        {
            sb.Append(origin.Name);
            if (origin.Scope.ModuleName.Length > 0) sb.Append(" - module ").Append(origin.Scope.ModuleName);
            // A link is appended only when it is navigable. Otherwise the line ends at the module.
            if (origin.Link is { IsNavigable: true } link) sb.Append(" - ").Append(link.CopyText);
            sb.Append('\n');
        }

        // Roots start at depth 1, so they sit two spaces under the unindented origin line.
        foreach (InspectorTraceNode root in hierarchy.Roots)
            Append(sb, root, 1);

        if (hierarchy.LimitNote is { Length: > 0 } limit) sb.Append(limit).Append('\n');
        foreach (string note in hierarchy.Notes) sb.Append(note).Append('\n');
        return sb.ToString();
    }

    private static void Append(StringBuilder sb, InspectorTraceNode node, int depth)
    {
        // The indent is two spaces per depth level: depth 1 gives 2 spaces and depth 3 gives 6.
        sb.Append(' ', depth * 2).Append(InspectorTraceNodeText.Text(node));
        string detail = InspectorTraceNodeText.Detail(node);
        if (detail.Length > 0) sb.Append(" - ").Append(detail);
        if (node.Link is { IsNavigable: true } link) sb.Append(" - ").Append(link.CopyText);
        sb.Append('\n');
        foreach (InspectorTraceNode child in node.Children)
            Append(sb, child, depth + 1);
    }
}
