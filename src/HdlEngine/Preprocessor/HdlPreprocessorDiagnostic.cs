namespace TalnoLor.HdlEngine.Preprocessor;

/// <summary>
/// A single preprocessor diagnostic, reported at a location in the ORIGINAL source (already mapped
/// through the source map for include-expanded content).
/// </summary>
internal readonly record struct HdlPreprocessorDiagnostic(
    string Id,
    PreprocessorSeverity Severity,
    string Message,
    int Line,
    int Column,
    string FilePath,
    // Provenance detail — optional, populated by the engine for macro/include diagnostics.
    string? MacroDefFilePath = null,
    int?    MacroDefLine     = null,
    HdlIncludeResolution? IncludeResolution = null)
{
    /// <summary>
    /// Produces e.g. "ID [Severity] path:12:5  message" with two spaces before the message. The
    /// optional provenance fields never appear in this text.
    /// </summary>
    public override string ToString() => $"{Id} [{Severity}] {FilePath}:{Line}:{Column}  {Message}";
}
