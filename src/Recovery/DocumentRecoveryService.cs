/*
 * Tracks documents with unsaved text and writes each one's text to a recovery folder, so a later
 * run can offer it back. NotifyDirty records a document and arms one timer. The timer callback,
 * CaptureDue, picks the documents that have been idle for IdleDelay or dirty for MaxInterval and
 * hands them to Capture, which writes the content file and then its metadata through temp-file
 * replacement. StartSession must succeed first; until then CaptureNow, CaptureDue and
 * CaptureAllForCrash write nothing. LoadRecoverableDocuments reads the metadata of earlier
 * sessions, checks each content file against its SHA-256 hash and classifies the entry by its
 * session marker. The _gate lock guards the tracking tables, while text capture and snapshot
 * writes run outside it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TalnoLor.Logging;

namespace TalnoLor.Recovery;

/// <summary>
/// Crash recovery for unsaved documents. Each application run writes a session marker under
/// <c>sessions</c>; while a document has unsaved changes its text is snapshotted (after an idle
/// delay, at most a maximum interval apart, or on demand) to a content file and a metadata file
/// under <c>entries</c>. A clean shutdown marks the session clean; at the next start, snapshots of a
/// session that never closed cleanly are offered for recovery.
/// </summary>
internal sealed class DocumentRecoveryService : IDisposable
{
    /// <summary>
    /// Snapshot files are named "{session}_{document}" plus these suffixes. ContentPathFor swaps
    /// MetaSuffix for ContentSuffix, and PruneSessionMarkers reads the session id from the part
    /// before the underscore. Temp files carry TempInfix so that RemoveExpiredEntries can find them
    /// and age them out.
    /// </summary>
    private const string MetaSuffix = ".meta.json";
    private const string ContentSuffix = ".content";
    private const string SessionSuffix = ".session.json";
    private const string TempInfix = ".tmp.";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    /// <summary>
    /// Turns text into bytes for both the size check and the hash in Capture, and for the hash
    /// again in CheckContent, so the two hashes are computed over the same bytes.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(false);

    /// <summary>
    /// Guards _documents, _retained, _marker, _disposed, Limits and the session flags. Captures
    /// take it only briefly, never while reading text or writing snapshot files.
    /// </summary>
    private readonly object _gate = new();
    private readonly IRecoveryFileSystem _fs;
    private readonly IRecoveryContentProtector? _protector;
    private readonly IAppClock _clock;
    private readonly IAppLogger _log;
    /// <summary>
    /// Documents with unsaved changes, keyed by document id. NotifyDirty adds entries and only
    /// Release removes them.
    /// </summary>
    private readonly Dictionary<Guid, TrackedDocument> _documents = new();
    /// <summary>
    /// Ids whose snapshots MarkSessionClean keeps. Release drops the id from here as well.
    /// </summary>
    private readonly HashSet<Guid> _retained = new();
    /// <summary>
    /// One-shot timer. ScheduleLocked arms it for the next due time and CaptureDue re-arms it after
    /// each run; it never repeats on its own.
    /// </summary>
    private readonly Timer _timer;
    /// <summary>
    /// This run's marker, kept in memory so that MarkSessionClean can set the clean flag on the
    /// same object and rewrite it.
    /// </summary>
    private RecoverySessionMarker? _marker;
    private bool _disposed;

    public DocumentRecoveryService()
        : this(DefaultRecoveryRoot, new RealRecoveryFileSystem())
    {
    }

    /// <param name="protector">Seals snapshot content; null writes plaintext snapshots.</param>
    public DocumentRecoveryService(string root, IRecoveryFileSystem fileSystem, IRecoveryContentProtector? protector = null,
        IAppClock? clock = null, IAppLogger? logger = null)
    {
        Root = root;
        _fs = fileSystem;
        _protector = protector;
        _clock = clock ?? new SystemClock();
        _log = logger ?? AppLog.Logger;
        // Both due times are Infinite, so the timer starts disarmed until the first ScheduleLocked
        // call.
        _timer = new Timer(_ => CaptureDue(), null, Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>The recovery folder under the app data folder.</summary>
    public static string DefaultRecoveryRoot => Path.Combine(AppDataLocation.RootDirectory, "Recovery");

    /// <summary>The folder this service writes.</summary>
    public string Root { get; }

    private string SessionsDirectory => Path.Combine(Root, "sessions");

    private string EntriesDirectory => Path.Combine(Root, "entries");

    /// <summary>
    /// Replaced as a whole by ApplyLimits. Each use reads the current object, so new limits take
    /// effect at the next schedule, capture or cleanup.
    /// </summary>
    public RecoveryLimits Limits { get; private set; } = new();

    public bool SessionStarted { get; private set; }

    public Guid SessionId { get; private set; }

    /// <summary>True when the recovery folder could not be used this session.</summary>
    public bool IsRecoveryUnavailable { get; private set; }

    /// <summary>Raised with (document, skipped for size, size in bytes, limit in bytes) when a document's eligibility changes.</summary>
    public event Action<Guid, bool, long, long>? SnapshotEligibilityChanged;

    public void ApplyLimits(RecoveryLimits limits)
    {
        // A timer that is already armed keeps its due time until the next ScheduleLocked call
        // recomputes it.
        lock (_gate) Limits = limits;
    }

    /// <summary>Writes this run's session marker and removes expired leftovers.</summary>
    public void StartSession()
    {
        lock (_gate)
        {
            // Once a session has started, further calls return at once, so the session id and
            // marker stay fixed.
            if (SessionStarted) return;
            // This id names the marker file and prefixes every snapshot name written this run.
            SessionId = Guid.NewGuid();
            _marker = new RecoverySessionMarker
            {
                SessionId = SessionId,
                StartedUtc = _clock.Now.ToUniversalTime(),
                ApplicationVersion = AppInfo.Version,
            };
            try
            {
                _fs.CreateDirectory(SessionsDirectory);
                _fs.CreateDirectory(EntriesDirectory);
                // The marker is written before SessionStarted turns true, so snapshots of this
                // session are only written after its marker exists.
                WriteAtomically(MarkerPath(SessionId), JsonSerializer.Serialize(_marker, Json));
                SessionStarted = true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // SessionStarted stays false, so every capture path returns early; the return
                // below also skips pruning.
                IsRecoveryUnavailable = true;
                _log.Warning("Recovery", $"The recovery folder '{Root}' cannot be used; recovery is off this session.", ex);
                return;
            }
        }

        // Runs outside the lock. Passing SessionId keeps this run's marker from ever being pruned.
        PruneSessionMarkers(_fs, SessionsDirectory, EntriesDirectory, _clock.Now, Limits.SessionMarkerMaxAge, SessionId, _log);
        RemoveExpiredEntries();
    }

    /// <summary>Classifies every snapshot of earlier sessions that still awaits a decision.</summary>
    public IReadOnlyList<RecoveryEntry> LoadRecoverableDocuments()
    {
        var result = new List<RecoveryEntry>();
        // With no entries folder there is nothing to offer, and the result is an empty list.
        if (!_fs.DirectoryExists(EntriesDirectory)) return result;

        foreach (string metaPath in _fs.EnumerateFiles(EntriesDirectory, "*" + MetaSuffix))
        {
            string contentPath = ContentPathFor(metaPath);
            RecoveryEntryMetadata? metadata;
            try
            {
                metadata = JsonSerializer.Deserialize<RecoveryEntryMetadata>(_fs.ReadAllText(metaPath, 1024 * 1024));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                // Unreadable or malformed metadata is reported as a Corrupt entry without metadata
                // instead of being skipped, so it can still be discarded.
                result.Add(Corrupt(metaPath, contentPath, null, "The metadata cannot be read: " + ex.Message));
                continue;
            }
            // A metadata file holding the JSON literal null deserializes to null.
            if (metadata is null)
            {
                result.Add(Corrupt(metaPath, contentPath, null, "The metadata is empty."));
                continue;
            }
            // Resolved entries and this session's own snapshots are never offered. Before
            // StartSession, SessionStarted is false, so no session id is filtered out.
            if (metadata.State == RecoverySnapshotState.Obsolete || (SessionStarted && metadata.SessionId == SessionId))
                continue;

            // The content must exist, be readable (and openable when protected) and match its
            // hash; otherwise the entry is Corrupt but keeps its metadata.
            string? problem = CheckContent(contentPath, metadata);
            if (problem != null)
            {
                result.Add(Corrupt(metaPath, contentPath, metadata, problem));
                continue;
            }

            // No marker gives Ambiguous (pruned, absent or unreadable); a clean marker gives
            // CleanSessionLeftover, such as a retained snapshot; any other marker gives
            // CrashCandidate.
            RecoverySessionMarker? marker = ReadMarker(MarkerPath(metadata.SessionId));
            result.Add(new RecoveryEntry
            {
                MetaPath = metaPath,
                ContentPath = contentPath,
                Classification = RecoveryEntryClassification.Valid,
                Metadata = metadata,
                OriginalStatus = OriginalStatusOf(metadata),
                FromCleanSession = marker?.CleanShutdown == true,
                Disposition = marker is null ? RecoveryDisposition.Ambiguous
                    : marker.CleanShutdown ? RecoveryDisposition.CleanSessionLeftover
                    : RecoveryDisposition.CrashCandidate,
            });
        }
        // Newest snapshot first. Corrupt entries without metadata sort last through MinValue.
        return result.OrderByDescending(e => e.Metadata?.SnapshotUtc ?? DateTimeOffset.MinValue).ToList();
    }

    /// <summary>Records that a document has unsaved text; a snapshot follows after the idle delay.</summary>
    public void NotifyDirty(Guid documentId, string? filePath, string displayName, bool isUntitled, Func<string> captureText)
    {
        lock (_gate)
        {
            if (_disposed) return;
            var now = _clock.Now;
            // The first notification creates the record; later ones update it in place, so
            // CaptureText is always the latest delegate.
            if (!_documents.TryGetValue(documentId, out var doc))
            {
                doc = new TrackedDocument { FirstDirtyAt = now };
                _documents[documentId] = doc;
            }
            doc.FilePath = filePath;
            doc.DisplayName = displayName;
            doc.IsUntitled = isUntitled;
            doc.CaptureText = captureText;
            doc.LastDirtyAt = now;
            // Version counts notifications. Capture clears Pending only if no notification arrived
            // while it was writing.
            doc.Version++;
            doc.Pending = true;
            // CaptureDue clears FirstDirtyAt after a successful timed capture, so this restarts
            // the MaxInterval clock at the first change after it. With IdleDelay 5 s and
            // MaxInterval 60 s, typing every second never idles for 5 s, so a snapshot is forced
            // 60 s after FirstDirtyAt.
            doc.FirstDirtyAt ??= now;
            ScheduleLocked();
        }
    }

    /// <summary>Writes the document's snapshot now; false when nothing was written.</summary>
    public bool CaptureNow(Guid documentId)
    {
        TrackedDocument? doc;
        lock (_gate)
        {
            if (!SessionStarted || IsRecoveryUnavailable || _disposed || !_documents.TryGetValue(documentId, out doc))
                return false;
        }
        // Runs outside the lock. An untracked document returns false above without any write.
        return Capture(documentId, doc);
    }

    /// <summary>Keeps the document's snapshot past a clean shutdown (its changes were not saved).</summary>
    public void Retain(Guid documentId)
    {
        // MarkSessionClean consults this set only for documents that are still tracked.
        lock (_gate) _retained.Add(documentId);
    }

    public bool IsRetained(Guid documentId)
    {
        lock (_gate) return _retained.Contains(documentId);
    }

    /// <summary>Stops tracking the document (saved or closed); its snapshot is left for <see cref="RemoveSnapshot"/>.</summary>
    public void Release(Guid documentId)
    {
        lock (_gate)
        {
            // The snapshot files stay on disk. Once a document is released, MarkSessionClean no
            // longer deletes its snapshot, so RemoveSnapshot must remove it when it is no longer
            // wanted.
            _documents.Remove(documentId);
            _retained.Remove(documentId);
        }
    }

    /// <summary>Deletes the document's snapshot of this session.</summary>
    public void RemoveSnapshot(Guid documentId)
    {
        // The name is built from the current SessionId, so this reaches only this session's
        // snapshot. TryDelete skips missing files and logs failures.
        string meta = Path.Combine(EntriesDirectory, SnapshotName(documentId) + MetaSuffix);
        TryDelete(meta);
        TryDelete(ContentPathFor(meta));
    }

    /// <summary>The entry was restored into the editor; it is not offered again.</summary>
    public void MarkRestored(string metaPath) => Resolve(metaPath, m => m.RestoredUtc = _clock.Now.ToUniversalTime());

    /// <summary>The restored document was saved; its recovery record is spent.</summary>
    public void MarkSaved(string metaPath) => Resolve(metaPath, m => m.SavedUtc = _clock.Now.ToUniversalTime());

    /// <summary>The user discarded the entry: its files are deleted. False when they could not be.</summary>
    public bool DiscardRecoveryExplicitly(string metaPath)
    {
        try
        {
            // The metadata goes first. If the content delete then fails, the method returns false
            // after the metadata is already gone.
            if (_fs.FileExists(metaPath)) _fs.Delete(metaPath);
            string content = ContentPathFor(metaPath);
            if (_fs.FileExists(content)) _fs.Delete(content);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Warning("Recovery", $"Could not discard recovery entry '{metaPath}'.", ex);
            return false;
        }
    }

    /// <summary>Records a clean shutdown; snapshots of documents not retained are removed.</summary>
    public void MarkSessionClean()
    {
        List<Guid> drop;
        lock (_gate)
        {
            // Without a started session there is no marker to rewrite.
            if (!SessionStarted || _marker is null) return;
            _marker.CleanShutdown = true;
            _marker.ClosedUtc = _clock.Now.ToUniversalTime();
            // The ids are chosen under the lock; the files are deleted outside it.
            drop = _documents.Keys.Where(id => !_retained.Contains(id)).ToList();
        }
        foreach (var id in drop) RemoveSnapshot(id);
        // The snapshots are deleted before the marker is rewritten as clean. If this write fails,
        // the marker stays unclean, and at the next start any remaining snapshot of this session
        // is classified as a CrashCandidate.
        try { WriteAtomically(MarkerPath(SessionId), JsonSerializer.Serialize(_marker, Json)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Warning("Recovery", "Could not record the clean shutdown.", ex);
        }
    }

    /// <summary>Snapshots every pending document within <paramref name="budget"/>; used when the process is going down.</summary>
    public CrashCaptureResult CaptureAllForCrash(TimeSpan budget)
    {
        var result = new CrashCaptureResult();
        // The deadline uses the wall clock rather than _clock.
        var deadline = DateTime.UtcNow + budget;
        List<KeyValuePair<Guid, TrackedDocument>> docs;
        // Waits up to the whole budget for the gate; if another thread still holds it, the result
        // reports LockUnavailable and nothing is captured.
        if (!Monitor.TryEnter(_gate, budget))
        {
            result.LockUnavailable = true;
            return result;
        }
        try
        {
            if (_disposed) { result.Disposed = true; return result; }
            // Copies the pairs so that captures run without the lock. The TrackedDocument objects
            // are shared, so Capture's version check still applies.
            docs = _documents.ToList();
        }
        finally { Monitor.Exit(_gate); }

        result.Tracked = docs.Count;
        if (!SessionStarted || IsRecoveryUnavailable) return result;
        foreach (var (id, doc) in docs)
        {
            // Checked only before each capture, so one slow capture can run past the deadline; the
            // remaining documents are then left uncaptured.
            if (DateTime.UtcNow > deadline) { result.BudgetExhausted = true; break; }
            if (!doc.Pending) continue;
            result.Attempted++;
            if (Capture(id, doc)) result.Succeeded++;
            else if (doc.SkippedForSize) result.SkippedForSize++;
            else result.Failed++;
        }
        return result;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            // NotifyDirty, CaptureDue and ScheduleLocked check _disposed under the same lock, so
            // they never arm the disposed timer.
            _timer.Dispose();
        }
    }

    /// <summary>
    /// Deletes session markers older than <paramref name="maxAge"/> that no snapshot refers to any longer,
    /// never the current session's.
    /// </summary>
    public static SessionMarkerPruneResult PruneSessionMarkers(IRecoveryFileSystem fs, string sessionsDirectory,
        string entriesDirectory, DateTimeOffset now, TimeSpan maxAge, Guid? currentSession, IAppLogger log)
    {
        int scanned = 0, removed = 0, kept = 0, errors = 0;
        // All counts are zero when there is no sessions folder.
        if (!fs.DirectoryExists(sessionsDirectory)) return new SessionMarkerPruneResult(0, 0, 0, 0);

        // Session ids still named by any snapshot, taken from the text before the first underscore
        // of each metadata file name.
        var referenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (fs.DirectoryExists(entriesDirectory))
            foreach (string meta in fs.EnumerateFiles(entriesDirectory, "*" + MetaSuffix))
            {
                string name = Path.GetFileName(meta);
                int underscore = name.IndexOf('_');
                if (underscore > 0) referenced.Add(name[..underscore]);
            }

        foreach (string path in fs.EnumerateFiles(sessionsDirectory, "*" + SessionSuffix))
        {
            scanned++;
            string id = Path.GetFileName(path)[..^SessionSuffix.Length];
            try
            {
                bool current = currentSession is { } c && string.Equals(id, c.ToString("N"), StringComparison.OrdinalIgnoreCase);
                // Age comes from the marker's last write, that is its StartSession or
                // MarkSessionClean write. With a 30-day maxAge, a marker written 31 days ago that
                // no entry names is deleted; the same marker with one remaining entry is kept.
                bool old = now.UtcDateTime - fs.GetLastWriteTimeUtc(path) > maxAge;
                if (current || !old || referenced.Contains(id))
                {
                    kept++;
                    continue;
                }
                fs.Delete(path);
                removed++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A failure on one marker is counted and logged, and the loop goes on to the next.
                errors++;
                log.Warning("Recovery", $"Could not prune session marker '{path}'.", ex);
            }
        }
        return new SessionMarkerPruneResult(scanned, removed, kept, errors);
    }

    private bool Capture(Guid documentId, TrackedDocument doc)
    {
        string text;
        long version;
        // Version is read before the text, so a NotifyDirty during the write leaves Pending true.
        lock (_gate) version = doc.Version;
        // The delegate runs outside the lock. A null delegate yields empty text, and any exception
        // counts as a failed capture.
        try { text = doc.CaptureText?.Invoke() ?? ""; }
        catch (Exception ex)
        {
            _log.Warning("Recovery", $"Could not read the text of '{doc.DisplayName}' for a snapshot.", ex);
            return false;
        }

        byte[] bytes = Utf8NoBom.GetBytes(text);
        long limit = Limits.MaxSnapshotBytes;
        bool tooLarge = bytes.LongLength > limit;
        // The event fires only when eligibility flips, in either direction. With a 10 MiB limit,
        // text growing to 11 MiB raises (id, true, 11534336, 10485760).
        if (tooLarge != doc.SkippedForSize)
        {
            doc.SkippedForSize = tooLarge;
            SnapshotEligibilityChanged?.Invoke(documentId, tooLarge, bytes.LongLength, limit);
        }
        // A too-large document writes nothing and stays Pending, so later runs try again; any
        // earlier snapshot of it stays on disk.
        if (tooLarge) return false;

        // Length and hash cover the plaintext bytes, so CheckContent verifies the text after
        // opening sealed content.
        var metadata = new RecoveryEntryMetadata
        {
            FormatVersion = _protector is null ? RecoveryEntryMetadata.PlaintextFormatVersion : RecoveryEntryMetadata.CurrentFormatVersion,
            ContentProtected = _protector is not null,
            DisplayName = doc.DisplayName,
            DocumentId = documentId,
            OriginalPath = doc.FilePath,
            IsUntitled = doc.IsUntitled,
            SnapshotUtc = _clock.Now.ToUniversalTime(),
            SessionId = SessionId,
            ApplicationVersion = AppInfo.Version,
            ContentLength = bytes.LongLength,
            ContentHash = Convert.ToHexString(SHA256.HashData(bytes)),
        };
        // The original file's write time and length let OriginalStatusOf tell later whether it
        // changed. I/O errors leave these fields at their defaults, and the snapshot still goes
        // ahead.
        if (doc.FilePath is { } original)
        {
            try
            {
                metadata.OriginalExistedAtSnapshot = _fs.FileExists(original);
                if (metadata.OriginalExistedAtSnapshot)
                {
                    metadata.OriginalLastWriteTimeUtc = _fs.GetLastWriteTimeUtc(original);
                    metadata.OriginalLength = _fs.GetFileLength(original);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        string meta = Path.Combine(EntriesDirectory, SnapshotName(documentId) + MetaSuffix);
        try
        {
            string content = _protector is null ? text : RecoveryContentProtection.Seal(text, _protector);
            // Content is written before metadata, and entries are found by their metadata files. A
            // crash in between leaves a first snapshot invisible, or pairs an older metadata file
            // with new content, which then fails the checksum and shows as Corrupt.
            WriteAtomically(ContentPathFor(meta), content);
            WriteAtomically(meta, JsonSerializer.Serialize(metadata, Json));
            // Pending is cleared only if no notification arrived since the version was read.
            lock (_gate) if (doc.Version == version) doc.Pending = false;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or CryptographicRecoveryException)
        {
            _log.Warning("Recovery", $"Could not write the recovery snapshot of '{doc.DisplayName}'.", ex);
            return false;
        }
    }

    private void CaptureDue()
    {
        List<KeyValuePair<Guid, TrackedDocument>> due;
        lock (_gate)
        {
            if (_disposed || !SessionStarted || IsRecoveryUnavailable) return;
            var now = _clock.Now;
            // With IdleDelay 5 s and MaxInterval 60 s, a document changed 3 s ago but first
            // dirtied 61 s ago is due.
            due = _documents.Where(d => d.Value.Pending
                && (now - d.Value.LastDirtyAt >= Limits.IdleDelay || now - d.Value.FirstDirtyAt >= Limits.MaxInterval)).ToList();
        }
        foreach (var (id, doc) in due)
        {
            // FirstDirtyAt is reset only after a successful capture with no newer change; after a
            // failure the MaxInterval clock keeps running.
            if (Capture(id, doc))
                lock (_gate) if (!doc.Pending) doc.FirstDirtyAt = null;
        }
        lock (_gate) ScheduleLocked();
    }

    /// <summary>
    /// The caller must hold _gate. With nothing pending, the timer is not re-armed.
    /// </summary>
    private void ScheduleLocked()
    {
        if (_disposed || !_documents.Values.Any(d => d.Pending)) return;
        // The smaller of the two delays is used as the retry period for overdue documents.
        var retry = Limits.IdleDelay < Limits.MaxInterval ? Limits.IdleDelay : Limits.MaxInterval;
        var now = _clock.Now;
        // Each pending document is due at the earlier of its idle end and its interval end. With a
        // 5 s idle delay, a 60 s interval, a last change 2 s ago and a first change 20 s ago, it
        // waits min(3 s, 40 s) = 3 s. Overdue documents, such as ones that keep failing or are too
        // large, wait the retry period instead, never zero.
        var wait = _documents.Values.Where(d => d.Pending)
            .Select(d => Earlier(d.LastDirtyAt + Limits.IdleDelay, (d.FirstDirtyAt ?? d.LastDirtyAt) + Limits.MaxInterval) - now)
            .Min(w => w > TimeSpan.Zero ? w : retry);
        _timer.Change(wait, Timeout.InfiniteTimeSpan);
    }

    private static DateTimeOffset Earlier(DateTimeOffset a, DateTimeOffset b) => a < b ? a : b;

    /// <summary>
    /// Removes resolved and expired entries, then the oldest entries beyond the count and total-size budgets.
    /// </summary>
    private void RemoveExpiredEntries()
    {
        var now = _clock.Now;
        var kept = new List<(string Meta, DateTimeOffset Snapshot, long Bytes)>();
        foreach (string meta in _fs.EnumerateFiles(EntriesDirectory, "*" + MetaSuffix))
        {
            try
            {
                var metadata = JsonSerializer.Deserialize<RecoveryEntryMetadata>(_fs.ReadAllText(meta, 1024 * 1024));
                // An entry is expired when its snapshot is older than MaxAgeDays.
                bool expired = metadata is not null && now - metadata.SnapshotUtc > TimeSpan.FromDays(Limits.MaxAgeDays);
                // Metadata that reads as null is neither deleted nor counted. Any read error
                // leaves the entry untouched and outside the budgets.
                if (metadata?.State == RecoverySnapshotState.Obsolete || expired)
                {
                    _fs.Delete(meta);
                    TryDelete(ContentPathFor(meta));
                }
                else if (metadata is not null)
                {
                    string content = ContentPathFor(meta);
                    kept.Add((meta, metadata.SnapshotUtc, _fs.FileExists(content) ? _fs.GetFileLength(content) : 0));
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        }
        long total = 0;
        int count = 0;
        // Newest first, an entry survives only while its rank is within MaxEntryCount and the
        // running total stays within MaxTotalBytes. With a limit of 3 entries and 10 MB and sizes
        // of 4, 5, 2 and 1 MB, the 2 MB entry pushes the total to 11 MB and is deleted, and the 1
        // MB entry is fourth, so it is deleted too.
        foreach (var entry in kept.OrderByDescending(e => e.Snapshot))
        {
            if (++count <= Limits.MaxEntryCount && (total += entry.Bytes) <= Limits.MaxTotalBytes)
                continue;
            TryDelete(entry.Meta);
            TryDelete(ContentPathFor(entry.Meta));
        }
        // Removes temp files left by WriteAtomically before its Replace. Young temp files, such as
        // ones still being written, are kept.
        foreach (string temp in _fs.EnumerateFiles(EntriesDirectory, "*" + TempInfix + "*"))
        {
            if (now.UtcDateTime - _fs.GetLastWriteTimeUtc(temp) > Limits.TempFileMaxAge)
                TryDelete(temp);
        }
    }

    /// <summary>
    /// Marks the entry Obsolete after stamping it, so it is not offered again and is deleted at the
    /// next StartSession. A failure is only logged, so the entry may be offered again.
    /// </summary>
    private void Resolve(string metaPath, Action<RecoveryEntryMetadata> stamp)
    {
        try
        {
            var metadata = JsonSerializer.Deserialize<RecoveryEntryMetadata>(_fs.ReadAllText(metaPath, 1024 * 1024));
            if (metadata is null) return;
            stamp(metadata);
            metadata.State = RecoverySnapshotState.Obsolete;
            WriteAtomically(metaPath, JsonSerializer.Serialize(metadata, Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _log.Warning("Recovery", $"Could not update recovery entry '{metaPath}'.", ex);
        }
    }

    private string? CheckContent(string contentPath, RecoveryEntryMetadata metadata)
    {
        if (!_fs.FileExists(contentPath)) return "The snapshot content is missing.";
        try
        {
            // The read bound is derived from the current MaxSnapshotBytes.
            string stored = _fs.ReadAllText(contentPath, RecoveryContentProtection.EnvelopeBound(Limits.MaxSnapshotBytes));
            string text = metadata.ContentProtected
                ? RecoveryContentProtection.Open(stored, _protector ?? RecoveryContentProtection.Dpapi)
                : stored;
            byte[] bytes = Utf8NoBom.GetBytes(text);
            return string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), metadata.ContentHash, StringComparison.OrdinalIgnoreCase)
                ? null
                : "The snapshot content does not match its checksum.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException
                                       or CryptographicException or CryptographicRecoveryException or PlatformNotSupportedException)
        {
            return "The snapshot content cannot be read: " + ex.Message;
        }
    }

    private OriginalFileStatus OriginalStatusOf(RecoveryEntryMetadata metadata)
    {
        // Unchanged requires that the file existed at the snapshot and that both its write time
        // and its length still match. Anything else found, including a file that appeared after
        // the snapshot, is Changed; I/O errors give Unknown.
        if (metadata.IsUntitled || metadata.OriginalPath is null) return OriginalFileStatus.NotApplicable;
        try
        {
            if (!_fs.FileExists(metadata.OriginalPath)) return OriginalFileStatus.Missing;
            return metadata.OriginalExistedAtSnapshot
                   && _fs.GetLastWriteTimeUtc(metadata.OriginalPath) == metadata.OriginalLastWriteTimeUtc
                   && _fs.GetFileLength(metadata.OriginalPath) == metadata.OriginalLength
                ? OriginalFileStatus.Unchanged
                : OriginalFileStatus.Changed;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return OriginalFileStatus.Unknown;
        }
    }

    private RecoverySessionMarker? ReadMarker(string path)
    {
        try
        {
            // Any read or parse failure returns null, the same as a missing marker, which makes
            // the entry Ambiguous.
            return _fs.FileExists(path)
                ? JsonSerializer.Deserialize<RecoverySessionMarker>(_fs.ReadAllText(path, 64 * 1024))
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private static RecoveryEntry Corrupt(string metaPath, string contentPath, RecoveryEntryMetadata? metadata, string reason) => new()
    {
        MetaPath = metaPath,
        ContentPath = contentPath,
        Classification = RecoveryEntryClassification.Corrupt,
        Metadata = metadata,
        OriginalStatus = OriginalFileStatus.Unknown,
        CorruptReason = reason,
        Disposition = RecoveryDisposition.Corrupt,
    };

    private void WriteAtomically(string path, string content)
    {
        // The GUID keeps the temp names of writers to the same path apart. The target is replaced
        // only after the new text has been written and flushed.
        string temp = path + TempInfix + Guid.NewGuid().ToString("N");
        _fs.WriteAllTextWithFlush(temp, content);
        _fs.Replace(temp, path);
    }

    private void TryDelete(string path)
    {
        try { if (_fs.FileExists(path)) _fs.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Warning("Recovery", $"Could not delete '{path}'.", ex);
        }
    }

    /// <summary>
    /// The "N" format has no hyphens or underscores, so the first underscore in a snapshot name
    /// always separates the session id from the document id.
    /// </summary>
    private string MarkerPath(Guid sessionId) => Path.Combine(SessionsDirectory, sessionId.ToString("N") + SessionSuffix);

    private string SnapshotName(Guid documentId) => SessionId.ToString("N") + "_" + documentId.ToString("N");

    /// <summary>
    /// metaPath must end with MetaSuffix; the range strips it before the content suffix is added.
    /// </summary>
    private static string ContentPathFor(string metaPath) => metaPath[..^MetaSuffix.Length] + ContentSuffix;

    private sealed class TrackedDocument
    {
        public string? FilePath;
        public string DisplayName = "";
        public bool IsUntitled;
        public Func<string>? CaptureText;
        /// <summary>
        /// LastDirtyAt drives the idle delay. FirstDirtyAt drives MaxInterval, and null means no
        /// change since the last successful timed capture.
        /// </summary>
        public DateTimeOffset LastDirtyAt;
        public DateTimeOffset? FirstDirtyAt;
        public long Version;
        public bool Pending;
        /// <summary>
        /// The eligibility last reported through SnapshotEligibilityChanged, so the event fires
        /// only on a change.
        /// </summary>
        public bool SkippedForSize;
    }
}
