using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using TalnoLor.HdlEngine.Preprocessor;

namespace TalnoLor;

/// <summary>
/// One run-scoped sharing layer's storage: each top-level file and each resolved
/// include is read exactly once — <em>the first read attempt, success or failure</em>
/// — and every later use serves that first outcome. Per-file fingerprints
/// are computed once and reused for the zero-read endpoint identities.
/// </summary>
internal sealed class RtlProjectRunSources : IHdlIncludeTextSource
{
    private readonly object _lock = new();
    private readonly Dictionary<string, (HdlSourceLoadOutcome Outcome, string? Fingerprint)> _files = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, IReadOnlyList<HdlIncludeCandidate>> _resolutions = new(StringComparer.Ordinal);

    /// <summary>Distinct full reads performed (first-attempt serving excludes repeats).</summary>
    public int ReadCount { get; private set; }

    /// <summary>Times an already-captured first outcome was served.</summary>
    public int ServedCount { get; private set; }

    /// <summary>Primes a preloaded (unsaved) top-level file's first outcome,
    /// including its identity fingerprint, before any read or hash is performed.</summary>
    public void Seed(string path, string text, string fingerprint)
    {
        // Keys are full paths and compared case-insensitively in the file tables.
        var key = Key(path);
        lock (_lock)
        {
            // Never replaces an existing outcome, so a Seed after a Load or an earlier Seed has no
            // effect.
            if (_files.ContainsKey(key))
            {
                return;
            }
            _files[key] = (HdlSourceLoadOutcome.Loaded(
                new HdlSourceLoadResult(text, ContainedNul: false, "UTF-8", null),
                System.Text.Encoding.UTF8.GetByteCount(text)), fingerprint);
        }
    }

    /// <summary>First attempt for this file in this run: reads under the per-file
    /// size limit. Every later call — success or failure — serves that first outcome.</summary>
    public HdlSourceLoadOutcome Load(string resolvedPath, CancellationToken cancellationToken)
    {
        var key = Key(resolvedPath);
        // ONE first attempt per file regardless of success or failure and
        // WITHOUT running the potentially-expensive read under _lock: a thread that
        // races a first attempt waits on that same file's own task (read-once),
        // while reads of DISTINCT files proceed in parallel.
        Lazy<HdlSourceLoadOutcome> attempt;
        lock (_lock)
        {
            if (_files.TryGetValue(key, out var cached))
            {
                ServedCount++;
                return cached.Outcome;
            }
            if (!_inFlight.TryGetValue(key, out attempt!))
            {
                attempt = new Lazy<HdlSourceLoadOutcome>(() => HdlSourceTextLoader.TryLoad(
                    resolvedPath, HdlSourceSizeLimit.MaxSourceBytes, cancellationToken),
                    LazyThreadSafetyMode.ExecutionAndPublication);
                _inFlight[key] = attempt;
            }
        }
        // Runs outside the lock and uses the token of whichever caller created the Lazy. If the
        // load throws, the Lazy caches that exception and the in-flight entry stays, so later
        // Loads of this path rethrow it.
        var outcome = attempt.Value;          // first attempt (thread-safe lazy)
        lock (_lock)
        {
            // A racing caller that finishes after the first publish returns the stored outcome
            // rather than its own.
            if (!_files.ContainsKey(key))     // first COMPLETED outcome captured once
            {
                _files[key] = (outcome, null); // fingerprint computed lazily on request
                ReadCount++;
            }
            _inFlight.Remove(key);
            return _files[key].Outcome;
        }
    }

    /// <summary>Per-file identity computed once per run (cached alongside first read).</summary>
    public string FingerprintOf(string resolvedPath, string text)
    {
        var key = Key(resolvedPath);
        // Compute OUTSIDE _lock so one file's fingerprint does not hold up the
        // others, then publish idempotently.
        lock (_lock)
        {
            // A fingerprint is served or stored only for the very text instance held in the stored
            // outcome. Any other text is hashed but not stored.
            if (_files.TryGetValue(key, out var cached) && cached.Fingerprint != null
                && cached.Outcome.IsLoaded && ReferenceEquals(cached.Outcome.Result!.Text, text))
            {
                return cached.Fingerprint;
            }
        }
        var fp = RtlSourceFingerprint.Compute(text);
        lock (_lock)
        {
            if (_files.TryGetValue(key, out var cached)
                && cached.Outcome.IsLoaded && ReferenceEquals(cached.Outcome.Result!.Text, text))
            {
                // Overwrites a value another thread may have stored meanwhile; both were computed
                // from the same text instance.
                _files[key] = (cached.Outcome, fp);
            }
        }
        return fp;
    }

    /// <summary>Current identity from shared first-read cache then disk: never
    /// re-reads a first-read unreadable path (no second outcome).</summary>
    public string CurrentFingerprint(string path)
    {
        // Returns the marker strings instead of throwing; any exception maps to "UNREADABLE".
        try
        {
            var key = Key(path);
            lock (_lock)
            {
                if (_files.TryGetValue(key, out var cached))
                {
                    ServedCount++;
                    if (cached.Fingerprint != null) return cached.Fingerprint;
                    if (!cached.Outcome.IsLoaded) return "UNREADABLE";
                }
            }
            // A missing file returns early without calling Load, so no outcome is recorded and a
            // later Load still attempts the read.
            if (!File.Exists(path)) return "MISSING";
            // Not cancellable; this read becomes the path's first outcome for every later Load.
            var outcome = Load(path, CancellationToken.None);
            return outcome.IsLoaded
                ? FingerprintOf(path, outcome.Result!.Text)
                : "UNREADABLE";
        }
        catch
        {
            return "UNREADABLE";
        }
    }

    /// <summary>Resolved candidates shared across reports in the run, keyed by
    /// resolved path + requested path + loading document.</summary>
    public IReadOnlyList<HdlIncludeCandidate>? TryGetResolution(string key)
    {
        lock (_lock)
        {
            return _resolutions.TryGetValue(key, out var r) ? r : null;
        }
    }

    public void StoreResolution(string key, IReadOnlyList<HdlIncludeCandidate> candidates)
    {
        lock (_lock)
        {
            // The first resolution stored for a key wins; later ones are ignored.
            _resolutions.TryAdd(key, candidates);
        }
    }

    private static string Key(string path)
    {
        // GetFullPath throws on invalid paths; the raw path is then used as the key.
        try { return Path.GetFullPath(path); } catch { return path; }
    }

    // Single-flight first-attempt table: distinct paths read concurrently instead
    // of behind one run-wide lock. The read-once-regardless invariant still holds
    // per file: concurrent first attempts share its one Lazy outcome.
    private readonly Dictionary<string, Lazy<HdlSourceLoadOutcome>> _inFlight = new(StringComparer.OrdinalIgnoreCase);
}
