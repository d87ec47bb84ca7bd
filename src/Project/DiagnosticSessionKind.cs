namespace TalnoLor;

/// <summary>
/// Exclusive diagnostic result scopes.
/// </summary>
internal enum DiagnosticSessionKind
{
    /// <summary>
    /// None is the zero value and means no session holds results.
    /// </summary>
    None,
    ActiveFile,
    ActiveProject
}
