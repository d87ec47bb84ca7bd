namespace TalnoLor.Refactoring;

/// <summary>Which state a <see cref="RenameJournalEntry"/> is in.</summary>
internal enum RenameHistoryState
{
    /// <summary>Staged and not yet written: no disk file has been modified.</summary>
    Pending,

    /// <summary>Every verified disk write has completed and the editor edits are committed.</summary>
    Applied,

    /// <summary>Every disk write has been rolled back and the editor edits removed.</summary>
    Undone,

    /// <summary>
    /// Some disk writes could be rolled back afterwards and some could not, so the set as a
    /// whole is neither { all old } nor { all new }.
    /// </summary>
    /// <remarks>
    /// Kept as its OWN state rather than left <see cref="Applied"/> or <see cref="Undone"/>:
    /// calling it one of those would misstate what is on disk, and the next rename or
    /// Undo-All would then build its changes against a project nobody actually has.
    /// </remarks>
    PartiallyUndone,
}

/// <summary>
/// Everything needed to undo or redo one cross-file rename, kept in the Change History.
/// </summary>
/// <remarks>
/// Holds no open file handle, so a history entry costs memory proportional to the stored
/// content, not to the open files.
///
/// The two tokens let the application of the rename be told apart from its undo, because
/// the rename is staged BEFORE its history entry exists.
/// </remarks>
internal sealed class RenameJournalEntry
{
    /// <summary>
    /// Identifies this entry when its changes are applied DIRECTLY - either the rename
    /// itself on Redo, or Undo All stepping back over it.
    /// </summary>
    public object ApplyToken { get; } = new();

    /// <summary>
    /// Identifies this entry's editor transaction until the rename has actually been
    /// applied.
    /// </summary>
    public object UndoToken { get; } = new();

    /// <summary>
    /// The list is stored as passed, not copied, so later changes the caller makes to it show
    /// through Files.
    /// </summary>
    public RenameJournalEntry(
        string oldName,
        string newName,
        System.Collections.Generic.IReadOnlyList<RenameJournalFile> files)
    {
        OldName = oldName;
        NewName = newName;
        Files = files;
    }

    public string OldName { get; }

    public string NewName { get; }

    /// <summary>Only the files that actually contained a reference.</summary>
    public System.Collections.Generic.IReadOnlyList<RenameJournalFile> Files { get; }

    public int FileCount => Files.Count;

    /// <summary>
    /// Never set by the constructor, so a new entry starts as Pending, the enum's first member.
    /// </summary>
    public RenameHistoryState State { get; internal set; }
}
