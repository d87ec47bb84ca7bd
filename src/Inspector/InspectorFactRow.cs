/*
 * A label-value row whose accessible name, unless one is given, joins both parts: label "Width"
 * and value "8" read as "Width, 8", and an empty label leaves just the value. Copying is offered
 * only when the copy text is non-empty.
 */
namespace TalnoLor.Inspector;

/// <summary>A label and value, optionally copyable and linked to a source location.</summary>
internal sealed record InspectorFactRow : InspectorListRow
{
    public InspectorFactRow(string label, string value, string? copyText = null, InspectorSourceLink? link = null, string? accessibleName = null)
    {
        Label = label;
        Value = value;
        CopyText = copyText;
        Link = link;
        AccessibleName = accessibleName ?? (label.Length == 0 ? value : label + ", " + value);
    }

    public string Label { get; }
    public string Value { get; }
    public string? CopyText { get; }
    public InspectorSourceLink? Link { get; }
    public string AccessibleName { get; }
    public bool CanCopy => CopyText is { Length: > 0 };
}
