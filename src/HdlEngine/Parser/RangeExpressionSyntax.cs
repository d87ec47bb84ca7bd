using TalnoLor.HdlEngine.Lexer;

namespace TalnoLor.HdlEngine.Parser;

/// <summary>A bracketed dimension [msb:lsb], [size], or indexed [base +: width] / [base -: width].</summary>
internal sealed class RangeExpressionSyntax : ExpressionSyntax
{
    public RangeExpressionSyntax(ExpressionSyntax msb, ExpressionSyntax? lsb, int line, int column,
        TokenKind indexedOp = TokenKind.Colon)
        : base(line, column)
    {
        Msb = msb;
        Lsb = lsb;
        IndexedOp = indexedOp;
    }

    public ExpressionSyntax Msb { get; }

    /// <summary>Null for a single-expression dimension such as [N].</summary>
    public ExpressionSyntax? Lsb { get; }

    /// <summary>PlusColon or MinusColon for an indexed range; Colon otherwise.</summary>
    public TokenKind IndexedOp { get; }

    public bool IsIndexed => IndexedOp is TokenKind.PlusColon or TokenKind.MinusColon;
}
