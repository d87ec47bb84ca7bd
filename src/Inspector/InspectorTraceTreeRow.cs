namespace TalnoLor.Inspector;

/// <summary>One line of a trace or include tree: indented by depth, foldable when it has children.</summary>
internal sealed record InspectorTraceTreeRow(
    string Key,
    int Depth,
    InspectorTraceTreeRole Role,
    string Text,
    string Detail,
    InspectorSourceLink? Link,
    bool HasChildren,
    bool IsExpanded) : InspectorListRow
{
    /// <summary>
    /// Copy text appends the link's own copy text when the row has a source link.
    /// </summary>
    public string CopyText => Link is { } link ? Text + " - " + link.CopyText : Text;
}
