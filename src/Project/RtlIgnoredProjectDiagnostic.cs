/*
 * Holds one diagnostic the user ignored and is kept in the project's IgnoredDiagnostics list. The
 * key and fingerprint identify it, while the path, rule, severity, position, title and message
 * hash describe it.
 */
namespace TalnoLor;

/// <summary>One diagnostic the user ignored, recorded by key and fingerprint.</summary>
internal sealed class RtlIgnoredProjectDiagnostic
{
    public string Key { get; set; } = "";
    public string? FilePath { get; set; }
    public string? RelativeFilePath { get; set; }
    public string? RuleId { get; set; }
    public string? Severity { get; set; }
    public int Line { get; set; }
    public int Column { get; set; }
    public string? Title { get; set; }
    public string? MessageHash { get; set; }
    public string? Fingerprint { get; set; }
    public DateTimeOffset IgnoredAt { get; set; }
}
