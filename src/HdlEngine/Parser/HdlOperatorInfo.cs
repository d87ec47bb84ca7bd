using TalnoLor.HdlEngine.Lexer;

namespace TalnoLor.HdlEngine.Parser;

/// <summary>One operator of the expression grammar: token, text, category, precedence, associativity, arity.</summary>
internal sealed record HdlOperatorInfo(
    TokenKind Token,
    string Text,
    HdlOperatorCategory Category,
    int Precedence,
    HdlOperatorAssociativity Associativity,
    int Arity);
