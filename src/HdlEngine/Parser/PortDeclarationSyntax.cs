namespace TalnoLor.HdlEngine.Parser;

/// <summary>A port declaration: ANSI in the module header or non-ANSI in the body.</summary>
internal sealed class PortDeclarationSyntax
{
    public PortDeclarationSyntax(
        PortDirection direction,
        string typeText,
        string name,
        int line,
        int column,
        string rangeText = "",
        bool isAnsiStyle = true)
    {
        Direction = direction;
        TypeText = typeText;
        Name = name;
        Line = line;
        Column = column;
        RangeText = rangeText;
        IsAnsiStyle = isAnsiStyle;
    }

    public PortDirection Direction { get; }
    public string TypeText { get; }
    public string Name { get; }
    public int Line { get; }
    public int Column { get; }
    public string RangeText { get; }
    public bool IsAnsiStyle { get; }

    /// <summary>Last line and column of the port's declarator (0 when unknown).</summary>
    public int EndLine { get; internal set; }
    public int EndColumn { get; internal set; }

    /// <summary>The packed range as a structural expression.</summary>
    public RangeExpressionSyntax? RangeExpression { get; internal set; }

    /// <summary>Packed dimensions in source order, outermost first.</summary>
    public List<RangeExpressionSyntax> PackedDimensions { get; internal set; } = [];

    public string UnpackedDimensionText { get; internal set; } = "";

    /// <summary>The first unpacked dimension; all of them are in <see cref="AllUnpackedDimensions"/>.</summary>
    public RangeExpressionSyntax? UnpackedDimensionExpression { get; internal set; }

    /// <summary>Unpacked dimensions in source order, outermost first.</summary>
    public List<RangeExpressionSyntax> AllUnpackedDimensions { get; internal set; } = [];

    /// <summary>Default value of an ANSI port (`input logic a = 1'b0`), as text and expression.</summary>
    public string DefaultValueText { get; internal set; } = "";
    public ExpressionSyntax? DefaultValueExpression { get; internal set; }

    public List<HdlAttributeSyntax> Attributes { get; set; } = [];
}
