/*
 * Records one rule's four fixture texts with the diagnostic expected from them, and lists those
 * fixtures as labelled pairs.
 */
using System.Collections.Generic;

namespace TalnoLor.HdlEngine.Coverage;

internal sealed record HdlRuleFixtureEvidence(
    string RuleId,
    string PositiveFixture,
    string NegativeFixture,
    string BoundaryFixture,
    string RecoveryFixture,
    string ExpectedRuleId,
    HdlDiagnosticSeverity ExpectedSeverity,
    RtlLanguage Language,
    string RecoverySurvivorSymbol,
    string Notes,
    int ExpectedOccurrences)
{
    /// <summary>
    /// Yields lazily in a fixed order (positive, negative, boundary, recovery), and null fixtures
    /// pass through unchanged.
    /// </summary>
    public IEnumerable<(string Name, string Fixture)> AllFixtures()
    {
        yield return ("positive", PositiveFixture);
        yield return ("negative", NegativeFixture);
        yield return ("boundary", BoundaryFixture);
        yield return ("recovery", RecoveryFixture);
    }
}
