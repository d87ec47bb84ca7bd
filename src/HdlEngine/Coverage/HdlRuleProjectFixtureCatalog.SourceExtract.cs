using System;
using System.Collections.Generic;
using System.Linq;
using TalnoLor.HdlEngine.RuleEngine;

namespace TalnoLor.HdlEngine.Coverage;

/// <summary>
/// Per-rule evidence that <b>this repository actually carries a Project Mode
/// fixture</b>.
///
/// <para>Every rule listed has a <b>negative and a positive</b> project under
/// <c>Tests/Fixtures/RuleProjects/&lt;RuleId&gt;/{negative,positive}</c>.</para>
/// </summary>
internal sealed record HdlRuleProjectFixtureEvidence(
    string RuleId, string NegativeProjectDir, string PositiveProjectDir,
    string TopModuleName, string ExpectedRuleId, HdlDiagnosticSeverity ExpectedSeverity,
    int ExpectedOccurrences, string Notes);

/// <summary>
/// Catalog of the Project-Mode rule fixtures.  One row per
/// rule, each carrying a negative and a positive project.
/// </summary>
internal static class HdlRuleProjectFixtureCatalog {
    /// <summary>
    /// The trailing slash is required because Evidence joins this root to the rule id by plain
    /// concatenation.
    /// </summary>
    private const string RuleProjectsRoot = "Tests/Fixtures/RuleProjects/";

    /// <summary>
    /// For example, "V1364_0077" yields "Tests/Fixtures/RuleProjects/V1364_0077/negative" and
    /// ".../positive". The expected rule id defaults to the rule itself, and the expected
    /// occurrences default to 1.
    /// </summary>
    private static HdlRuleProjectFixtureEvidence Evidence(string ruleId, string topModule,
        HdlDiagnosticSeverity severity, string notes, string? expectedRuleId = null,
        int expectedOccurrences = 1) =>
        new(ruleId, RuleProjectsRoot + ruleId + "/negative", RuleProjectsRoot + ruleId + "/positive",
            topModule, expectedRuleId ?? ruleId, severity, expectedOccurrences, notes);

    /// <summary>
    /// This is a linear, case-sensitive scan. It returns null for a rule that has no project
    /// fixture.
    /// </summary>
    public static HdlRuleProjectFixtureEvidence? Find(string ruleId) =>
        Entries.FirstOrDefault(e => string.Equals(e.RuleId, ruleId, StringComparison.Ordinal));

    /// <summary>Yields the negative then positive project for a rule.</summary>
    public static IEnumerable<(string Trigger, string Dir)> AllProjects(
        HdlRuleProjectFixtureEvidence e) {
        // Negative is yielded first, then positive, matching the directory layout described above.
        yield return ("negative", e.NegativeProjectDir);
        yield return ("positive", e.PositiveProjectDir);
    }

    /// <summary>The fixture table: a negative and a positive control
    ///    project for each rule.</summary>
    public static readonly IReadOnlyList<HdlRuleProjectFixtureEvidence> Entries =
        new List<HdlRuleProjectFixtureEvidence> {
            // ── named-port marquee bucket ────────────────────────────────────
            Evidence("V1364_0077", "cf_np_top", HdlDiagnosticSeverity.Error,
                "Every named connection in the control project names a port the child really declares."),
            Evidence("V1364_0078", "cf_op_top", HdlDiagnosticSeverity.Error,
                "The control project connects exactly as many ordered ports as the child declares.", 
                expectedOccurrences: 1),
            // ── missing-connection marquee bucket ────────────────────────────
            Evidence("V1364_0119", "ep_v_top", HdlDiagnosticSeverity.Warning,
                "Every input port in the control project is connected to a real signal.", 
                expectedOccurrences: 1),
            Evidence("SV1800_0227", "ep_sv_top", HdlDiagnosticSeverity.Warning,
                "Every input port in the control project is connected to a real signal.", 
                expectedOccurrences: 1),
            Evidence("V1364_0122", "op_v_top", HdlDiagnosticSeverity.Warning,
                "Every port in the control project is connected or explicitly left open with '()'.", 
                expectedOccurrences: 1),
            Evidence("SV1800_0231", "op_sv_top", HdlDiagnosticSeverity.Warning,
                "Every port in the control project is connected or explicitly left open with '()'.", 
                expectedOccurrences: 1),
            // ── generate + parameter marquee buckets ─────────────────────────
            Evidence("V1364_0082", "gen_top", HdlDiagnosticSeverity.Error,
                "The control project's generate condition is a parameter, constant at elaboration.", 
                expectedOccurrences: 1),
            Evidence("V1364_0037", "lp_top", HdlDiagnosticSeverity.Error,
                "The control project overrides a parameter, which is legal; localparam is left alone.", 
                expectedOccurrences: 1),
        };

    /// <summary>The rules that have the negative and positive control Project-Mode
    ///    fixtures.</summary>
    public static IReadOnlySet<string> CoveredRuleIds { get; } =
        Entries.Select(e => e.RuleId).ToHashSet(StringComparer.Ordinal);
}
