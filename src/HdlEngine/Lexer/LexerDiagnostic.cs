namespace TalnoLor.HdlEngine.Lexer;

/// <summary>A diagnostic the lexer reported at a line and column.</summary>
internal sealed record LexerDiagnostic(string Id, DiagnosticSeverity Severity, string Message, int Line, int Column);
