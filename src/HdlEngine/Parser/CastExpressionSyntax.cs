namespace TalnoLor.HdlEngine.Parser;

/// <summary>An apostrophe cast: type'(expr), size'(expr) or signed'/unsigned'(expr).</summary>
internal sealed class CastExpressionSyntax(
    ExpressionSyntax? sizeExpr,
    string? typeName,
    string? signingKeyword,
    ExpressionSyntax operand,
    int line,
    int column) : ExpressionSyntax(line, column)
{
    /// <summary>The size of a size cast, else null.</summary>
    public ExpressionSyntax? SizeExpr { get; } = sizeExpr;

    /// <summary>The type of a type cast, else null.</summary>
    public string? TypeName { get; } = typeName;

    /// <summary>"signed" or "unsigned" for a signing cast, else null.</summary>
    public string? SigningKeyword { get; } = signingKeyword;

    public ExpressionSyntax Operand { get; } = operand;
}
