namespace TalnoLor.HdlEngine.Parser;

/// <summary>A value range [low:high] inside an inside-set or a bins list.</summary>
internal sealed class ValueRangeExpressionSyntax(ExpressionSyntax low, ExpressionSyntax high, int line, int column)
    : ExpressionSyntax(line, column)
{
    public ExpressionSyntax Low { get; } = low;

    public ExpressionSyntax High { get; } = high;
}
