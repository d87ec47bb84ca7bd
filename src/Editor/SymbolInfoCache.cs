using System;
using System.Collections.Generic;
using TalnoLor.HdlEngine.SymbolInfo;

namespace TalnoLor.Editor;

/// <summary>Bounded cache of resolved hover symbol information, keyed by the exact token and analysis it was resolved against.</summary>
internal sealed class SymbolInfoCache
{
    /// <summary>Identity of one resolved token: project, file, analysis version, document revision and token span.</summary>
    internal readonly record struct Key(
        string ProjectId,
        string FilePath,
        long AnalysisVersion,
        long DocumentRevision,
        int TokenStartOffset,
        int TokenLength);

    /// <summary>
    /// The list runs from most to least recently used. The dictionary maps each key to its node in
    /// the list, and both must always be changed together.
    /// </summary>
    private readonly int _capacity;
    private readonly Dictionary<Key, LinkedListNode<(Key Key, HdlSymbolInfo Info)>> _entries = new();
    private readonly LinkedList<(Key Key, HdlSymbolInfo Info)> _order = new();

    public SymbolInfoCache(int capacity)
    {
        // At least 1, so a full cache always has an entry to evict.
        if (capacity < 1)
            throw new ArgumentOutOfRangeException(nameof(capacity));
        _capacity = capacity;
    }

    /// <summary>The cached result for <paramref name="key"/>, marked as most recently used.</summary>
    public bool TryGet(Key key, out HdlSymbolInfo? info)
    {
        if (_entries.TryGetValue(key, out var node))
        {
            // A hit is moved to the front so it is the last to be evicted.
            _order.Remove(node);
            _order.AddFirst(node);
            info = node.Value.Info;
            return true;
        }

        info = null;
        return false;
    }

    /// <summary>Stores a result; the least recently used entry is dropped when the cache is full.</summary>
    public void Set(Key key, HdlSymbolInfo info)
    {
        // Replacing an existing key keeps the count the same, so nothing else is evicted.
        if (_entries.TryGetValue(key, out var existing))
        {
            _order.Remove(existing);
            _entries.Remove(key);
        }
        else if (_entries.Count >= _capacity && _order.Last is { } oldest)
        {
            // The tail is the least recently used entry.
            _order.RemoveLast();
            _entries.Remove(oldest.Value.Key);
        }

        _entries[key] = _order.AddFirst((key, info));
    }

    /// <summary>Drops every entry resolved in <paramref name="filePath"/>.</summary>
    public void InvalidateFile(string filePath)
    {
        // Next is read before removal because removing a node detaches it from the list.
        var node = _order.First;
        while (node != null)
        {
            var next = node.Next;
            // This match ignores case, while Key equality compares FilePath exactly.
            if (string.Equals(node.Value.Key.FilePath, filePath, StringComparison.OrdinalIgnoreCase))
            {
                _order.Remove(node);
                _entries.Remove(node.Value.Key);
            }
            node = next;
        }
    }

    /// <summary>Drops every entry.</summary>
    public void Clear()
    {
        _entries.Clear();
        _order.Clear();
    }
}
