using TalnoLor.Files;

namespace TalnoLor.Refactoring
{
    /// <summary>
    /// The rename operation's window onto everything it reads or touches at commit. The host resolves an
    /// open document from the file's normalized path, checks writability without opening a write handle,
    /// brackets readback writes, and adopts a successful write.
    /// </summary>
    internal interface IRenameEnvironment
    {
        /// <summary>File system the apply path's reads and readback write go through.</summary>
        IEditorFileSystem FileSystem { get; }
        ISourceFileWriter Writer { get; }

        /// <summary>The open document for this file, or <see langword="null"/> when none is open.</summary>
        RenameOpenDocument? FindOpenDocument(string normalizedPath);

        /// <summary>
        /// Checks writability without opening a write handle; returns a short reason when the file is not
        /// writable and null when it is writable.
        /// </summary>
        string? ProbeWritable(string normalizedPath);

        /// <summary>Suppresses external-change detection for a disk readback write until adopted.</summary>
        void BeforeDiskWrite(string normalizedPath);
        /// <summary>
        /// This ends the bracket opened by BeforeDiskWrite. The stamp of the written file is
        /// adopted so the write is not reported as an external change.
        /// </summary>
        void AfterDiskWrite(string normalizedPath, FileStamp stamp);

        /// <summary>
        /// Records a rename edit's post-edit content and version against the open document.
        /// </summary>
        void OnOpenDocumentEdited(RenameOpenDocument document);
    }

    /// <summary>Which undo/redo button owns one rename-history entry.</summary>
    internal enum RenameHistoryRoute
    {
        /// <summary>
        /// No undo or redo button owns the entry.
        /// </summary>
        None,
        UndoRename,
        RedoRename,
    }

    /// <summary>Outcome category of a rename operation or route.</summary>
    internal enum RenameOutcomeKind
    {
        Applied,
        Refused,
        Failed,
    }

    /// <summary>Problems a proposed new name can have.</summary>
    internal enum RenameNameProblem
    {
        None,
        Empty,
        NotAnIdentifier,
        ReservedWord,
        /// <summary>
        /// The new name equals the current one.
        /// </summary>
        Unchanged,
        /// <summary>
        /// The new name clashes with an existing name.
        /// </summary>
        Collision,
    }
}
