using TalnoLor.HdlEngine.Lexer;

namespace TalnoLor.HdlEngine.Constants;

/// <summary>
/// Expression token and textual operator to constant-fold operator enum.
/// </summary>
internal static class HdlConstOperatorMap
{
    /// <summary>
    /// Maps a Verilog-family unary token kind to a constant-fold operator.
    /// </summary>
    /// <param name="kind">Token kind.</param>
    /// <returns>Operator, or null when unparseable.</returns>
    public static HdlConstUnaryOp? UnaryFromTokenKind(TokenKind kind) => kind switch
    {
        TokenKind.Plus => HdlConstUnaryOp.Plus,
        TokenKind.Minus => HdlConstUnaryOp.Minus,
        TokenKind.Bang => HdlConstUnaryOp.LogicalNot,
        TokenKind.Tilde => HdlConstUnaryOp.BitwiseNot,
        TokenKind.Ampersand => HdlConstUnaryOp.ReductionAnd,
        TokenKind.TildeAnd => HdlConstUnaryOp.ReductionNand,
        TokenKind.Pipe => HdlConstUnaryOp.ReductionOr,
        TokenKind.TildeOr => HdlConstUnaryOp.ReductionNor,
        TokenKind.Caret => HdlConstUnaryOp.ReductionXor,
        TokenKind.TildeXor => HdlConstUnaryOp.ReductionXnor,
        _ => null
    };

    /// <summary>
    /// Maps a unary operator spelling (already-parsed text) to a constant-fold operator.
    /// </summary>
    /// <param name="opText">Operator spelling.</param>
    /// <returns>Operator, or null when unrecognised.</returns>
    public static HdlConstUnaryOp? UnaryFromText(string opText) => opText switch
    {
        "+" => HdlConstUnaryOp.Plus,
        "-" => HdlConstUnaryOp.Minus,
        "!" => HdlConstUnaryOp.LogicalNot,
        "~" => HdlConstUnaryOp.BitwiseNot,
        "&" => HdlConstUnaryOp.ReductionAnd,
        "~&" => HdlConstUnaryOp.ReductionNand,
        "|" => HdlConstUnaryOp.ReductionOr,
        "~|" => HdlConstUnaryOp.ReductionNor,
        "^" => HdlConstUnaryOp.ReductionXor,
        "~^" or "^~" => HdlConstUnaryOp.ReductionXnor,
        _ => null
    };

    /// <summary>
    /// Maps a binary token kind to a constant-fold operator.
    /// </summary>
    /// <param name="kind">Token kind.</param>
    /// <returns>Operator, or null when unparseable.</returns>
    public static HdlConstBinaryOp? BinaryFromTokenKind(TokenKind kind) => kind switch
    {
        TokenKind.Plus => HdlConstBinaryOp.Add,
        TokenKind.Minus => HdlConstBinaryOp.Subtract,
        TokenKind.Star => HdlConstBinaryOp.Multiply,
        TokenKind.Slash => HdlConstBinaryOp.Divide,
        TokenKind.Percent => HdlConstBinaryOp.Modulus,
        TokenKind.Power => HdlConstBinaryOp.Power,
        TokenKind.ShiftLeft => HdlConstBinaryOp.ShiftLeft,
        TokenKind.ShiftRight => HdlConstBinaryOp.ShiftRight,
        TokenKind.ArithShiftLeft => HdlConstBinaryOp.ArithShiftLeft,
        TokenKind.ArithShiftRight => HdlConstBinaryOp.ArithShiftRight,
        TokenKind.Ampersand => HdlConstBinaryOp.BitwiseAnd,
        TokenKind.Pipe => HdlConstBinaryOp.BitwiseOr,
        TokenKind.Caret => HdlConstBinaryOp.BitwiseXor,
        TokenKind.TildeXor => HdlConstBinaryOp.BitwiseXnor,
        TokenKind.LogicalAnd => HdlConstBinaryOp.LogicalAnd,
        TokenKind.LogicalOr => HdlConstBinaryOp.LogicalOr,
        TokenKind.LessThan => HdlConstBinaryOp.Less,
        TokenKind.LessEqual => HdlConstBinaryOp.LessEqual,
        TokenKind.GreaterThan => HdlConstBinaryOp.Greater,
        TokenKind.GreaterEqual => HdlConstBinaryOp.GreaterEqual,
        TokenKind.Equal => HdlConstBinaryOp.Equal,
        TokenKind.NotEqual => HdlConstBinaryOp.NotEqual,
        TokenKind.CaseEqual => HdlConstBinaryOp.CaseEqual,
        TokenKind.CaseNotEqual => HdlConstBinaryOp.CaseNotEqual,
        TokenKind.WildcardEqual => HdlConstBinaryOp.WildcardEqual,
        TokenKind.WildcardNotEqual => HdlConstBinaryOp.WildcardNotEqual,
        _ => null
    };

    /// <summary>
    /// Maps a binary operator spelling to a constant-fold operator.
    /// </summary>
    /// <param name="opText">Operator spelling.</param>
    /// <returns>Operator, or null when unrecognised.</returns>
    public static HdlConstBinaryOp? BinaryFromText(string opText) => opText switch
    {
        "+" => HdlConstBinaryOp.Add,
        "-" => HdlConstBinaryOp.Subtract,
        "*" => HdlConstBinaryOp.Multiply,
        "/" => HdlConstBinaryOp.Divide,
        "%" => HdlConstBinaryOp.Modulus,
        "**" => HdlConstBinaryOp.Power,
        "<<" => HdlConstBinaryOp.ShiftLeft,
        ">>" => HdlConstBinaryOp.ShiftRight,
        "<<<" => HdlConstBinaryOp.ArithShiftLeft,
        ">>>" => HdlConstBinaryOp.ArithShiftRight,
        "&" => HdlConstBinaryOp.BitwiseAnd,
        "|" => HdlConstBinaryOp.BitwiseOr,
        "^" => HdlConstBinaryOp.BitwiseXor,
        "~^" or "^~" => HdlConstBinaryOp.BitwiseXnor,
        "&&" => HdlConstBinaryOp.LogicalAnd,
        "||" => HdlConstBinaryOp.LogicalOr,
        "<" => HdlConstBinaryOp.Less,
        "<=" => HdlConstBinaryOp.LessEqual,
        ">" => HdlConstBinaryOp.Greater,
        ">=" => HdlConstBinaryOp.GreaterEqual,
        "==" => HdlConstBinaryOp.Equal,
        "!=" => HdlConstBinaryOp.NotEqual,
        "===" => HdlConstBinaryOp.CaseEqual,
        "!==" => HdlConstBinaryOp.CaseNotEqual,
        "==?" => HdlConstBinaryOp.WildcardEqual,
        "!=?" => HdlConstBinaryOp.WildcardNotEqual,
        _ => null
    };
}
