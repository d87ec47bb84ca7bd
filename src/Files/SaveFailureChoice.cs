namespace TalnoLor.Files;

/// <summary>
/// The user's choice when a save fails.
/// </summary>
internal enum SaveFailureChoice
{
    /// <summary>
    /// These three choices match the Retry, SaveAs and Cancel flags of SaveRecoveryActions.
    /// </summary>
    Retry,
    SaveAs,
    Cancel
}
