using System;
using System.Collections.Generic;
using ICSharpCode.AvalonEdit.Document;

namespace TalnoLor.Refactoring;

/// <summary>
/// The state an editor buffer was in when Rename Symbol prepared its preview.
/// </summary>
/// <param name="Document">The buffer's document.</param>
/// <param name="DocumentId">The open tab's document id.</param>
/// <param name="Revision">The buffer's revision when the document was read.</param>
/// <param name="IsExternallyModified">The buffer's own record that its disk file
/// changed under it.</param>
internal sealed record RenameOpenDocument(
    TextDocument Document,
    Guid DocumentId,
    long Revision,
    bool IsExternallyModified);

/// <summary>
/// What Rename Symbol did, in the plain words the status bar and history show.
/// </summary>
/// <param name="Kind">Whether anything changed and how far that change reached.</param>
/// <param name="Message">Shown as-is.</param>
/// <param name="FilesChanged">Project paths rewritten.</param>
/// <param name="FilesRestored">Project paths a failed write left unchanged again.</param>
/// <param name="FilesNotRestored">Project paths a failed write could not put back.</param>
internal sealed record RenameOutcome(
    RenameOutcomeKind Kind,
    string Message,
    IReadOnlyList<string> FilesChanged,
    IReadOnlyList<string> FilesRestored,
    IReadOnlyList<string> FilesNotRestored)
{
    /// <summary>True when the rename was applied.</summary>
    public bool Succeeded => Kind == RenameOutcomeKind.Applied;

    /// <summary>The outcome of a rename that was stopped before anything was written.</summary>
    public static RenameOutcome Refuse(string message) =>
        new(RenameOutcomeKind.Refused, message, Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>());
}

/// <summary>
/// One file as it is before and after a rename, as the history records it.
/// </summary>
/// <param name="FilePath">Full path of the file.</param>
/// <param name="WasOpenTab">True when an editor tab held this file when the preview
/// was prepared.</param>
/// <param name="DocumentId">The tab's document id, or null when there was no tab.</param>
/// <param name="OriginalText">The text before the rename.</param>
/// <param name="NewText">The text after the rename.</param>
/// <param name="Encoding">The file's text encoding.</param>
/// <param name="Edits">The edits that turn <see cref="OriginalText"/> into
/// <see cref="NewText"/>.</param>
internal sealed record RenameJournalFile(
    string FilePath,
    bool WasOpenTab,
    Guid? DocumentId,
    string OriginalText,
    string NewText,
    TalnoLor.Files.SourceTextEncoding Encoding,
    IReadOnlyList<TalnoLor.CodeActions.SourceEdit> Edits);
