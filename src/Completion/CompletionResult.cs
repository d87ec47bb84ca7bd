namespace TalnoLor.Completion;

/// <summary>The answer to one completion request, stamped with the request generation and document revision it was made for.</summary>
internal sealed record CompletionResult(
    IReadOnlyList<CompletionItem> Items,
    int ReplacementStartOffset,
    int ReplacementLength,
    long Generation,
    Guid DocumentId,
    long DocumentRevision)
{
    public bool IsEmpty => Items.Count == 0;
}
