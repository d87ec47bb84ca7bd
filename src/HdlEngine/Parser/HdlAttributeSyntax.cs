namespace TalnoLor.HdlEngine.Parser;

/// <summary>One attribute (* name [= value] *) attached to the construct that follows it.</summary>
internal sealed class HdlAttributeSyntax(string name, string valueText, ExpressionSyntax? valueExpression, int line, int column)
{
    public string Name { get; } = name;

    /// <summary>Value text; empty when the attribute has no value (implicit 1).</summary>
    public string ValueText { get; } = valueText;

    public ExpressionSyntax? ValueExpression { get; } = valueExpression;

    public int Line { get; } = line;

    public int Column { get; } = column;
}
