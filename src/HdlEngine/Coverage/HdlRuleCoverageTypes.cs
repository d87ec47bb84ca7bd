using System.Collections.Generic;
using TalnoLor.HdlEngine.RuleEngine;

namespace TalnoLor.HdlEngine.Coverage;

/// <summary>
/// One row of the rule-coverage audit: a single catalog rule and the state
/// of the engine's mapping to, and testing of, it. Computed by
/// <see cref="HdlRuleCoverageCatalog.BuildAllRows"/>.
/// </summary>
internal sealed record HdlRuleCoverageRow(
    string RuleId,
    string Title,
    string Standard,
    string Severity,
    string ImplementationStatus,
    IReadOnlyList<string> InternalDiagnosticIds,
    string CheckerOrService,
    string TestCoverageStatus,
    string TestIdOrFixturePath,
    string Notes,
    string DedicatedPositiveFixture,
    string DedicatedNoDiagnosticFixture,
    string PartialExplanation);
