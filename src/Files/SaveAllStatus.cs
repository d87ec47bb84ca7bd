namespace TalnoLor.Files;

/// <summary>
/// Aggregate outcome of saving every dirty document at once.
/// </summary>
internal enum SaveAllStatus
{
    /// <summary>No document was dirty, so nothing was written.</summary>
    NothingToSave,
    /// <summary>Every dirty file was saved.</summary>
    AllSaved,
    /// <summary>Some dirty files were saved and others failed or were skipped.</summary>
    PartiallySaved,
    /// <summary>The save was canceled.</summary>
    Canceled,
    /// <summary>The save failed.</summary>
    Failed
}
