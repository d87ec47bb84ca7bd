using TalnoLor.Logging;

namespace TalnoLor.Files;

/// <summary>
/// Outcome of one Save All (or Save Document) request.
/// </summary>
/// <param name="Status">Whole-request status.</param>
/// <param name="Outcomes">One outcome per document that was attempted, in the order they were processed.</param>
/// <remarks>
/// An empty <paramref name="Outcomes"/> list with a terminal <paramref name="Status"/> means the request did not attempt any document.
/// </remarks>
internal sealed record SaveAllResult(SaveAllStatus Status, IReadOnlyList<DocumentSaveOutcome> Outcomes)
{
    /// <summary>
    /// Outcomes for documents that were written.
    /// </summary>
    public IEnumerable<DocumentSaveOutcome> Saved => Outcomes.Where(o => o.Succeeded);

    /// <summary>
    /// Outcomes for documents the user did not save and that remain dirty.
    /// </summary>
    public IEnumerable<DocumentSaveOutcome> Canceled => Outcomes.Where(o => o.Status is DocumentSaveStatus.Canceled or DocumentSaveStatus.ConflictUnresolved);

    /// <summary>
    /// Outcomes for documents whose write failed and that still remain dirty.
    /// </summary>
    public IEnumerable<DocumentSaveOutcome> Failed => Outcomes.Where(o => o.Status == DocumentSaveStatus.Failed);

    /// <summary>
    /// Whether closing the application should continue.
    /// </summary>
    public bool MayContinueClosing => (Outcomes.Count > 0 || Status == SaveAllStatus.NothingToSave) && Outcomes.All(o => o.MayContinueClosing);

    /// <summary>
    /// Documents that still have unsaved changes after this request.
    /// </summary>
    public IReadOnlyList<DocumentSaveOutcome> StillDirty => Outcomes.Where(o => o.RemainsDirty).ToList();

    /// <summary>
    /// A summary of the request: which documents saved and which remain dirty.
    /// </summary>
    public string BuildSummary()
    {
        List<string> lines = new();
        int saved = Saved.Count();
        if (saved > 0)
        {
            lines.Add($"Saved {saved} file(s):");
        }

        lines.AddRange(Saved.Select(o => "  " + o.SummaryLine));

        List<DocumentSaveOutcome> dirty = Outcomes.Where(o => o.RemainsDirty).ToList();
        if (dirty.Count > 0)
        {
            if (lines.Count > 0)
            {
                lines.Add("");
            }

            lines.Add($"{dirty.Count} file(s) still have unsaved changes:");
            lines.AddRange(dirty.Select(o => "  " + o.SummaryLine));
        }

        return lines.Count == 0 ? "There were no unsaved changes." : string.Join("\n", lines);
    }
}

/// <summary>
/// One attempted document, identified by the editor's identity rather than a model position.
/// </summary>
/// <param name="DocumentId">The editor document's stable identity.</param>
/// <param name="DisplayName">The human-readable name.</param>
/// <param name="FilePath">The absolute path, or <c>null</c> for a document without a file.</param>
internal sealed record SaveAllCandidate(Guid DocumentId, string DisplayName, string? FilePath)
{
    public bool IsUntitled => string.IsNullOrEmpty(FilePath);
}

/// <summary>
/// Runs a Save All (or Save Document) request.
/// </summary>
/// <remarks>
/// Documents are processed in order.
/// </remarks>
internal sealed class SaveAllCoordinator
{
    private readonly Func<SaveAllCandidate, DocumentSaveOutcome> _saveDocument;
    private readonly IAppLogger _logger;
    private bool _running;

    /// <param name="saveDocument">Performs the per-document save.</param>
    /// <param name="logger">Receives warnings and failures. Defaults to the shared logger.</param>
    public SaveAllCoordinator(Func<SaveAllCandidate, DocumentSaveOutcome> saveDocument, IAppLogger? logger = null)
    {
        _saveDocument = saveDocument;
        _logger = logger ?? AppLog.Logger;
    }

    /// <summary>
    /// Whether a Save All request is currently being processed. Subsequent Save All requests are refused until it completes.
    /// </summary>
    public bool IsRunning => _running;

    public SaveAllResult SaveAll(IReadOnlyList<SaveAllCandidate> dirtyDocuments)
    {
        if (_running)
        {
            _logger.Warning("File", "A Save All request was refused because one is already running.", null);
            return new SaveAllResult(SaveAllStatus.Canceled, Array.Empty<DocumentSaveOutcome>());
        }

        if (dirtyDocuments.Count == 0)
        {
            return new SaveAllResult(SaveAllStatus.NothingToSave, Array.Empty<DocumentSaveOutcome>());
        }

        _running = true;
        List<DocumentSaveOutcome> outcomes = new(dirtyDocuments.Count);
        try
        {
            foreach (SaveAllCandidate candidate in dirtyDocuments)
            {
                DocumentSaveOutcome outcome;
                try
                {
                    outcome = _saveDocument(candidate);
                }
                catch (Exception ex)
                {
                    _logger.Error("File", $"Unexpected failure while saving '{candidate.DisplayName}'.", ex);
                    outcome = DocumentSaveOutcome.Failed(
                        candidate.DocumentId,
                        candidate.DisplayName,
                        candidate.FilePath,
                        SaveFailureClassifier.Classify(ex, SourceSaveStage.None, candidate.FilePath ?? candidate.DisplayName));
                }

                outcomes.Add(outcome);
            }
        }
        finally
        {
            _running = false;
        }

        return new SaveAllResult(Aggregate(outcomes), outcomes);
    }

    /// <summary>
    /// Derives the whole-request status from the attempted outcomes.
    /// </summary>
    private static SaveAllStatus Aggregate(IReadOnlyList<DocumentSaveOutcome> outcomes)
    {
        bool saved = outcomes.Any(o => o.Succeeded);
        bool failed = outcomes.Any(o => o.Status == DocumentSaveStatus.Failed);
        bool anyDirty = outcomes.Any(o => o.RemainsDirty);

        if (!anyDirty)
        {
            return SaveAllStatus.AllSaved;
        }

        if (saved)
        {
            return SaveAllStatus.PartiallySaved;
        }

        return failed ? SaveAllStatus.Failed : SaveAllStatus.Canceled;
    }
}
