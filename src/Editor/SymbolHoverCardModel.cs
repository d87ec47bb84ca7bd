using TalnoLor.HdlEngine.SymbolInfo;

namespace TalnoLor.Editor;

/// <summary>
/// One displayable line in the symbol card. The kind tells the view how the
/// row is to be painted.
/// </summary>
internal sealed record HoverRow(string Label, string Value, HoverRowKind Kind)
{
    public static HoverRow Normal(string label, string value) => new(label, value, HoverRowKind.Normal);

    public static HoverRow Unknown(string label, string value) => new(label, value, HoverRowKind.Unknown);

    public static HoverRow Link(string label, string value) => new(label, value, HoverRowKind.Link);

    public static HoverRow Notice(string value) => new("", value, HoverRowKind.Notice);

    public static HoverRow Warning(string value) => new("", value, HoverRowKind.Warning);
}

/// <summary>
/// A symbol-card section has an optional small header and an arbitrary number
/// of rows.
/// </summary>
internal sealed record HoverSection(string Header, IReadOnlyList<HoverRow> Rows);

/// <summary>
/// Complete non-mutable view model for one symbol popup.
/// </summary>
internal sealed record SymbolHoverCardModel(
    string Title,
    string KindLabel,
    IReadOnlyList<HoverSection> Sections,
    // The source declaration location. Null means there is no declaration
    // target.
    HdlSymbolLocation? DeclarationTarget,
    bool CanShowReferences,
    string AccessibleName)
{
    /// <summary>
    /// Builds a card holding a single message: no kind label, one section with an empty header, no
    /// declaration target and no reference lookup.
    /// </summary>
    public static SymbolHoverCardModel Message(string title, string message, bool isWarning)
    {
        // Notice and warning rows carry an empty label, so only the message text fills the row.
        var row = isWarning ? HoverRow.Warning(message) : HoverRow.Notice(message);
        // The title is not part of the accessible name; only the prefixed message is.
        return new SymbolHoverCardModel(
            title,
            "",
            [ new HoverSection("", [ row ]) ],
            null,
            false,
            "Symbol information: " + message);
    }
}
