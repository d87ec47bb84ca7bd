namespace TalnoLor;

/// <summary>A rule suppressed for a file, a folder or the whole project.</summary>
internal sealed class RtlDiagnosticSuppressionRule
{
    public RtlDiagnosticSuppressionScope Scope { get; set; }
    public string? RuleId { get; set; }
    public string? FilePath { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}
