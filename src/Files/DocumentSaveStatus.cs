namespace TalnoLor.Files;

/// <summary>
/// Machine-readable outcome of a file save operation, for package-level tests and diagnostics.
/// </summary>
internal enum DocumentSaveStatus
{
    /// <summary>
    /// Saved writes to the document's own path; SavedAs writes to a newly chosen path.
    /// </summary>
    Saved,
    SavedAs,
    /// <summary>The document was not modified, so there was nothing to write.</summary>
    NoChanges,
    /// <summary>The user canceled the save dialog or a recovery dialog.</summary>
    Canceled,
    /// <summary>External change detected and the user did not resolve it.</summary>
    ConflictUnresolved,
    /// <summary>External change detected and the user reloaded from disk instead of saving.</summary>
    Reloaded,
    /// <summary>The save was attempted but failed.</summary>
    Failed
}
