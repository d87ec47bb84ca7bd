namespace TalnoLor.HdlEngine.Lexer;

/// <summary>One lexical token with its kind, text and position in the source.</summary>
internal readonly record struct Token(
    TokenKind Kind,
    string Text,
    int Line,
    int Column,
    int StartOffset,
    int EndOffset,
    string? NormalizedValue = null,
    HdlLanguageMode Language = HdlLanguageMode.Verilog)
{
    /// <summary>Number of source characters the token covers.</summary>
    public int Length => EndOffset - StartOffset;

    /// <summary>Whitespace, newlines and comments: tokens the parser skips.</summary>
    public bool IsTrivia => Kind is TokenKind.Whitespace or TokenKind.Newline
        or TokenKind.LineComment or TokenKind.BlockComment or TokenKind.UnterminatedBlockComment;
}
