using System.Collections.Generic;

namespace TalnoLor.Diagnostics;

/// <summary>
/// The result of projecting a diagnostic collection onto the Problems tree. Carries
/// the tree rows, the visible diagnostics (for export and the <i>Export all</i>
/// count), and the status counters.
/// </summary>
internal sealed class ProblemsProjectionResult
{
    /// <summary>Visible tree rows: group header rows followed by their diagnostic rows.</summary>
    public IReadOnlyList<ProblemsRow> Rows { get; init; } = System.Array.Empty<ProblemsRow>();

    /// <summary>Visible diagnostics across all rows (export input).</summary>
    public IReadOnlyList<ProblemsDiagnosticItem> VisibleItems { get; init; } = System.Array.Empty<ProblemsDiagnosticItem>();

    /// <summary>Group header keys in tree order (file path for flat groups, module tag for module groups).</summary>
    public IReadOnlyList<string> GroupKeys { get; init; } = System.Array.Empty<string>();

    // Status counters per severity bucket, with ignored diagnostics counted separately.
    public int AllCount { get; init; }
    public int ErrorCount { get; init; }
    public int WarningCount { get; init; }
    public int InfoCount { get; init; }
    public int IgnoredCount { get; init; }

    /// <summary>Count of diagnostics/events packaged in the tab result objects before any panel filtering.</summary>
    public int UnfilteredTabCount { get; init; }

    /// <summary>Whether any diagnostic is visible.</summary>
    public bool HasVisibleDiagnostics => VisibleItems.Count > 0;

    /// <summary>
    /// Index of a row by lifetime identity (group key or diagnostic identity) in
    /// <see cref="Rows"/> — delegated to <see cref="ProblemsPagedRows"/> when the rows
    /// are paged; a linear search for other row sequences. Returns −1 when absent.
    /// </summary>
    public int IndexOfRowKey(string rowKey)
    {
        // Paged rows answer the lookup themselves; the linear scan below covers any other row
        // list.
        if (Rows is ProblemsPagedRows paged) return paged.IndexOfRowKey(rowKey);
        for (int i = 0; i < Rows.Count; i++)
        {
            // Ordinal match, the same comparison the row cache uses for identities, so a key
            // differing only in case is a different row.
            if (string.Equals(Rows[i].RowKey, rowKey, System.StringComparison.Ordinal)) return i;
        }

        return -1;
    }

    /// <summary>
    /// The row for a diagnostic identity, or null when absent.
    /// </summary>
    public ProblemsDiagnosticRow? RowForIdentity(string identity)
    {
        if (Rows is ProblemsPagedRows paged) return paged.RowForIdentity(identity);
        foreach (ProblemsRow row in Rows)
        {
            // Group header rows are skipped; only diagnostic rows carry a diagnostic identity.
            if (row is ProblemsDiagnosticRow diagnosticsRow &&
                string.Equals(diagnosticsRow.Item.Identity, identity, System.StringComparison.Ordinal))
            {
                return diagnosticsRow;
            }
        }

        return null;
    }
}
