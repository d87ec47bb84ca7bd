namespace TalnoLor.Files;

/// <summary>The steps a delete needs from the window: ask, save, keep a recovery copy, delete, close.</summary>
internal sealed class FileDeletionCallbacks
{
    public required Func<IReadOnlyList<DirtyDocumentRef>, DirtyDeleteDecision> Prompt { get; init; }
    public required Func<DirtyDocumentRef, bool> SaveDocument { get; init; }
    public required Func<DirtyDocumentRef, bool> CaptureRecovery { get; init; }
    public required Action<DirtyDocumentRef> RetainRecovery { get; init; }
    public required Action<DirtyDocumentRef> ReleaseRecovery { get; init; }
    public required Func<bool> DeleteFromDisk { get; init; }
    public required Action<DirtyDocumentRef> CloseDocument { get; init; }
}
