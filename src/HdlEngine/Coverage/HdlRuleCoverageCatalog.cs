/*
 * Builds the rule-coverage audit, one row per catalog rule, giving its mapped internal diagnostic
 * ids, how it is checked or emitted, which fixtures prove that it fires and that it stays silent,
 * and a test-coverage status. BuildAllRows drives the whole process: it makes sure the registry is
 * loaded and inverts the mapper's entries once through BuildRuleIdToInternalIds. For each rule it
 * then consults the direct-emitter, fixture and disposition catalogs along with the static tables
 * keyed by internal id. Partially implemented rules also get prose from BuildPartialExplanation,
 * and the rows come back sorted by rule id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalnoLor.HdlEngine.RuleEngine;

namespace TalnoLor.HdlEngine.Coverage;

/// <summary>
/// Computes the rule-coverage audit by cross-referencing the shipped
/// HDL-P/HDL-W catalog against
/// <see cref="HdlDiagnosticRuleMapper.AllEntries"/> (catalog rule-to-internal
/// diagnostic mapping), the direct-emitter catalog and the per-rule
/// fixture catalog.
/// </summary>
internal static class HdlRuleCoverageCatalog
{
    /// <summary>
    /// Fixtures that trigger each internal diagnostic id, keyed by
    /// internal id.
    /// </summary>
    internal static readonly Dictionary<string, string> PositiveTriggerFixtureProof =
        new(StringComparer.Ordinal)
        {
            ["HDLP0002"] = "GRM-NEG-001",
            ["HDLP0003"] = "GRM-NEG-004, GRM-NEG-005",
            ["HDLP0004"] = "GRM-NEG-002, GRM-NEG-010, V38-NEG-001",
            ["HDLP0005"] = "V38-NEG-001",
            ["HDLP0007"] = "GRM-NEG-006",
            ["HDLP0009"] = "GRM-NEG-003",
            ["HDLP0010"] = "GRM-NEG-012",
            ["HDLP0203"] = "V38-NEG-005",
            ["HDLP0036"] = "GRM-NEG-008",
            ["HDLP0048"] = "V38-NEG-003",
            ["HDLP0049"] = "GRM-NEG-007, GRM-NEG-011, UNSUP-007",
            ["HDLP0066"] = "V38-NEG-002",
            ["HDLP0072"] = "GRM-NEG-009",
            ["HDLP0073"] = "V38-NEG-004",
            ["HDLP0078"] = "V38-NEG-006",
            ["HDLP0079"] = "V38-NEG-007",
            ["HDLP0080"] = "V38-NEG-008",
        };

    /// <summary>
    /// Fixtures proving that each internal diagnostic id stays silent on
    /// clean input, keyed by internal id.
    /// </summary>
    private static readonly Dictionary<string, string> NoDiagnosticFixtureProof =
        new(StringComparer.Ordinal)
        {
            ["HDLP0078"] = "V38-POS-027",
            ["HDLP0079"] = "V38-POS-025",
            ["HDLP0080"] = "V38-POS-026",
            ["HDLP0066"] = "V38-POS-003",
            ["HDLP0049"] = "GRM-POS-068, GRM-POS-069, GRM-POS-070",
            ["HDLP0010"] = "GRM-POS-071, GRM-POS-072",
        };

    /// <summary>
    /// Historical notes appended to the rows of rules enforced via the
    /// given internal diagnostic id.
    /// </summary>
    private static readonly Dictionary<string, string> HistoricalCoverageNotes =
        new(StringComparer.Ordinal)
        {
            ["HDLW0001"] =
                "Fixed in v0.3.13: a function/task's own parameter, referenced inside its own body, was previously misreported as undeclared (found during v0.3.7 probing). Regression fixtures GRM-POS-061, GRM-POS-062, and UNSUP-011 now prove this case parses and resolves correctly with no diagnostic. HDLW0001 remains implemented/enforced; this is historical, not a live issue.",
        };

    /// <summary>
    /// A rule's own internal-diagnostic-id list, per AllEntries: every
    /// <see cref="HdlDiagnosticRuleMapEntry"/> whose Verilog or
    /// SystemVerilog id equals rule.SafeId contributes its InternalId
    /// once (an internal id mapping to that same catalog id under both
    /// languages is counted only once, not twice).
    /// </summary>
    internal static Dictionary<string, List<string>> BuildRuleIdToInternalIds()
    {
        // The map is built fresh on each call, and each list keeps internal ids in the order
        // AllEntries yields them; BuildAllRows later relies on that order to pick the first
        // matching fixture.
        var map = new Dictionary<string, List<string>>(StringComparer.Ordinal);

        void AddMapping(string ruleId, string internalId)
        {
            // An entry that maps under only one language leaves the other rule id null or empty,
            // so skipping it keeps a bogus empty-string key out of the map.
            if (string.IsNullOrEmpty(ruleId))
                return;
            if (!map.TryGetValue(ruleId, out var ids))
            {
                ids = new List<string>();
                map[ruleId] = ids;
            }
            // This check removes the duplicate when one entry carries the same catalog id for both
            // Verilog and SystemVerilog, so that id is listed once instead of twice.
            if (!ids.Contains(internalId))
                ids.Add(internalId);
        }

        foreach (var entry in HdlDiagnosticRuleMapper.AllEntries)
        {
            AddMapping(entry.VerilogRuleId, entry.InternalId);
            AddMapping(entry.SystemVerilogRuleId, entry.InternalId);
        }

        return map;
    }

    /// <summary>
    /// A plain-language, rule-id-specific explanation of why a
    /// <c>PartiallyImplemented</c> rule is not (yet) fully detectable -
    /// preferring the dispositions catalog's account of the rule's gap when
    /// one exists, and a generic explanation otherwise.
    /// </summary>
    internal static string BuildPartialExplanation(HdlRule rule)
    {
        // A gap recorded in the dispositions catalog wins over the generic text; the result is the
        // kind's sentence, one space, then the gap's MissingComponent.
        var existingGap = HdlRuleDispositionCatalog.FindGap(rule.SafeId);
        if (existingGap != null)
            return $"{DescribePartialityKind(existingGap.Kind)} {existingGap.MissingComponent}";

        // The comparison ignores case, so "SystemVerilog" matches too; any other language, empty
        // included, names the Verilog fallback id in the text.
        var standardGenericId = rule.SafeLanguage.Equals("systemverilog", StringComparison.OrdinalIgnoreCase)
            ? "SV1800_0118"
            : "V1364_0107";
        var checkType = rule.SafeCheckType;
        // If the rule declares no checkType, the quoted value becomes "(none declared)" so the
        // sentence never shows empty quotes.
        return
            $"A live {rule.Stage} pipeline stage exists for this rule's checkType " +
            $"('{(checkType.Length > 0 ? checkType : "(none declared)")}'), but no internal diagnostic in HdlDiagnosticRuleMapper " +
            $"individually targets {rule.SafeId}. A real violation matching this rule's " +
            $"condition may go undetected, or may surface under a different, broader diagnostic for the same stage - any otherwise-unmapped " +
            $"diagnostic in this build ultimately falls back to the generic '{standardGenericId}' rule (\"Unexpected construct at this location\") " +
            $"rather than this rule's own id. To become Implemented, {rule.SafeId} needs its own dedicated internal diagnostic id and checker, " +
            $"then a mapping entry in HdlDiagnosticRuleMapper.";
    }

    /// <summary>
    /// Any enum value without its own arm falls to the generic "Partially implemented." text
    /// instead of throwing.
    /// </summary>
    internal static string DescribePartialityKind(HdlRulePartialityKind kind) => kind switch
    {
        HdlRulePartialityKind.SharedEmitter =>
            "Detected, but reported under a shared diagnostic id, so the finding cannot carry this rule's own id.",
        HdlRulePartialityKind.MissingAstRepresentation =>
            "The construct parses, but the detail this rule judges is discarded rather than retained on the AST.",
        HdlRulePartialityKind.MissingSemanticModel =>
            "Needs a type, scope or layout model the engine does not build yet.",
        HdlRulePartialityKind.MissingLexerDistinction =>
            "The lexer cannot separate the violation from a legal token that shares its shape.",
        HdlRulePartialityKind.RequiresProjectContext =>
            "Only decidable with cross-file project context.",
        HdlRulePartialityKind.RequiresElaboration =>
            "Only decidable once parameters and generate conditions have been evaluated at elaboration.",
        HdlRulePartialityKind.MissingPreprocessorState =>
            "The directives are recognized, but the preprocessor does not track the state this rule judges.",
        HdlRulePartialityKind.AuthoritativeIdConflict =>
            "Detected and reported, but under a different public rule id; closure is a decision about which id is authoritative.",
        _ => "Partially implemented.",
    };

    public static List<HdlRuleCoverageRow> BuildAllRows()
    {
        // This guard lets the audit run before anything else has loaded the registry; without it
        // AllRuleSets may not yet hold the catalog.
        if (!HdlRuleRegistry.IsInitialized)
            HdlRuleRegistry.Initialize();

        var ruleIdToInternal = BuildRuleIdToInternalIds();
        var rows = new List<HdlRuleCoverageRow>();

        foreach (var set in HdlRuleRegistry.AllRuleSets)
        {
            foreach (var rule in set.SafeRules)
            {
                // Rules with no Id are dropped before any lookup; every later step uses SafeId.
                if (string.IsNullOrEmpty(rule.Id))
                    continue;

                ruleIdToInternal.TryGetValue(rule.SafeId, out var internalIds);
                // A rule missing from the map gets an empty list, so the lookups, the joins and
                // the row all behave as "no internal ids" instead of hitting null.
                internalIds ??= new List<string>();

                var statusString = rule.ImplementationStatus.ToString();

                var checkerOrService = rule.SafeCheckerName.Length > 0
                    ? $"Declared: {rule.SafeCheckerName}"
                    : "Declared: (none in JSON)";
                // For example, ids ["HDLP0004", "HDLP0005"] append "; Enforced via: HDLP0004,
                // HDLP0005" after the declared checker name.
                if (internalIds.Count > 0)
                    checkerOrService += $"; Enforced via: {string.Join(", ", internalIds)}";
                var directEmitter = HdlDirectRuleEmitterCatalog.Find(rule.SafeId);
                if (directEmitter != null)
                {
                    checkerOrService += $"; Emitted directly by: {directEmitter.EmitterType}" +
                        (directEmitter.RequiresProjectContext ? " (project context required)" : "");
                }

                string fixtureStatus, fixturePath, notes = "";
                // Only the first internal id with an entry counts, in mapper order; for
                // ["HDLP0004", "HDLP0005"] this gives "GRM-NEG-002, GRM-NEG-010, V38-NEG-001", and
                // HDLP0005's fixture is ignored.
                var positiveFixture = internalIds
                    .Where(PositiveTriggerFixtureProof.ContainsKey)
                    .Select(id => PositiveTriggerFixtureProof[id])
                    .FirstOrDefault() ?? "";
                var noDiagnosticFixture = internalIds
                    .Where(NoDiagnosticFixtureProof.ContainsKey)
                    .Select(id => NoDiagnosticFixtureProof[id])
                    .FirstOrDefault() ?? "";
                // The per-rule fixture catalog fills in whatever the
                // internal-id maps above left empty.
                var recordedFixture = HdlRuleFixtureCatalog.Find(rule.SafeId);
                if (recordedFixture != null)
                {
                    // A positive-trigger proof needs violating input, so it is filled from the
                    // catalog's NegativeFixture, while the no-diagnostic proof is filled from its
                    // PositiveFixture (clean input).
                    if (positiveFixture.Length == 0)
                        positiveFixture = recordedFixture.NegativeFixture;
                    if (noDiagnosticFixture.Length == 0)
                        noDiagnosticFixture = recordedFixture.PositiveFixture;
                }

                var partialExplanation = "";
                // The status branches are tested in order: partial first, then any other
                // non-Implemented status, and only Implemented rules reach the fixture checks.
                if (rule.ImplementationStatus == HdlRuleImplementationStatus.PartiallyImplemented)
                {
                    fixtureStatus = "N/A - not enforced by any checker";
                    fixturePath = "";
                    // PartialExplanation stays empty on every path except this one, so a non-empty
                    // value marks a partially implemented rule.
                    partialExplanation = BuildPartialExplanation(rule);
                }
                else if (rule.ImplementationStatus != HdlRuleImplementationStatus.Implemented)
                {
                    fixtureStatus = "N/A - not enforced by any checker";
                    fixturePath = "";
                }
                else if (positiveFixture.Length > 0)
                {
                    // The fixture proving an Implemented rule may come either from the internal-id
                    // table or from the per-rule catalog fallback above.
                    fixtureStatus = "Proven by a coverage fixture";
                    fixturePath = positiveFixture;
                }
                else
                {
                    // This branch is the only one that sets a base note; every other branch starts
                    // notes empty before any historical notes are appended.
                    fixtureStatus = "RegressionSuite (not individually fixture-proven)";
                    fixturePath = "HdlEngineTests.cs / RtlProjectServiceTests.cs";
                    notes = "Exercised indirectly by the existing 267+85 regression tests (e.g. T10/T11/T15 assert every diagnostic from broken input carries a rule mapping); not re-verified by a dedicated coverage fixture.";
                }

                // Historical notes from every mapped id are joined with single spaces after any
                // base note, in internal-id order.
                foreach (var id in internalIds)
                {
                    if (HistoricalCoverageNotes.TryGetValue(id, out var historical))
                        notes = notes.Length > 0 ? notes + " " + historical : historical;
                }

                // The row holds the same list instance the map produced; the map is local to this
                // call, so the list is not shared with any other call.
                rows.Add(new HdlRuleCoverageRow(
                    rule.SafeId,
                    rule.SafeTitle,
                    rule.SafeStandard,
                    rule.SafeSeverity,
                    statusString,
                    internalIds,
                    checkerOrService,
                    fixtureStatus,
                    fixturePath,
                    notes,
                    positiveFixture,
                    noDiagnosticFixture,
                    partialExplanation));
            }
        }

        // The ordinal sort compares raw characters, so rule-id order does not depend on the
        // current culture.
        return rows.OrderBy(r => r.RuleId, StringComparer.Ordinal).ToList();
    }
}
