using System;
using System.Collections.Generic;

namespace TalnoLor.Diagnostics;

/// <summary>
/// Identity-stable diagnostic rows.
/// <para>
/// The cache holds one row object per diagnostic identity; repopulation (new
/// analysis results arriving, an identity resurfacing after refresh)
/// <see cref="GetOrCreate"/>-rebinds the SAME row to the new live diagnostic
/// instance, so an open Related-Locations subsection survives turnover.
/// <see cref="Find"/> looks a row up by identity alone.
/// </para>
/// <para>
/// The cache is BOUNDED (product caps): at most <see cref="MaxRetainedRows"/> rows
/// are retained and inserting beyond that clears rather than grows unbounded.
/// </para>
/// </summary>
internal sealed class ProblemsRowCache
{
    /// <summary>Product cap for retained diagnostic rows.</summary>
    internal const int MaxRetainedRows = 8192;

    private readonly Dictionary<string, ProblemsDiagnosticRow> _rows = new(StringComparer.Ordinal);

    /// <summary>Number of retained rows.</summary>
    public int Count => _rows.Count;

    /// <summary>
    /// Return the row for a diagnostic, rebinding it to the supplied live instance when the
    /// identity already has one; create + retain a new row otherwise. Clears the cache first
    /// when it is at <see cref="MaxRetainedRows"/>.
    /// </summary>
    public ProblemsDiagnosticRow GetOrCreate(ProblemsDiagnosticItem item)
    {
        // Reusing the same row object keeps UI state held on it, such as an open Related-Locations
        // subsection.
        if (_rows.TryGetValue(item.Identity, out ProblemsDiagnosticRow? existing))
        {
            existing.Rebind(item);
            return existing;
        }

        var row = new ProblemsDiagnosticRow(item);
        // At the cap every retained row is dropped, not just one. Rows already bound in the tree
        // stay alive but Find no longer returns them, and their identities get fresh rows with
        // default expansion state. The new row is inserted after the clear, so Count becomes 1.
        if (_rows.Count >= MaxRetainedRows)
        {
            // Conservative eviction: only fires for genuinely enormous distinct-row sets.
            _rows.Clear();
        }

        _rows[item.Identity] = row;
        return row;
    }

    /// <summary>Look up the current retained row for an identity, or null.</summary>
    public ProblemsDiagnosticRow? Find(string identity)
        => _rows.TryGetValue(identity, out ProblemsDiagnosticRow? row) ? row : null;

    /// <summary>
    /// Drop the rows of identities that the live result no longer contains, so no
    /// stale row can become the activation target for a new same-identity diagnostic.
    /// </summary>
    public void Retain(System.Collections.Generic.IReadOnlyDictionary<string, ProblemsDiagnosticItem> liveIdentities)
    {
        if (_rows.Count == 0) return;
        // An empty live set drops everything directly, skipping the per-key scan.
        if (liveIdentities.Count == 0)
        {
            _rows.Clear();
            return;
        }
        // Stale keys are collected first and removed in a second pass, so the dictionary is not
        // changed while its keys are enumerated.
        System.Collections.Generic.List<string>? staleKeys = null;
        foreach (string identity in _rows.Keys)
        {
            if (!liveIdentities.ContainsKey(identity))
            {
                (staleKeys ??= new()).Add(identity);
            }
        }

        if (staleKeys is null) return; // Keep the common no-stale path allocation-free.
        foreach (string identity in staleKeys)
        {
            _rows.Remove(identity);
        }
    }

    public void Clear() => _rows.Clear();
}
