namespace TalnoLor.HdlEngine.Analysis;

/// <summary>
/// A diagnostic of the semantic analyzer or type checker: id, severity, message, the enclosing module
/// and position, an optional related position, and whether it blocks a build or is a hard error.
/// </summary>
internal sealed record HdlSemanticDiagnostic(
    string Id,
    SemanticSeverity Severity,
    string Message,
    string ModuleName,
    int Line,
    int Column,
    (int Line, int Column)? Related = null,
    bool IsNoBuild = false,
    bool IsHardError = false)
{
    /// <summary>The name the diagnostic is about (an unknown type's text), when it names one.</summary>
    public string? SubjectName { get; init; }
}
