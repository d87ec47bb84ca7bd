namespace TalnoLor;

/// <summary>A diagnostic or file brought back from under a wider suppression rule.</summary>
internal sealed class RtlDiagnosticRestoreException
{
    public RtlDiagnosticSuppressionScope Scope { get; set; }
    public string? Fingerprint { get; set; }
    public string? RuleId { get; set; }
    public string? FilePath { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}
