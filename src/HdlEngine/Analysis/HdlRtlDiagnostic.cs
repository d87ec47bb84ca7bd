namespace TalnoLor.HdlEngine.Analysis;

/// <summary>A diagnostic of the RTL analyzer (assignment style, multiple drivers), with an optional related position.</summary>
internal sealed record HdlRtlDiagnostic(
    string Id,
    SemanticSeverity Severity,
    string Message,
    string ModuleName,
    int Line,
    int Column,
    (int Line, int Column)? Related = null);
