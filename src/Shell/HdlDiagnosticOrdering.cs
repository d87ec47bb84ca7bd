namespace TalnoLor;

using TalnoLor.Diagnostics;

/// <summary>
/// Deterministic ordering and de-duplication for HDL editor diagnostics, because the same
/// underlying fault may surface more than once.
///
/// Deliberately free of WPF/file I/O so it can be unit tested on any OS.
/// </summary>
internal static class HdlDiagnosticOrdering
{
    /// <summary>
    /// Removes duplicate diagnostics (same normalized file path and same
    /// <see cref="HdlSyntaxError.DiagnosticKey"/>) and returns them in deterministic order:
    /// normalized file path, then line, then severity, then column, then rule id, then
    /// diagnostic key. Within a duplicate group the most severe entry (error over warning
    /// over info) is kept.
    /// </summary>
    public static List<HdlSyntaxError> DedupeAndSort(
        IEnumerable<HdlSyntaxError> diagnostics,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked once, before the query runs; the sort itself is not interrupted.
        cancellationToken.ThrowIfCancellationRequested();

        // Grouping on the normalized path merges duplicates whose paths are written differently.
        // The lowest numeric severity is kept, and ties fall to ordinal message order, so the
        // result never depends on input order.
        return diagnostics
            .GroupBy(d => RtlDiagnosticKeyBuilder.NormalizePath(d.FilePath) + "|" + d.DiagnosticKey)
            .Select(g => g.OrderBy(d => (int)d.Severity).ThenBy(d => d.Message ?? "", StringComparer.Ordinal).First())
            .OrderBy(d => RtlDiagnosticKeyBuilder.NormalizePath(d.FilePath))
            .ThenBy(d => d.Line)
            .ThenBy(d => (int)d.Severity)
            .ThenBy(d => d.Column)
            .ThenBy(d => d.RuleId ?? "")
            .ThenBy(d => d.DiagnosticKey, StringComparer.Ordinal)
            .ToList();
    }
}
