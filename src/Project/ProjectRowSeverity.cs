namespace TalnoLor;

/// <summary>
/// Normalized regression order. Larger values represent worse project state.
/// </summary>
internal enum ProjectRowSeverity
{
    /// <summary>
    /// Values run from 0 to 3, so a numeric comparison picks the worse state.
    /// </summary>
    Healthy = 0,
    Informational = 1,
    Warning = 2,
    Error = 3
}
