namespace TalnoLor.Editor;

/// <summary>
/// Identifies the token a symbol hover popup was requested for, together with
/// the document revision and analysis version the request was made against.
/// </summary>
internal readonly record struct SymbolHoverRequest(
    string ProjectId,
    Guid DocumentId,
    string FilePath,
    long DocumentRevision,
    long AnalysisVersion,
    int TokenStartOffset,
    int TokenLength,
    int Line,
    int Column,
    string TokenText)
{
    /// <summary>
    /// A request may be displayed only if it still names the currently visible
    /// analysis for the same document revision and token. Without this guard an
    /// old queued result could show an obsolete popup.
    /// </summary>
    public bool Matches(SymbolHoverRequest other)
    {
        // FilePath, Line and Column are not compared; the token is identified by offset, length
        // and text. Ordinal comparison makes a case-only change in project id or token text a
        // mismatch.
        return DocumentId == other.DocumentId
            && DocumentRevision == other.DocumentRevision
            && AnalysisVersion == other.AnalysisVersion
            && TokenStartOffset == other.TokenStartOffset
            && TokenLength == other.TokenLength
            && string.Equals(ProjectId, other.ProjectId, StringComparison.Ordinal)
            && string.Equals(TokenText, other.TokenText, StringComparison.Ordinal);
    }
}
