using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TalnoLor.CodeActions;
using TalnoLor.Files;

namespace TalnoLor.Refactoring;

/// <summary>
/// Carries out one rename, or its undo or redo, over every file it touches as a whole: each file is first checked
/// to still hold the text the change was made for, closed files are then written (and rolled back when a write
/// fails), and open buffers are edited last, each as one undo step marked with the history entry's token.
/// </summary>
internal static class RenameTransaction
{
    private sealed record Change(
        string Path,
        bool WasOpenTab,
        string Before,
        string After,
        SourceTextEncoding Encoding,
        IReadOnlyList<SourceEdit> Edits);

    /// <summary>Applies a previewed plan; the open and closed state of its files must be as it was at the preview.</summary>
    public static RenameOutcome Apply(RenamePlan plan, IRenameEnvironment environment, object markerToken)
    {
        if (!plan.IsApplicable)
        {
            // A valid name on an inapplicable plan means it was blocked elsewhere, so the message
            // only says the buffers are untouched.
            return RenameOutcome.Refuse(plan.Verdict.IsValid ? RenameText.BuffersUntouched : plan.Verdict.Message);
        }

        // Open-state checking applies only here, because the plan recorded at preview whether each
        // file was a tab. Replays skip it, since tabs may have opened or closed since.
        var changes = plan.Files.Select(f => new Change(
            RtlProjectFilePolicy.NormalizePath(f.FilePath), f.Document.IsOpenTab, f.OriginalText, f.NewText,
            f.Document.Encoding, f.Edits)).ToList();
        return Run(changes, environment, markerToken, checkOpenState: true);
    }

    /// <summary>Undoes (<paramref name="reverse"/>) or redoes a recorded rename in every file it changed.</summary>
    public static RenameOutcome Replay(IReadOnlyList<RenameJournalFile> files, bool reverse,
        IRenameEnvironment environment, object markerToken) =>
        Run(files.Select(f => ChangeOf(f, reverse)).ToList(), environment, markerToken, checkOpenState: false);

    /// <summary>Undoes or redoes a recorded rename in one of its files only.</summary>
    public static RenameOutcome ReplayOne(RenameJournalFile file, bool reverse,
        IRenameEnvironment environment, object markerToken) =>
        Run([ChangeOf(file, reverse)], environment, markerToken, checkOpenState: false);

    /// <summary>
    /// Reversing swaps the before and after texts and repositions the edits against the renamed
    /// text.
    /// </summary>
    private static Change ChangeOf(RenameJournalFile file, bool reverse) => reverse
        ? new Change(file.FilePath, file.WasOpenTab, file.NewText, file.OriginalText, file.Encoding, ReverseEdits(file.Edits))
        : new Change(file.FilePath, file.WasOpenTab, file.OriginalText, file.NewText, file.Encoding, file.Edits);

    private static RenameOutcome Run(IReadOnlyList<Change> changes, IRenameEnvironment environment, object markerToken,
        bool checkOpenState)
    {
        // 1. Check everything before anything is written.
        var openChanges = new List<(Change Change, RenameOpenDocument Document)>();
        var diskChanges = new List<Change>();
        foreach (Change change in changes)
        {
            string file = Path.GetFileName(change.Path);
            RenameOpenDocument? open = environment.FindOpenDocument(change.Path);
            // The plan chose buffer or disk per file at preview; a tab closed or opened since
            // would send the edit down the wrong route.
            if (checkOpenState && change.WasOpenTab && open is null)
                return RenameOutcome.Refuse(RenameText.Stale(file, RenameText.ClosedSince));
            if (checkOpenState && !change.WasOpenTab && open is not null)
                return RenameOutcome.Refuse(RenameText.Stale(file, RenameText.OpenedSince));

            string current;
            if (open is not null)
            {
                current = open.Document.Text;
            }
            else
            {
                if (!environment.FileSystem.FileExists(change.Path))
                    return RenameOutcome.Refuse(RenameText.Stale(file, RenameText.DeletedSince));
                try
                {
                    current = SourceFileService.Load(change.Path, environment.FileSystem).Text;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A file that cannot be read is refused the same way as a deleted one.
                    return RenameOutcome.Refuse(RenameText.Stale(file, RenameText.DeletedSince));
                }
                // Writability is probed before anything is written, so a read-only file refuses
                // the whole set rather than failing midway.
                if (environment.ProbeWritable(change.Path) is { } reason)
                    return RenameOutcome.Refuse(RenameText.NotWritable(file, reason));
            }

            // Both the current text and the result of the edits must match, so edits never land at
            // shifted offsets.
            if (!string.Equals(current, change.Before, StringComparison.Ordinal)
                || !string.Equals(SourceEditApplier.Apply(current, change.Edits), change.After, StringComparison.Ordinal))
            {
                return RenameOutcome.Refuse(RenameText.Stale(file, RenameText.ChangedSince));
            }

            if (open is not null) openChanges.Add((change, open));
            else diskChanges.Add(change);
        }

        // 2. Closed files: written one by one; a failed write puts back the ones written before it.
        var written = new List<Change>();
        foreach (Change change in diskChanges)
        {
            // Each save is bracketed by these hooks, and the new stamp is reported only after a
            // successful write.
            environment.BeforeDiskWrite(change.Path);
            SourceSaveResult result = environment.Writer.Save(change.Path, change.After, change.Encoding);
            if (!result.Succeeded)
            {
                // Only files written earlier are restored; nothing here claims the failed file was
                // changed.
                return RollBack(change, result, written, environment);
            }
            environment.AfterDiskWrite(change.Path, result.Stamp);
            written.Add(change);
        }

        // 3. Open buffers: one undo step each, marked so the history can recognise it.
        foreach ((Change change, RenameOpenDocument open) in openChanges)
        {
            open.Document.UndoStack.StartUndoGroup(markerToken);
            try
            {
                SourceEditApplier.ApplyTo(open.Document, change.Edits);
            }
            finally
            {
                // The group is closed even if applying throws, so the undo stack is never left
                // with an open group.
                open.Document.UndoStack.EndUndoGroup();
            }
            environment.OnOpenDocumentEdited(open);
        }

        // Lists every path, open buffers included.
        return new RenameOutcome(RenameOutcomeKind.Applied, "", changes.Select(c => c.Path).ToList(),
            Array.Empty<string>(), Array.Empty<string>());
    }

    private static RenameOutcome RollBack(Change failed, SourceSaveResult result, List<Change> written,
        IRenameEnvironment environment)
    {
        var restored = new List<string>();
        var notRestored = new List<string>();
        // A failed restore is recorded and the loop goes on; nothing is retried.
        foreach (Change change in written)
        {
            environment.BeforeDiskWrite(change.Path);
            SourceSaveResult undo = environment.Writer.Save(change.Path, change.Before, change.Encoding);
            if (undo.Succeeded)
            {
                environment.AfterDiskWrite(change.Path, undo.Stamp);
                restored.Add(change.Path);
            }
            else
            {
                notRestored.Add(change.Path);
            }
        }

        string message = RenameText.WriteFailed(Path.GetFileName(failed.Path),
            result.Exception?.Message ?? "the file could not be written.");
        if (restored.Count > 0) message += " " + RenameText.RolledBack(restored.Count);
        if (notRestored.Count > 0) message += " " + RenameText.NotRestored(string.Join(", ", notRestored.Select(Path.GetFileName)));
        message += " " + RenameText.BuffersUntouched;
        // A failed run reports no changed paths, only what was restored and what was not.
        return new RenameOutcome(RenameOutcomeKind.Failed, message, Array.Empty<string>(), restored, notRestored);
    }

    /// <summary>The edits that turn the renamed text back into the original, positioned in the renamed text.</summary>
    private static IReadOnlyList<SourceEdit> ReverseEdits(IReadOnlyList<SourceEdit> edits)
    {
        var reverse = new List<SourceEdit>(edits.Count);
        int drift = 0;
        // Edits are taken in offset order, and each is shifted by the length change of those
        // before it. E.g. two 2-to-4-character edits at 10 and 30 reverse at 10 and 32, each 4
        // long.
        foreach (SourceEdit edit in edits.OrderBy(e => e.Offset))
        {
            reverse.Add(new SourceEdit(edit.FilePath, edit.Offset + drift, edit.ReplacementText.Length,
                edit.ReplacementText, edit.ExpectedOriginalText));
            drift += edit.ReplacementText.Length - edit.Length;
        }
        return reverse;
    }
}
