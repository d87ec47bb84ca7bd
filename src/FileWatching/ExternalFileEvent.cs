namespace TalnoLor.FileWatching;

/// <summary>A watched file changed on disk by another program: what happened, and the new path of a rename.</summary>
internal sealed record ExternalFileEvent(string FilePath, ExternalFileEventKind Kind, string? NewFilePath = null);
