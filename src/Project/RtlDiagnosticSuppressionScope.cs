namespace TalnoLor;

/// <summary>Explicitly selected scope persisted for a suppressed diagnostic.</summary>
internal enum RtlDiagnosticSuppressionScope
{
    /// <summary>
    /// Declared in the same order as the four members of SuppressionScopeKind.
    /// </summary>
    Individual,
    File,
    Project,
    Folder
}
