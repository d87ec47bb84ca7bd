namespace TalnoLor;

/// <summary>How strongly an empty-state message of the project panel reads.</summary>
internal enum ProjectPanelEmptySeverity
{
    /// <summary>
    /// Any severity other than Warning is drawn with the muted brush.
    /// </summary>
    Info,
    Warning,
}

/// <summary>A message row shown in a project panel section that has nothing to list, with an optional action.</summary>
internal sealed record ProjectPanelEmptyState(string Message, ProjectPanelEmptySeverity Severity,
    string? ActionId = null, string? ActionLabel = null);
