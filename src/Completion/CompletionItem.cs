namespace TalnoLor.Completion;

/// <summary>
/// One entry of the completion list: what it shows and inserts, its kind, where it comes from, its type detail,
/// its ranking score, the provider that offered it and, for a snippet, the template it expands.
/// </summary>
internal sealed record CompletionItem(
    string Label,
    string InsertText,
    CompletionItemKind Kind,
    string? Description,
    string? Detail,
    int Score,
    string ProviderId,
    string? SnippetTemplate);
