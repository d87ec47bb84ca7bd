namespace TalnoLor.Files;

/// <summary>A failed or conflicting save, classified: what went wrong, where, and what the user may do next.</summary>
internal sealed record SaveFailureInfo(
    SaveFailureCategory Category,
    string Path,
    string Title,
    string Message,
    SaveRecoveryActions Actions,
    SourceSaveStage Stage = SourceSaveStage.None,
    Exception? Exception = null)
{
    /// <summary>Whether the user may retry the same save.</summary>
    public bool CanRetry => Actions.HasFlag(SaveRecoveryActions.Retry);
}
