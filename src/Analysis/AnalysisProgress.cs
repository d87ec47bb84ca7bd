using System.Collections.Generic;

namespace TalnoLor.Analysis
{
    /// <summary>
    /// A checkpoint observed between pipeline stages — service-layer, UI-independent.
    /// All positional fields are optional: a stage that cannot report progress
    /// simply omits them, so hangs and slow steps stay debuggable without inventing artificial
    /// progress callbacks. RequestId identifies the operation the checkpoint belongs to.
    /// </summary>
    internal sealed class AnalysisProgress
    {
        /// <summary>
        /// Ids handed out by AnalysisCoordinator start at 1, so the default 0 names no operation.
        /// </summary>
        public long RequestId { get; init; }

        /// <summary>The stable stage key (see AnalysisStages).</summary>
        public string Stage { get; init; } = "";

        public string? CurrentFile { get; init; }
        /// <summary>
        /// Null means the stage did not report a position, which is not the same as 0.
        /// </summary>
        public int? CurrentItem { get; init; }
        public int? TotalItems { get; init; }
        public string? Message { get; init; }
        /// <summary>
        /// A running count for the whole operation, not just the current file.
        /// </summary>
        public int? DiagnosticsSoFar { get; init; }
    }

    /// <summary>
    /// Receives stage checkpoints on the performing (worker) thread. The owner forwards these
    /// to the UI thread before touching UI state, so an observer implementation must not touch
    /// WPF elements directly.
    /// </summary>
    internal interface IAnalysisStageObserver
    {
        /// <summary>A stage is about to start (also used with the terminal stage key).</summary>
        void OnStageStarted(string stage);

        /// <summary>
        /// A throttled position inside a stage — implementations must treat bursts as normal.
        /// </summary>
        void OnCheckpoint(string? currentFile, int? currentItem, int? totalItems);

        /// <summary>Running count of diagnostics produced so far in this operation.</summary>
        void OnDiagnosticsSoFar(int count) { }

        /// <summary>
        /// One file of a project analysis finished, with that file's own filtered diagnostics —
        /// in order of completion, not of project file order. May be invoked up
        /// to once per project file.
        /// (Only used by project‑wide analysis.) The single‑file service never calls this.
        /// </summary>
        void OnFileAnalyzed(string normalizedPath,
            IReadOnlyList<HdlSyntaxError> diagnostics, int completedFiles, int totalFiles) { }
    }
}
