using System;
using System.Collections;
using System.Collections.Generic;

namespace TalnoLor.Diagnostics;

/// <summary>
/// The Problems tree rows: group headers and diagnostics in tree order. Diagnostic rows are
/// materialized (through the <see cref="ProblemsRowCache"/> when one is given) only when read.
/// </summary>
internal sealed class ProblemsPagedRows : IReadOnlyList<ProblemsRow>
{
    private readonly ProblemsRowCache? _cache;
    private readonly List<Entry> _entries = new();
    private readonly Dictionary<string, int> _indexByKey = new(StringComparer.Ordinal);

    public ProblemsPagedRows(ProblemsRowCache? cache)
    {
        _cache = cache;
    }

    public int Count => _entries.Count;

    /// <summary>
    /// Reading by index materializes diagnostic rows, so enumeration and indexing return the same
    /// instances.
    /// </summary>
    public ProblemsRow this[int index] => Materialize(index);

    public void AddHeader(ProblemsGroupRow header)
    {
        // TryAdd keeps the first index when a key repeats, so a group key equal to a diagnostic
        // identity resolves to the earlier row.
        _indexByKey.TryAdd(header.GroupKey, _entries.Count);
        _entries.Add(new Entry { Row = header });
    }

    public void AddItem(ProblemsDiagnosticItem item, bool relatedExpanded)
    {
        _indexByKey.TryAdd(item.Identity, _entries.Count);
        _entries.Add(new Entry { Item = item, RelatedExpanded = relatedExpanded });
    }

    /// <summary>Index of a group key or diagnostic identity, or -1.</summary>
    public int IndexOfRowKey(string rowKey)
        => _indexByKey.TryGetValue(rowKey, out int index) ? index : -1;

    public ProblemsDiagnosticRow? RowForIdentity(string identity)
    {
        int index = IndexOfRowKey(identity);
        return index >= 0 ? Materialize(index) as ProblemsDiagnosticRow : null;
    }

    public IEnumerator<ProblemsRow> GetEnumerator()
    {
        for (int i = 0; i < _entries.Count; i++)
            yield return Materialize(i);
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    private ProblemsRow Materialize(int index)
    {
        Entry entry = _entries[index];
        if (entry.Row is not null) return entry.Row;

        // A cached row may be reused across refreshes, so IsRelatedExpanded is set again on every
        // materialization. It holds only when the row has related locations.
        ProblemsDiagnosticRow row = _cache?.GetOrCreate(entry.Item!) ?? new ProblemsDiagnosticRow(entry.Item!);
        row.IsRelatedExpanded = entry.RelatedExpanded && row.HasRelatedLocations;
        // Storing the row means later reads skip the cache lookup and return the same instance.
        entry.Row = row;
        return row;
    }

    private sealed class Entry
    {
        public ProblemsRow? Row;
        public ProblemsDiagnosticItem? Item;
        public bool RelatedExpanded;
    }
}
