using TalnoLor.Logging;
using TalnoLor.Project;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TalnoLor.WorkspaceCache;

/// <summary>
/// One file seen in a walk, represented for the cache: its normalised identity and the
/// fingerprint a record of it is validated against.
/// </summary>
/// <param name="NormalizedPath">The analysis-normal absolute path, as in
/// <see cref="ProjectPathPolicy"/> paths.</param>
/// <param name="Language">The file's language.</param>
/// <param name="Length">The file's byte length.</param>
/// <param name="LastWriteUtcTicks">The UTC ticks of its last write time.</param>
/// <param name="Fingerprint">The SHA-256 of the file's content as 64 lower case hex digits.</param>
internal sealed record WorkspaceCacheLiveFile(
    string NormalizedPath,
    RtlLanguage Language,
    long Length,
    long LastWriteUtcTicks,
    string Fingerprint);

/// <summary>
/// The on-disk half of the workspace cache: a project's manifest, the per-file record files next
/// to it, the generation that counts successful analyses, and the eviction that keeps the
/// directory from growing without bound.
/// </summary>
/// <remarks>
/// <para>
/// Layout under <see cref="WorkspaceCacheLocation.ProjectDirectory"/>: <c>project.json</c> is the
/// manifest — the cache format version, the app version that wrote the directory, the project's
/// path, a generation counter, last-used and completed timestamps, and one entry per cached file
/// with its path, language, length, write time and fingerprint. <c>records/</c> holds one
/// <c>.json</c> file per member, written by <see cref="HdlStructuralRecordJson"/>.
/// </para>
/// <para>
/// Crash consistency rides two rules. Every file is written whole to a temporary name and
/// renamed over the destination, so a reader sees the previous complete bytes or the new ones,
/// never a mixture. And the manifest that makes a record usable is the last file written: a
/// crash after a record but before the manifest leaves a record the next walk will not trust —
/// its path is not in the manifest — so the cost is one re-extracted file, never a wrong result.
/// </para>
/// </remarks>
internal sealed class WorkspaceCacheStore
{
    /// <summary>The manifest format version; a file of any other version is never silently reused.</summary>
    public const int ManifestFormatVersion = 1;

    /// <summary>
    /// The size cap on a single member's record file: 128 MB. A member larger than this is
    /// declared uncacheable with a reason and re-extracted each cycle rather than building an
    /// unbounded record.
    /// </summary>
    public const long MaxRecordBytes = 128 * 1024 * 1024;

    /// <summary>
    /// The per-project guideline on total member record bytes: 256 MB, surfaced through the
    /// project's log when exceeded. No member record is ever deleted to keep the directory under
    /// it: every record a project holds is one of that project's current members, and evicting a
    /// recomputable input would silently turn the guideline into a diagnostic count. Eviction only
    /// ever removes what the manifest lists no more — orphaned records and stale partitions.
    /// </summary>
    public const long ProjectByteCap = 256 * 1024 * 1024;

    /// <summary>The manifest's own size cap, refused before it is ever read (16 MB).</summary>
    public const long MaxManifestBytes = 16 * 1024 * 1024;

    /// <summary>The maximum number of project directories kept; older ones expire first.</summary>
    public const int ProjectDirectoryCap = 32;

    /// <summary>The log category.</summary>
    private const string LogCategory = "WorkspaceCache";

    /// <summary>The infix carrying a write in progress; a record file still wearing it after a day is swept.</summary>
    private const string TempInfix = ".dravilia-tmp.";

    /// <summary>
    /// The lock guards _memo, _manifest, _generation and both include keys.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Memo keys are normalised paths compared case-insensitively. Manifest keys are comparison
    /// keys.
    /// </summary>
    private readonly Dictionary<string, HdlStructuralRecord> _memo =
        new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, ManifestEntry>? _manifest;   // lazily loaded; null until the first read
    private long _generation;
    private string? _includeDirectoriesKey;                 // recorded incdirs; null on a pre-incdirs manifest
    private string? _currentIncludeDirectoriesKey;          // the key the current walk builds under

    /// <summary>
    /// Initialises a store for one project under <see cref="WorkspaceCacheLocation.RootDirectory"/>.
    /// Nothing is read until the first lookup.
    /// </summary>
    /// <param name="projectFilePath">The full path of the project.</param>
    public WorkspaceCacheStore(string projectFilePath)
    {
        // The constructor touches no file; the first lookup does.
        ProjectFilePath = projectFilePath;
        Directory = WorkspaceCacheLocation.ProjectDirectory(projectFilePath);
    }

    /// <summary>The project this store caches; comparable across processes with <see cref="ProjectPathPolicy.ComparisonKey"/>.</summary>
    public string ProjectFilePath { get; }

    /// <summary>This project's cache directory.</summary>
    public string Directory { get; }

    /// <summary>The directory holding the per-file record files.</summary>
    public string RecordsDirectory => Path.Combine(Directory, "records");

    /// <summary>The manifest file's path.</summary>
    public string ManifestPath => Path.Combine(Directory, "project.json");

    /// <summary>
    /// Looks a file's manifest entry up and reports whether the file's cheap identity — language,
    /// length and last write time — still matches what the entry recorded. A match means the file
    /// is unchanged without reading or hashing its bytes, which is the whole point of the
    /// stat-only pre-pass; a mismatch, a missing entry or an absent manifest means the file is
    /// live and only bytes can clear it.
    /// </summary>
    /// <param name="normalizedPath">The file's analysis-normal path.</param>
    /// <param name="language">The file's language.</param>
    /// <param name="length">The file's current byte length.</param>
    /// <param name="lastWriteUtcTicks">The file's current last-write time as UTC ticks.</param>
    /// <param name="fingerprint">The recorded content fingerprint, present only on a match.</param>
    /// <returns><c>true</c> when the recorded identity matches, so the record is trusted outright.</returns>
    public bool TryTrustByStat(string normalizedPath, RtlLanguage language, long length,
        long lastWriteUtcTicks, out string fingerprint)
    {
        // Every false return leaves the fingerprint empty.
        fingerprint = "";
        Dictionary<string, ManifestEntry>? manifest = LoadManifest();
        if (manifest is null)
        {
            return false;
        }

        if (!manifest.TryGetValue(ProjectPathPolicy.ComparisonKey(normalizedPath), out ManifestEntry? entry))
        {
            return false;
        }

        // All three must match. A touch that changes only the write time still sends the file to
        // hashing.
        if (entry.Language != language || entry.Length != length || entry.Ticks != lastWriteUtcTicks)
        {
            return false;
        }

        fingerprint = entry.Fingerprint;
        // An entry whose "f" was absent or null carries an empty fingerprint. It is never trusted
        // by stat, even when everything else matches.
        return fingerprint.Length > 0;
    }

    /// <summary>
    /// Writes one member's record file and memoises it, provided it is not uncacheable. The record
    /// becomes usable only once the manifest that names it is published.
    /// </summary>
    /// <param name="record">The record to store.</param>
    /// <returns><c>true</c> when the record was stored.</returns>
    public bool Store(HdlStructuralRecord record)
    {
        if (record.UncacheableReason is not null)
        {
            return false;
        }

        byte[] bytes = record.SerializedBytes ?? HdlStructuralRecordJson.Write(record);
        // After this store the on-disk file is the only copy; the in-memory bytes are dragged no
        // further than the write below.
        record.SerializedBytes = null;
        // With neither precomputed nor freshly written bytes, nothing is written and the memo is
        // left as it was.
        if (bytes is null)
        {
            return false;
        }

        // The file is written before the memo is updated, so a memoised record always had a
        // successful write behind it.
        if (!WriteAtomic(Path.Combine(RecordsDirectory, WorkspaceCacheLocation.RecordFileName(record.NormalizedPath)), bytes))
        {
            return false;
        }

        lock (_lock)
        {
            _memo[record.NormalizedPath] = record;
        }

        return true;
    }

    /// <summary>
    /// The committed record of a file whose manifest entry has this language and fingerprint:
    /// from memory when memoised, else read from its record file; null on any mismatch or fault.
    /// </summary>
    public HdlStructuralRecord? TryGetRecord(string normalizedPath, RtlLanguage language, string fingerprint)
    {
        Dictionary<string, ManifestEntry>? manifest = LoadManifest();
        // The manifest is consulted before the memo, so a record that Store has written but no
        // Complete has published yet is never returned. The memo alone cannot make a record
        // usable.
        if (manifest is null
            || !manifest.TryGetValue(ProjectPathPolicy.ComparisonKey(normalizedPath), out ManifestEntry? entry)
            || entry.Language != language
            || !string.Equals(entry.Fingerprint, fingerprint, StringComparison.Ordinal))
        {
            return null;
        }

        lock (_lock)
        {
            // The memo can hold a record stored this walk for new content while the manifest still
            // names the old fingerprint. The fingerprint comparison sends that case to the disk
            // check, which then also misses.
            if (_memo.TryGetValue(normalizedPath, out HdlStructuralRecord? memo)
                && string.Equals(memo.ContentFingerprint, fingerprint, StringComparison.Ordinal))
            {
                return memo;
            }
        }

        try
        {
            string path = Path.Combine(RecordsDirectory, WorkspaceCacheLocation.RecordFileName(normalizedPath));
            // The same per-record cap applies on read, so an oversized or replaced file is refused
            // before parsing.
            if (!File.Exists(path) || new FileInfo(path).Length > MaxRecordBytes)
            {
                return null;
            }

            using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            HdlStructuralRecord? record = HdlStructuralRecordJson.Read(stream);
            // The record file's name comes from the path alone, so it may already hold a newer
            // Store's content that is not yet committed. It is checked against the committed
            // language and fingerprint before use.
            if (record is null
                || record.Language != language
                || !string.Equals(record.ContentFingerprint, fingerprint, StringComparison.Ordinal))
            {
                return null;
            }

            lock (_lock)
            {
                _memo[normalizedPath] = record;
            }

            return record;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            AppLog.Logger.Warning(LogCategory, $"The workspace cache record of '{normalizedPath}' could not be read.", exception);
            return null;
        }
    }

    /// <summary>
    /// Publishes the manifest of a completed walk over exactly these live files, last of all its
    /// writes, and drops the record files it no longer names. Returns the number of records removed.
    /// </summary>
    public int Complete(IReadOnlyList<WorkspaceCacheLiveFile> liveFiles)
    {
        var entries = new Dictionary<string, ManifestEntry>(StringComparer.Ordinal);
        // Record file names are compared case-insensitively, so a name differing only in case
        // still counts as live during pruning.
        var liveFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (WorkspaceCacheLiveFile file in liveFiles)
        {
            // Two live files with the same comparison key collapse into one entry, and the later
            // one wins.
            entries[ProjectPathPolicy.ComparisonKey(file.NormalizedPath)] = new ManifestEntry(
                file.NormalizedPath, file.Language, file.Length, file.LastWriteUtcTicks, file.Fingerprint);
            liveFileNames.Add(WorkspaceCacheLocation.RecordFileName(file.NormalizedPath));
        }

        lock (_lock)
        {
            // This runs under the lock because WriteManifest increments _generation and reads
            // _currentIncludeDirectoriesKey. Each call raises the generation by one: a manifest at
            // generation 7 is rewritten as 8.
            WriteManifest(entries);
            _manifest = entries;
            // From here the recorded key is the one this walk ran under, so the next
            // EnsureIncludeDirectoriesCurrent with the same key keeps the cache.
            _includeDirectoriesKey = _currentIncludeDirectoriesKey;
        }

        // Pruning runs after the new manifest is published, so a record file is deleted only once
        // no committed manifest names it.
        return PruneRecords(liveFileNames);
    }

    /// <summary>
    /// The number of record files currently on disk, for the benchmark's storage proxy.
    /// </summary>
    public int RecordFileCount
    {
        get
        {
            try
            {
                // Temporary files end in a GUID after the ".json", so they never match "*.json"
                // and are not counted. Any failure reads as an empty directory.
                return System.IO.Directory.Exists(RecordsDirectory)
                    ? System.IO.Directory.GetFiles(RecordsDirectory, "*.json").Length
                    : 0;
            }
            catch
            {
                return 0;
            }
        }
    }

    /// <summary>The total bytes on disk across the record files, for the benchmark's storage proxy.</summary>
    public long RecordBytes
    {
        get
        {
            try
            {
                return System.IO.Directory.Exists(RecordsDirectory)
                    ? new DirectoryInfo(RecordsDirectory).GetFiles("*.json").Sum(f => f.Length)
                    : 0;
            }
            catch
            {
                return 0;
            }
        }
    }

    /// <summary>Whether a manifest was loaded with at least one entry.</summary>
    public bool HasManifest
    {
        get
        {
            Dictionary<string, ManifestEntry>? manifest = LoadManifest();
            return manifest is not null && manifest.Count > 0;
        }
    }

    /// <summary>
    /// Binds the store to the include search path set a workspace walk is about to run under, and
    /// discards a cached project built under a different one: preprocessor <c>include</c> resolution runs
    /// through these paths, so a record cannot be shared across them even when the project path
    /// is the same. The walk calls this once before it consults anything.
    /// </summary>
    /// <param name="includeDirectoriesKey">An opaque key for the include directory set; only
    /// equality matters, so its format is whatever the caller chooses as long as it is stable.</param>
    public void EnsureIncludeDirectoriesCurrent(string includeDirectoriesKey)
    {
        // The manifest is loaded first so that _includeDirectoriesKey holds the recorded value
        // before the comparison.
        LoadManifest();
        bool changed;
        lock (_lock)
        {
            _currentIncludeDirectoriesKey = includeDirectoriesKey;
            // A manifest written without "incdirs" compares as an empty key. Any non-empty key
            // then clears it, while an empty key keeps it.
            string recorded = _includeDirectoriesKey ?? "";
            Dictionary<string, ManifestEntry>? manifest = _manifest;
            // An absent or empty manifest is never cleared, because there is nothing built under
            // another search path to discard.
            changed = manifest is not null && manifest.Count > 0 && recorded != includeDirectoriesKey;
            if (changed)
            {
                _manifest = new Dictionary<string, ManifestEntry>(StringComparer.Ordinal);
                _memo.Clear();
            }
        }

        if (changed)
        {
            AppLog.Logger.Information(LogCategory,
                $"Workspace cache at '{Directory}' was built with another include search path; clearing it.");
            // In-memory state is reset under the lock, and the files are deleted outside it.
            ClearFilesOnly();
        }
    }

    /// <summary>
    /// Whether the manifest's committed state carries leftovers from a superseded build — files
    /// renamed or deleted — that automatic pruning deliberately leaves in place.
    /// </summary>
    public bool CompactionPending { get; set; }

    /// <summary>The generation recorded in the manifest; zero when there is none or it did not parse.</summary>
    public long Generation
    {
        get
        {
            LoadManifest();
            lock (_lock)
            {
                return _generation;
            }
        }
    }

    /// <summary>
    /// Returns a file's committed content identity without reading its bytes. Null when the
    /// manifest has no entry or one with no recorded identity.
    /// </summary>
    /// <param name="normalizedPath">The file's analysis-normal path.</param>
    /// <returns>The 64-character lower case hex fingerprint, or null.</returns>
    public string? ManifestFingerprintFor(string normalizedPath)
    {
        Dictionary<string, ManifestEntry>? manifest = LoadManifest();
        return manifest is not null
               && manifest.TryGetValue(ProjectPathPolicy.ComparisonKey(normalizedPath), out ManifestEntry? entry)
               && entry.Fingerprint.Length > 0
            ? entry.Fingerprint
            : null;
    }

    /// <summary>A one-line summary — generation, record file count, on-disk bytes — for the log.</summary>
    /// <returns>The summary text.</returns>
    public string Describe()
    {
        return $"generation {Generation}, {RecordFileCount} record(s), {RecordBytes / 1024} KB on disk";
    }

    private Dictionary<string, ManifestEntry>? LoadManifest()
    {
        lock (_lock)
        {
            if (_manifest is not null)
            {
                return _manifest;
            }

            var entries = new Dictionary<string, ManifestEntry>(StringComparer.Ordinal);
            bool incompatible = false;

            try
            {
                // A manifest over MaxManifestBytes is treated as absent, not as incompatible. Its
                // files stay on disk until the next Complete overwrites the manifest and prunes.
                if (File.Exists(ManifestPath) && new FileInfo(ManifestPath).Length <= MaxManifestBytes)
                {
                    using FileStream stream = new(ManifestPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    using JsonDocument document = JsonDocument.Parse(stream);
                    JsonElement root = document.RootElement;
                    // The record format version is part of the check too, so a change in
                    // HdlStructuralRecordJson.FormatVersion invalidates the whole directory, not
                    // just individual records.
                    if (root.TryGetProperty("v", out JsonElement version)
                        && version.GetInt32() == ManifestFormatVersion
                        && root.TryGetProperty("fmt", out JsonElement format)
                        && format.ValueKind == JsonValueKind.Number
                        && format.GetInt32() == HdlStructuralRecordJson.FormatVersion)
                    {
                        _generation = root.TryGetProperty("gen", out JsonElement generation)
                                      && generation.ValueKind == JsonValueKind.Number
                            ? generation.GetInt64()
                            : 0;
                        _includeDirectoriesKey = root.TryGetProperty("incdirs", out JsonElement recordedIncdirs)
                                                 && recordedIncdirs.ValueKind == JsonValueKind.String
                            ? recordedIncdirs.GetString()
                            : null;

                        foreach (JsonElement element in root.GetProperty("files").EnumerateArray())
                        {
                            string path = element.GetProperty("p").GetString() ?? "";
                            if (path.Length == 0)
                            {
                                continue;
                            }

                            entries[ProjectPathPolicy.ComparisonKey(path)] = new ManifestEntry(
                                path,
                                (RtlLanguage)element.GetProperty("l").GetInt32(),
                                element.GetProperty("n").GetInt64(),
                                element.GetProperty("t").GetInt64(),
                                element.GetProperty("f").GetString() ?? "");
                        }
                    }
                    else
                    {
                        incompatible = true;
                    }
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                                  or JsonException or KeyNotFoundException
                                                  or InvalidOperationException or FormatException)
            {
                AppLog.Logger.Warning(LogCategory,
                    $"The workspace cache manifest at '{ManifestPath}' could not be read; starting cold.",
                    exception);
                // A manifest that failed partway may have filled some entries. Discarding all of
                // them means a half-read manifest never trusts anything.
                entries.Clear();
            }

            // Even after a failed read, an empty dictionary is cached. A broken manifest is read
            // once per store, never retried, and LoadManifest returns non-null from then on.
            _manifest = entries;

            // Only a version mismatch clears files; a parse failure does not. The deletion runs
            // while the lock is held, and ClearFilesOnly does not take it again.
            if (incompatible)
            {
                AppLog.Logger.Information(LogCategory,
                    $"Workspace cache at '{Directory}' is in another record format; clearing it.");
                ClearFilesOnly();
            }

            return _manifest;
        }
    }

    /// <summary>
    /// Deletes this project's records and manifest and forgets them in memory, so the next walk rebuilds
    /// the index from the source files. Nothing outside the project's cache directory is touched.
    /// </summary>
    public void Clear()
    {
        // Memory is reset before any file is deleted. The include key goes back to null, so an
        // empty manifest is never treated as needing a clear.
        lock (_lock)
        {
            _manifest = new Dictionary<string, ManifestEntry>(StringComparer.Ordinal);
            _memo.Clear();
            _includeDirectoriesKey = null;
            CompactionPending = false;
        }
        ClearFilesOnly();
    }

    private void ClearFilesOnly()
    {
        try
        {
            if (System.IO.Directory.Exists(RecordsDirectory))
            {
                // If this throws, the manifest is left in place. Lookups then miss on the absent
                // record files instead of reading stale ones.
                System.IO.Directory.Delete(RecordsDirectory, recursive: true);
            }

            TryDelete(ManifestPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            AppLog.Logger.Warning(LogCategory,
                $"Could not clear the workspace cache at '{Directory}'.",
                exception);
        }
    }

    private void WriteManifest(Dictionary<string, ManifestEntry> entries)
    {
        using MemoryStream stream = new();
        using (Utf8JsonWriter writer = new(stream))
        {
            writer.WriteStartObject();
            writer.WriteNumber("v", ManifestFormatVersion);
            writer.WriteNumber("fmt", HdlStructuralRecordJson.FormatVersion);
            writer.WriteString("app", AppInfo.Version);
            writer.WriteString("project", ProjectFilePath);
            writer.WriteNumber("lastUsedUtc", DateTime.UtcNow.Ticks);
            writer.WriteNumber("gen", ++_generation);
            writer.WriteNumber("completedUtc", DateTime.UtcNow.Ticks);
            // Before any walk has bound a key, "incdirs" is omitted. It then reads back as null
            // and compares as an empty key.
            if (_currentIncludeDirectoriesKey is not null)
            {
                writer.WriteString("incdirs", _currentIncludeDirectoriesKey);
            }

            writer.WriteStartArray("files");
            // The order is sorted so the same file set always serialises in the same order.
            foreach (ManifestEntry entry in entries.Values.OrderBy(e => e.Path, StringComparer.OrdinalIgnoreCase))
            {
                writer.WriteStartObject();
                writer.WriteString("p", entry.Path);
                writer.WriteNumber("l", (int)entry.Language);
                writer.WriteNumber("n", entry.Length);
                writer.WriteNumber("t", entry.Ticks);
                writer.WriteString("f", entry.Fingerprint);
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        WriteAtomic(ManifestPath, stream.ToArray());
    }

    // Drops record files the manifest no longer lists and sweeps temporary files an interrupted
    // write left behind. Returns the number of record files removed.
    private int PruneRecords(HashSet<string> liveFileNames)
    {
        if (!System.IO.Directory.Exists(RecordsDirectory))
        {
            return 0;
        }

        int removed = 0;
        var keptFiles = new List<FileInfo>();
        foreach (FileInfo file in new DirectoryInfo(RecordsDirectory).GetFiles())
        {
            // Temporary names never equal a live record name. Sweeping them only by age keeps a
            // concurrent write's file in place.
            if (file.Name.Contains(TempInfix, StringComparison.Ordinal))
            {
                // A write still in flight, or a crash's leftovers; only an old one is swept, so a
                // concurrent write keeps its file.
                if (DateTime.UtcNow - file.LastWriteTimeUtc > TimeSpan.FromDays(1))
                {
                    TryDelete(file.FullName);
                }

                continue;
            }

            if (!liveFileNames.Contains(file.Name))
            {
                // A failed delete is not counted and is retried on the next Complete. A file that
                // is already gone counts as removed.
                if (TryDelete(file.FullName))
                {
                    removed++;
                }

                continue;
            }

            keptFiles.Add(file);
        }

        // Only records still named by the manifest count toward the guideline. For example, 300 MB
        // of kept records logs "300 MB … over the 256 MB guideline".
        long totalBytes = keptFiles.Sum(f => f.Length);
        if (totalBytes > ProjectByteCap)
        {
            // The guideline is only reported: every record here is one of this project's current
            // members, so evicting it would only force a re-extraction that rebuilds it.
            AppLog.Logger.Information(LogCategory,
                $"The workspace cache of this project holds {totalBytes / (1024 * 1024)} MB of member records, over the {ProjectByteCap / (1024 * 1024)} MB guideline; nothing is evicted because every record is a current member's.");
        }

        return removed;
    }

    // Expires the project directories beyond the cap, least recently written manifest first, and
    // removes old directories that never got a manifest.
    internal static void PruneProjectDirectories()
    {
        try
        {
            string root = WorkspaceCacheLocation.RootDirectory;
            if (!System.IO.Directory.Exists(root))
            {
                return;
            }

            DirectoryInfo[] directories = new DirectoryInfo(root).GetDirectories();

            // A directory whose manifest was never written is a crash's orphan; only an old one is
            // removed, so a walk still building its first project is safe.
            var candidates = new List<(DirectoryInfo Directory, DateTime LastUse)>();
            foreach (DirectoryInfo directory in directories)
            {
                var manifest = new FileInfo(Path.Combine(directory.FullName, "project.json"));
                if (manifest.Exists)
                {
                    // Every Complete rewrites the manifest, so its write time stands for the last
                    // completed walk of that project.
                    candidates.Add((directory, manifest.LastWriteTimeUtc));
                }
                else if (DateTime.UtcNow - directory.LastWriteTimeUtc > OrphanDirectoryAge)
                {
                    TryDeleteDirectory(directory.FullName);
                }
            }

            // Newest first; everything past the first ProjectDirectoryCap is removed. With 40
            // directories that have manifests, the 8 least recently completed go.
            foreach ((DirectoryInfo directory, _) in candidates.OrderByDescending(c => c.LastUse)
                         .Skip(ProjectDirectoryCap))
            {
                TryDeleteDirectory(directory.FullName);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            AppLog.Logger.Warning(LogCategory,
                "Could not prune the workspace cache root.",
                exception);
        }
    }

    /// <summary>An orphaned cache directory (no manifest, so no deterministic expiry) is removed once this much time has passed since it was last touched.</summary>
    public static readonly TimeSpan OrphanDirectoryAge = TimeSpan.FromDays(30);

    // Writes a whole file to a temporary name and renames it over the destination; the destination
    // is therefore always the previous complete file or the new complete one, and a crash leaves
    // only a temporary file for the sweep.
    private static bool WriteAtomic(string destinationPath, byte[] bytes)
    {
        // The temporary file sits beside the destination, so the rename stays on one volume and
        // the sweep finds it by its infix. For example, "x.json" is written first as
        // "x.json.dravilia-tmp." followed by 32 hex digits.
        string temporaryPath = destinationPath + TempInfix + Guid.NewGuid().ToString("N");
        try
        {
            string? directory = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrEmpty(directory))
            {
                System.IO.Directory.CreateDirectory(directory);
            }

            // Write-through plus a flush to disk makes the bytes durable before the rename
            // publishes them.
            using (FileStream stream = new(temporaryPath, FileMode.Create, FileAccess.Write,
                       FileShare.None, bufferSize: 64 * 1024, FileOptions.WriteThrough))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(flushToDisk: true);
            }

            if (File.Exists(destinationPath))
            {
                File.Replace(temporaryPath, destinationPath, null);
            }
            else
            {
                try
                {
                    // File.Move does not overwrite, so it throws when the destination appeared
                    // after the existence check.
                    File.Move(temporaryPath, destinationPath);
                }
                catch (IOException)
                {
                    // A concurrent writer created the destination since the existence check.
                    File.Replace(temporaryPath, destinationPath, null);
                }
            }

            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // On failure the temporary file is removed here rather than waiting a day for the
            // sweep.
            TryDelete(temporaryPath);
            AppLog.Logger.Warning(LogCategory,
                $"Could not write the workspace cache file '{destinationPath}'.",
                exception);
            return false;
        }
    }

    private static bool TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            // Returns true when the file was already absent.
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (System.IO.Directory.Exists(path))
            {
                System.IO.Directory.Delete(path, recursive: true);
            }
        }
        catch
        {
            // An unremovable directory is retried on a later prune.
        }
    }

    /// <summary>
    /// Ticks holds the file's last write time as UTC ticks, and Fingerprint is empty when none was
    /// recorded.
    /// </summary>
    private sealed record ManifestEntry(string Path, RtlLanguage Language, long Length, long Ticks,
        string Fingerprint);
}
