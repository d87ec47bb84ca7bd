using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading;
using TalnoLor.Logging;
using TalnoLor.Recovery;

namespace TalnoLor.Storage;

/// <summary>
/// Opt-in maintenance of the application-managed local data root. Bounded, non-destructive, and
/// conservative by contract. The operator's root <c>settings.json</c> is never removed; the active
/// settings, log, recovery session, project workspace cache of a present project, and the active
/// project's snapshot repository directory are never removed while in use — safety during
/// active use comes first, and a removal that would require idle coordination is deferred, never
/// forced.
/// </summary>
internal static class StorageMaintenance
{
    /// <summary>The Log category of every storage maintenance message.</summary>
    public const string LogCategory = "Storage";

    /// <summary>Per-class names shown to the operator. Plain-language; no jargon.</summary>
    public const string SettingsCategory = "Settings";
    public const string LogsCategory = "Logs";
    public const string RecoveryCategory = "Recovery";
    public const string CacheCategory = "Workspace cache";
    public const string SnapshotCategory = "Analysis snapshots";

    /// <summary>
    /// Shared by the settings temp prefix and by the recovery temp test, so changing it changes
    /// which files both sweeps may delete.
    /// </summary>
    private const string RecoveryTempInfix = ".tmp.";
    private const string CacheTempInfix = ".dravilia-tmp.";

    /// <summary>Runs every category against the resolved targets. Never throws; returns the report.</summary>
    public static StorageMaintenanceReport Run(
        StorageMaintenanceOptions options,
        IAppClock? clock = null,
        IAppLogger? logger = null,
        CancellationToken cancellationToken = default)
    {
        // A null options is the one argument error that escapes; every failure inside a category
        // is caught by RunCategory.
        ArgumentNullException.ThrowIfNull(options);
        // Read once so every category measures ages against the same instant.
        var now = (clock ?? new SystemClock()).Now;
        var log = logger ?? AppLog.Logger;
        var report = new StorageMaintenanceReport();
        var stopwatch = Stopwatch.StartNew();

        // Each category is added to the report even after cancellation, so the report always lists
        // all five names in this order.
        RunCategory(report, SettingsCategory, log, cancellationToken, cat => SweepSettings(options, now, cat, log, cancellationToken));
        RunCategory(report, LogsCategory, log, cancellationToken, cat => CountLogs(options, cat));
        RunCategory(report, RecoveryCategory, log, cancellationToken, cat => SweepRecovery(options, now, cat, log, cancellationToken));
        RunCategory(report, CacheCategory, log, cancellationToken, cat => SweepCache(options, now, cat, log, cancellationToken));
        RunCategory(report, SnapshotCategory, log, cancellationToken, cat => SweepSnapshots(options, now, cat, log, cancellationToken));

        report.ElapsedMilliseconds = stopwatch.ElapsedMilliseconds;
        Log(report, log);
        return report;
    }

    private static void RunCategory(StorageMaintenanceReport report, string name, IAppLogger log,
        CancellationToken token, Action<StorageCategoryReport> body)
    {
        var category = new StorageCategoryReport(name);
        report.Categories.Add(category);
        // Once cancelled, each remaining category is still added, but with zero counts, and its
        // body never runs.
        if (token.IsCancellationRequested)
        {
            report.Cancelled = true;
            return;
        }

        try
        {
            body(category);
        }
        catch (OperationCanceledException)
        {
            // Counts gathered before the stop stay in the category; only the run is flagged as
            // cancelled.
            report.Cancelled = true;
        }
        catch (Exception ex)
        {
            // Any other failure ends only this category with one error, and the later categories
            // still run.
            category.Errors++;
            log.Warning(LogCategory, $"Storage maintenance for '{name}' stopped early.", ex);
        }
    }

    /// <summary>
    /// Settings keeps only its root operator file and a clearly safe expired temp file. A quarantined
    /// unreadable settings archive past its own retention is removed; an archive younger than its
    /// retention is preserved. Nothing else here is ever touched.
    /// </summary>
    private static void SweepSettings(StorageMaintenanceOptions o, DateTimeOffset now,
        StorageCategoryReport c, IAppLogger log, CancellationToken token)
    {
        if (!Directory.Exists(o.SettingsDirectory))
        {
            return;
        }

        // Example: a primary path of settings.json gives the backup settings.backup.json, the temp
        // prefix "settings.tmp." and the corrupt prefix "settings.corrupt.".
        string baseName = Path.GetFileNameWithoutExtension(o.SettingsPrimaryPath);
        string extension = Path.GetExtension(o.SettingsPrimaryPath);
        // Without an extension on the primary path, temp, corrupt and backup names are still
        // matched against ".json".
        if (string.IsNullOrEmpty(extension)) extension = ".json";
        string primaryFile = Path.GetFileName(o.SettingsPrimaryPath);
        string backupFile = baseName + ".backup" + extension;
        string tempPrefix = baseName + RecoveryTempInfix;
        string corruptPrefix = baseName + ".corrupt.";

        foreach (var file in new DirectoryInfo(o.SettingsDirectory).EnumerateFiles())
        {
            token.ThrowIfCancellationRequested();
            string name = file.Name;
            // A temp or corrupt name with a different extension is not recognized and falls
            // through to Foreign.
            bool recognized = name.EndsWith(extension, StringComparison.OrdinalIgnoreCase);
            // The primary and the backup are only counted and are never removed, whatever their
            // age.
            if (name.Equals(primaryFile, StringComparison.OrdinalIgnoreCase)
                || name.Equals(backupFile, StringComparison.OrdinalIgnoreCase))
            {
                Count(c, file);
            }
            else if (recognized && name.StartsWith(tempPrefix, StringComparison.OrdinalIgnoreCase))
            {
                // False means the file was kept, either because it is too young or because removal
                // failed, so it still counts toward Files.
                if (!RemoveIfOlder(c, file, now, o.SettingsTempMaxAge, log, "settings temp file"))
                {
                    Count(c, file);
                }
            }
            else if (recognized && name.StartsWith(corruptPrefix, StringComparison.OrdinalIgnoreCase))
            {
                if (!RemoveIfOlder(c, file, now, o.CorruptSnapshotMaxAge, log, "quarantined settings archive"))
                {
                    Count(c, file);
                }
            }
            else
            {
                // Foreign files are neither removed nor added to Files or Bytes.
                c.Foreign++;
            }
        }
    }

    /// <summary>Counts the bounded log archive. Its retention is FileAppLogger's own; it never sweeps from outside.</summary>
    private static void CountLogs(StorageMaintenanceOptions o, StorageCategoryReport c)
    {
        if (!Directory.Exists(o.LogDirectory))
        {
            return;
        }

        // Only *.log files are counted; anything else in the log folder is ignored entirely.
        foreach (var file in new DirectoryInfo(o.LogDirectory).EnumerateFiles("*.log"))
        {
            Count(c, file);
        }
        c.Note = "retention is FileAppLogger's (count, age and size caps at startup)";
    }

    /// <summary>
    /// Recovery leaves entries untouched. With recovery enabled, its own session has already done the
    /// cleanup; with recovery off, expired session markers (own session excluded) and clearly safe
    /// expired temp files are removed here. The remaining files are counted either way.
    /// </summary>
    private static void SweepRecovery(StorageMaintenanceOptions o, DateTimeOffset now,
        StorageCategoryReport c, IAppLogger log, CancellationToken token)
    {
        if (!Directory.Exists(o.RecoveryRoot))
        {
            return;
        }

        string sessions = Path.Combine(o.RecoveryRoot, "sessions");
        string entries = Path.Combine(o.RecoveryRoot, "entries");

        // With recovery enabled, this category removes nothing and only counts.
        if (o.RecoveryEnabled)
        {
            c.Note = "cleanup ran in the recovery session";
        }
        else
        {
            // The current session is handed in so the prune can tell it apart; its counts are
            // merged into this category.
            var markers = DocumentRecoveryService.PruneSessionMarkers(
                new RealRecoveryFileSystem(), sessions, entries, now, o.SessionMarkerMaxAge,
                o.CurrentRecoverySession, log);
            c.Removed += markers.Removed;
            c.Preserved += markers.Kept;
            c.Errors += markers.Errors;

            foreach (string directory in new[] { sessions, entries })
            {
                if (!Directory.Exists(directory)) continue;
                foreach (var file in new DirectoryInfo(directory).EnumerateFiles())
                {
                    token.ThrowIfCancellationRequested();
                    // The infix may appear anywhere in the name; every other file, including every
                    // entry, is left as is.
                    if (!file.Name.Contains(RecoveryTempInfix, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    RemoveIfOlder(c, file, now, o.RecoveryTempMaxAge, log, "recovery temp file");
                }
            }

            c.Note = "recovery is off; entries are kept untouched";
        }

        // This pass runs after the removals, so a removed file is never also counted, whether
        // recovery is on or off.
        foreach (string directory in new[] { sessions, entries })
        {
            if (!Directory.Exists(directory)) continue;
            foreach (var file in new DirectoryInfo(directory).EnumerateFiles())
            {
                token.ThrowIfCancellationRequested();
                // A file that reports as missing is skipped rather than counted.
                if (!file.Exists)
                {
                    continue;
                }
                Count(c, file);
            }
        }
    }

    /// <summary>
    /// The cache keeps each project's manifest and files. Only a cache folder of a REMOVED project
    /// is removed (its project file no longer exists; a moved or renamed project writes its new
    /// cache at the next save, it is never followed here). A format change already cleared every
    /// project's cache on its next open, so nothing more is done here. No cache pruning exists.
    /// The active project's cache is never removed while it is present.
    /// </summary>
    private static void SweepCache(StorageMaintenanceOptions o, DateTimeOffset now,
        StorageCategoryReport c, IAppLogger log, CancellationToken token)
    {
        if (!Directory.Exists(o.CacheRoot))
        {
            return;
        }

        int removedOrphanFolders = 0;
        foreach (var dir in new DirectoryInfo(o.CacheRoot).EnumerateDirectories())
        {
            token.ThrowIfCancellationRequested();
            // The provider is consulted again for every folder, so an active target that changes
            // during the sweep is picked up.
            bool isActive = IsActiveDirectory(dir, o.ActiveCacheDirectory, o.ActiveCacheDirectoryProvider);

            // The active folder gets no temp sweep and no orphan check; it is only counted.
            if (!isActive)
            {
                // The app's own leftover manifest temp files are safe only past the configured age,
                // and never while the active project's cache is being served.
                foreach (var file in dir.EnumerateFiles("project.json.dravilia-tmp.*"))
                {
                    token.ThrowIfCancellationRequested();
                    RemoveIfOlder(c, file, now, o.CacheTempMaxAge, log, "cache manifest temp file");
                }
            }

            if (!isActive && IsOrphanProjectCache(dir, now, o, out long bytes, out int files))
            {
                try
                {
                    // On success the counting loop is skipped, so the removed files show in
                    // Removed but not in Files.
                    dir.Delete(recursive: true);
                    c.Removed += files;
                    c.RemovedBytes += bytes;
                    removedOrphanFolders++;
                    continue;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    c.Errors++;
                    log.Warning(LogCategory, "Could not remove the workspace cache of a project whose file no longer exists.", ex);
                }
            }

            foreach (var file in dir.EnumerateFiles("*", SearchOption.AllDirectories))
            {
                token.ThrowIfCancellationRequested();
                if (!file.Exists)
                {
                    continue;
                }
                Count(c, file);
            }
        }

        c.Note = removedOrphanFolders > 0
            ? $"{removedOrphanFolders} cache folder(s) of deleted projects removed; a format change clears a project's cache on its next open"
            : "a format change clears a project's cache on its next open";
    }

    /// <summary>
    /// The snapshot repositories. Outside the active repository, this sweep removes expired manifest
    /// temp files, quarantined repositories past their retention, repositories whose project file is
    /// actually gone, and, as a safety valve, the least recently used repositories over the folder cap.
    /// The active repository is never touched.
    /// </summary>
    private static void SweepSnapshots(StorageMaintenanceOptions o, DateTimeOffset now,
        StorageCategoryReport c, IAppLogger log, CancellationToken token)
    {
        string root = o.SnapshotRoot;
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
        {
            c.Note = "no snapshot repository yet";
            return;
        }

        int removedOrphan = 0, removedQuarantined = 0, removedOverCap = 0;
        // Only non-active folders are listed, so the active repository never counts toward the cap
        // and is never a cap victim.
        var retained = new List<(DirectoryInfo Dir, long LastUsed)>();
        foreach (var dir in new DirectoryInfo(root).EnumerateDirectories())
        {
            token.ThrowIfCancellationRequested();
            bool isActive = IsActiveDirectory(dir, o.ActiveSnapshotDirectory, o.ActiveSnapshotDirectoryProvider);
            if (!isActive)
            {
                // Recency is read before any deletion. A folder later removed as an orphan stays
                // in this list, so the cap pass relies on the Exists filter to drop it.
                retained.Add((dir, SidecarLastUsed(dir, o)));
            }

            if (!isActive)
            {
                // Stale manifest-save temp siblings (never one a write is currently serving).
                foreach (var file in dir.EnumerateFiles("project.json.dravilia-tmp.*", SearchOption.TopDirectoryOnly))
                {
                    token.ThrowIfCancellationRequested();
                    // Snapshot temp files share CacheTempMaxAge; there is no separate snapshot
                    // temp age.
                    RemoveIfOlder(c, file, now, o.CacheTempMaxAge, log, "snapshot manifest temp file");
                }

                // Quarantined unreadable repositories past quarantine retention.
                foreach (var file in dir.EnumerateFiles("*.bad", SearchOption.TopDirectoryOnly))
                {
                    token.ThrowIfCancellationRequested();
                    if (RemoveIfOlder(c, file, now, o.QuarantinedSnapshotMaxAge, log, "quarantined snapshot repository"))
                    {
                        removedQuarantined++;
                    }
                }

                // This is the same orphan rule as the workspace cache, read from the repository's
                // own project.json.
                if (IsOrphanProjectCache(dir, now, o, out long bytes, out int files))
                {
                    try
                    {
                        dir.Delete(recursive: true);
                        c.Removed += files;
                        c.RemovedBytes += bytes;
                        removedOrphan++;
                        continue;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        c.Errors++;
                        log.Warning(LogCategory, "Could not remove the snapshot repository of a project whose file no longer exists.", ex);
                    }
                }
            }

            foreach (var file in dir.EnumerateFiles("*", SearchOption.AllDirectories))
            {
                token.ThrowIfCancellationRequested();
                if (!file.Exists)
                {
                    continue;
                }
                Count(c, file);
            }
        }

        // Cap safety valve: never the active one, least recently used first.
        foreach (var row in retained
                     .Where(r => r.Dir.Exists)
                     .OrderByDescending(r => r.LastUsed)
                     .Skip(o.SnapshotDirectoryCap))
        {
            // These folders were already counted in Files and Bytes above, so their files appear
            // in both those totals and in Removed.
            DirectoryInfo dir = row.Dir;
            token.ThrowIfCancellationRequested();
            try
            {
                long bytes = 0;
                int files = 0;
                // Size is measured before the delete; if enumeration fails, the folder is not
                // deleted.
                foreach (var f in dir.EnumerateFiles("*", SearchOption.AllDirectories))
                {
                    bytes += f.Length;
                    files++;
                }
                dir.Delete(recursive: true);
                c.Removed += files;
                c.RemovedBytes += bytes;
                removedOverCap++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                c.Errors++;
                log.Warning(LogCategory, "Could not remove a least recently used snapshot repository over the folder cap.", ex);
            }
        }

        c.Note = (removedOrphan > 0 ? $"{removedOrphan} repository(ies) of deleted projects removed; " : "")
                 + (removedQuarantined > 0 ? $"{removedQuarantined} quarantined repository(ies) removed; " : "")
                 + (removedOverCap > 0 ? $"{removedOverCap} least recently used repository(ies) removed over the cap of {o.SnapshotDirectoryCap}; " : "")
                 + "a snapshot is replaced by the next Check Project of its project";
    }

    /// <summary>
    /// Resolves the active target — the provider's value first, else the captured value — and compares
    /// full paths. A path that cannot be resolved is treated as active, so it stays protected.
    /// </summary>
    private static bool IsActiveDirectory(DirectoryInfo dir, string? captured,
        Func<string?>? provider)
    {
        // A provider takes precedence over the captured value; if it returns null, the captured
        // value is used instead.
        string? resolved = provider is null ? null : provider();
        string? active = resolved ?? captured;
        // With no active target at all, nothing is protected and every folder is eligible.
        if (string.IsNullOrEmpty(active))
        {
            return false;
        }

        try
        {
            // A trailing separator and letter case are ignored, so "C:\a\" and "c:\a" compare
            // equal.
            return string.Equals(
                Path.GetFullPath(dir.FullName).TrimEnd(Path.DirectorySeparatorChar),
                Path.GetFullPath(active).TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or PathTooLongException or NotSupportedException)
        {
            // A path that cannot be normalized is treated as active, so the folder is kept.
            return true;
        }
    }

    /// <summary>
    /// Recency used for the cap safety valve: the tick value stored in the repository's own
    /// manifest, falling back to the folder's own last-write time only when the manifest carries no
    /// readable value. Never used for eligibility, only relative ordering.
    /// </summary>
    private static long SidecarLastUsed(DirectoryInfo dir, StorageMaintenanceOptions o)
    {
        string manifestPath = Path.Combine(dir.FullName, "project.json");
        try
        {
            // The size limit keeps an oversized manifest from being parsed; such a manifest falls
            // back to the folder time.
            if (File.Exists(manifestPath) && new FileInfo(manifestPath).Length <= o.MaxManifestBytes)
            {
                using var stream = new FileStream(manifestPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var doc = JsonDocument.Parse(stream);
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("lastUsedUtc", out var used)
                    && used.ValueKind == JsonValueKind.Number)
                {
                    return used.GetInt64();
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Fall back to the folder timestamp below.
        }
        try
        {
            // The folder timestamp is in ticks, like the manifest value, so the two can be ordered
            // against each other.
            return dir.LastWriteTimeUtc.Ticks;
        }
        catch (IOException)
        {
            // An unreadable time of 0 sorts last, which makes that folder the first one removed
            // over the cap.
            return 0;
        }
    }

    /// <summary>
    /// Whether a cache folder may be removed as an orphan (its original project file is gone):
    /// it has a valid manifest with a real path, that path's drive answers (the project file
    /// itself is absent — a transient offline volume never reads as absence), and the manifest's
    /// last-used time is older than both the orphan retention and the recent-use grace.
    /// A removable or unknown PATH is not assumed absent unless the drive answers.
    /// </summary>
    private static bool IsOrphanProjectCache(DirectoryInfo dir, DateTimeOffset now,
        StorageMaintenanceOptions o, out long bytes, out int files)
    {
        bytes = 0;
        files = 0;
        string manifestPath = Path.Combine(dir.FullName, "project.json");
        // A folder without a manifest is never treated as an orphan.
        if (!File.Exists(manifestPath))
        {
            return false;
        }

        try
        {
            if (new FileInfo(manifestPath).Length > o.MaxManifestBytes)
            {
                return false;
            }
        }
        catch (IOException)
        {
            return false;
        }

        string? projectPath;
        DateTime lastUsedUtc;
        try
        {
            using var stream = new FileStream(manifestPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var doc = JsonDocument.Parse(stream);
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            projectPath = root.TryGetProperty("project", out JsonElement p) && p.ValueKind == JsonValueKind.String
                ? p.GetString() : null;
            if (!root.TryGetProperty("lastUsedUtc", out JsonElement u) || u.ValueKind != JsonValueKind.Number)
            {
                // No readable last-used value: NEVER conclude "long unused". A corrupt, zero or
                // absent timestamp is unusable; the folder is preserved.
                return false;
            }
            long lastUsedTicks = u.GetInt64();
            // The range is checked before constructing the DateTime, which would throw on ticks
            // out of range; zero is rejected as unusable.
            if (lastUsedTicks <= 0 || lastUsedTicks > DateTime.MaxValue.Ticks)
            {
                return false;
            }
            lastUsedUtc = new DateTime(lastUsedTicks, DateTimeKind.Utc);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or FormatException or InvalidOperationException)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(projectPath))
        {
            return false;
        }
        // Both ages must be exceeded. With the defaults of 14 days and 10 minutes, the orphan age
        // decides; the grace only matters if the orphan age is set below it.
        if (now.UtcDateTime - lastUsedUtc < o.OrphanProjectCacheMaxAge)
        {
            return false;
        }
        // Recency grace: a stale pinned project file can make the folder look orphaned even
        // though this cache was just written — never sweep a recently used manifest.
        if (now.UtcDateTime - lastUsedUtc < o.RecentlyUsedCacheGrace)
        {
            return false;
        }
        string? projectDriveRoot;
        try
        {
            // Example: a project at D:\work\a.proj gives the drive root "D:\".
            projectDriveRoot = Path.GetPathRoot(Path.GetFullPath(projectPath));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or IOException)
        {
            return false;
        }
        // If the drive does not answer, the missing file is not taken as removal, so the folder is
        // kept.
        if (string.IsNullOrEmpty(projectDriveRoot) || !Directory.Exists(projectDriveRoot))
        {
            return false;
        }
        // A project file that still exists means the folder is not an orphan.
        if (File.Exists(projectPath))
        {
            return false;
        }

        try
        {
            // Size is gathered here so the caller can report what it removed; any enumeration
            // failure keeps the folder.
            foreach (var f in dir.EnumerateFiles("*", SearchOption.AllDirectories))
            {
                files++;
                bytes += f.Length;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Adds one file to the totals. Files is incremented before Length is read, so a failed read
    /// leaves the file counted with no bytes and one error.
    /// </summary>
    private static void Count(StorageCategoryReport c, FileInfo file)
    {
        try
        {
            c.Files++;
            c.Bytes += file.Length;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            c.Errors++;
        }
    }

    /// <summary>
    /// Removes a file only when it is older than its category retention; otherwise counts it as
    /// preserved. True when removed, false otherwise.
    /// </summary>
    private static bool RemoveIfOlder(StorageCategoryReport c, FileInfo file, DateTimeOffset now,
        TimeSpan maxAge, IAppLogger log, string what)
    {
        try
        {
            // The comparison is strict, so a file exactly maxAge old is kept; a last-write time in
            // the future gives a negative age and is kept too.
            if (now.UtcDateTime - file.LastWriteTimeUtc > maxAge)
            {
                // The length is read before the delete, since it cannot be read afterwards.
                long length = file.Length;
                file.Delete();
                c.Removed++;
                c.RemovedBytes += length;
                return true;
            }
            // Preserved counts only files kept for being too young; a failed removal counts as an
            // error instead.
            c.Preserved++;
            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            c.Errors++;
            log.Warning(LogCategory, "Could not remove an expired " + what + ".", ex);
            return false;
        }
    }

    private static void Log(StorageMaintenanceReport report, IAppLogger log)
    {
        foreach (var category in report.Categories)
        {
            log.Information(LogCategory, category.ToString());
        }

        string status = report.Cancelled ? "stopped early (closing)" : "complete";
        log.Information(LogCategory,
            $"Storage maintenance {status}: {report.TotalFiles} file(s), {FormatBytes(report.TotalBytes)} across {report.Categories.Count} categories; " +
            $"removed {report.TotalRemoved}, errors {report.TotalErrors}, {report.ElapsedMilliseconds} ms.");
    }

    /// <summary>
    /// Uses binary units and the invariant culture. Example: 2048 gives "2 KB", 1572864 gives "1.5
    /// MB", and 1023 gives "1023 B".
    /// </summary>
    internal static string FormatBytes(long bytes)
    {
        return bytes switch
        {
            >= 1024L * 1024 * 1024 => (bytes / (1024.0 * 1024 * 1024)).ToString("0.0", CultureInfo.InvariantCulture) + " GB",
            >= 1024L * 1024 => (bytes / (1024.0 * 1024)).ToString("0.0", CultureInfo.InvariantCulture) + " MB",
            >= 1024L => (bytes / 1024.0).ToString("0", CultureInfo.InvariantCulture) + " KB",
            _ => bytes.ToString(CultureInfo.InvariantCulture) + " B",
        };
    }
}

/// <summary>One category's count and outcome.</summary>
internal sealed class StorageCategoryReport
{
    public StorageCategoryReport(string name)
    {
        Name = name;
    }

    public string Name { get; }

    public int Files { get; set; }

    public long Bytes { get; set; }

    public int Removed { get; set; }

    public long RemovedBytes { get; set; }

    public int Preserved { get; set; }

    public int Foreign { get; set; }

    public int Errors { get; set; }

    public string? Note { get; set; }

    /// <summary>
    /// Removed bytes are shown only when above zero, and the note only when it is non-empty.
    /// </summary>
    public override string ToString()
        => $"{Name}: {Files} file(s), {StorageMaintenance.FormatBytes(Bytes)}; removed {Removed}" +
           (RemovedBytes > 0 ? " (" + StorageMaintenance.FormatBytes(RemovedBytes) + ")" : "") +
           $", preserved {Preserved}, foreign {Foreign}, errors {Errors}" +
           (Note is { Length: > 0 } ? "; " + Note : "") + ".";
}

/// <summary>The whole run. Never throws; a stop is reported, not surfaced.</summary>
internal sealed class StorageMaintenanceReport
{
    public List<StorageCategoryReport> Categories { get; } = new();

    public bool Cancelled { get; set; }

    public long ElapsedMilliseconds { get; set; }

    public int TotalFiles
    {
        get
        {
            int v = 0;
            foreach (var c in Categories) v += c.Files;
            return v;
        }
    }

    public long TotalBytes
    {
        get
        {
            long v = 0;
            foreach (var c in Categories) v += c.Bytes;
            return v;
        }
    }

    public int TotalRemoved
    {
        get
        {
            int v = 0;
            foreach (var c in Categories) v += c.Removed;
            return v;
        }
    }

    public int TotalErrors
    {
        get
        {
            int v = 0;
            foreach (var c in Categories) v += c.Errors;
            return v;
        }
    }

    /// <summary>
    /// Uses an exact, case-sensitive name match and returns null when the name is absent; after
    /// Run, all five names are present.
    /// </summary>
    public StorageCategoryReport? this[string name]
    {
        get
        {
            foreach (var c in Categories)
            {
                if (c.Name == name) return c;
            }
            return null;
        }
    }
}
