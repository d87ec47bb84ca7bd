using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalnoLor.Recovery;

/// <summary>
/// Metadata persisted next to every recovery snapshot.
/// </summary>
internal sealed class RecoveryEntryMetadata
{
    /// <summary>The metadata format this build writes (3 = protected envelope).</summary>
    public const int CurrentFormatVersion = 3;

    /// <summary>The plaintext format, whose content file is UTF-8 text.</summary>
    public const int PlaintextFormatVersion = 2;

    /// <summary>
    /// Defaults to the current version. A JSON document that omits the property deserializes as
    /// version 3.
    /// </summary>
    public int FormatVersion { get; set; } = CurrentFormatVersion;

    public bool ContentProtected { get; set; }

    public string DisplayName { get; set; } = "";

    public Guid DocumentId { get; set; }

    public string? OriginalPath { get; set; }

    public bool IsUntitled { get; set; }

    public DateTimeOffset SnapshotUtc { get; set; }

    public Guid SessionId { get; set; }

    public string ApplicationVersion { get; set; } = "";

    /// <summary>
    /// JSON without an Encoding field keeps this UTF-8 default.
    /// </summary>
    public string Encoding { get; set; } = "UTF-8";

    public long ContentLength { get; set; }

    public string ContentHash { get; set; } = "";

    public bool OriginalExistedAtSnapshot { get; set; }

    public DateTime? OriginalLastWriteTimeUtc { get; set; }

    public long? OriginalLength { get; set; }

    /// <summary>
    /// Defaults to true, so metadata missing the field is read as dirty.
    /// </summary>
    public bool WasDirty { get; set; } = true;

    /// <summary>
    /// Whether the entry still needs a decision or has been resolved one way or the other.
    /// </summary>
    public RecoverySnapshotState State { get; set; }

    public DateTimeOffset? RestoredUtc { get; set; }

    public DateTimeOffset? DiscardedUtc { get; set; }

    public DateTimeOffset? SavedUtc { get; set; }
}

/// <summary>The outcome of pruning old session markers.</summary>
internal readonly record struct SessionMarkerPruneResult(int Scanned, int Removed, int Kept, int Errors);

/// <summary>
/// Records one application run so the next startup can tell whether the previous one
/// was cleanly closed.
/// </summary>
internal sealed class RecoverySessionMarker
{
    public Guid SessionId { get; set; }

    public DateTimeOffset StartedUtc { get; set; }

    public string ApplicationVersion { get; set; } = "";

    public bool CleanShutdown { get; set; }

    public DateTimeOffset? ClosedUtc { get; set; }
}
