using System.Collections.Generic;

namespace TalnoLor.HdlEngine.Coverage;

// Summary: Collects optional campaign, performance, corpus, parity, and scope signals for shipping manifest quality gates.
internal sealed record HdlShippingManifestInputs(
    IReadOnlyList<HdlRobustnessCampaignSummary>? RobustnessCampaigns = null,
    IReadOnlyList<HdlPerformanceBudgetResult>? PerformanceBudgets = null,
    int? CorpusErrorSeverityCount = null,
    int? CorpusResolutionWarningCount = null,
    bool? ActiveFileProjectParityPassed = null,
    int? QualificationScopeSkippedTests = null);
