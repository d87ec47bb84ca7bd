/*
 * Turns analysis stage callbacks into progress reports, stamping each with the request id given at
 * construction so a report can be matched to its request. The current stage is remembered, so
 * checkpoint and diagnostic-count reports carry it. Per-file diagnostics go to a separate sink,
 * which is optional.
 */
using System;

namespace TalnoLor.Analysis
{
    /// <summary>
    /// Forwards a running analysis's stages, checkpoints and per-file diagnostics to progress sinks,
    /// each report tagged with the request it belongs to.
    /// </summary>
    internal sealed class AnalysisProgressObserver : IAnalysisStageObserver
    {
        private readonly long _requestId;
        private readonly IProgress<AnalysisProgress> _progress;
        private readonly IProgress<AnalysisFileDiagnostics>? _fileDiagnostics;
        /// <summary>
        /// Empty until the first OnStageStarted, so checkpoints reported before any stage carry an
        /// empty stage.
        /// </summary>
        private string _stage = "";

        public AnalysisProgressObserver(long requestId, IProgress<AnalysisProgress> progress,
            IProgress<AnalysisFileDiagnostics>? fileDiagnostics = null)
        {
            _requestId = requestId;
            _progress = progress;
            _fileDiagnostics = fileDiagnostics;
        }

        public void OnStageStarted(string stage)
        {
            // Stored before reporting so that later checkpoints and counts carry this stage.
            _stage = stage;
            _progress.Report(new AnalysisProgress { RequestId = _requestId, Stage = stage });
        }

        public void OnCheckpoint(string? currentFile, int? currentItem, int? totalItems) =>
            _progress.Report(new AnalysisProgress
            {
                RequestId = _requestId,
                Stage = _stage,
                CurrentFile = currentFile,
                CurrentItem = currentItem,
                TotalItems = totalItems,
            });

        public void OnDiagnosticsSoFar(int count) =>
            _progress.Report(new AnalysisProgress { RequestId = _requestId, Stage = _stage, DiagnosticsSoFar = count });

        /// <summary>
        /// Without a file-diagnostics sink, these reports are dropped.
        /// </summary>
        public void OnFileAnalyzed(string normalizedPath, System.Collections.Generic.IReadOnlyList<HdlSyntaxError> diagnostics,
            int completedFiles, int totalFiles) =>
            _fileDiagnostics?.Report(new AnalysisFileDiagnostics(normalizedPath, diagnostics, completedFiles, totalFiles));
    }
}
