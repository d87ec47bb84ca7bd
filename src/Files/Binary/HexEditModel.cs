namespace TalnoLor.Files.Binary;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>One byte replaced by another.</summary>
internal readonly record struct HexByteChange(long Offset, byte Before, byte After);

/// <summary>
/// One user action. Undo and redo replay the action atomically, never leaving half of it behind.
/// </summary>
internal sealed record HexEditTransaction(string Label, HexByteChange[] Changes)
{
    /// <summary>The lowest changed position; where the view returns when the action is undone or redone.</summary>
    public long FirstOffset => Changes.Length == 0 ? 0 : Changes.Min(c => c.Offset);
}

/// <summary>
/// The patch payload owned by one document snapshot. It retains only the bytes modified before it was taken.
/// </summary>
internal sealed class HexPatchSnapshot
{
    /// <summary>
    /// Parallel arrays of equal length, with offsets strictly ascending. They are copies, so later
    /// store edits never reach a snapshot.
    /// </summary>
    internal readonly long[] Offsets;
    internal readonly byte[] Values;

    internal HexPatchSnapshot(long[] offsets, byte[] values)
    {
        Offsets = offsets;
        Values = values;
    }

    public static readonly HexPatchSnapshot Empty = new(Array.Empty<long>(), Array.Empty<byte>());
    public int Count => Offsets.Length;

    public void Overlay(long offset, Span<byte> buffer)
        => HexPatchStore.OverlaySorted(Offsets, Values, Offsets.Length, offset, buffer);
}

/// <summary>
/// The modified bytes: a sorted set of offsets, each with its original and replacement byte. The
/// original is kept beside the value so reverting a byte to its committed byte drops the entry
/// instead of remembering a phantom change forever.
/// </summary>
internal sealed class HexPatchStore
{
    public const int MaxPatchedBytes = 4_000_000;

    /// <summary>
    /// Three parallel lists sharing one index, with offsets strictly ascending. An entry exists
    /// only while its value differs from its original.
    /// </summary>
    private readonly List<long> _offsets = new();
    private readonly List<byte> _values = new();
    private readonly List<byte> _originals = new();

    /// <summary>Identifies the current contents; it changes whenever they do.</summary>
    public long Version { get; private set; }

    /// <summary>The number of patched bytes, for the patch-space record cap.</summary>
    public int Count => _offsets.Count;

    public bool IsModified(long offset) => IndexOf(offset) >= 0;

    public bool TryGet(long offset, out byte value)
    {
        int index = IndexOf(offset);
        // The zero is a placeholder when the offset is not patched; only the return value says
        // whether a patch exists.
        value = index >= 0 ? _values[index] : (byte)0;
        return index >= 0;
    }

    /// <summary>Patches one byte. Returns the byte it replaced. <paramref name="original"/> supplies the committed byte the store has never seen.</summary>
    public byte Set(long offset, byte value, Func<long, byte> original)
    {
        int index = IndexOf(offset);
        if (index >= 0)
        {
            byte before = _values[index];
            // Writing the committed byte back removes the entry, so a byte that has been reverted
            // stops counting as modified.
            if (value == _originals[index]) RemoveAt(index); else _values[index] = value;
            Version++;
            return before;
        }

        // The callback runs only for offsets not already stored. An existing entry keeps the
        // committed byte it first recorded.
        byte committed = original(offset);
        // Setting an unpatched byte to its committed value adds nothing and leaves Version
        // unchanged.
        if (value != committed)
        {
            // IndexOf returned the complement of the insertion point, which keeps the offsets
            // ascending.
            int insert = ~index;
            _offsets.Insert(insert, offset);
            _values.Insert(insert, value);
            _originals.Insert(insert, committed);
            Version++;
        }
        return committed;
    }

    /// <summary>
    /// Applies a strictly ascending transaction by merging it with the already sorted patch set.
    /// A large ordered fill therefore costs O(patches + changes), instead of O(changes x patches).
    /// </summary>
    public void SetSorted(HexByteChange[] changes, bool useAfter, Func<long, byte> original)
    {
        if (changes.Length == 0)
            return;

        // The merge builds new lists and swaps them in at the end. If the original callback throws
        // partway through, the store is left as it was.
        int oldCount = _offsets.Count;
        var offsets = new List<long>(oldCount + changes.Length);
        var values = new List<byte>(oldCount + changes.Length);
        var committedValues = new List<byte>(oldCount + changes.Length);

        int source = 0, action = 0;
        while (source < oldCount || action < changes.Length)
        {
            // An old entry is copied through when the changes are used up or its offset comes
            // first.
            if (action == changes.Length || (source < oldCount && _offsets[source] < changes[action].Offset))
            {
                offsets.Add(_offsets[source]);
                values.Add(_values[source]);
                committedValues.Add(_originals[source]);
                source++;
                continue;
            }

            long offset = changes[action].Offset;
            byte value = useAfter ? changes[action].After : changes[action].Before;
            byte committed;
            // An existing entry at the same offset is consumed once, and its recorded committed
            // byte is reused.
            if (source < oldCount && _offsets[source] == offset)
            {
                committed = _originals[source];
                source++;
            }
            else
            {
                committed = original(offset);
            }

            // A value equal to the committed byte is dropped, which is how an undo removes
            // patches.
            if (value != committed)
            {
                offsets.Add(offset);
                values.Add(value);
                committedValues.Add(committed);
            }
            action++;
        }

        _offsets.Clear();
        _offsets.AddRange(offsets);
        _values.Clear();
        _values.AddRange(values);
        _originals.Clear();
        _originals.AddRange(committedValues);
        Version++;
    }

    public void Clear()
    {
        _offsets.Clear();
        _values.Clear();
        _originals.Clear();
        Version++;
    }

    /// <summary>The patch-space records a set of offsets would add beyond the ones already present.</summary>
    public int CountNew(IEnumerable<long> offsets) => offsets.Count(o => IndexOf(o) < 0);

    /// <summary>
    /// Replaces the buffer's bytes with the modified ones in place, by walking the patches that fall
    /// inside the buffer. <paramref name="buffer"/> holds the logical file at <paramref name="offset"/>.
    /// </summary>
    public void Overlay(long offset, Span<byte> buffer)
    {
        if (buffer.IsEmpty || _offsets.Count == 0)
            return;

        long end = offset + buffer.Length;
        // LowerBound gives the first patch at or after the buffer start, and the loop stops at the
        // buffer end, so every index fits the buffer.
        for (int index = LowerBound(_offsets, _offsets.Count, offset); index < _offsets.Count && _offsets[index] < end; index++)
            buffer[(int)(_offsets[index] - offset)] = _values[index];
    }

    /// <summary>An immutable view of the current contents.</summary>
    public HexPatchSnapshot Snapshot() => new(_offsets.ToArray(), _values.ToArray());

    /// <summary>
    /// <see cref="Overlay"/> over a snapshot's sorted arrays, which may run off the main thread
    /// while the store keeps changing.
    /// </summary>
    internal static void OverlaySorted(long[] offsets, byte[] values, int count, long offset, Span<byte> buffer)
    {
        if (buffer.IsEmpty || count == 0)
            return;

        long end = offset + buffer.Length;
        for (int index = LowerBound(offsets, count, offset); index < count && offsets[index] < end; index++)
            buffer[(int)(offsets[index] - offset)] = values[index];
    }

    /// <returns>The index of <paramref name="offset"/>, or the complement of what it would insert at.</returns>
    private int IndexOf(long offset)
    {
        int low = 0, high = _offsets.Count - 1;
        while (low <= high)
        {
            // This form of the midpoint cannot overflow as low + high could.
            int mid = low + ((high - low) >> 1);
            long probe = _offsets[mid];
            if (probe == offset) return mid;
            if (probe < offset) low = mid + 1; else high = mid - 1;
        }
        return ~low;
    }

    private static int LowerBound(IReadOnlyList<long> offsets, int count, long offset)
    {
        int low = 0, high = count;
        while (low < high)
        {
            int mid = low + ((high - low) >> 1);
            if (offsets[mid] < offset) low = mid + 1; else high = mid;
        }
        return low;
    }

    private void RemoveAt(int index)
    {
        _offsets.RemoveAt(index);
        _values.RemoveAt(index);
        _originals.RemoveAt(index);
    }
}

/// <summary>
/// A byte source with the document's modifications laid over it, so every reader sees the edited file.
/// </summary>
internal sealed class HexEditedByteSource : IBinaryByteSource, IHexModificationMap
{
    private readonly IBinaryByteSource _base;
    private readonly HexPatchStore _patches;

    public HexEditedByteSource(IBinaryByteSource baseSource, HexPatchStore patches)
    {
        _base = baseSource;
        _patches = patches;
    }

    /// <summary>The committed source underneath the patches.</summary>
    public IBinaryByteSource Base => _base;

    public long Length => _base.Length;

    public int Read(long offset, Span<byte> destination)
    {
        // Only the bytes the base actually returned are overlaid. Patches replace bytes and never
        // change the length.
        int read = _base.Read(offset, destination);
        if (read > 0)
            _patches.Overlay(offset, destination[..read]);
        return read;
    }

    public bool IsModified(long offset) => _patches.IsModified(offset);
}

/// <summary>A byte source with an immutable patch snapshot laid over it.</summary>
internal sealed class HexOverlaySource : IBinaryByteSource
{
    private readonly IBinaryByteSource _base;
    private readonly HexPatchSnapshot _patches;

    public HexOverlaySource(IBinaryByteSource baseSource, HexPatchSnapshot patches)
    {
        _base = baseSource;
        _patches = patches;
    }

    public long Length => _base.Length;

    public int Read(long offset, Span<byte> destination)
    {
        int read = _base.Read(offset, destination);
        if (read > 0)
            _patches.Overlay(offset, destination[..read]);
        return read;
    }
}

/// <summary>Two stacks of transactions. A fresh edit abandons the redo half, just as a text editor does.</summary>
internal sealed class HexEditHistory
{
    private readonly Stack<HexEditTransaction> _undo = new();
    private readonly Stack<HexEditTransaction> _redo = new();

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public HexEditTransaction? NextUndo => _undo.Count > 0 ? _undo.Peek() : null;

    /// <summary>The action the next redo would replay, so the history can be peeked without committing to the redo.</summary>
    public HexEditTransaction? NextRedo => _redo.Count > 0 ? _redo.Peek() : null;

    /// <summary>Records an applied action and discards everything undone before it.</summary>
    public void Record(HexEditTransaction transaction)
    {
        // A new action invalidates the undone ones, so redo is cleared.
        _undo.Push(transaction);
        _redo.Clear();
    }

    public HexEditTransaction? PopUndo()
    {
        if (_undo.Count == 0) return null;
        var transaction = _undo.Pop();
        // An undone action moves to the redo stack so it can be replayed.
        _redo.Push(transaction);
        return transaction;
    }

    public HexEditTransaction? PopRedo()
    {
        if (_redo.Count == 0) return null;
        var transaction = _redo.Pop();
        _undo.Push(transaction);
        return transaction;
    }

    public void Clear()
    {
        _undo.Clear();
        _redo.Clear();
    }
}

/// <summary>
/// The edit layer of one opened file: its patches, its history, and whether edits are allowed.
/// </summary>
internal sealed class HexEditDocument
{
    /// <summary>Why the whole file is read-only. Null when it is writable.</summary>
    public string? SystemReadOnlyReason { get; set; }
    /// <summary>Whether the user has made the document read-only.</summary>
    public bool UserReadOnly { get; set; }

    public bool IsReadOnly => SystemReadOnlyReason != null || UserReadOnly;
    public bool IsModified => Patches.Count > 0;

    public HexPatchStore Patches { get; } = new();
    public HexEditHistory History { get; } = new();

    /// <summary>
    /// Turns visible bytes into a transaction by diffing them against the current bytes. Only the
    /// changed bytes are recorded, so a history entry costs the edit, never the selection.
    /// </summary>
    public static HexEditTransaction BuildOverwrite(string label, IBinaryByteSource logical, IEnumerable<long> offsets, byte[] values)
    {
        // The values are compared at every offset. For example, offsets {10, 20} with 4 values
        // check bytes 10–13 and 20–23. Near the end of the file only the bytes read are compared.
        var changes = new List<HexByteChange>();
        var visible = new byte[values.Length];
        foreach (long offset in offsets)
        {
            int read = logical.Read(offset, visible);
            for (int index = 0; index < read; index++)
            {
                if (visible[index] != values[index])
                    changes.Add(new HexByteChange(offset + index, visible[index], values[index]));
            }
        }
        return new HexEditTransaction(label, changes.ToArray());
    }

    public HexEditRefusal Apply(HexEditTransaction transaction, long fileLength, Func<long, byte> original)
    {
        // Everything is validated before any mutation, so a refusal leaves both the patches and
        // the history untouched.
        var refusal = Check(transaction, fileLength);
        if (refusal != HexEditRefusal.None)
            return refusal;

        // Only long, strictly ascending transactions use the merge. Others may hold duplicates or
        // any order, which Set handles one byte at a time.
        if (MergesSorted(transaction.Changes))
        {
            Patches.SetSorted(transaction.Changes, useAfter: true, original);
        }
        else
        {
            foreach (var change in transaction.Changes)
                Patches.Set(change.Offset, change.After, original);
        }
        // The transaction is recorded only after it has been applied.
        History.Record(transaction);
        return HexEditRefusal.None;
    }

    public HexEditTransaction? Undo(Func<long, byte> original)
    {
        if (IsReadOnly || History.NextUndo is not { } transaction)
            return null;
        // Undoing a change to a byte that was unmodified re-adds a patch record; refuse before
        // popping when that would break the cap, with the stack untouched.
        if (Patches.CountNew(transaction.Changes.Select(c => c.Offset)) + Patches.Count > HexPatchStore.MaxPatchedBytes)
            return null;
        // The transaction is popped only after the cap check passes.
        History.PopUndo();
        if (MergesSorted(transaction.Changes))
        {
            Patches.SetSorted(transaction.Changes, useAfter: false, original);
        }
        else
        {
            // Reverse order matters when an offset repeats. For A→B then B→C at one offset, undo
            // sets B and then A, ending at A.
            for (int index = transaction.Changes.Length - 1; index >= 0; index--)
                Patches.Set(transaction.Changes[index].Offset, transaction.Changes[index].Before, original);
        }
        return transaction;
    }

    public HexEditTransaction? Redo(Func<long, byte> original)
    {
        if (IsReadOnly || History.NextRedo is not { } transaction)
            return null;
        // Redo can re-add records that the undo removed, so it checks the same cap before popping.
        if (Patches.CountNew(transaction.Changes.Select(c => c.Offset)) + Patches.Count > HexPatchStore.MaxPatchedBytes)
            return null;
        History.PopRedo();
        if (MergesSorted(transaction.Changes))
        {
            Patches.SetSorted(transaction.Changes, useAfter: true, original);
        }
        else
        {
            foreach (var change in transaction.Changes)
                Patches.Set(change.Offset, change.After, original);
        }
        return transaction;
    }

    /// <summary>
    /// Transactions of 64 changes or fewer always use per-byte Set.
    /// </summary>
    private static bool MergesSorted(HexByteChange[] changes) => changes.Length > 64 && OffsetsStrictlyAscend(changes);

    /// <summary>Strict ascent implies sorted with no duplicates.</summary>
    private static bool OffsetsStrictlyAscend(HexByteChange[] changes)
    {
        for (int index = 1; index < changes.Length; index++)
            if (changes[index].Offset <= changes[index - 1].Offset)
                return false;
        return true;
    }

    /// <summary>Called after the file has been saved. The new version becomes the original.</summary>
    public void AcceptSaved() => Patches.Clear();

    /// <summary>Discards patches and the whole edit history: the committed file is accepted as the original.</summary>
    public void DiscardAll()
    {
        Patches.Clear();
        History.Clear();
    }

    private HexEditRefusal Check(HexEditTransaction transaction, long fileLength)
    {
        if (IsReadOnly)
            return HexEditRefusal.ReadOnly;
        if (transaction.Changes.Length == 0)
            return HexEditRefusal.NothingToChange;

        foreach (var change in transaction.Changes)
        {
            // The valid range is 0 to fileLength − 1; an offset equal to the length is refused.
            if (change.Offset < 0 || change.Offset >= fileLength)
                return HexEditRefusal.OutOfRange;
        }

        // The sum is widened to long before adding. Offsets that are already patched add no record
        // and so do not count toward the cap.
        return (long)Patches.Count + Patches.CountNew(transaction.Changes.Select(c => c.Offset)) > HexPatchStore.MaxPatchedBytes
            ? HexEditRefusal.TooManyChanges
            : HexEditRefusal.None;
    }
}
