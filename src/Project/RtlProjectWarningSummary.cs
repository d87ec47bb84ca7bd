namespace TalnoLor;

/// <summary>The project-level warnings of the last hierarchy refresh or project check, one line per kind of problem.</summary>
internal sealed record RtlProjectWarningSummary(IReadOnlyList<string> Warnings, int DiagnosticCount)
{
    /// <summary>No project warnings.</summary>
    internal static RtlProjectWarningSummary None { get; } = new([], 0);

    /// <summary>
    /// Follows the lines, not DiagnosticCount. Classify leaves both zero or both nonzero.
    /// </summary>
    public bool HasWarnings => Warnings.Count > 0;
}
