namespace TalnoLor.Files;

/// <summary>An open document with unsaved changes that a delete would affect.</summary>
internal sealed record DirtyDocumentRef
{
    public required Guid DocumentId { get; init; }
    public required string DisplayName { get; init; }
    public required string FilePath { get; init; }
}
