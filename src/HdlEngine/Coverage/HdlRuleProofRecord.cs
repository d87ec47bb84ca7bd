using System.Collections.Generic;
using TalnoLor.HdlEngine.RuleEngine;

namespace TalnoLor.HdlEngine.Coverage;

/// <summary>
/// Structured per-rule proof evidence.  One record per rule.
/// </summary>
internal sealed record HdlRuleProofRecord(
    string RuleId,
    string Language,
    string Title,
    string Severity,
    HdlRuleImplementationStatus Implementation,
    HdlRuleProofStatus Proof,
    HdlRuleProofKind Kind,
    string PositiveTriggerProof,
    string NegativeControlProof,
    IReadOnlyList<string> ProductionEmitters,
    IReadOnlyList<string> RegressionTests,
    HdlRuleCorpusExposure CorpusExposure,
    string CorpusExposureDetail,
    HdlRulePartialityKind PartialityKind,
    string PartialExplanation,
    string UnsupportedBehavior,
    string ReproductionReference,
    string NarrowedScopeNote);
