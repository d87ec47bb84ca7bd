namespace TalnoLor.Inspector;

/// <summary>One trace node in the block view.</summary>
internal sealed record InspectorTraceNodeRow(InspectorTraceNode Node, string Text, string Detail) : InspectorListRow
{
    public InspectorSourceLink? Link => Node.Link;

    /// <summary>
    /// Without a link this is Text alone. With one, it is "Text - " followed by the link's copy
    /// text.
    /// </summary>
    public string CopyText => Link is { } link ? Text + " - " + link.CopyText : Text;
}
