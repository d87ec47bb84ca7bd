namespace TalnoLor.HdlEngine.Lexer;

/// <summary>The tokens of a source text and the diagnostics the lexer reported on it.</summary>
internal sealed record LexResult(IReadOnlyList<Token> Tokens, IReadOnlyList<LexerDiagnostic> Diagnostics);
