using System.Diagnostics;
using TalnoLor.Diagnostics;
using TalnoLor.HdlEngine;
using TalnoLor.HdlEngine.FileStructure;
using TalnoLor.HdlEngine.RuleEngine;
using TalnoLor.HdlEngine.Symbols;
using TalnoLor.Logging;
using TalnoLor.Project;

namespace TalnoLor.Snapshots;

/// <summary>
/// The disk-backed analysis-snapshot repository: one SQLite database per opened project, versioned JSON
/// documents inside, whole-object reads. The rows of a generation are committed atomically and the current
/// generation is a pointer that moves in the same transaction, so a reader sees the old generation or the new
/// one and never a half-written one. Validity against current inputs (engine compatibility and identity) is
/// checked when a header is loaded; a malformed payload is surfaced as 'no snapshot', never trusted silently.
///
/// Volume caps: a 512 MiB repository ceiling (checked before publishing; the previous generation is dropped
/// and the file compacted once, and only if that fails is the result kept in memory alone), and diagnostics
/// read in 512-row pages. Every public member locks one object, and storage failures move the store to
/// <see cref="SnapshotStoreState.Unavailable"/> instead of surfacing as analysis or project-load failures.
/// </summary>
internal sealed class AnalysisSnapshotRepository : IDisposable
{
  public const string LogCategory = "Snapshots";

  /// <summary>
  /// The default repository ceiling. A repository above it before a publication has the current generation
  /// dropped and the file compacted once before the new payload is written.
  /// </summary>
  public const long MaxRepositoryBytes = 512L * 1024 * 1024;

  /// <summary>The page size of diagnostic reads.</summary>
  public const int DiagnosticPageSize = 512;

  /// <summary>Freelist page count at or above which publication compacts the file.</summary>
  public const int VacuumFreelistPercent = 25;

  /// <summary>The manifest beside the database that records the owning project and its last use.</summary>
  public const string SidecarFileName = "project.json";

  /// <summary>The infix of a manifest's temporary file while it is being replaced.</summary>
  public const string SidecarTempInfix = ".dravilia-tmp.";

  /// <summary>
  /// Every public member takes this lock. Publish methods, Dispose and the reads re-enter it
  /// through Open, Close and Guarded, which Monitor allows on the same thread.
  /// </summary>
  private readonly object _lock = new();
  private readonly string _projectFilePath;
  private readonly IAppLogger _log;
  private readonly SqliteSnapshotStore _store;
  private readonly long _maxRepositoryBytes;
  /// <summary>
  /// Unavailable and Disposed are final: Open never leaves them, so after one storage failure every
  /// member returns its fallback without touching the disk.
  /// </summary>
  private SnapshotStoreState _state;
  private int _publications;
  private int _restorations;
  private int _loadedScopes;
  private int _loadedSemantics;
  private int _pageReads;

  /// <summary>The path of the repository's database file.</summary>
  public string RepositoryPath => _store.Path;

  /// <summary>DIAGNOSTIC ONLY. Whether this process can run the snapshot repository at all.</summary>
  public SnapshotStoreState State { get { lock (_lock) { return _state; } } }

  /// <summary>DIAGNOSTIC ONLY. A counter snapshot for the Settings report and log lines.</summary>
  public SnapshotStatistics Statistics
  {
    get
    {
      lock (_lock)
      {
        // Size is read only when Ready; any other state reports 0.
        return new SnapshotStatistics(
            _state,
            _state == SnapshotStoreState.Ready ? SafeBytes() : 0,
            _publications, _restorations, _loadedScopes, _loadedSemantics, _pageReads);
      }
    }
  }

  /// <summary>
  /// The pinned phrase that participates in every snapshot's validity decision: the snapshot record layout
  /// version, the schema version, the semantics identity, the rule-set versions the build carries, and a hash
  /// of the embedded rule definitions — so an engine build whose rules changed without a version bump still
  /// cannot restore the previous build's diagnostics.
  /// </summary>
  public static string EngineCompatibility()
  {
    // Rule sets are sorted ordinally, so registration order does not change the phrase; a missing
    // id or version prints "?". A phrase built before the registry is initialized never matches
    // one built after.
    string rules = HdlRuleRegistry.IsInitialized
        ? string.Join(",", HdlRuleRegistry.AllRuleSets
              .Select(r => $"{r.RulesetId ?? r.RulesetName ?? "?"}@{r.Version ?? "?"}")
              .OrderBy(static s => s, StringComparer.Ordinal))
        : "uninitialized";
    // Any change to the returned string makes every stored snapshot fail the compatibility checks
    // in TryLoadProjectHeader and TryLoadFileHeader.
    return "rec4|schema2|sem1" +
           $"|rules:{rules}|rulehash:{EmbeddedRuleHash.Value}";
  }

  /// <summary>
  /// Computed once per process, on first use.
  /// </summary>
  private static readonly Lazy<string> EmbeddedRuleHash = new(() =>
  {
    try
    {
      var asm = typeof(HdlRuleRegistry).Assembly;
      using var sha = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
      // Only .json resources, in ordinal name order, so the hash does not depend on the order the
      // assembly lists them.
      foreach (var name in asm.GetManifestResourceNames().Where(n => n.EndsWith(".json", StringComparison.OrdinalIgnoreCase)).OrderBy(static n => n, StringComparer.Ordinal))
      {
        using var stream = asm.GetManifestResourceStream(name);
        if (stream == null) { continue; }
        // The name is hashed with the content, so renaming a resource changes the hash even when
        // its bytes do not.
        sha.AppendData(System.Text.Encoding.UTF8.GetBytes(name));
        var buffer = new byte[81920];
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) { sha.AppendData(buffer, 0, read); }
      }
      // Keeps the first 16 hex characters, that is 8 of the 32 hash bytes.
      return Convert.ToHexString(sha.GetHashAndReset())[..16];
    }
    catch (Exception ex) when (ex is IOException or System.Reflection.ReflectionTypeLoadException or NotSupportedException or BadImageFormatException)
    {
      // Any build that fails here gets this same marker, so the rule hash no longer tells such
      // builds apart.
      return "unavailable";
    }
  });

  public AnalysisSnapshotRepository(string projectFilePath, IAppLogger? logger = null, long? maxRepositoryBytes = null)
  {
    _projectFilePath = projectFilePath;
    _log = logger ?? AppLog.Logger;
    _maxRepositoryBytes = maxRepositoryBytes ?? MaxRepositoryBytes;
    // Only the path is computed here; nothing touches the disk until Open.
    _store = new SqliteSnapshotStore(SnapshotLocation.RepositoryPath(projectFilePath));
  }

  /// <summary>
  /// Opens the repository (creating it if needed), setting aside a file that fails its integrity or version
  /// check and starting fresh, and deleting any unfinished snapshots a crashed publication left. Never throws:
  /// a storage failure moves the store to <see cref="SnapshotStoreState.Unavailable"/> and the analysis
  /// carries on in memory. Returns whether the store is usable.
  /// </summary>
  public bool Open()
  {
    lock (_lock)
    {
      if (_state == SnapshotStoreState.Ready) { return true; }
      if (_state is SnapshotStoreState.Disposed or SnapshotStoreState.Unavailable) { return false; }
      try
      {
        // quarantined is non-null only when the existing file was set aside and a fresh one
        // created.
        _store.OpenOrCreate(out string? quarantined);
        if (quarantined != null)
        {
          _log.Warning(LogCategory, "The analysis snapshot repository failed its integrity or version check and was set aside; a fresh repository was created.", null);
        }
        // Unfinished snapshots from a crashed publication are removed before anything is read.
        int orphans = _store.DeleteOrphans();
        if (orphans > 0)
        {
          _log.Information(LogCategory, $"Removed {orphans} unfinished snapshot(s) left by an interrupted publication.");
        }
        // Ready is set before the manifest is written. A manifest failure is only logged and does
        // not undo it.
        _state = SnapshotStoreState.Ready;
        WriteSidecar();
        return true;
      }
      catch (Exception ex) when (IsStorageFailure(ex))
      {
        Fail("The analysis snapshot repository could not be opened; results stay in memory for this session.", ex);
        return false;
      }
    }
  }

  /// <summary>Closes the connection (checkpointing first); the file stays on disk. Safe to call repeatedly.</summary>
  public void Close()
  {
    lock (_lock)
    {
      // Checkpoint only on a live connection. A failure is logged and the close still happens.
      if (_state == SnapshotStoreState.Ready)
      {
        try
        {
          _store.Checkpoint();
        }
        catch (Exception ex) when (IsStorageFailure(ex))
        {
          _log.Warning(LogCategory, "Checkpoint at close failed.", ex);
        }
      }
      _store.Close();
      // Only Ready becomes Closed, which Open may reopen; Unavailable and Disposed stay as they
      // are.
      if (_state == SnapshotStoreState.Ready) { _state = SnapshotStoreState.Closed; }
    }
  }

  /// <summary>Closes and disposes the store permanently. Idempotent.</summary>
  public void Dispose()
  {
    // Close re-enters the same lock. Disposed is set whatever the earlier state, so Open refuses
    // from then on.
    lock (_lock) { Close(); _state = SnapshotStoreState.Disposed; }
  }

  /// <summary>
  /// Deletes a closed project's snapshot files (database, WAL, shared memory, set-aside copy, manifest and
  /// the manifest's unfinished temporaries), leaving foreign files in the snapshot directory untouched.
  /// Returns the number of files deleted.
  /// </summary>
  public static int DeleteRepositoryFiles(string projectFilePath)
  {
    // Static and lock-free. An exception from Delete is not caught: it reaches the caller and
    // leaves the remaining files in place.
    string dir = SnapshotLocation.ProjectDirectory(projectFilePath);
    if (!Directory.Exists(dir)) { return 0; }
    int deleted = 0;
    foreach (var file in new DirectoryInfo(dir).EnumerateFiles())
    {
      // Exact names, compared case-insensitively, so other files in the directory are left alone.
      // Manifest temporaries match by prefix because each carries a random suffix.
      if (file.Name.Equals("analysis.sqlite", StringComparison.OrdinalIgnoreCase)
          || file.Name.Equals("analysis.sqlite-wal", StringComparison.OrdinalIgnoreCase)
          || file.Name.Equals("analysis.sqlite-shm", StringComparison.OrdinalIgnoreCase)
          || file.Name.Equals("analysis.sqlite.bad", StringComparison.OrdinalIgnoreCase)
          || file.Name.Equals(SidecarFileName, StringComparison.OrdinalIgnoreCase)
          || file.Name.StartsWith(SidecarFileName + SidecarTempInfix, StringComparison.OrdinalIgnoreCase))
      {
        file.Delete();
        deleted++;
      }
    }
    return deleted;
  }

  // ---------------------------------------------------------------- writes: project snapshots

  /// <summary>
  /// Persists a finished whole-project analysis as one atomic generation. <paramref name="stillCurrent"/> is
  /// the last check before commit: when it returns false the transaction is rolled back and the superseded
  /// generation never becomes current. Repository-full and write failures return without publishing (the
  /// results the UI already shows stay in memory). Never throws.
  /// </summary>
  public SnapshotPublishOutcome PublishProject(ProjectSnapshotPayload payload, Func<bool> stillCurrent)
  {
    lock (_lock)
    {
      // A store that already failed is never reopened here.
      if (!Open()) { return SnapshotPublishOutcome.Unavailable; }
      // Checked before the transaction. When over the ceiling, the current project generation is
      // dropped and the file compacted once; only a failed compaction skips publishing.
      if (SafeBytes() > _maxRepositoryBytes && !TryRecoverOversized(SnapshotScope.Project, ""))
      {
        return SnapshotPublishOutcome.Oversized;
      }
      var sw = Stopwatch.StartNew();
      int rows = 0;
      try
      {
        // Rows, finish marker and current pointer share this transaction. Disposing it without
        // Commit, on an exception or after the rollback below, leaves the previous generation
        // current.
        using var tx = _store.BeginImmediate();
        long id = _store.InsertSnapshot(
            tx, SnapshotScope.Project, "", AppInfo.Version,
            payload.Identity, payload.HierarchyStamp, payload.AnalysisVersion,
            payload.AnalyzedFileCount, payload.ExpectedFileCount);
        rows += WriteFiles(tx, id, payload.Files);
        rows += WriteDiagnostics(tx, id, payload.Diagnostics);
        rows += WriteStructure(tx, id, payload.StructureByFile);
        rows += WriteSemantics(tx, id, payload.SemanticsByFile);
        rows += WriteScopes(tx, id, payload.ScopeByDefinition);
        rows += WriteInstances(tx, id, payload.Instances);
        // The recorded counts are the payload's diagnostics and files, not the row total.
        _store.FinishSnapshot(tx, id, payload.Diagnostics.Count, payload.Files.Count);
        // Checked last, after every write, so a newer analysis that finished meanwhile wins.
        // Returning here discards every row.
        if (!stillCurrent())
        {
          tx.Rollback();
          _log.Information(LogCategory, "A project snapshot was superseded before it was committed; rolled back.");
          return SnapshotPublishOutcome.Superseded;
        }
        _store.MakeCurrent(tx, id, SnapshotScope.Project, "");
        tx.Commit();
        // Runs after Commit: a storage failure thrown from it still marks the store Unavailable,
        // but the new generation stays current.
        AfterPublish();
        _publications++;
        _log.Information(LogCategory,
            $"Project snapshot published: {payload.Diagnostics.Count} diagnostic(s), {payload.Files.Count} file(s), " +
            $"{payload.SemanticsByFile.Count} semantic index(es), {payload.ScopeByDefinition.Count} scope tree(s), " +
            $"{payload.Instances.Count} elaborated instance(s), {rows} row(s) in {sw.ElapsedMilliseconds} ms; " +
            $"repository {MemorySnapshot.Mb(SafeBytes())}.");
        return SnapshotPublishOutcome.Published;
      }
      catch (Exception ex) when (IsStorageFailure(ex))
      {
        Fail("Publishing the project snapshot failed; the results stay in memory.", ex);
        return SnapshotPublishOutcome.Failed;
      }
    }
  }

  /// <summary>
  /// Persists one single-file analysis generation (supersedes per file; other files of the generation are
  /// untouched). Never throws.
  /// </summary>
  public SnapshotPublishOutcome PublishFile(FileSnapshotPayload payload, Func<bool> stillCurrent)
  {
    lock (_lock)
    {
      if (!Open()) { return SnapshotPublishOutcome.Unavailable; }
      // For a file publication, only that file's current generation is dropped before compacting.
      if (SafeBytes() > _maxRepositoryBytes && !TryRecoverOversized(SnapshotScope.File, payload.Identity.FileKey))
      {
        return SnapshotPublishOutcome.Oversized;
      }
      try
      {
        string fileKey = payload.Identity.FileKey;
        using var tx = _store.BeginImmediate();
        long id = _store.InsertSnapshot(
            tx, SnapshotScope.File, fileKey, AppInfo.Version,
            payload.Identity, 0, payload.AnalysisVersion, 1, 1);
        // Row totals are not kept for file publications; the writers' return values are dropped.
        WriteFiles(tx, id, [payload.File]);
        WriteDiagnostics(tx, id, payload.Diagnostics);
        // Structure and semantics are optional. A null one writes no document, and the matching
        // read then returns null for this file.
        if (payload.Structure != null)
        {
          WriteStructure(tx, id, new Dictionary<string, List<HdlStructureItem>> { [payload.File.Path] = payload.Structure });
        }
        if (payload.SymbolIndex != null)
        {
          // A one-entry dictionary keyed by the file path lets the project writers be reused.
          WriteSemantics(tx, id, new Dictionary<string, RtlProjectFileSemantics> { [payload.File.Path] = new RtlProjectFileSemantics(payload.SymbolIndex, payload.AnalyzedTextLength) });
        }
        _store.FinishSnapshot(tx, id, payload.Diagnostics.Count, 1);
        if (!stillCurrent())
        {
          tx.Rollback();
          return SnapshotPublishOutcome.Superseded;
        }
        _store.MakeCurrent(tx, id, SnapshotScope.File, fileKey);
        tx.Commit();
        AfterPublish();
        _publications++;
        return SnapshotPublishOutcome.Published;
      }
      catch (Exception ex) when (IsStorageFailure(ex))
      {
        Fail("Publishing a file snapshot failed; the result stays in memory.", ex);
        return SnapshotPublishOutcome.Failed;
      }
    }
  }

  /// <summary>
  /// Writes the manifest beside the database (the owning project file and the last-use time), replacing the
  /// previous one through a temporary file. Best effort: a storage failure is logged and otherwise ignored.
  /// </summary>
  private void WriteSidecar()
  {
    try
    {
      // The manifest sits in the database's directory, where DeleteRepositoryFiles looks for it.
      string path = Path.Combine(Path.GetDirectoryName(_store.Path)!, SidecarFileName);
      // lastUsedUtc is DateTime ticks (100 ns units since 1 January of year 1), written with the
      // invariant culture so no culture formatting enters the digits.
      string json = "{\"project\":" + System.Text.Json.JsonSerializer.Serialize(_projectFilePath) +
                    ",\"lastUsedUtc\":" + DateTime.UtcNow.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}";
      // The content goes to a uniquely named temporary that is then moved over the manifest with
      // overwrite, so the manifest itself is never written in place. A leftover temporary is
      // removed by DeleteRepositoryFiles through its prefix.
      string temp = path + SidecarTempInfix + Guid.NewGuid().ToString("N");
      File.WriteAllText(temp, json);
      File.Move(temp, path, true);
    }
    catch (Exception ex) when (IsStorageFailure(ex))
    {
      _log.Warning(LogCategory, "The snapshot repository's manifest could not be written; maintenance treats it as in use.", ex);
    }
  }

  /// <summary>
  /// Drops the current generation for the scope and compacts the file once so the write can proceed by the
  /// normal path. Returns false when the compaction fails — the result then stays in memory only.
  /// </summary>
  private bool TryRecoverOversized(SnapshotScope scope, string fileKey)
  {
    try
    {
      // The size before compaction, kept only for the log line.
      long before = SafeBytes();
      // Only the current generation for this scope and key is dropped. The publication that
      // follows moves the pointer to the new one.
      _store.DeleteCurrentSnapshot(scope, fileKey);
      _store.Vacuum();
      // Returns true even when the file is still over the ceiling after compaction; the
      // publication then goes ahead.
      _store.Checkpoint();
      _log.Warning(LogCategory,
          $"The snapshot repository was over {MemorySnapshot.Mb(_maxRepositoryBytes)} " +
          $"({MemorySnapshot.Mb(before)}); the previous generation was dropped and the file compacted " +
          $"to {MemorySnapshot.Mb(SafeBytes())} before publishing.", null);
      return true;
    }
    catch (Exception ex) when (IsStorageFailure(ex))
    {
      _log.Warning(LogCategory, "The oversized snapshot repository could not be compacted; this result stays in memory only.", ex);
      return false;
    }
  }

  private void AfterPublish()
  {
    WriteSidecar();
    _store.Checkpoint();
    try
    {
      // Only a SqliteException from this check or the vacuum is absorbed. Failures from
      // WriteSidecar or Checkpoint above reach the caller's catch.
      if (_store.FreelistPages() >= VacuumFreelistPercent)
      {
        _store.Vacuum();
      }
    }
    catch (Microsoft.Data.Sqlite.SqliteException ex)
    {
      _log.Warning(LogCategory, "The repository could not be compacted; it still works.", ex);
    }
  }

  private int WriteFiles(Microsoft.Data.Sqlite.SqliteTransaction tx, long id, IReadOnlyList<SnapshotFileEntry> files)
  {
    using var insert = _store.FileInserter(tx);
    foreach (var f in files)
    {
      // Language is stored by enum name, so renaming a member changes the stored text.
      insert.Insert(id, f.Path, f.Fingerprint, f.Language.ToString());
    }
    return files.Count;
  }

  private int WriteDiagnostics(Microsoft.Data.Sqlite.SqliteTransaction tx, long id, IReadOnlyList<HdlSyntaxError> diagnostics)
  {
    using var insert = _store.DiagnosticInserter(tx);
    for (int i = 0; i < diagnostics.Count; i++)
    {
      var d = diagnostics[i];
      // Each row keeps its list position i. Severity is stored as its integer value, so reordering
      // that enum changes what stored rows mean.
      insert.Insert(id, i, (int)d.Severity, d.FilePath, d.Line, d.Column, d.RuleId,
          SnapshotJson.Write(SnapshotJson.DiagnosticDocument.From(d)));
    }
    return diagnostics.Count;
  }

  private int WriteStructure(Microsoft.Data.Sqlite.SqliteTransaction tx, long id, IReadOnlyDictionary<string, List<HdlStructureItem>> byFile)
  {
    using var insert = _store.DocumentInserter(tx);
    foreach (var (path, items) in byFile)
    {
      // Structure, semantics and scopes are stored compressed; diagnostics and instances are plain
      // JSON.
      insert.Insert(id, path, "structure",
          SnapshotJson.WriteCompressed(new SnapshotJson.StructureDocument { Items = items }));
    }
    return byFile.Count;
  }

  private int WriteSemantics(Microsoft.Data.Sqlite.SqliteTransaction tx, long id, IReadOnlyDictionary<string, RtlProjectFileSemantics> byFile)
  {
    using var insert = _store.DocumentInserter(tx);
    foreach (var (path, semantics) in byFile)
    {
      insert.Insert(id, path, "semantics",
          SnapshotJson.WriteCompressed(SnapshotJson.SemanticsDocument.From(semantics)));
    }
    return byFile.Count;
  }

  private int WriteScopes(Microsoft.Data.Sqlite.SqliteTransaction tx, long id, IReadOnlyDictionary<RtlProjectModuleDefinition, HdlScope> byDefinition)
  {
    using var insert = _store.ScopeInserter(tx);
    int n = 0;
    var seen = new HashSet<string>(StringComparer.Ordinal);
    foreach (var (definition, scope) in byDefinition)
    {
      // Definitions with the same key keep only the first scope. n counts rows written, not
      // dictionary entries.
      string key = DefinitionKey(definition);
      if (!seen.Add(key)) { continue; }
      insert.Insert(id, key, SnapshotJson.WriteCompressed(SnapshotJson.ScopeDocument.From(scope)));
      n++;
    }
    return n;
  }

  private int WriteInstances(Microsoft.Data.Sqlite.SqliteTransaction tx, long id, IReadOnlyList<RtlProjectElaboratedInstance> instances)
  {
    using var insert = _store.InstanceInserter(tx);
    for (int i = 0; i < instances.Count; i++)
    {
      insert.Insert(id, i, instances[i].InstancePath,
          SnapshotJson.Write(SnapshotJson.ElaboratedInstanceDocument.From(instances[i])));
    }
    return instances.Count;
  }

  /// <summary>
  /// The stable textual key for a definition: its file's comparison key, name, line and column.
  /// </summary>
  /// <summary>The snapshot's files whose current fingerprint differs from the recorded one, or cannot be read.</summary>
  public static HashSet<string> ChangedFiles(IReadOnlyList<SnapshotFileEntry> files, Func<string, string?> fingerprintOf)
  {
    // Paths are compared case-insensitively and fingerprints ordinally. A null fingerprint, for a
    // file that cannot be read, counts as changed.
    var changed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var file in files)
    {
      string? current = fingerprintOf(file.Path);
      if (current == null || !string.Equals(current, file.Fingerprint, StringComparison.Ordinal))
      {
        changed.Add(file.Path);
      }
    }
    return changed;
  }

  public static string DefinitionKey(RtlProjectModuleDefinition definition) =>
      $"{ProjectPathPolicy.ComparisonKey(definition.FilePath)}|{definition.Name}|{definition.Line}|{definition.Column}";

  // ---------------------------------------------------------------- restore reads

  /// <summary>
  /// Reads the current snapshot's header and classifies each stored file entry against the supplied
  /// fingerprints: entries missing or differing are the changed set. Returns null when there is nothing
  /// valid on disk for this identity: engine compatibility and analysis-input identity must both match.
  /// </summary>
  public RestoredSnapshotHeader? TryLoadProjectHeader(SnapshotIdentity identity, Func<string, string?> fingerprintOf)
  {
    lock (_lock)
    {
      if (!Open()) { return null; }
      try
      {
        // Validity is decided here on load: engine phrase first, then identity hash, both compared
        // ordinally.
        var descriptor = _store.ReadCurrent(SnapshotScope.Project, "");
        if (descriptor == null) { return null; }
        if (!string.Equals(descriptor.EngineCompat, identity.EngineCompat, StringComparison.Ordinal))
        {
          _log.Information(LogCategory, "The stored project snapshot was produced by another engine version; it is not restored.");
          return null;
        }
        if (!string.Equals(descriptor.IdentityHash, identity.Hash, StringComparison.Ordinal))
        {
          _log.Information(LogCategory, "The stored project snapshot was produced for other project inputs (top, policy, membership, include directories or IP list); it is not restored.");
          return null;
        }
        var files = _store.ReadFiles(descriptor.Id);
        // Counted when a header is returned, before any diagnostics or documents are read.
        _restorations++;
        // ChangedFiles calls fingerprintOf while the lock is held.
        return new RestoredSnapshotHeader(descriptor, files, ChangedFiles(files, fingerprintOf));
      }
      catch (Exception ex) when (IsStorageFailure(ex))
      {
        Fail("Reading the project snapshot failed; nothing is restored.", ex);
        return null;
      }
    }
  }

  /// <summary>
  /// The current snapshot descriptor of a file when it was produced under the given identity and engine;
  /// otherwise null.
  /// </summary>
  public SnapshotDescriptor? TryLoadFileHeader(string fileKey, SnapshotIdentity identity)
  {
    lock (_lock)
    {
      if (!Open()) { return null; }
      try
      {
        var descriptor = _store.ReadCurrent(SnapshotScope.File, fileKey);
        if (descriptor == null) { return null; }
        // Same checks as the project header, but with no log line and no restoration counted.
        if (!string.Equals(descriptor.EngineCompat, identity.EngineCompat, StringComparison.Ordinal)) { return null; }
        if (!string.Equals(descriptor.IdentityHash, identity.Hash, StringComparison.Ordinal)) { return null; }
        return descriptor;
      }
      catch (Exception ex) when (IsStorageFailure(ex))
      {
        Fail("Reading a file snapshot failed; nothing is restored.", ex);
        return null;
      }
    }
  }

  /// <summary>
  /// These reads go through Guarded: on a failure they return the fallback, and the store stays
  /// Unavailable for the rest of this instance.
  /// </summary>
  public IReadOnlyList<SnapshotFileEntry> ReadFiles(long snapshotId) =>
      Guarded<IReadOnlyList<SnapshotFileEntry>>(() => _store.ReadFiles(snapshotId), Array.Empty<SnapshotFileEntry>());

  public int CountDiagnostics(long snapshotId) => Guarded(() => _store.CountDiagnostics(snapshotId), 0);

  /// <summary>One diagnostic page; unreadable rows are skipped.</summary>
  public List<HdlSyntaxError> ReadDiagnostics(long snapshotId, int offset, int limit = DiagnosticPageSize)
  {
    return Guarded(() =>
    {
      // A row that reads back as null is dropped. An exception while reading still goes to
      // Guarded's catch and fails the store.
      var rows = _store.ReadDiagnosticPage(snapshotId, offset, limit);
      var list = new List<HdlSyntaxError>(rows.Count);
      foreach (var json in rows)
      {
        var doc = SnapshotJson.Read<SnapshotJson.DiagnosticDocument>(json);
        if (doc != null) { list.Add(doc.ToError()); }
      }
      // Counts pages, not rows.
      _pageReads++;
      return list;
    }, new List<HdlSyntaxError>());
  }

  /// <summary>Reads every diagnostic, accumulating pages.</summary>
  public List<HdlSyntaxError> ReadAllDiagnostics(long snapshotId)
  {
    var all = new List<HdlSyntaxError>();
    int offset = 0;
    while (true)
    {
      // Stops at the first short page; a failed read returns an empty list, which also ends the
      // loop. Example: 1,200 rows come back as 512, 512 and 176.
      var page = ReadDiagnostics(snapshotId, offset, DiagnosticPageSize);
      all.AddRange(page);
      if (page.Count < DiagnosticPageSize) { break; }
      offset += DiagnosticPageSize;
    }
    return all;
  }

  public List<HdlStructureItem>? ReadStructure(long snapshotId, string path) =>
      Guarded(() =>
      {
        var bytes = _store.ReadDocument(snapshotId, path, "structure");
        // A missing document and one that reads back as null both give null.
        return bytes == null ? null : SnapshotJson.ReadCompressed<SnapshotJson.StructureDocument>(bytes)?.Items;
      }, null);

  public IReadOnlyList<string> StructurePaths(long snapshotId) =>
      Guarded<IReadOnlyList<string>>(() => _store.ReadDocumentPaths(snapshotId, "structure"), Array.Empty<string>());

  public IReadOnlyList<string> SemanticsPaths(long snapshotId) =>
      Guarded<IReadOnlyList<string>>(() => _store.ReadDocumentPaths(snapshotId, "semantics"), Array.Empty<string>());

  public RtlProjectFileSemantics? ReadSemantics(long snapshotId, string path, long? analysisVersion = null) =>
      Guarded<RtlProjectFileSemantics?>(() =>
      {
        var bytes = _store.ReadDocument(snapshotId, path, "semantics");
        if (bytes == null) { return null; }
        var doc = SnapshotJson.ReadCompressed<SnapshotJson.SemanticsDocument>(bytes);
        if (doc == null) { return null; }
        _loadedSemantics++;
        return doc.ToSemantics(analysisVersion);
      }, null);

  public HdlScope? ReadScope(long snapshotId, string definitionKey) =>
      Guarded(() =>
      {
        var bytes = _store.ReadScope(snapshotId, definitionKey);
        if (bytes == null) { return null; }
        var doc = SnapshotJson.ReadCompressed<SnapshotJson.ScopeDocument>(bytes);
        if (doc == null) { return null; }
        _loadedScopes++;
        return doc.ToScope(null);
      }, null);

  public int CountScopes(long snapshotId) => Guarded(() => _store.CountScopes(snapshotId), 0);

  /// <summary>
  /// Reads the stored elaboration and resolves each row's identity fields against the current index.
  /// A row that does not match the current index means the snapshot does not belong to this generation:
  /// 'no snapshot'; rows are never repaired in place.
  /// </summary>
  public RtlProjectElaborationResult? ReadElaboration(long snapshotId, RtlProjectModuleIndex index)
  {
    RtlProjectElaborationResult? result = null;
    // All or nothing: one unreadable row or one instance the current index cannot resolve yields
    // null for the whole elaboration. A Guarded failure returns false, which also yields null.
    var outcome = Guarded(() =>
    {
      var jsons = _store.ReadInstances(snapshotId);
      var built = new RtlProjectElaborationResult();
      foreach (var json in jsons)
      {
        var doc = SnapshotJson.Read<SnapshotJson.ElaboratedInstanceDocument>(json);
        if (doc == null) { return false; }
        var parent = SnapshotElaborationLink.Find(index, doc.ParentModuleName, doc.InstanceName, doc.GeneratedScopePath, doc.FilePath, doc.Line);
        if (parent == null)
        {
          _log.Information(LogCategory, $"The stored elaboration names an instance the current index does not have ('{doc.InstancePath}'); the elaboration is not restored.");
          return false;
        }
        built.Instances.Add(doc.ToInstance(parent));
      }
      // result is set only after every row has resolved.
      result = built;
      return true;
    }, false);
    return outcome ? result : null;
  }

  // ---------------------------------------------------------------- maintenance

  /// <summary>Deletes a file's snapshots across all generations (file closed or changed).</summary>
  public void ForgetFile(string fileKey)
  {
    lock (_lock)
    {
      // This does not call Open: on a store that is not Ready it does nothing.
      if (_state != SnapshotStoreState.Ready) { return; }
      try { _store.DeleteFileSnapshots(fileKey); }
      catch (Exception ex) when (IsStorageFailure(ex)) { Fail("Removing a file snapshot failed.", ex); }
    }
  }

  /// <summary>
  /// Guarded does not call Open, so reads return the fallback until Open or a publication has made
  /// the store Ready. JsonException is added here, so a malformed payload fails the store instead
  /// of escaping to the caller.
  /// </summary>
  private T Guarded<T>(Func<T> read, T fallback)
  {
    lock (_lock)
    {
      if (_state != SnapshotStoreState.Ready) { return fallback; }
      try { return read(); }
      catch (Exception ex) when (IsStorageFailure(ex) || ex is System.Text.Json.JsonException)
      {
        Fail("Reading from the analysis snapshot repository failed; the in-memory path is used.", ex);
        return fallback;
      }
    }
  }

  private long SafeBytes()
  {
    try
    {
      // Only IOException is absorbed. The 0 it returns is below any ceiling, so publishing goes
      // ahead.
      return _store.RepositoryBytes;
    }
    catch (IOException)
    {
      return 0;
    }
  }

  private void Fail(string message, Exception ex)
  {
    // State changes first, then the connection closes. The database file stays on disk.
    _state = SnapshotStoreState.Unavailable;
    _log.Warning(LogCategory, message, ex);
    _store.Close();
  }

  /// <summary>
  /// InvalidOperationException and ArgumentException are included, so those exceptions from store
  /// calls also turn the store Unavailable rather than reaching the caller.
  /// </summary>
  private static bool IsStorageFailure(Exception ex) =>
      ex is Microsoft.Data.Sqlite.SqliteException
          or IOException or UnauthorizedAccessException or InvalidOperationException
          or NotSupportedException or ArgumentException or FormatException or InvalidCastException;
}
