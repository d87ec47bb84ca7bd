using System.Collections.Generic;
using TalnoLor.HdlEngine.Symbols;
using TalnoLor.Inspector;

namespace TalnoLor.Refactoring;

/// <summary>
/// One editor occurrence of the symbol.
/// </summary>
/// <param name="Offset">Document offset of the token start (points at the first char, inside the token).</param>
/// <param name="Length">Token length in characters.</param>
internal sealed record RenameSite(
    string FilePath,
    int Line,
    int Column,
    int Offset,
    int Length,
    string TokenText,
    string LineText,
    int ColumnInLine,
    InspectorReferenceCategory Category,
    string KindLabel,
    string ScopePath,
    string Annotation)
{
    /// <summary>True for the declaration occurrence itself.</summary>
    public bool IsDeclaration => Category == InspectorReferenceCategory.Declaration;
}

/// <summary>All sites belonging to one document, in document order.</summary>
internal sealed record RenameFileSites(RenameSourceDocument Document, IReadOnlyList<RenameSite> Sites)
{
    /// <summary>
    /// Delegates to the document, so the path is never stored separately from it.
    /// </summary>
    public string FilePath => Document.FilePath;
}

/// <summary>
/// A reason the rename cannot be applied at all (not per-site), optionally with a FilePath/Line location.
/// </summary>
internal sealed record RenameBlocker(string Reason, string? FilePath = null, int Line = 0, int Column = 0)
{
    /// <summary>
    /// A location needs both a non-empty path and a positive line; the default Line of 0 means "no
    /// location". Column is not checked, so a blocker with a line but Column 0 still counts as
    /// located.
    /// </summary>
    public bool HasLocation => FilePath is { Length: > 0 } && Line > 0;
}

/// <summary>The declaration being renamed.</summary>
internal sealed record RenameDeclaration(
    string FilePath,
    string Name,
    string ScopePath,
    HdlSymbolKind Kind,
    string KindLabel,
    int Line);
