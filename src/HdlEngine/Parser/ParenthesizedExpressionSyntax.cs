/*
 * Syntax node that keeps an expression's surrounding parentheses as a level of its own.
 */
namespace TalnoLor.HdlEngine.Parser;

/// <summary>An expression in parentheses.</summary>
internal sealed class ParenthesizedExpressionSyntax(ExpressionSyntax inner, int line, int column) : ExpressionSyntax(line, column)
{
    public ExpressionSyntax Inner { get; } = inner;
}
