/*
 * Keeps a capped list of cross-file rename records and decides whether an editor undo or redo on a
 * document should replay a whole recorded rename instead. Record snapshots each planned file's
 * normalized path, open-tab flag, document id, original and new text, encoding and edits. RouteFor
 * compares the document's last undo group with each entry's apply and undo tokens and its state.
 * Undo and Redo replay every file through RenameTransaction and change the state only on success,
 * while ReplayOneFile replays one file and then drops the entry. DescribeStale explains a refused
 * replay by comparing each file's current text with the text it should hold.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ICSharpCode.AvalonEdit.Document;
using TalnoLor.Files;

namespace TalnoLor.Refactoring;

internal sealed class RenameJournal
{
    /// <summary>
    /// Record trims the list to this many entries, discarding the oldest first.
    /// </summary>
    public const int Capacity = 20;

    private readonly List<RenameJournalEntry> _entries = [];

    public IReadOnlyList<RenameJournalEntry> Entries => _entries;

    public RenameJournalEntry Record(RenamePlan plan)
    {
        var files = plan.Files.Select(f => new RenameJournalFile(
            RtlProjectFilePolicy.NormalizePath(f.FilePath),
            f.Document.IsOpenTab,
            f.Document.DocumentId,
            f.OriginalText,
            f.NewText,
            f.Document.Encoding,
            f.Edits)).ToList();
        var entry = new RenameJournalEntry(plan.OldName, plan.NewName, files);

        _entries.Add(entry);
        // New entries are appended, so index 0 is always the oldest; a 21st Record removes the
        // first entry and keeps the 20 most recent.
        while (_entries.Count > Capacity)
        {
            _entries.RemoveAt(0);
        }

        return entry;
    }

    public void Clear() => _entries.Clear();

    public void Forget(RenameJournalEntry entry) => _entries.Remove(entry);

    public RenameHistoryRoute RouteFor(TextDocument? document, bool redoRequested,
        out RenameJournalEntry? entry)
    {
        entry = null;
        if (document is null)
        {
            return RenameHistoryRoute.None;
        }

        // The descriptor of the document's most recent undo group is matched by reference against
        // the entries' tokens.
        var group = document.UndoStack.LastGroupDescriptor;
        if (group is null)
        {
            return RenameHistoryRoute.None;
        }

        // Entries are scanned oldest first, and the first match decides the route.
        foreach (var candidate in _entries)
        {
            if (ReferenceEquals(group, candidate.ApplyToken)
                && candidate.State is RenameHistoryState.Applied)
            {
                // An applied rename on top of the stack can only be undone through the journal; a
                // redo request returns None, leaving it to normal editor handling.
                if (redoRequested)
                {
                    return RenameHistoryRoute.None;
                }

                entry = candidate;
                return RenameHistoryRoute.UndoRename;
            }

            if (ReferenceEquals(group, candidate.UndoToken)
                && candidate.State is RenameHistoryState.Undone)
            {
                entry = candidate;
                return RenameHistoryRoute.RedoRename;
            }
        }

        return RenameHistoryRoute.None;
    }

    public RenameOutcome Undo(RenameJournalEntry entry, IRenameEnvironment environment)
    {
        // Any state other than Applied, including Pending and PartiallyUndone, is refused without
        // touching a file.
        if (entry.State is not RenameHistoryState.Applied)
        {
            return RenameOutcome.Refuse(
                RenameText.HistoryStale("undone", "the rename", "was already undone"));
        }

        var outcome = RenameTransaction.Replay(
            entry.Files, reverse: true, environment, markerToken: entry.UndoToken);
        // On failure the state is left unchanged, so the same entry can be retried.
        if (outcome.Succeeded)
        {
            entry.State = RenameHistoryState.Undone;
        }

        return outcome;
    }

    public RenameOutcome Redo(RenameJournalEntry entry, IRenameEnvironment environment)
    {
        if (entry.State is not RenameHistoryState.Undone)
        {
            return RenameOutcome.Refuse(
                RenameText.HistoryStale("redone", "the rename", "is already applied"));
        }

        var outcome = RenameTransaction.Replay(
            entry.Files, reverse: false, environment, markerToken: entry.ApplyToken);
        if (outcome.Succeeded)
        {
            entry.State = RenameHistoryState.Applied;
        }

        return outcome;
    }

    public RenameOutcome ReplayOneFile(
        RenameJournalEntry entry,
        string normalizedPath,
        bool reverse,
        IRenameEnvironment environment)
    {
        // Paths are compared with AreSameFile rather than plain string equality.
        var file = entry.Files.FirstOrDefault(
            f => RtlProjectFilePolicy.AreSameFile(f.FilePath, normalizedPath));
        if (file is null)
        {
            return RenameOutcome.Refuse(RenameText.HistoryStale(
                reverse ? "undone" : "redone", normalizedPath, "is not part of the rename"));
        }

        // Undo marks the replay with the entry's undo token, redo with its apply token.
        var outcome = RenameTransaction.ReplayOne(
            file,
            reverse,
            environment,
            markerToken: reverse ? entry.UndoToken : entry.ApplyToken);
        if (outcome.Succeeded)
        {
            // A replayed single file ends the entry.
            _entries.Remove(entry);
        }

        return outcome;
    }

    public static string DescribeStale(
        RenameJournalEntry entry,
        bool reverse,
        IRenameEnvironment environment)
    {
        foreach (var file in entry.Files)
        {
            // Undo expects each file to still hold the renamed text; redo expects the text from
            // before the rename.
            var expected = reverse ? file.NewText : file.OriginalText;
            var open = environment.FindOpenDocument(file.FilePath);
            string? current;
            if (open is not null)
            {
                current = open.Document.Text;
            }
            else
            {
                // A file that is not open is read from disk; a missing file, an IO error or an
                // access error all make current null.
                try
                {
                    current = environment.FileSystem.FileExists(file.FilePath)
                        ? SourceFileService.Load(file.FilePath, environment.FileSystem).Text
                        : null;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    current = null;
                }
            }

            // The first file that is missing or edited produces the message, and later files are
            // not checked.
            if (current is null)
            {
                return RenameText.HistoryStale(reverse ? "undone" : "redone",
                    Path.GetFileName(file.FilePath), "was deleted or moved");
            }

            if (!string.Equals(current, expected, StringComparison.Ordinal))
            {
                return RenameText.HistoryStale(reverse ? "undone" : "redone",
                    Path.GetFileName(file.FilePath), "has been edited");
            }
        }

        // If every file still matches, a generic message is returned.
        return RenameText.HistoryStale(reverse ? "undone" : "redone", "a file",
            "no longer holds the text the rename left");
    }
}
