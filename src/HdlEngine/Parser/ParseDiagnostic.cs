namespace TalnoLor.HdlEngine.Parser;

/// <summary>A syntax diagnostic the parser reported at a line and column, with the token it stopped at.</summary>
internal sealed class ParseDiagnostic(
    string id,
    ParseSeverity severity,
    string message,
    int line,
    int column,
    string? tokenText = null,
    HdlDiagnosticOrigin origin = HdlDiagnosticOrigin.Direct)
{
    public string Id { get; } = id;

    public ParseSeverity Severity { get; } = severity;

    public string Message { get; } = message;

    public int Line { get; } = line;

    public int Column { get; } = column;

    public string? TokenText { get; } = tokenText;

    public HdlDiagnosticOrigin Origin { get; } = origin;
}
