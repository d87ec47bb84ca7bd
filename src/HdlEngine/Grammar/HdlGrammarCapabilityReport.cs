/*
 * Read-only snapshot of syntax-feature counts, set once through init properties, with a one-line
 * text summary.
 */
using System;
using System.Collections.Generic;

namespace TalnoLor.HdlEngine.Grammar;

/// <summary>What the grammar registry knows about syntax support: features per dialect and how fully each is handled.</summary>
internal sealed class HdlGrammarCapabilityReport
{
    public int TotalFeatureCount { get; init; }
    public int VerilogFeatureCount { get; init; }
    public int SystemVerilogFeatureCount { get; init; }
    public int SupportedCount { get; init; }
    public int PartialCount { get; init; }
    public int UnsupportedCount { get; init; }
    public IReadOnlyList<string> PartialFeatureIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> UnsupportedFeatureIds { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The summary prints counts only; the partial and unsupported id lists are not included. The
    /// dialect counts and the support counts are two separate breakdowns of the same features.
    /// </summary>
    public string ToSummaryString() =>
        $"HdlEngine grammar: {TotalFeatureCount} syntax features ({VerilogFeatureCount} Verilog, {SystemVerilogFeatureCount} SystemVerilog) - " +
        $"{SupportedCount} supported, {PartialCount} partial, {UnsupportedCount} unsupported.";
}
