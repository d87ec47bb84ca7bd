namespace TalnoLor.Files;

/// <summary>
/// The user's choice when disk content has changed since the document was read.
/// </summary>
internal enum ConflictChoice
{
    /// <summary>
    /// Compare the in-memory text with the file on disk.
    /// </summary>
    Review,

    /// <summary>
    /// Discard the in-memory changes and reload the file from disk.
    /// </summary>
    Reload,

    /// <summary>
    /// Replace the file on disk with the in-memory text.
    /// </summary>
    Overwrite,

    /// <summary>
    /// Save the in-memory text to a different file.
    /// </summary>
    SaveAs,

    /// <summary>
    /// Do nothing.
    /// </summary>
    Cancel,

    /// <summary>
    /// No choice was made yet: the question is asked again.
    /// </summary>
    None,
}
