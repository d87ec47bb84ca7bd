using System.Collections.Generic;

namespace TalnoLor.Analysis
{
    /// <summary>One file's diagnostics streamed from a running project analysis, with how far the run has come.</summary>
    internal sealed record AnalysisFileDiagnostics(
        string NormalizedPath,
        IReadOnlyList<HdlSyntaxError> Diagnostics,
        int CompletedFiles,
        int TotalFiles);
}
