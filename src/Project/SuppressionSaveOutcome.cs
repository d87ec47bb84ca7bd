namespace TalnoLor;

/// <summary>Outcome of persisting a diagnostic suppression.</summary>
internal enum SuppressionSaveOutcome
{
    Saved,
    /// <summary>
    /// NoChange means nothing needed to be written.
    /// </summary>
    NoChange,
    NoProject,
    SaveFailed
}
