namespace TalnoLor.Editor;

/// <summary>A caret position that Go Back can return to: the document, its path and the line and column.</summary>
internal readonly record struct NavigationLocation(Guid DocumentId, string? FilePath, int Line, int Column);
