using System.Collections.Generic;

namespace TalnoLor.HdlEngine.Coverage
{
    /// <summary>One conservative skip in a rule implementation: where it is, what evidence it lacks, its classification and risks.</summary>
    internal sealed record HdlConservativeSkip(
        string Id,
        string Component,
        string FilePath,
        string Method,
        HdlAnalysisStage Stage,
        IReadOnlyList<string> RuleIds,
        HdlRuleEvidenceRequirement EvidenceRequirement,
        string Trigger,
        string AvailableEvidence,
        string MissingEvidence,
        string ConservativeBehavior,
        HdlConservativeSkipClassification Classification,
        string FalsePositiveRisk,
        string FalseNegativeRisk,
        string RecommendedAction,
        string ResolvedInVersion,
        IReadOnlyList<string> Tests);
}
