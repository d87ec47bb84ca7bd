using System.Text;

namespace TalnoLor.HdlEngine.FileStructure;

/// <summary>
/// One outline entry: a structure item with its category, stable identity, source range and,
/// when the semantic analysis knows it, the symbol it declares and that symbol's type and width.
/// </summary>
internal sealed class HdlOutlineItem
{
    public required HdlStructureItem Source { get; init; }
    public required string Identity { get; init; }
    public required HdlStructureCategory Category { get; init; }
    public string? SymbolKey { get; init; }

    /// <summary>True when the name resolves to more than one symbol, so no single declaration can be named.</summary>
    public bool IsAmbiguous { get; init; }

    /// <summary>The declared type text from the semantic analysis, when known.</summary>
    public string? TypeText { get; init; }
    public int? WidthBits { get; init; }
    public string? Direction { get; init; }
    public int EndLine { get; init; }

    public string Name => Source.Name;
    public int Line => Source.LineNumber;
    public int Column => Source.Column;
    public int Depth => Source.Depth;
    public HdlStructureItemKind Kind => Source.Kind;

    public string KindLabel => Kind switch
    {
        HdlStructureItemKind.AlwaysBlock => "Always block",
        HdlStructureItemKind.Instantiation => "Instance",
        HdlStructureItemKind.Localparam => "Localparam",
        HdlStructureItemKind.ConstraintCommand => "Constraint command",
        HdlStructureItemKind.Other => "Declaration",
        _ => Kind.ToString(),
    };

    /// <summary>The label shown in the tree: an always block is numbered, an instance names its module.</summary>
    public string DisplayLabel => Kind switch
    {
        HdlStructureItemKind.AlwaysBlock when Source.BlockIndex > 0 => $"{Name} #{Source.BlockIndex}",
        HdlStructureItemKind.Instantiation when Source.Detail.Length > 0 => $"{Name} : {Source.Detail}",
        _ => Name,
    };

    /// <summary>A one-line declaration-like text to copy: direction, type, width and name.</summary>
    public string BuildCopyableSignature()
    {
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(Direction)) parts.Add(Direction!);
        if (!string.IsNullOrEmpty(TypeText)) parts.Add(TypeText!);
        else if (Source.Detail.Length > 0) parts.Add(Source.Detail);
        parts.Add(Name);
        return string.Join(" ", parts);
    }

    public string BuildTooltip()
    {
        var text = new StringBuilder();
        text.Append(KindLabel).Append(' ').Append(DisplayLabel);
        if (!string.IsNullOrEmpty(TypeText)) text.Append(" - ").Append(TypeText);
        if (WidthBits is int bits) text.Append(", ").Append(bits).Append(bits == 1 ? " bit" : " bits");
        if (!string.IsNullOrEmpty(Source.ClockDisplay)) text.Append(", ").Append(Source.ClockDisplay);
        if (Line > 0) text.Append(" (line ").Append(Line).Append(')');
        return text.ToString();
    }

    public string BuildAccessibleName()
    {
        var text = new StringBuilder();
        text.Append(KindLabel).Append(' ').Append(Name);
        if (!string.IsNullOrEmpty(Direction)) text.Append(", ").Append(Direction);
        if (WidthBits is int bits) text.Append(", ").Append(bits).Append(bits == 1 ? " bit" : " bits");
        if (Line > 0) text.Append(", line ").Append(Line);
        return text.ToString();
    }

    /// <summary>Whether a source line falls inside this item's range.</summary>
    public bool Contains(int line) => line >= Line && line <= Math.Max(Line, EndLine);
}
