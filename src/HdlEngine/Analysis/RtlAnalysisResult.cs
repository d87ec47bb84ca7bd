/*
 * Holds the diagnostics list of one RTL analysis as given; Empty is one shared result with no
 * diagnostics.
 */
using System;
using System.Collections.Generic;

namespace TalnoLor.HdlEngine.Analysis;

/// <summary>The diagnostics of one RTL analysis run.</summary>
internal sealed class RtlAnalysisResult
{
    public static readonly RtlAnalysisResult Empty = new(Array.Empty<HdlRtlDiagnostic>());

    public RtlAnalysisResult(IReadOnlyList<HdlRtlDiagnostic> diagnostics) => Diagnostics = diagnostics;

    public IReadOnlyList<HdlRtlDiagnostic> Diagnostics { get; }
}
