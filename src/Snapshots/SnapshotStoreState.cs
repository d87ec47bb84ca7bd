namespace TalnoLor.Snapshots
{
    /// <summary>Lifecycle state of the process snapshot store.</summary>
    internal enum SnapshotStoreState
    {
        /// <summary>No workspace is open.</summary>
        Closed,
        /// <summary>Storage is available for the currently open workspace.</summary>
        Ready,
        /// <summary>Storage is unavailable.</summary>
        Unavailable,
        /// <summary>Disposed during shutdown.</summary>
        Disposed,
    }

    /// <summary>Final disposition of a publication attempt.</summary>
    internal enum SnapshotPublishOutcome
    {
        Published,
        /// <summary>
        /// A newer publication replaced this one before it was stored.
        /// </summary>
        Superseded,
        Oversized,
        Failed,
        /// <summary>
        /// Mirrors the store's Unavailable state, which keeps missing storage apart from a failed
        /// write.
        /// </summary>
        Unavailable,
    }

    /// <summary>Scope a snapshot is grouped under.</summary>
    internal enum SnapshotScope
    {
        /// <summary>Project-module scope.</summary>
        Project,
        /// <summary>Modules without a project scope, grouped by file.</summary>
        File,
    }
}
