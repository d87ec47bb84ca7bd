/*
 * A record that holds the locations and age limits used by storage maintenance. The constructor
 * takes ten path and session values by position and fills every limit with a fixed default. All
 * properties are init-only, so a caller can still replace any default through an object
 * initializer or a `with` expression. MaxManifestBytes and SessionMarkerMaxAge copy their defaults
 * from WorkspaceCacheStore and RecoveryLimits, so they match those sources when the options are
 * built.
 */
using System;
using TalnoLor.Recovery;
using TalnoLor.WorkspaceCache;

namespace TalnoLor.Storage;

/// <summary>
/// Governa le directory pregresse e sopprime cache/snapshot vicino al
/// documento mentre e' aperto: il resolver puo' liberare i riferimenti.
/// </summary>
internal sealed record StorageMaintenanceOptions
{
    /// <summary>
    /// The last two parameters default to null, so callers that don't deal with snapshots can leave
    /// them out.
    /// </summary>
    public StorageMaintenanceOptions(
        string SettingsDirectory,
        string SettingsPrimaryPath,
        string RecoveryRoot,
        string LogDirectory,
        string CacheRoot,
        string? ActiveCacheDirectory,
        bool RecoveryEnabled,
        Guid? CurrentRecoverySession,
        string? SnapshotRoot = null,
        string? ActiveSnapshotDirectory = null)
    {
        this.SettingsDirectory = SettingsDirectory;
        this.SettingsPrimaryPath = SettingsPrimaryPath;
        this.RecoveryRoot = RecoveryRoot;
        this.LogDirectory = LogDirectory;
        this.CacheRoot = CacheRoot;
        this.ActiveCacheDirectory = ActiveCacheDirectory;
        this.RecoveryEnabled = RecoveryEnabled;
        this.CurrentRecoverySession = CurrentRecoverySession;
        this.SnapshotRoot = SnapshotRoot;
        this.ActiveSnapshotDirectory = ActiveSnapshotDirectory;
        // These defaults are set in the constructor, yet an object initializer runs after it, so
        // `new StorageMaintenanceOptions(...) { CacheTempMaxAge = ... }` still overrides them.
        SnapshotDirectoryCap = 32;
        MaxManifestBytes = WorkspaceCacheStore.MaxManifestBytes;
        QuarantinedSnapshotMaxAge = TimeSpan.FromDays(7);
        SettingsTempMaxAge = TimeSpan.FromHours(1);
        CorruptSnapshotMaxAge = TimeSpan.FromDays(90);
        RecoveryTempMaxAge = TimeSpan.FromHours(24);
        // A throwaway RecoveryLimits is created only to read its SessionMarkerMaxAge default.
        SessionMarkerMaxAge = new RecoveryLimits().SessionMarkerMaxAge;
        CacheTempMaxAge = TimeSpan.FromDays(1);
        OrphanProjectCacheMaxAge = TimeSpan.FromDays(14);
        RecentlyUsedCacheGrace = TimeSpan.FromMinutes(10);
    }

    public string SettingsDirectory { get; init; }
    public string SettingsPrimaryPath { get; init; }
    public string RecoveryRoot { get; init; }
    public string LogDirectory { get; init; }
    public string CacheRoot { get; init; }
    public string? ActiveCacheDirectory { get; init; }
    public bool RecoveryEnabled { get; init; }
    public Guid? CurrentRecoverySession { get; init; }
    public string? SnapshotRoot { get; init; }
    public string? ActiveSnapshotDirectory { get; init; }
    /// <summary>
    /// Neither provider is set by the constructor or returned by Deconstruct; each stays null
    /// unless it is given through an initializer.
    /// </summary>
    public Func<string?>? ActiveCacheDirectoryProvider { get; init; }
    /// <summary>Provider autoritativo preferito (per tab: directory, attached-null, resolving-null).</summary>
    public Func<string?>? ActiveSnapshotDirectoryProvider { get; init; }

    public int SnapshotDirectoryCap { get; init; }
    /// <summary>Boundary aggregato, non l'API edit: restore e maintenance usano la stessa policy.</summary>
    public long MaxManifestBytes { get; init; }
    public TimeSpan QuarantinedSnapshotMaxAge { get; init; }
    public TimeSpan SettingsTempMaxAge { get; init; }
    public TimeSpan CorruptSnapshotMaxAge { get; init; }
    public TimeSpan RecoveryTempMaxAge { get; init; }
    public TimeSpan SessionMarkerMaxAge { get; init; }
    public TimeSpan CacheTempMaxAge { get; init; }
    public TimeSpan OrphanProjectCacheMaxAge { get; init; }
    public TimeSpan RecentlyUsedCacheGrace { get; init; }

    /// <summary>
    /// The outputs follow the constructor's parameter order, so positional deconstruction gives
    /// back exactly the ten constructor values. The limits and providers can be read only through
    /// their properties.
    /// </summary>
    public void Deconstruct(
        out string SettingsDirectory,
        out string SettingsPrimaryPath,
        out string RecoveryRoot,
        out string LogDirectory,
        out string CacheRoot,
        out string? ActiveCacheDirectory,
        out bool RecoveryEnabled,
        out Guid? CurrentRecoverySession,
        out string? SnapshotRoot,
        out string? ActiveSnapshotDirectory)
    {
        SettingsDirectory = this.SettingsDirectory;
        SettingsPrimaryPath = this.SettingsPrimaryPath;
        RecoveryRoot = this.RecoveryRoot;
        LogDirectory = this.LogDirectory;
        CacheRoot = this.CacheRoot;
        ActiveCacheDirectory = this.ActiveCacheDirectory;
        RecoveryEnabled = this.RecoveryEnabled;
        CurrentRecoverySession = this.CurrentRecoverySession;
        SnapshotRoot = this.SnapshotRoot;
        ActiveSnapshotDirectory = this.ActiveSnapshotDirectory;
    }
}
