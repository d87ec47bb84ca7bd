namespace TalnoLor.Analysis;

/// <summary>One analysis operation handed out by the coordinator: its id, what it analyses, and the token that cancels it.</summary>
internal sealed record AnalysisRequest(
    long RequestId,
    AnalysisKind Kind,
    Guid? TabId,
    object? ProjectIdentity,
    CancellationTokenSource Cancellation) : IDisposable
{
    /// <summary>Cancelled when the operation is superseded or cancelled.</summary>
    public CancellationToken CancellationToken => Cancellation.Token;

    public void Dispose() => Cancellation.Dispose();
}
