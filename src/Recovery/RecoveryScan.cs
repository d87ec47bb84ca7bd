using TalnoLor.Files;
using TalnoLor.Project;

namespace TalnoLor.Recovery;

// ---------------------------------------------------------------------------
// What the startup scan hands to the shell. Immutable once created.
// ---------------------------------------------------------------------------

/// <summary>One snapshot found by <c>RecoveryService.DiscoverRecoveries</c>, fully classified.</summary>
internal sealed class RecoveryEntry
{
    /// <summary>The metadata file is the entry's identity marker.</summary>
    public required string MetaPath { get; init; }

    /// <summary>
    /// Only paths are stored here. Content is read on demand, not held.
    /// </summary>
    public required string ContentPath { get; init; }

    public RecoveryEntryClassification Classification { get; init; }

    /// <summary>Parsed metadata when the marker could be read; <c>null</c> otherwise.</summary>
    public RecoveryEntryMetadata? Metadata { get; init; }

    public OriginalFileStatus OriginalStatus { get; init; }

    /// <summary>Whether this entry belonged to a session that ended with a clean shutdown.</summary>
    public bool FromCleanSession { get; init; }

    /// <summary>Why the entry is unusable, when it is; <c>null</c> otherwise.</summary>
    public string? CorruptReason { get; init; }

    /// <summary>
    /// The single disposition this entry resolved to during the startup scan.
    /// </summary>
    public RecoveryDisposition Disposition { get; init; }
}

/// <summary>Size, age and timing limits for recovery snapshots.</summary>
internal sealed class RecoveryLimits
{
    /// <summary>
    /// These are defaults that callers may override through init.
    /// </summary>
    public int MaxAgeDays { get; init; } = 30;

    public int MaxEntryCount { get; init; } = 100;

    /// <summary>
    /// The L suffix makes the product a long. 250 * 1024 * 1024 = 262,144,000 bytes.
    /// </summary>
    public long MaxTotalBytes { get; init; } = 250L * 1024 * 1024;

    /// <summary>
    /// 20 * 1024 * 1024 = 20,971,520 bytes per snapshot.
    /// </summary>
    public long MaxSnapshotBytes { get; init; } = 20L * 1024 * 1024;

    public TimeSpan TempFileMaxAge { get; init; } = TimeSpan.FromHours(24);

    public TimeSpan CorruptRetention { get; init; } = TimeSpan.FromDays(7);

    public TimeSpan SessionMarkerMaxAge { get; init; } = TimeSpan.FromDays(7);

    /// <summary>
    /// IdleDelay (3 s) should stay below MaxInterval (15 s), or the idle wait alone would exceed
    /// the interval.
    /// </summary>
    public TimeSpan IdleDelay { get; init; } = TimeSpan.FromSeconds(3);

    public TimeSpan MaxInterval { get; init; } = TimeSpan.FromSeconds(15);
}

/// <summary>The counts gathered by one crash-time capture of open documents.</summary>
internal sealed class CrashCaptureResult
{
    /// <summary>
    /// Fields, not properties, so the counters can be passed by ref, e.g. to Interlocked.Increment.
    /// </summary>
    public int Tracked;
    public int Attempted;
    public int Succeeded;
    public int SkippedForSize;
    public int Failed;
    public int Busy;
    public bool BudgetExhausted;
    public bool LockUnavailable;
    public bool Disposed;
}
