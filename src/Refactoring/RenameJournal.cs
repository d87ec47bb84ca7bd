namespace TalnoLor.Refactoring;

/// <summary>
/// One file changed by a cross-file rename, with the content needed to move between the
/// two sides of the rename without reading the file from disk.
/// </summary>
/// <remarks>
/// Used by BOTH the undo and the redo path, and by the staged disk write. Reading the
/// "before" content from disk at undo time would be unreliable: another part of the program
/// may have rewritten the file in between, and restoring from that would silently keep part
/// of the change.
/// </remarks>
/// <param name="Path">Normalised full path of the changed file.</param>
/// <param name="LineSeparator">The separator already in use, so edited lines keep it.</param>
/// <param name="Encoding">The encoding already in use.</param>
/// <param name="HadByteOrderMark">Whether the file was written with a byte order mark.</param>
/// <param name="BeforeContent">The file's complete text before the rename.</param>
/// <param name="AfterContent">The file's complete text after the rename.</param>
/// <param name="SelectionBefore">The editor selection (old coordinates) for undo.</param>
/// <param name="SelectionAfter">The selection (new coordinates) after the rename.</param>
/// <param name="Reference">The finding that was renamed, kept for diagnostics and display.</param>
internal sealed record RenameJournalFile(
    string Path,
    string LineSeparator,
    System.Text.Encoding Encoding,
    bool HadByteOrderMark,
    string BeforeContent,
    string AfterContent,
    Editors.UnifiedEditor.TextSelectionSnapshot? SelectionBefore,
    Editors.UnifiedEditor.TextSelectionSnapshot? SelectionAfter,
    RenamedReference Reference);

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

    public RenameHistoryState State { get; internal set; }
}
