namespace TalnoLor;

/// <summary>
/// Outcome of removing a file from the project.
/// </summary>
internal enum RemoveFileOutcome
{
    Removed,
    NotFound,
    /// <summary>
    /// SaveFailed means the removal stopped because a save did not succeed.
    /// </summary>
    SaveFailed
}
