using System.Runtime.CompilerServices;
using System.Text;
using TalnoLor.HdlEngine;
using TalnoLor.HdlEngine.Symbols;
using TalnoLor.Project;

namespace TalnoLor;

/// <summary>
/// Thread-safe storage for per-file parse results, per-file analysis results, the converged package scopes
/// and the last whole-project result.
///
/// <para>The parsed-file cache is bounded by both a <b>byte budget</b> (<see cref="MaxRetainedBytes"/>, by default
/// 1/16 of the available memory clamped to 96 MiB – 256 MiB) and a backstop <see cref="MaxEntries"/> count. Bytes
/// are accounted from each entry's <see cref="HdlParsedFileCacheEntry.EstimatedRetainedBytes"/>; an entry larger
/// than <see cref="LargeEntryThreshold"/> is never admitted.</para>
///
/// <para><b>Recency and pinning</b> are maintained under the same lock in a recency list and a
/// <see cref="HashSet{T}"/> of pinned paths, so eviction only walks the least-recently-used entries and skips
/// pinned entries and entries touched in the current or previous run. Pinning does not lift the budgets: if
/// only protected entries are left, a newly stored entry is rejected instead.</para>
/// </summary>
internal sealed class HdlProjectAnalysisCache
{
    /// <summary>Version tag prefixed to every project fingerprint.</summary>
    private const string FingerprintFormatTag = "fp1";

    /// <summary>Backstop entry count — a per-file payload can be megabytes, so the byte budget below is the
    /// real bound; this count only keeps streams of tiny files from growing without limit.</summary>
    public const int MaxEntries = 4096;

    /// <summary>Lower bound the default byte budget may shrink to on a low-memory machine.</summary>
    public const long MinRetainedBytes = 96L << 20;

    /// <summary>Upper bound on the default byte budget however much memory is installed.</summary>
    public const long MaxRetainedBytesCap = 256L << 20;

    /// <summary>1/16 of the available memory, clamped to the range above; the cap if the memory size can't be
    /// read. The budget is fixed for the lifetime of a cache instance.</summary>
    public static long DefaultMaxRetainedBytes
    {
        // Example: 8 GiB available gives 512 MiB, clamped down to 256 MiB; 1 GiB gives 64 MiB,
        // raised to 96 MiB. A zero reading or a throwing call falls back to the 256 MiB cap.
        get
        {
            long total;
            try { total = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes; }
            catch (Exception) { total = 0; }
            return Math.Clamp(total > 0 ? total / 16 : MaxRetainedBytesCap, MinRetainedBytes, MaxRetainedBytesCap);
        }
    }

    public long MaxRetainedBytes { get; }

    /// <summary>A single file whose retained result chain exceeds this is analysed and returned but not admitted:
    /// admitting it would make the cache evict most of its recency history. Computed from
    /// <see cref="MaxRetainedBytes"/>, so it is constant for the lifetime of a cache instance.</summary>
    public long LargeEntryThreshold => MaxRetainedBytes / 4;

    public HdlProjectAnalysisCache() : this(DefaultMaxRetainedBytes) { }

    public HdlProjectAnalysisCache(long maxRetainedBytes, int maxEntries = MaxEntries)
    {
        // Non-positive inputs become 1, so neither budget is ever zero. With a 1-byte budget the
        // threshold is 0, and every entry with a positive size is rejected.
        MaxRetainedBytes = Math.Max(1, maxRetainedBytes);
        _maxEntries = Math.Max(1, maxEntries);
    }

    private readonly object _lock = new();
    /// <summary>
    /// Keys compare case-insensitively, so paths differing only in case share one entry. The other
    /// per-path maps use the same comparer to stay in step.
    /// </summary>
    private readonly Dictionary<string, HdlParsedFileCacheEntry> _parsedFiles = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Cache keys, least recently used first. LinkedList + dictionary of nodes gives O(1)
    /// touch/eviction; every mutation keeps list and dictionary balanced under the cache lock.</summary>
    private readonly LinkedList<string> _recency = new();
    private readonly Dictionary<string, LinkedListNode<string>> _recencyNodes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Paths marked by <see cref="Pin"/>; eviction never removes their entries.</summary>
    private readonly HashSet<string> _pinned = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The run (<see cref="_run"/>) in which each cache key's entry was last touched: a key touched in
    /// the current or previous run is part of the working set and protected from eviction.</summary>
    private readonly Dictionary<string, long> _touchedRun = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Completed per-file analysis results, keyed like the parse cache. An entry is a hit only
    /// against the <b>same</b> <see cref="HdlParsedFileCacheEntry"/> instance; what must still match is the
    /// package-scope generation and the context key.</summary>
    private readonly Dictionary<string, HdlFileAnalysisEntry> _fileResults = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Last recorded analysis time per file, in milliseconds, keyed like the parse cache.</summary>
    private readonly Dictionary<string, long> _fileDurations = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Last declaration fingerprint recorded per file, keyed like the parse cache.</summary>
    private readonly Dictionary<string, string> _declarationFingerprints = new(StringComparer.OrdinalIgnoreCase);

    private readonly int _maxEntries;
    private long _hits;
    private long _misses;
    private long _admissions;
    private long _rejections;
    private long _evictions;
    private long _peakBytes;
    private long _bytes;
    /// <summary>
    /// Stays 0 until the first BeginRun. While it is 0 no entry is in the working set, so every
    /// unpinned entry can be evicted.
    /// </summary>
    private long _run;
    private string _lastProjectFingerprint;
    private RtlProjectCheckResult _lastProjectResult;
    private string _lastIncludeDirectoriesKey;
    private string _packageScopesKey;
    private Dictionary<string, HdlScope> _packageScopes;
    private long _packageScopeGeneration;

    /// <summary>Returns the cached parse for the file when its language, content fingerprint and every
    /// include fingerprint still match; otherwise null, with <paramref name="wasStale"/> set when an outdated
    /// entry was found.</summary>
    public HdlParsedFileCacheEntry TryGetParsedFile(
        string normalizedPath,
        RtlLanguage language,
        string contentFingerprint,
        Func<string, string> currentIncludeFingerprint,
        out bool wasStale,
        out string invalidationReason)
    {
        lock (_lock)
        {
            wasStale = false;
            invalidationReason = null;
            // Only an absent entry counts as a miss. A stale entry counts as neither hit nor miss
            // and stays cached until it is replaced or evicted.
            if (!_parsedFiles.TryGetValue(normalizedPath, out var entry))
            {
                _misses++;
                return null;
            }

            if (entry.Language != language || entry.ContentFingerprint != contentFingerprint)
            {
                wasStale = true;
                invalidationReason = "SourceFingerprintChanged";
                return null;
            }

            foreach (var (includePath, includeFingerprint) in entry.IncludeFingerprints)
            {
                // The callback runs while the cache lock is held, so a slow fingerprint blocks
                // every other cache call.
                if (currentIncludeFingerprint(includePath) != includeFingerprint)
                {
                    wasStale = true;
                    invalidationReason = "IncludedFileChanged";
                    return null;
                }
            }

            // Recency and the run stamp move only on a hit.
            Touch(normalizedPath);
            _hits++;
            return entry;
        }
    }

    /// <summary>Admits a parse result, evicting older entries as needed. Returns false when the entry is too
    /// large or the budgets can't be met without evicting protected entries; the entry is then not retained.</summary>
    public bool StoreParsedFile(HdlParsedFileCacheEntry entry)
    {
        lock (_lock)
        {
            // An oversized replacement also drops the path's older entry and its file result, so
            // the outdated parse is not served afterwards.
            if (entry.EstimatedRetainedBytes > LargeEntryThreshold)
            {
                if (_parsedFiles.ContainsKey(entry.NormalizedPath))
                    ForgetLocked(entry.NormalizedPath);
                _rejections++;
                return false;
            }

            // Subtracting the replaced entry keeps _bytes equal to the sum over _parsedFiles. The
            // old file result stays, but TryGetFileResult rejects it because its Parse is no
            // longer this instance.
            if (_parsedFiles.TryGetValue(entry.NormalizedPath, out var previous))
                _bytes -= previous.EstimatedRetainedBytes;

            _parsedFiles[entry.NormalizedPath] = entry;
            _bytes += entry.EstimatedRetainedBytes;
            _admissions++;
            // The peak includes the moment before eviction, so it may exceed the budget.
            if (_bytes > _peakBytes) _peakBytes = _bytes;

            // Touching first makes the new entry the most recent, so eviction reaches it last.
            Touch(entry.NormalizedPath);
            EvictLocked();

            // Still over budget means only protected entries remain. The new entry is removed and
            // the admission undone; the replaced entry is already gone, so the path ends with no
            // entry.
            if (_parsedFiles.Count > _maxEntries || _bytes > MaxRetainedBytes)
            {
                ForgetLocked(entry.NormalizedPath);
                _admissions--;
                _rejections++;
                return false;
            }

            return true;
        }
    }

    /// <summary>Starts a new working set: entries touched in this run or the previous one are protected from
    /// byte/entry-count eviction.</summary>
    public void BeginRun()
    {
        // An entry touched in the run just ended stays protected through this one.
        lock (_lock) _run++;
    }

    public long RunCount { get { lock (_lock) return _run; } }

    public CacheStatistics Statistics
    {
        get
        {
            lock (_lock)
                return new CacheStatistics(_parsedFiles.Count, _bytes, _peakBytes, MaxRetainedBytes,
                    LargeEntryThreshold, _hits, _misses, _admissions, _rejections, _evictions, _fileResults.Count);
        }
    }

    /// <summary>Protects the path's entry from byte/entry-count eviction regardless of recency until
    /// <see cref="Unpin"/> is called. Pin state is owned by this cache.</summary>
    public void Pin(string normalizedPath)
    {
        lock (_lock) _pinned.Add(normalizedPath);
    }

    /// <summary>Removes a previous <see cref="Pin"/>.</summary>
    public void Unpin(string normalizedPath)
    {
        lock (_lock) _pinned.Remove(normalizedPath);
    }

    public long ParsedFileCacheBytes { get { lock (_lock) return _bytes; } }

    public long PackageScopeGeneration { get { lock (_lock) return _packageScopeGeneration; } }

    public HdlFileAnalysisEntry TryGetFileResult(
        string normalizedPath,
        HdlParsedFileCacheEntry parse,
        string contextKey,
        long packageScopeGeneration,
        out string? invalidationReason)
    {
        lock (_lock)
        {
            invalidationReason = null;
            if (!_fileResults.TryGetValue(normalizedPath, out var entry))
            {
                invalidationReason = "NeverAnalyzed";
                return null;
            }

            // This compares instance identity, not content: a re-parse of identical text still
            // misses here.
            if (!ReferenceEquals(entry.Parse, parse))
            {
                invalidationReason = "SourceOrIncludeChanged";
                return null;
            }

            if (entry.PackageScopeGeneration != packageScopeGeneration)
            {
                invalidationReason = "PackageGenerationChanged";
                return null;
            }

            if (!string.Equals(entry.ContextKey, contextKey, StringComparison.Ordinal))
            {
                invalidationReason = "ExternalContextChanged";
                return null;
            }

            return entry;
        }
    }

    /// <summary>Store a result only while the same parse instance is still cached, so a file replaced between
    /// "compute" and "store" can never pin a result to an orphaned parse.</summary>
    public void StoreFileResult(HdlFileAnalysisEntry entry)
    {
        lock (_lock)
        {
            // A dropped store is silent; the caller gets no signal.
            if (!_parsedFiles.TryGetValue(entry.NormalizedPath, out var current) || !ReferenceEquals(current, entry.Parse))
                return;

            _fileResults[entry.NormalizedPath] = entry;
        }
    }

    public int FileResultCount { get { lock (_lock) return _fileResults.Count; } }

    public long? LastAnalysisDuration(string normalizedPath)
    {
        lock (_lock) return _fileDurations.TryGetValue(normalizedPath, out var value) ? value : null;
    }

    public void RecordAnalysisDuration(string normalizedPath, long elapsedMilliseconds)
    {
        lock (_lock) _fileDurations[normalizedPath] = elapsedMilliseconds;
    }

    private void Touch(string normalizedPath)
    {
        // An existing node is moved to the tail rather than re-added, so each key has exactly one
        // list node.
        if (_recencyNodes.TryGetValue(normalizedPath, out var node))
        {
            _recency.Remove(node);
            _recency.AddLast(node);
        }
        else
        {
            _recencyNodes[normalizedPath] = _recency.AddLast(normalizedPath);
        }

        if (_run > 0) _touchedRun[normalizedPath] = _run;
    }

    /// <summary>True if the key's entry was touched in the current or the previous run.</summary>
    private bool InWorkingSet(string normalizedPath)
    {
        // Example: in run 5, keys last touched in run 4 or 5 are protected; a key last touched in
        // run 3 is evictable.
        return _run > 0 && _touchedRun.TryGetValue(normalizedPath, out var last) && last >= _run - 1;
    }

    private void ForgetLocked(string normalizedPath)
    {
        // Pins, durations and declaration fingerprints are kept, so a re-stored pinned path is
        // protected again.
        if (_parsedFiles.Remove(normalizedPath, out var removed))
            _bytes -= removed.EstimatedRetainedBytes;
        if (_recencyNodes.Remove(normalizedPath, out var node))
            _recency.Remove(node);
        _touchedRun.Remove(normalizedPath);
        _fileResults.Remove(normalizedPath);
    }

    /// <summary>Evict least-recently-used, <i>unpinned</i> entries until both the entry count and the
    /// cumulative estimated bytes fit their budgets. Pinned entries and entries touched within the current or
    /// previous working run are skipped as candidates.</summary>
    private void EvictLocked()
    {
        var node = _recency.First;
        while (node != null && (_parsedFiles.Count > _maxEntries || _bytes > MaxRetainedBytes))
        {
            // Next is read before ForgetLocked unlinks the node. The walk passes the list once, so
            // it can end still over budget.
            var next = node.Next;
            if (!_pinned.Contains(node.Value) && !InWorkingSet(node.Value))
            {
                ForgetLocked(node.Value);
                _evictions++;
            }

            node = next;
        }
    }

    /// <summary>Declared include fingerprints of the cached entry for the file at this normalized path, or null
    /// if there is no cached entry yet. Lets <see cref="ComputeFingerprint"/> fold in include-file content
    /// without itself reading the file.</summary>
    public IReadOnlyDictionary<string, string> TryGetKnownIncludeFingerprints(string normalizedPath)
    {
        lock (_lock) return _parsedFiles.TryGetValue(normalizedPath, out var entry) ? entry.IncludeFingerprints : null;
    }

    public int ParsedFileCacheCount
    {
        get { lock (_lock) return _parsedFiles.Count; }
    }

    /// <summary>Drops cache entries for files no longer part of the checked set (removed from the project),
    /// so the cache can't grow without bound across a long editing session. Returns how many were removed.</summary>
    public int PruneParsedFiles(IReadOnlySet<string> currentMemberPaths)
    {
        lock (_lock)
        {
            // Keys are copied first because ForgetLocked mutates _parsedFiles. Matching uses the
            // comparer of currentMemberPaths.
            var stale = _parsedFiles.Keys.Where(k => !currentMemberPaths.Contains(k)).ToList();
            foreach (var key in stale) ForgetLocked(key);
            return stale.Count;
        }
    }

    /// <summary>Converged package scopes stored under <paramref name="key"/>, or null if the stored scopes
    /// belong to a different key.</summary>
    public Dictionary<string, HdlScope> TryGetConvergedPackageScopes(string key)
        => TryGetConvergedPackageScopes(key, out _);

    public Dictionary<string, HdlScope> TryGetConvergedPackageScopes(string key, out long generation)
    {
        lock (_lock)
        {
            generation = _packageScopeGeneration;
            // The generation is returned even when the key differs.
            return _packageScopesKey == key ? _packageScopes : null;
        }
    }

    public long StoreConvergedPackageScopes(string key, Dictionary<string, HdlScope> scopes)
    {
        lock (_lock)
        {
            _packageScopesKey = key;
            _packageScopes = scopes;
            // The bump makes every stored file result from the previous scopes fail its generation
            // check.
            return ++_packageScopeGeneration;
        }
    }

    /// <summary>Records <paramref name="fingerprint"/> for <paramref name="normalizedPath"/> and returns what was
    /// recorded for it before (or null if there was none — a file whose declarations have never been seen this
    /// session).</summary>
    public string ExchangeDeclarationFingerprint(string normalizedPath, string fingerprint)
    {
        lock (_lock)
        {
            _declarationFingerprints.TryGetValue(normalizedPath, out var previous);
            _declarationFingerprints[normalizedPath] = fingerprint;
            return previous;
        }
    }

    internal static string IncludeDirectoriesKey(IReadOnlyList<string> includeDirectories, IReadOnlyList<string> externalMemberDirectories)
    {
        // Include directory order is kept, so reordering them changes the key. External
        // directories are normalized and sorted, so their order does not.
        var key = string.Join("|", includeDirectories);
        if (externalMemberDirectories is { Count: > 0 })
            key += "\n" + string.Join("|", externalMemberDirectories.Select(ProjectPathPolicy.ComparisonKey).OrderBy(k => k, StringComparer.Ordinal));

        return key;
    }

    public void EnsureIncludeDirectoriesCurrent(IReadOnlyList<string> includeDirectories, IReadOnlyList<string> externalMemberDirectories = null)
    {
        var key = IncludeDirectoriesKey(includeDirectories, externalMemberDirectories);

        lock (_lock)
        {
            // The first call only records the key. A later change clears everything, including
            // package scopes, and bumps the generation.
            if (_lastIncludeDirectoriesKey != null && _lastIncludeDirectoriesKey != key)
                ClearLocked();

            _lastIncludeDirectoriesKey = key;
        }
    }

    public bool TryGetWholeProjectResult(string fingerprint, out RtlProjectCheckResult result)
    {
        lock (_lock)
        {
            if (_lastProjectFingerprint == fingerprint && _lastProjectResult != null)
            {
                result = _lastProjectResult;
                return true;
            }

            result = null;
            return false;
        }
    }

    public void StoreWholeProjectResult(string fingerprint, RtlProjectCheckResult result)
    {
        lock (_lock)
        {
            _lastProjectFingerprint = fingerprint;
            _lastProjectResult = result;
        }
    }

    /// <summary>Replaces the retained whole-project result only while
    /// <paramref name="published"/> is still the currently stored one —
    /// a rerun publish pass must not clobber a
    /// newer result a later run published while it was running. Returns whether the replacement was
    /// applied.</summary>
    public bool ReplaceWholeProjectResult(RtlProjectCheckResult published, RtlProjectCheckResult replacement)
    {
        lock (_lock)
        {
            // Compared by reference: an equal but different result instance counts as superseded.
            if (!ReferenceEquals(_lastProjectResult, published)) return false;
            _lastProjectResult = replacement;
            return true;
        }
    }

    public static string ComputeFingerprint(
        RtlProject project,
        string projectDir,
        IReadOnlyDictionary<string, string> contentFingerprintsByNormalizedPath,
        HdlProjectAnalysisCache cache = null,
        bool ipBlackBox = false,
        Func<string, string> currentIncludeFingerprint = null)
    {
        var sb = new StringBuilder();
        sb.Append(FingerprintFormatTag).Append('|');
        sb.Append("top=").Append(project.TopModuleName ?? "").Append('|');
        if (project.ModuleDefinitionPreferences.Count > 0)
        {
            sb.Append("pref=");
            // Sorted so list order does not change the fingerprint. RtlFiles and include
            // directories are appended in list order, so their order does.
            foreach (var preference in project.ModuleDefinitionPreferences.OrderBy(p => p.ModuleName, StringComparer.Ordinal).ThenBy(p => p.FilePath, StringComparer.OrdinalIgnoreCase))
                sb.Append(preference.ModuleName).Append('@').Append(preference.FilePath).Append('#').Append(preference.Line?.ToString() ?? "").Append(';');
            sb.Append('|');
        }
        if (project.IpComponents.Count > 0)
        {
            sb.Append("ip=");
            foreach (var ipName in project.IpComponents.OrderBy(n => n, StringComparer.Ordinal))
                sb.Append(ipName).Append(';');
            sb.Append('|');
        }

        // The IP black-box profile gets its own key so the two profiles never collide on one cache key or
        // one cached result.
        if (ipBlackBox)
            sb.Append("ipbb=1|");

        // Include directories affect parse-time include resolution, so changing them changes the
        // whole-project fingerprint.
        sb.Append("inc=").Append(string.Join(";", project.IncludeDirectories)).Append('|');

        // Included-file fingerprints are computed at most once per include path during this call.
        var includeFingerprintMemo = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A supplied callback is called every time; only the built-in file fingerprint is
        // memoized.
        string CurrentIncludeFingerprint(string includePath) => currentIncludeFingerprint != null
            ? currentIncludeFingerprint(includePath)
            : includeFingerprintMemo.TryGetValue(includePath, out var value)
                ? value
                : includeFingerprintMemo[includePath] = RtlProjectModuleIndexBuilder.ComputeCurrentFileFingerprint(includePath);

        foreach (var file in project.RtlFiles)
        {
            var normalized = RtlProjectModuleIndexBuilder.NormalizePath(RtlProjectFileStore.ResolvePath(projectDir, file.FilePath));
            sb.Append(normalized).Append(':').Append(file.Language?.ToString() ?? "auto").Append(':').Append(file.IsLibraryOnly).Append(':');
            if (file.IsTestFile is { } testFile) sb.Append("test=").Append(testFile).Append(':');
            if (file.IsSupportedFile) sb.Append("supported:");
            if (!string.IsNullOrEmpty(file.CompilationRole)) sb.Append("role=").Append(file.CompilationRole).Append(':');
            // Member content fingerprint.
            sb.Append(contentFingerprintsByNormalizedPath.TryGetValue(normalized, out var contentFingerprint) ? contentFingerprint : "MISSING");
            sb.Append('|');

            // Include paths are known only once a parse is cached, so the same project can
            // fingerprint differently before and after its first parse.
            var includes = cache?.TryGetKnownIncludeFingerprints(normalized);
            if (includes == null)
                continue;

            foreach (var includePath in includes.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
                sb.Append("inc:").Append(includePath).Append('=').Append(CurrentIncludeFingerprint(includePath)).Append('|');
        }

        return sb.ToString();
    }

    /// <summary>Drops all cached state — a project reloaded from disk may be entirely different, so the
    /// retained whole-project result and every per-file entry of the previous project must not survive it.</summary>
    public void Clear()
    {
        lock (_lock) ClearLocked();
    }

    private void ClearLocked()
    {
        // Pins, run stamps, the run count and the statistics counters survive a clear.
        _parsedFiles.Clear();
        _recency.Clear();
        _recencyNodes.Clear();
        _bytes = 0;
        _lastProjectFingerprint = null;
        _lastProjectResult = null;
        _lastIncludeDirectoriesKey = null;
        _packageScopesKey = null;
        _packageScopes = null;
        _fileResults.Clear();
        _fileDurations.Clear();
        _declarationFingerprints.Clear();
        // Bumped, not reset, so a generation a caller read before the clear can never match again.
        _packageScopeGeneration++;
    }
}

/// <summary>Budget-pressure evidence: the retained footprint against its budget and eviction counts,
/// so the cache's behaviour is checkable without poking at internals.</summary>
internal sealed record CacheStatistics(
    int Entries,
    long EstimatedBytes,
    long PeakEstimatedBytes,
    long BudgetBytes,
    long LargeEntryThresholdBytes,
    long Hits,
    long Misses,
    long Admissions,
    long Rejections,
    long Evictions,
    int FileResults)
{
    /// <summary>
    /// Integer division truncates, so anything under 1 MiB shows as 0 MB.
    /// </summary>
    public string Describe()
        => $"entries={Entries} estimated={EstimatedBytes / (1 << 20)} MB peak={PeakEstimatedBytes / (1 << 20)} MB " +
           $"budget={BudgetBytes / (1 << 20)} MB hits={Hits} misses={Misses} admitted={Admissions} rejected={Rejections} " +
           $"evicted={Evictions} fileResults={FileResults}";
}
