/*
 * Keeps built Inspector snapshots under a key made of the request's target identity plus every
 * revision stamp. A change in the document, analysis, elaboration or hierarchy revision therefore
 * gives a new key and a miss, never a stale hit. A dictionary gives lookup and a linked list keeps
 * recency, most recent at the front. Both must hold the same nodes, so every removal updates both.
 * The Invalidate methods drop every entry that matches a project, document or file.
 */
namespace TalnoLor.Inspector;

/// <summary>
/// The Design Inspector's recent snapshots, keyed by target and by the revisions they were built
/// from, so reselecting an unchanged item shows at once; the least recently used entry goes first.
/// </summary>
internal sealed class InspectorSnapshotCache
{
    /// <summary>
    /// A record struct compares all eight fields by value, so two requests that differ only in one
    /// revision map to separate entries.
    /// </summary>
    internal readonly record struct Key(
        string ProjectId,
        Guid DocumentId,
        string FilePath,
        string Target,
        long DocumentRevision,
        long AnalysisVersion,
        long ElaborationRevision,
        long HierarchyStamp);

    private readonly int _capacity;
    private readonly Dictionary<Key, LinkedListNode<(Key Key, InspectorSnapshot Snapshot)>> _entries = new();
    private readonly LinkedList<(Key Key, InspectorSnapshot Snapshot)> _recency = new();

    public InspectorSnapshotCache(int capacity)
    {
        // A capacity of zero or less is raised to 1, so Set always keeps the entry it just added.
        _capacity = Math.Max(1, capacity);
    }

    public static Key KeyFor(InspectorSelectionRequest request) => new(
        request.ProjectId, request.DocumentId, request.FilePath, request.Identity,
        request.DocumentRevision, request.AnalysisVersion, request.ElaborationRevision, request.HierarchyStamp);

    public bool TryGet(Key key, out InspectorSnapshot? snapshot)
    {
        if (_entries.TryGetValue(key, out var node))
        {
            // Moving the hit node to the front marks it most recently used, so eviction reaches it
            // last.
            _recency.Remove(node);
            _recency.AddFirst(node);
            snapshot = node.Value.Snapshot;
            return true;
        }

        snapshot = null;
        return false;
    }

    public void Set(Key key, InspectorSnapshot snapshot)
    {
        // An existing node for the same key is removed first, so the list never holds two nodes
        // for one key.
        if (_entries.TryGetValue(key, out var existing))
        {
            _recency.Remove(existing);
            _entries.Remove(key);
        }

        _entries[key] = _recency.AddFirst((key, snapshot));
        // Eviction works from the tail until the count fits the capacity. With capacity 2 and a
        // third key set, the oldest of the earlier two is dropped. The new entry sits at the
        // front, so it survives.
        while (_entries.Count > _capacity && _recency.Last is { } oldest)
        {
            _recency.RemoveLast();
            _entries.Remove(oldest.Value.Key);
        }
    }

    public void Clear()
    {
        _entries.Clear();
        _recency.Clear();
    }

    public void InvalidateProject(string projectId)
        => RemoveWhere(k => string.Equals(k.ProjectId, projectId, StringComparison.Ordinal));

    public void InvalidateDocument(Guid documentId)
        => RemoveWhere(k => k.DocumentId == documentId);

    /// <summary>
    /// Entries with an empty file path never match, so a file invalidation leaves them in place.
    /// </summary>
    public void InvalidateFile(string filePath)
        => RemoveWhere(k => k.FilePath.Length > 0 && RtlProjectFilePolicy.AreSameFile(k.FilePath, filePath));

    private void RemoveWhere(Func<Key, bool> match)
    {
        // The matching keys are copied to a list first, because removing from the dictionary while
        // enumerating its Keys would throw.
        foreach (Key key in _entries.Keys.Where(match).ToList())
        {
            _recency.Remove(_entries[key]);
            _entries.Remove(key);
        }
    }
}
