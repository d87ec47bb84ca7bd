/*
 * Checks a finished completion result against the current generation, the active document and its
 * revision, the project and the enabled flag, returning the first reason to reject or Publish.
 */
namespace TalnoLor.Completion;

/// <summary>Decides whether a finished completion result may still be shown, given what changed while it was computed.</summary>
internal static class CompletionPublicationModel
{
    public static CompletionPublicationVerdict Resolve(CompletionResult result, long currentGeneration,
        Guid activeDocumentId, long activeDocumentRevision, bool cancelled, bool sameProject, bool enabled)
    {
        // The checks run in a fixed order, so a result failing several reports only the first; a
        // cancelled and stale result yields RejectCancelled.
        if (cancelled) return CompletionPublicationVerdict.RejectCancelled;
        if (result.Generation != currentGeneration) return CompletionPublicationVerdict.RejectSuperseded;
        if (result.DocumentId != activeDocumentId) return CompletionPublicationVerdict.RejectDocumentSwitched;
        if (result.DocumentRevision != activeDocumentRevision) return CompletionPublicationVerdict.RejectDocumentChanged;
        if (!sameProject) return CompletionPublicationVerdict.RejectProjectChanged;
        if (!enabled) return CompletionPublicationVerdict.RejectDisabled;
        return CompletionPublicationVerdict.Publish;
    }
}
