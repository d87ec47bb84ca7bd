namespace TalnoLor.Files;

/// <summary>
/// Outcome of deleting one project file.
/// </summary>
internal enum FileDeletionOutcome
{
    /// <summary>
    /// The file was deleted.
    /// </summary>
    Deleted,

    /// <summary>
    /// The user chose <see cref="DirtyDeleteDecision.Cancel"/> when asked
    /// about unsaved content; nothing was deleted.
    /// </summary>
    CancelledByUser,

    /// <summary>
    /// The file was open with unsaved content and the save step the user
    /// chose first failed or was canceled; nothing was deleted.
    /// </summary>
    AbortedSaveFailed,

    /// <summary>
    /// Recovery was unavailable, so nothing was deleted.
    /// </summary>
    AbortedRecoveryUnavailable,

    /// <summary>
    /// Deleting the file failed.
    /// </summary>
    DeleteFailed,
}
