namespace TalnoLor.Files;

/// <summary>
/// Why a project file was deliberately not opened as searchable content.
/// </summary>
internal enum ContentFileSkipReason
{
    /// <summary>
    /// None means the file was not skipped.
    /// </summary>
    None,
    NotSearchableType,
    TooLarge,
    Binary,
    Unreadable
}
