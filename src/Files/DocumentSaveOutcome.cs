/*
 * Records one document's result of a save request. Each factory method fixes one status, and the
 * derived flags read only Status. Succeeded covers Saved and SavedAs, and RemainsDirty covers
 * Canceled, ConflictUnresolved and Failed. NoChanges and Reloaded are neither, so closing may
 * continue past them.
 */
namespace TalnoLor.Files;

/// <summary>What happened to one document a save request attempted.</summary>
internal sealed record DocumentSaveOutcome(
    Guid DocumentId,
    string DisplayName,
    string? FilePath,
    DocumentSaveStatus Status,
    SaveFailureInfo? Failure = null,
    bool Renamed = false)
{
    /// <summary>
    /// renamed selects SavedAs and is also stored, so callers can tell that the document now has a
    /// new path.
    /// </summary>
    public static DocumentSaveOutcome Success(Guid id, string displayName, string filePath, bool renamed) =>
        new(id, displayName, filePath, renamed ? DocumentSaveStatus.SavedAs : DocumentSaveStatus.Saved, Renamed: renamed);

    public static DocumentSaveOutcome Cancelled(Guid id, string displayName, string? filePath) =>
        new(id, displayName, filePath, DocumentSaveStatus.Canceled);

    /// <summary>
    /// The path is optional because a document with nothing to save may have no file yet.
    /// </summary>
    public static DocumentSaveOutcome NothingToDo(Guid id, string displayName, string? filePath = null) =>
        new(id, displayName, filePath, DocumentSaveStatus.NoChanges);

    public static DocumentSaveOutcome Unresolved(Guid id, string displayName, string? filePath) =>
        new(id, displayName, filePath, DocumentSaveStatus.ConflictUnresolved);

    public static DocumentSaveOutcome Reloaded(Guid id, string displayName, string? filePath) =>
        new(id, displayName, filePath, DocumentSaveStatus.Reloaded);

    public static DocumentSaveOutcome Failed(Guid id, string displayName, string? filePath, SaveFailureInfo failure) =>
        new(id, displayName, filePath, DocumentSaveStatus.Failed, failure);

    /// <summary>Whether the document was written.</summary>
    public bool Succeeded => Status is DocumentSaveStatus.Saved or DocumentSaveStatus.SavedAs;

    /// <summary>Whether the document still has unsaved changes.</summary>
    public bool RemainsDirty => Status is DocumentSaveStatus.Canceled or DocumentSaveStatus.ConflictUnresolved or DocumentSaveStatus.Failed;

    /// <summary>Whether closing may go on without losing this document's changes.</summary>
    public bool MayContinueClosing => !RemainsDirty;

    /// <summary>One line for a summary list.</summary>
    public string SummaryLine
    {
        get
        {
            // Without a path, only the name is shown; with one, the path follows in parentheses.
            string where = string.IsNullOrEmpty(FilePath) ? DisplayName : $"{DisplayName} ({FilePath})";
            // SavedAs names the new path instead of using where. The default arm covers Failed and
            // any other status, with a generic phrase when Failure or its message is null.
            return Status switch
            {
                DocumentSaveStatus.Saved => where,
                DocumentSaveStatus.SavedAs => $"{DisplayName} - saved as {FilePath}",
                DocumentSaveStatus.NoChanges => $"{where} - no changes",
                DocumentSaveStatus.Reloaded => $"{where} - reloaded from disk",
                DocumentSaveStatus.Canceled => $"{where} - not saved (canceled)",
                DocumentSaveStatus.ConflictUnresolved => $"{where} - not saved (changed on disk)",
                _ => $"{where} - not saved: {Failure?.Message ?? "the save failed"}",
            };
        }
    }
}
