namespace TalnoLor.CodeActions;

/// <summary>
/// The exact location a <see cref="CodeAction"/> is about, captured against a
/// document revision rather than references to mutable state.
///
/// Only primitive, copyable values travel here. <see cref="DocumentId"/> names the session;
/// <see cref="DocumentRevision"/> names the version of its text the edits were made for.
/// <see cref="SemanticTargetId"/> is optional because most diagnostics resolve to a
/// location, not to a symbol.
/// </summary>
/// <param name="DocumentId">The tab/session the action belongs to.</param>
/// <param name="FilePath">File the positions describe.</param>
/// <param name="DocumentRevision">Revision of the snapshot the edits were computed against.</param>
/// <param name="DiagnosticInternalId">Diagnostic id.</param>
/// <param name="DiagnosticLine">Line of the diagnostic.</param>
/// <param name="DiagnosticColumn">Column of the diagnostic.</param>
/// <param name="SemanticTargetId">Stable id of the symbol/span when resolved; otherwise null.</param>
internal readonly record struct CodeActionTarget(
    Guid DocumentId,
    string FilePath,
    long DocumentRevision,
    string DiagnosticInternalId,
    int DiagnosticLine,
    int DiagnosticColumn,
    string? SemanticTargetId);
