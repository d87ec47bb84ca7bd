using TalnoLor.Logging;

namespace TalnoLor.Files;

/// <summary>
/// Deletes a file or folder that open documents with unsaved changes belong to, without losing those
/// changes silently: the user chooses to save first (the delete waits for the save) or to delete without
/// saving (the delete waits for a recovery copy, which is kept for the next start).
/// </summary>
internal sealed class FileDeletionCoordinator
{
    private readonly FileDeletionCallbacks _callbacks;
    private readonly IAppLogger _log;

    public FileDeletionCoordinator(FileDeletionCallbacks callbacks, IAppLogger? logger)
    {
        _callbacks = callbacks;
        _log = logger ?? AppLog.Logger;
    }

    public FileDeletionOutcome Execute(IReadOnlyList<DirtyDocumentRef> affectedDirty)
    {
        if (affectedDirty.Count == 0)
            return Delete(affectedDirty);

        switch (_callbacks.Prompt(affectedDirty))
        {
            case DirtyDeleteDecision.SaveAndDelete:
                foreach (var doc in affectedDirty)
                {
                    if (!_callbacks.SaveDocument(doc))
                    {
                        _log.Warning("File", $"Delete stopped: '{doc.FilePath}' could not be saved first.");
                        return FileDeletionOutcome.AbortedSaveFailed;
                    }
                    _callbacks.ReleaseRecovery(doc);
                }
                return Delete(affectedDirty);

            case DirtyDeleteDecision.DeleteWithoutSaving:
                foreach (var doc in affectedDirty)
                {
                    if (!_callbacks.CaptureRecovery(doc))
                    {
                        _log.Warning("File", $"Delete stopped: no recovery copy of '{doc.FilePath}' could be written.");
                        return FileDeletionOutcome.AbortedRecoveryUnavailable;
                    }
                    _callbacks.RetainRecovery(doc);
                }
                return Delete(affectedDirty);

            default:
                return FileDeletionOutcome.CancelledByUser;
        }
    }

    /// <summary>The question asked when open documents with unsaved changes would be deleted.</summary>
    public static string BuildPromptMessage(IReadOnlyList<DirtyDocumentRef> affectedDirty)
    {
        string head = affectedDirty.Count == 1
            ? $"'{affectedDirty[0].DisplayName}' has unsaved changes."
            : $"{affectedDirty.Count} open files have unsaved changes:\n" +
              string.Join("\n", affectedDirty.Select(d => "  " + d.DisplayName));
        return head + "\n\n" +
               "Yes: save the changes, then delete.\n" +
               "No: delete without saving (the changes are kept in crash recovery).\n" +
               "Cancel: delete nothing.";
    }

    private FileDeletionOutcome Delete(IReadOnlyList<DirtyDocumentRef> affectedDirty)
    {
        if (!_callbacks.DeleteFromDisk())
            return FileDeletionOutcome.DeleteFailed;
        foreach (var doc in affectedDirty)
            _callbacks.CloseDocument(doc);
        return FileDeletionOutcome.Deleted;
    }
}
