namespace TalnoLor.Diagnostics;

/// <summary>
/// The rules for when a finished check may publish its diagnostics and which diagnostics the
/// Problems panel shows: the active file's own results, or the project check's.
/// </summary>
internal static class DiagnosticPublicationModel
{
    /// <summary>A project check publishes only while it is the current request and was not cancelled.</summary>
    public static DiagnosticPublicationOutcome ResolveProjectPublication(bool isCurrentRequest, bool cancellationRequested)
        => Resolve(isCurrentRequest, cancellationRequested);

    /// <summary>An active-file check publishes only while it is the current request and was not cancelled.</summary>
    public static DiagnosticPublicationOutcome ResolveActiveFilePublication(bool isCurrentRequest, bool cancellationRequested)
        => Resolve(isCurrentRequest, cancellationRequested);

    private static DiagnosticPublicationOutcome Resolve(bool isCurrentRequest, bool cancellationRequested)
        => !isCurrentRequest ? DiagnosticPublicationOutcome.RejectSuperseded
            : cancellationRequested ? DiagnosticPublicationOutcome.RejectCancelled
            : DiagnosticPublicationOutcome.Publish;

    /// <summary>A result for an older revision than the one already published for the document is dropped.</summary>
    public static RevisionPublicationAction ResolveRevisionPublication(long analysedRevision, long publishedRevision)
        => analysedRevision >= publishedRevision ? RevisionPublicationAction.Accept : RevisionPublicationAction.DiscardSuperseded;

    /// <summary>
    /// After the active file's results are published, the panel shows them, unless project results
    /// are shown and still available.
    /// </summary>
    public static DiagnosticSessionKind ResolveSessionAfterActiveFilePublish(DiagnosticSessionKind session, bool indexAvailable)
        => session == DiagnosticSessionKind.ActiveProject && indexAvailable
            ? DiagnosticSessionKind.ActiveProject
            : DiagnosticSessionKind.ActiveFile;

    /// <summary>The diagnostics of the shown session, as a list of its own.</summary>
    public static List<HdlSyntaxError> ResolveVisibleDiagnostics(
        DiagnosticSessionKind session,
        IReadOnlyList<HdlSyntaxError>? activeFileDiagnostics,
        IReadOnlyList<HdlSyntaxError>? projectDiagnostics)
        => session switch
        {
            DiagnosticSessionKind.ActiveProject => projectDiagnostics?.ToList() ?? [],
            DiagnosticSessionKind.ActiveFile => activeFileDiagnostics?.ToList() ?? [],
            _ => [],
        };

    /// <summary>Switching documents changes what is shown only when the panel shows the active file's results.</summary>
    public static bool ActiveDocumentChangeChangesVisibleSet(DiagnosticSessionKind session)
        => session == DiagnosticSessionKind.ActiveFile;

    /// <summary>Replaces the project's published diagnostics in place, so every holder of the list sees the new set.</summary>
    public static void ReplaceProjectSnapshot(List<HdlSyntaxError> store, IReadOnlyList<HdlSyntaxError> diagnostics)
    {
        if (ReferenceEquals(store, diagnostics)) return;
        store.Clear();
        store.AddRange(diagnostics);
    }
}
