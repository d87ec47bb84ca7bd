namespace TalnoLor.Inspector;

/// <summary>A section heading with an optional note; a heading with a key can be folded.</summary>
internal sealed record InspectorHeaderRow : InspectorListRow
{
    public InspectorHeaderRow(string text, string? note = null, string? key = null, bool expanded = true)
    {
        Text = text;
        Note = note;
        // A null key becomes empty, and only a non-empty key makes the heading foldable.
        Key = key ?? "";
        IsExpanded = expanded;
    }

    public string Text { get; }
    public string? Note { get; }
    public string Key { get; }
    public bool IsExpanded { get; }
    public bool IsCollapsible => Key.Length > 0;
}
