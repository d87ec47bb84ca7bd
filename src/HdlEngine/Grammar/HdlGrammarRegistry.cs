/*
 * Builds a capability report from the static syntax-feature catalog once per process and records
 * catalog problems as text. Initialize checks the flag before and again inside the lock, so later
 * calls skip the lock and concurrent first callers wait while the catalog is scanned once.
 * CapabilityReport calls Initialize on demand, so callers need no set-up order. LoadErrors stays
 * empty until that first call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalnoLor.HdlEngine.Grammar.Features;

namespace TalnoLor.HdlEngine.Grammar;

/// <summary>
/// Process-wide registry of the syntax features the parser handles (<see cref="HdlSyntaxFeatureCatalog"/>):
/// checks the catalog once and summarises its support levels.
/// </summary>
internal static class HdlGrammarRegistry
{
    private static readonly object InitLock = new();
    private static readonly List<string> Errors = new();
    private static HdlGrammarCapabilityReport? _report;

    public static bool IsInitialized { get; private set; }

    /// <summary>Problems found in the feature catalog (duplicate or unnamed features).</summary>
    public static IReadOnlyList<string> LoadErrors => Errors;

    public static HdlGrammarCapabilityReport CapabilityReport
    {
        get
        {
            if (!IsInitialized)
                Initialize();
            return _report!;
        }
    }

    public static void Initialize()
    {
        if (IsInitialized)
            return;
        lock (InitLock)
        {
            if (IsInitialized)
                return;
            var features = HdlSyntaxFeatureCatalog.Features;
            // Ids are grouped ordinally, so ids that differ only in case count as different; each
            // duplicated id gives one error stating how many times it appears.
            foreach (var group in features.GroupBy(f => f.FeatureId, StringComparer.Ordinal).Where(g => g.Count() > 1))
                Errors.Add($"Syntax feature '{group.Key}' is listed {group.Count()} times.");
            // Both null and whitespace-only ids are reported, and such features still count in the
            // report below.
            foreach (var feature in features.Where(f => string.IsNullOrWhiteSpace(f.FeatureId)))
                Errors.Add($"A syntax feature named '{feature.DisplayName}' has no id.");

            _report = new HdlGrammarCapabilityReport
            {
                TotalFeatureCount = features.Count,
                VerilogFeatureCount = features.Count(f => f.Dialect == HdlFeatureDialect.Verilog),
                SystemVerilogFeatureCount = features.Count(f => f.Dialect == HdlFeatureDialect.SystemVerilog),
                SupportedCount = features.Count(f => f.Support.SyntaxOverall == HdlFeatureSupport.Supported),
                PartialCount = features.Count(f => f.Support.SyntaxOverall == HdlFeatureSupport.Partial),
                UnsupportedCount = features.Count(f => f.Support.SyntaxOverall == HdlFeatureSupport.Unsupported),
                PartialFeatureIds = features.Where(f => f.Support.SyntaxOverall == HdlFeatureSupport.Partial).Select(f => f.FeatureId).ToList(),
                UnsupportedFeatureIds = features.Where(f => f.Support.SyntaxOverall == HdlFeatureSupport.Unsupported).Select(f => f.FeatureId).ToList(),
            };
            // Set last, after the errors and the report have been built.
            IsInitialized = true;
        }
    }
}
