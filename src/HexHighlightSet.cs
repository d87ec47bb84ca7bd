using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace TalnoLor
{
    /// <summary>The coloured byte ranges of one hex tab: sorted, never overlapping; a new range paints over the old.</summary>
    internal sealed class HexHighlightSet
    {
        private readonly List<HexHighlight> _entries = new();

        internal int Count => _entries.Count;

        /// <summary>Colours <paramref name="length"/> bytes from <paramref name="offset"/>, replacing what was there.</summary>
        internal void Add(long offset, long length, Color color)
        {
            // A zero or negative length adds nothing and leaves existing colours untouched.
            if (length <= 0)
            {
                return;
            }
            // Clearing the range first keeps entries non-overlapping, so the new colour wins
            // wherever it meets an old one.
            Subtract(offset, length);
            // Inserting before the first entry that starts later keeps the list sorted by Offset;
            // -1 means append. With entries at 0 and 20, a range at 10 goes in at index 1.
            int index = _entries.FindIndex(e => e.Offset > offset);
            _entries.Insert(index < 0 ? _entries.Count : index, new HexHighlight(offset, offset + length, color));
        }

        /// <summary>Whether any coloured byte lies in the range.</summary>
        internal bool ContainsAny(long offset, long length) =>
            _entries.Exists(e => e.Offset < offset + length && e.End > offset);

        /// <summary>Removes the colour from the range, cutting the ranges it crosses; true if anything changed.</summary>
        internal bool Subtract(long offset, long length)
        {
            long end = offset + length;
            bool changed = false;
            // Walks backwards so removing and inserting at i never shifts entries not yet visited.
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                var entry = _entries[i];
                if (entry.Offset >= end || entry.End <= offset)
                {
                    continue;
                }
                changed = true;
                _entries.RemoveAt(i);
                // The right piece goes in first, then the left piece is inserted at the same index
                // ahead of it, keeping order. Subtracting [4,6) from [0,10) leaves [0,4) then
                // [6,10).
                if (entry.End > end)
                {
                    _entries.Insert(i, entry with { Offset = end });
                }
                if (entry.Offset < offset)
                {
                    _entries.Insert(i, entry with { End = offset });
                }
            }
            return changed;
        }

        internal void Clear() => _entries.Clear();

        /// <summary>Calls <paramref name="action"/> for each range that touches the <paramref name="count"/> bytes from <paramref name="offset"/>.</summary>
        internal void ForEachIn(long offset, int count, Action<HexHighlight> action)
        {
            long end = offset + count;
            foreach (var entry in _entries)
            {
                // The list is sorted and disjoint, so the first entry starting at or past end ends
                // the scan.
                if (entry.Offset >= end)
                {
                    break;
                }
                if (entry.End > offset)
                {
                    action(entry);
                }
            }
        }
    }

    /// <summary>One coloured byte range: <see cref="Offset"/> up to, not including, <see cref="End"/>.</summary>
    internal readonly record struct HexHighlight(long Offset, long End, Color Color);
}
