/*
 * Keeps a bounded log of console entries grouped into sessions and hands out copies for display.
 * Each public change takes _gate, edits the entry and session lists, runs the helpers ending in
 * Locked, then raises Changed only after leaving the lock, so handlers run without holding _gate.
 * The limit counts only Message entries and drops the oldest first. Non-permanent sessions are
 * capped at MaxRetainedSessions, evicting old finished ones with their entries. Both kinds of
 * removal add to one pruned total, reported by a single notice at the head of the list.
 */
using System.Linq;

namespace TalnoLor.ConsoleModel
{
    internal sealed class ConsoleBuffer
    {
        public const int DefaultMaxEntries = 5000;
        public const int MinMaxEntries = 200;
        public const int MaxMaxEntries = 100000;
        public const int MaxRetainedSessions = 50;
        public event System.Action Changed;

        private readonly object _gate = new object();
        private readonly System.Collections.Generic.List<ConsoleEntry> _entries = new System.Collections.Generic.List<ConsoleEntry>();
        private readonly System.Collections.Generic.List<ConsoleSession> _sessions = new System.Collections.Generic.List<ConsoleSession>();
        /// <summary>
        /// Stays within MinMaxEntries..MaxMaxEntries because every assignment passes through
        /// ClampMaxEntries.
        /// </summary>
        private int _maxEntries = DefaultMaxEntries;
        private long _nextSequence;
        private long _nextSessionId;
        private long _prunedCount;
        /// <summary>
        /// The one notice entry reporting pruning; it is replaced rather than edited, and ClearAll
        /// resets it to null.
        /// </summary>
        private ConsoleEntry _retentionNotice;

        public ConsoleBuffer(int maxEntries = DefaultMaxEntries)
        {
            _maxEntries = ClampMaxEntries(maxEntries);
        }

        public int MaxEntries { get { lock (_gate) { return _maxEntries; } } }
        public int Count { get { lock (_gate) { return _entries.Count; } } }
        public long PrunedCount { get { lock (_gate) { return _prunedCount; } } }

        /// <summary>
        /// Example: 50 becomes 200, 150000 becomes 100000, and 5000 is kept.
        /// </summary>
        public static int ClampMaxEntries(int value)
            => value < MinMaxEntries ? MinMaxEntries : value > MaxMaxEntries ? MaxMaxEntries : value;

        public ConsoleSession StartSession(ConsoleSessionType type, string displayName,
            System.DateTimeOffset startedAt)
        {
            ConsoleSession session;
            lock (_gate)
            {
                // The counter only rises, so ids start at 1, are never reused, and no session gets
                // the 0 that the retention notice carries.
                session = new ConsoleSession(++_nextSessionId, type, displayName, startedAt);
                _sessions.Add(session);
                // A new session can push the non-permanent count past the cap and evict the oldest
                // finished session with its entries.
                PruneSessionsLocked();
            }
            Changed?.Invoke();
            return session;
        }

        public bool EndSession(ConsoleSession session, ConsoleSessionState state,
            System.DateTimeOffset endedAt)
        {
            bool ended;
            // Changed fires only when TryEnd reports true, so a repeated end raises no event.
            lock (_gate) ended = session.TryEnd(state, endedAt);
            if (ended) Changed?.Invoke();
            return ended;
        }

        /// <summary>
        /// Returns a new list, so callers can enumerate it while other threads change the buffer.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<ConsoleSession> Sessions
        { get { lock (_gate) return System.Linq.Enumerable.ToList(_sessions); } }

        public ConsoleEntry Append(ConsoleSession session, string message,
            ConsoleSeverity severity, ConsoleSource source, ConsoleCategory category,
            System.DateTimeOffset timestamp, string details = null,
            ConsoleSourceLocation location = null)
        {
            ConsoleEntry entry;
            lock (_gate)
            {
                // Sequence starts at 1 and rises across all sessions; SearchText is built once
                // here, including the session name.
                entry = new ConsoleEntry
                {
                    Sequence = ++_nextSequence,
                    Timestamp = timestamp,
                    Severity = severity,
                    Source = source,
                    Category = category,
                    SessionId = session.Id,
                    Message = message,
                    Details = details,
                    Location = location,
                    SearchText = ConsoleEntry.BuildSearchText(
                        message, details, source, category, session.DisplayName, location)
                };
                _entries.Add(entry);
                // DropEmptySessionsLocked relies on this count, so it must rise with each append
                // and fall with each pruned entry.
                session.EntryCount++;
                PruneLocked();
            }
            Changed?.Invoke();
            return entry;
        }

        public void SetMaxEntries(int maxEntries)
        {
            lock (_gate)
            {
                int clamped = ClampMaxEntries(maxEntries);
                // An unchanged limit returns early, skipping the prune and the Changed event.
                if (clamped == _maxEntries) return;
                _maxEntries = clamped;
                // Lowering the limit prunes at once; raising it brings back nothing already
                // removed.
                PruneLocked();
            }
            Changed?.Invoke();
        }

        private void PruneLocked()
        {
            // The notice takes no slot. Example: limit 200 with 203 messages gives an overflow of
            // 3.
            int messageOverflow = _entries.Count(e => e.Kind == ConsoleEntryKind.Message)
                - _maxEntries;
            if (messageOverflow <= 0) return;

            int pruned = 0, index = 0;
            // Oldest entries sit at the front; index advances only past the notice, because
            // RemoveAt shifts the next entry into the same slot.
            while (index < _entries.Count && pruned < messageOverflow)
            {
                var entry = _entries[index];
                if (entry.Kind == ConsoleEntryKind.RetentionNotice) { index++; continue; }
                _entries.RemoveAt(index);
                pruned++;
                var session = FindSessionLocked(entry.SessionId);
                // The guard keeps the count from going below zero.
                if (session != null && session.EntryCount > 0) session.EntryCount--;
            }
            if (pruned == 0) return;
            _prunedCount += pruned;
            UpdateRetentionNoticeLocked();
            DropEmptySessionsLocked();
        }

        private void UpdateRetentionNoticeLocked()
        {
            if (_retentionNotice != null) _entries.Remove(_retentionNotice);
            // Example: after 3 removals at limit 200 this reads "3 older entries were removed to
            // stay within the 200-entry retention limit."
            string text = _prunedCount.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " older entries were removed to stay within the "
                + _maxEntries.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + "-entry retention limit. Change it in Settings.";
            // Sequence 0, a MinValue timestamp and SessionId 0 set it apart from real entries;
            // Insert(0) keeps it first.
            _retentionNotice = new ConsoleEntry
            {
                Sequence = 0,
                Timestamp = System.DateTimeOffset.MinValue,
                Severity = ConsoleSeverity.Information,
                Source = ConsoleSource.Application,
                Category = ConsoleCategory.General,
                Kind = ConsoleEntryKind.RetentionNotice,
                SessionId = 0,
                Message = text,
                SearchText = ""
            };
            _entries.Insert(0, _retentionNotice);
        }

        // A prune can leave a session with zero remaining entries; drop it then, so
        // the filter never offers an empty session.
        private void DropEmptySessionsLocked()
        {
            // Active and permanent sessions stay even when empty.
            _sessions.RemoveAll(s => s.EntryCount == 0 && !s.IsActive && !s.IsPermanent);
        }

        private void PruneSessionsLocked()
        {
            // Only non-permanent sessions count; if every one is still active the loop returns,
            // leaving the cap exceeded.
            while (_sessions.Count(s => !s.IsPermanent) > MaxRetainedSessions)
            {
                // Sessions are appended in creation order, so the first match is the oldest
                // finished one.
                var oldest = _sessions.FirstOrDefault(s => !s.IsPermanent && !s.IsActive);
                if (oldest == null) return;
                _sessions.Remove(oldest);
                // Its entries of any kind leave with it and join the pruned total.
                int removed = _entries.RemoveAll(e => e.SessionId == oldest.Id);
                _prunedCount += removed;
                if (removed > 0) UpdateRetentionNoticeLocked();
            }
        }

        private ConsoleSession FindSessionLocked(long sessionId)
        {
            foreach (var s in _sessions)
                if (s.Id == sessionId) return s;
            return null;
        }

        // `Clear` clears the selected session's entries.
        public void ClearSession(long sessionId)
        {
            lock (_gate)
            {
                // The retention notice and other sessions' entries stay; an inactive,
                // non-permanent session is then dropped.
                _entries.RemoveAll(e => e.SessionId == sessionId && e.Kind == ConsoleEntryKind.Message);
                var session = FindSessionLocked(sessionId);
                if (session != null) session.EntryCount = 0;
                DropEmptySessionsLocked();
            }
            Changed?.Invoke();
        }

        // `Clear All` removes every entry, including Permanent's.
        public void ClearAll()
        {
            lock (_gate)
            {
                // The notice and pruned total are reset too, so later pruning counts from zero.
                _entries.Clear();
                _retentionNotice = null;
                _prunedCount = 0;
                foreach (var session in _sessions) session.EntryCount = 0;
                DropEmptySessionsLocked();
            }
            Changed?.Invoke();
        }

        public ConsoleSnapshot Snapshot()
        {
            // Arrays are copied under the lock, so later list changes do not reach the snapshot.
            lock (_gate) return new ConsoleSnapshot(_entries.ToArray(), _sessions.ToArray(),
                _maxEntries, _prunedCount);
        }
    }

    internal sealed record ConsoleSnapshot(
        System.Collections.Generic.IReadOnlyList<ConsoleEntry> Entries,
        System.Collections.Generic.IReadOnlyList<ConsoleSession> Sessions,
        int MaxEntries, long PrunedCount)
    {
        /// <summary>
        /// No entries or sessions, the default limit, nothing pruned.
        /// </summary>
        public static readonly ConsoleSnapshot Empty = new ConsoleSnapshot(
            System.Array.Empty<ConsoleEntry>(), System.Array.Empty<ConsoleSession>(),
            ConsoleBuffer.DefaultMaxEntries, 0);

        /// <summary>
        /// Excludes the retention notice.
        /// </summary>
        public int MessageCount => Entries.Count(e => e.Kind == ConsoleEntryKind.Message);

        /// <summary>
        /// Only sources of Message entries, each once, ordered by enum value, so the notice's
        /// Application source alone adds nothing.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<ConsoleSource> AvailableSources
            => Entries.Where(e => e.Kind == ConsoleEntryKind.Message)
                .Select(e => e.Source).Distinct()
                .OrderBy(s => (int)s).ToList();

        /// <summary>
        /// Returns null for an id not in this snapshot, such as a dropped session.
        /// </summary>
        public ConsoleSession FindSession(long sessionId)
        {
            foreach (var session in Sessions)
                if (session.Id == sessionId) return session;
            return null;
        }
    }
}
