namespace TalnoLor;

/// <summary>A second source location a diagnostic points at (a declaration, a driver, a definition).</summary>
internal sealed record HdlRelatedLocation(
    string Role,
    string FilePath,
    int Line,
    int Column,
    string Message,
    int Length = 0,
    string? RuleId = null);
