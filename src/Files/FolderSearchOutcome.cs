namespace TalnoLor.Files;

/// <summary>Result of one folder-panel search operation, reported to the UI thread.</summary>
internal enum FolderSearchOutcome
{
    Completed,
    Canceled,
    /// <summary>
    /// Superseded means a newer search replaced this one, as distinct from a Canceled search.
    /// </summary>
    Superseded,
    RootUnavailable,
    Failed,
}
