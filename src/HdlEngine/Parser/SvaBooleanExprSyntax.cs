namespace TalnoLor.HdlEngine.Parser;

/// <summary>A boolean expression used as a sequence or property term.</summary>
internal sealed class SvaBooleanExprSyntax(ExpressionSyntax expression, int line, int column) : SvaExprSyntax(line, column)
{
    public ExpressionSyntax Expression { get; } = expression;
}
