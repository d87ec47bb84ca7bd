using System.Collections.Generic;

namespace TalnoLor.HdlEngine.Analysis;

/// <summary>The diagnostics of one semantic analysis run.</summary>
internal sealed class SemanticAnalysisResult
{
    public SemanticAnalysisResult(IReadOnlyList<HdlSemanticDiagnostic> diagnostics) => Diagnostics = diagnostics;

    public IReadOnlyList<HdlSemanticDiagnostic> Diagnostics { get; }
}
