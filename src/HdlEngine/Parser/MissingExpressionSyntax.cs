namespace TalnoLor.HdlEngine.Parser;

/// <summary>The place of an expression the parser expected and did not find.</summary>
internal sealed class MissingExpressionSyntax(int line, int column) : ExpressionSyntax(line, column);
