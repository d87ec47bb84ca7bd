using System;
using System.Collections.Generic;
using System.Linq;
using TalnoLor.HdlEngine.Lexer;

namespace TalnoLor.HdlEngine.Parser;

/// <summary>
/// Single source of truth for HDL expression operator metadata:
/// token, AST operator text, category, precedence, associativity and arity.
///
/// Precedence convention: numeric, higher binds tighter. Matches the
/// Verilog LRM operator precedence ordering.
/// </summary>
internal static class HdlOperatorTable
{
    // ── Precedence constants ───────────────────────────────────────────────
    //
    // Higher number = tighter binding. Categories in descending order.

    public const int PostfixPrecedence      = 14;
    /// <summary>
    /// Unary sits above Power (11), so by this ordering a prefix operator binds tighter than "**".
    /// For example, "-a ** b" groups as "(-a) ** b". Plus, Minus, Ampersand, Pipe, Caret and
    /// TildeXor appear in UnaryOperators and also in BinaryPrecedence. In prefix position they use
    /// this value; in infix position they use their table entry (9, 5, 3 or 4). The table itself
    /// records only Bang, Tilde, TildeAnd and TildeOr as unary entries at this level.
    /// </summary>
    public const int UnaryPrecedence        = 12;
    /// <summary>
    /// Zero keeps "?:" below LogicalOr (1), so every binary operator binds tighter than the
    /// conditional. For example, "a || b ? c : d" groups as "(a || b) ? c : d". The entry is kept
    /// out of BinaryPrecedence twice, by its Conditional category and by Arity 3, so
    /// PrecedenceOf(Question) returns null. Right associativity makes "a ? b : c ? d : e" group as
    /// "a ? b : (c ? d : e)". This value must stay above AssignmentPrecedence and below 1.
    /// </summary>
    public const int ConditionalPrecedence  =  0;  // ?:, right-assoc; handled outside Pratt loop
    /// <summary>
    /// LessEqual appears in the table only as the relational "&lt;=" at 7. PrecedenceOf(LessEqual)
    /// therefore returns 7 and AssociativityOf(LessEqual) returns Left. The assignment reading
    /// cannot come from BinaryPrecedence and has to be chosen from context. At -1 it sits below
    /// every table entry, including the conditional at 0, so a whole conditional expression can
    /// form its right-hand side.
    /// </summary>
    public const int AssignmentPrecedence   = -1;  // <=, not part of BinaryPrecedence

    /// <summary>
    /// Ordered list of every binary/unary/postfix operator, plus the
    /// conditional operator.
    /// </summary>
    public static readonly IReadOnlyList<HdlOperatorInfo> All = new List<HdlOperatorInfo>
    {
        // Postfix
        new(TokenKind.LBracket,    "[]", HdlOperatorCategory.Postfix,         PostfixPrecedence,        HdlOperatorAssociativity.Left,  Arity: 1),
        new(TokenKind.Dot,         ".",  HdlOperatorCategory.Postfix,         PostfixPrecedence,        HdlOperatorAssociativity.Left,  Arity: 2),  // pseudo-binary (member access)

        // Unary
        new(TokenKind.Bang,        "!",  HdlOperatorCategory.Unary,           UnaryPrecedence,          HdlOperatorAssociativity.Right, Arity: 1),
        new(TokenKind.Tilde,       "~",  HdlOperatorCategory.Unary,           UnaryPrecedence,          HdlOperatorAssociativity.Right, Arity: 1),
        new(TokenKind.TildeAnd,    "~&", HdlOperatorCategory.Unary,           UnaryPrecedence,          HdlOperatorAssociativity.Right, Arity: 1),
        new(TokenKind.TildeOr,     "~|", HdlOperatorCategory.Unary,           UnaryPrecedence,          HdlOperatorAssociativity.Right, Arity: 1),

        // Power (right-assoc, sits between unary and multiplicative)
        new(TokenKind.Power,       "**", HdlOperatorCategory.Power,           11,                       HdlOperatorAssociativity.Right, Arity: 2),

        // Multiplicative
        new(TokenKind.Star,        "*",  HdlOperatorCategory.Multiplicative,  10,                       HdlOperatorAssociativity.Left,  Arity: 2),
        new(TokenKind.Slash,       "/",  HdlOperatorCategory.Multiplicative,  10,                       HdlOperatorAssociativity.Left,  Arity: 2),
        new(TokenKind.Percent,     "%",  HdlOperatorCategory.Multiplicative,  10,                       HdlOperatorAssociativity.Left,  Arity: 2),

        // Additive
        new(TokenKind.Plus,        "+",  HdlOperatorCategory.Additive,        9,                        HdlOperatorAssociativity.Left,  Arity: 2),
        new(TokenKind.Minus,       "-",  HdlOperatorCategory.Additive,        9,                        HdlOperatorAssociativity.Left,  Arity: 2),

        // Shift
        new(TokenKind.ShiftLeft,   "<<",  HdlOperatorCategory.Shift,           8,                        HdlOperatorAssociativity.Left,  Arity: 2),
        new(TokenKind.ShiftRight,  ">>",  HdlOperatorCategory.Shift,           8,                        HdlOperatorAssociativity.Left,  Arity: 2),
        new(TokenKind.ArithShiftLeft,  "<<<", HdlOperatorCategory.Shift,       8,                        HdlOperatorAssociativity.Left,  Arity: 2),
        new(TokenKind.ArithShiftRight, ">>>", HdlOperatorCategory.Shift,       8,                        HdlOperatorAssociativity.Left,  Arity: 2),

        // Relational
        new(TokenKind.LessThan,    "<",  HdlOperatorCategory.Relational,      7,                        HdlOperatorAssociativity.Left,  Arity: 2),
        new(TokenKind.LessEqual,   "<=", HdlOperatorCategory.Relational,      7,                        HdlOperatorAssociativity.Left,  Arity: 2),
        new(TokenKind.GreaterThan, ">",  HdlOperatorCategory.Relational,      7,                        HdlOperatorAssociativity.Left,  Arity: 2),
        new(TokenKind.GreaterEqual,">=", HdlOperatorCategory.Relational,      7,                        HdlOperatorAssociativity.Left,  Arity: 2),

        // Equality
        new(TokenKind.Equal,       "==", HdlOperatorCategory.Equality,        6,                        HdlOperatorAssociativity.Left,  Arity: 2),
        new(TokenKind.NotEqual,    "!=", HdlOperatorCategory.Equality,        6,                        HdlOperatorAssociativity.Left,  Arity: 2),
        new(TokenKind.CaseEqual,   "===",HdlOperatorCategory.CaseEquality,    6,                        HdlOperatorAssociativity.Left,  Arity: 2),
        new(TokenKind.CaseNotEqual,"!==",HdlOperatorCategory.CaseEquality,    6,                        HdlOperatorAssociativity.Left,  Arity: 2),
        new(TokenKind.WildcardEqual,"==?",HdlOperatorCategory.WildcardEquality,6,                       HdlOperatorAssociativity.Left,  Arity: 2),
        new(TokenKind.WildcardNotEqual,"!=?",HdlOperatorCategory.WildcardEquality,6,                    HdlOperatorAssociativity.Left,  Arity: 2),

        // Bitwise
        new(TokenKind.Ampersand,   "&",  HdlOperatorCategory.BitwiseAnd,      5,                       HdlOperatorAssociativity.Left,  Arity: 2),
        new(TokenKind.Caret,       "^",  HdlOperatorCategory.BitwiseXor,      4,                       HdlOperatorAssociativity.Left,  Arity: 2),
        new(TokenKind.TildeXor,    "~^", HdlOperatorCategory.BitwiseXor,      4,                       HdlOperatorAssociativity.Left,  Arity: 2),
        new(TokenKind.Pipe,        "|",  HdlOperatorCategory.BitwiseOr,       3,                       HdlOperatorAssociativity.Left,  Arity: 2),

        // Logical
        new(TokenKind.LogicalAnd,  "&&", HdlOperatorCategory.LogicalAnd,      2,                       HdlOperatorAssociativity.Left,  Arity: 2),
        new(TokenKind.LogicalOr,   "||", HdlOperatorCategory.LogicalOr,       1,                       HdlOperatorAssociativity.Left,  Arity: 2),

        // Conditional (special — Arity 3, not part of BinaryPrecedence)
        new(TokenKind.Question,    "?:", HdlOperatorCategory.Conditional,     ConditionalPrecedence,    HdlOperatorAssociativity.Right, Arity: 3),
    };

    /// <summary>Unary prefix tokens (set used by parser's ParseUnary).</summary>
    public static readonly IReadOnlySet<TokenKind> UnaryOperators =
        new HashSet<TokenKind>
        {
            TokenKind.Plus, TokenKind.Minus, TokenKind.Bang, TokenKind.Tilde,
            TokenKind.Ampersand, TokenKind.TildeAnd, TokenKind.Pipe, TokenKind.TildeOr,
            TokenKind.Caret, TokenKind.TildeXor,
        };

    /// <summary>Token → binary precedence map (Pratt-loop input).</summary>
    public static readonly IReadOnlyDictionary<TokenKind, int> BinaryPrecedence =
        All
        .Where(o => o.Arity == 2 && o.Category != HdlOperatorCategory.Conditional
                 && o.Category != HdlOperatorCategory.Postfix)
        .GroupBy(o => o.Token)
        .ToDictionary(g => g.Key, g => g.First().Precedence);

    /// <summary>
    /// Look up the binary precedence for a token; null if not a binary op.
    /// This is a convenience wrapper around <see cref="BinaryPrecedence"/>.
    /// </summary>
    public static int? PrecedenceOf(TokenKind token)
        => BinaryPrecedence.TryGetValue(token, out var p) ? p : (int?)null;

    /// <summary>
    /// Look up the associativity recorded in the table entry for a binary
    /// token. Defaults to <see cref="HdlOperatorAssociativity.Left"/> if the
    /// token is unknown to the table.
    /// </summary>
    public static HdlOperatorAssociativity AssociativityOf(TokenKind token)
        => All.FirstOrDefault(o => o.Token == token && o.Arity == 2)?.Associativity
           ?? HdlOperatorAssociativity.Left;

    /// <summary>
    /// Convenience predicate for the Pratt loop.
    /// Equivalent to <c>AssociativityOf(token) == Right</c>.
    /// </summary>
    public static bool IsRightAssociative(TokenKind token)
        => AssociativityOf(token) == HdlOperatorAssociativity.Right;
}
