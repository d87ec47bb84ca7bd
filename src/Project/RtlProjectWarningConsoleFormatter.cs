namespace TalnoLor;

/// <summary>The console block shown when the project warning indicator is clicked.</summary>
internal static class RtlProjectWarningConsoleFormatter
{
    internal static IReadOnlyList<string> Format(RtlProjectWarningSummary summary)
    {
        // Without warnings there is no block at all, not even the header.
        if (!summary.HasWarnings) return [];
        // The header counts diagnostics, not lines. Two rules firing 3 and 4 times give "(7)" over
        // two lines.
        var lines = new List<string> { $"Project Warnings ({summary.DiagnosticCount})" };
        lines.AddRange(summary.Warnings.Select(w => "- " + w));
        return lines;
    }
}
