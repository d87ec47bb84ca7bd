using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using TalnoLor.HdlEngine.Diagnostics;
using TalnoLor.HdlEngine.RuleEngine;
using TalnoLor.HdlEngine.Grammar.Features;

namespace TalnoLor.HdlEngine.Coverage;

/// <summary>
/// Deterministically renders the grammar/rule coverage JSON + human-readable Markdown reports
/// directly from <see cref="HdlRuleRegistry"/>, <see cref="HdlDiagnosticRegistry"/> and
/// <see cref="HdlGrammarCoverageManifest"/>' OWN computed data - never a hardcoded percentage
/// string. Regenerated (not hand-edited)
/// when the <c>DRAVILIA_REGENERATE_DOCS</c> environment variable is set.
/// </summary>
internal static class HdlCoverageReportWriter
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>
    /// A DOCUMENTATION-ONLY grammar support matrix (no third independently
    /// maintained grammar implementation). Every row is derived from the manifest's own fixture
    /// metadata, except the Component column (one of a small, fixed set of pipeline-stage
    /// names) which is NOT stored in the manifest itself and is computed here by
    /// <see cref="InferComponent"/> from a case's expected diagnostic ids.
    /// </summary>
    public static (string Markdown, string Json) BuildGrammarSupportCoverage(
        HdlGrammarCoverageManifest manifest)
    {
        var cases = manifest.SafeCases
            .Where(c => c.SafeCategory is "Grammar/Positive"
                                or "Grammar/Negative"
                                or "KnownUnsupported")
            .OrderBy(c => c.SafeTestId, StringComparer.Ordinal)
            .ToList();

        int supported   = cases.Count(r => r.SafeStatus == "supported");
        int partial     = cases.Count(r => r.SafeStatus == "partial");
        int unsupported = cases.Count(r => r.SafeStatus == "unsupported");
        int invalidNeg  = cases.Count(r => r.SafeStatus == "invalid");

        // Preprocessor coverage is documented (see the note in the Markdown below) but not
        // duplicated as manifest fixtures: it already has its own dedicated tests and fixtures.
        string json = JsonSerializer.Serialize(new
        {
            buildVersion = "1.0.74",
            totals = new
            {
                caseCount = cases.Count,
                supported,
                partial,
                unsupported,
                provenInvalidNegative = invalidNeg,
            },
            cases = cases.Select(r => new
            {
                testId = r.SafeTestId,
                construct = r.SafeConstruct,
                language = r.SafeLanguage,
                category = r.SafeCategory,
                status = r.SafeStatus,
                expectedDiagnosticIds = r.SafeExpectedDiagnosticIds,
                files = r.SafeFiles,
                component = InferComponent(r),
                notes = r.SafeNotes,
            }),
        }, JsonOpts) + "\n";

        var sb = new StringBuilder();
        sb.AppendLine("# Grammar Support Coverage (v1.0.74)");
        sb.AppendLine();
        sb.AppendLine(
            "Generated from `Tests/Fixtures/HdlGrammarCoverageManifest.json` by " +
            "`HdlCoverageReportWriter.BuildGrammarSupportCoverage`. Do not hand-edit - " +
            "regenerate after changing the manifest (see \"How to regenerate the coverage " +
            "reports\" in Docs/HdlEngineArchitecture.md's Coverage sections).");
        sb.AppendLine();
        sb.AppendLine("Status meanings:");
        sb.AppendLine($"- **supported** - parses/resolves cleanly; proven by a passing positive fixture.");
        sb.AppendLine($"- **partial** - works in the tested case, but with a documented gap (see notes).");
        sb.AppendLine($"- **unsupported** - rejected with a diagnostic, or silently tolerated without" +
                      $" real semantic support (never claimed as working).");
        sb.AppendLine($"- **invalid** (negative test) - deliberately broken input; the parser is proven to" +
                      $" detect and report it correctly.");
        sb.AppendLine();
        sb.AppendLine("## Totals");
        sb.AppendLine();
        sb.AppendLine($"- Constructs/cases listed: **{cases.Count}**");
        sb.AppendLine($"- Supported: **{supported}**");
        sb.AppendLine($"- Partial: **{partial}**");
        sb.AppendLine($"- Unsupported: **{unsupported}**");
        sb.AppendLine($"- Negative cases proven to fail correctly: **{invalidNeg}**");
        sb.AppendLine();
        sb.AppendLine(
            "**Preprocessor coverage note (v0.3.35):** preprocessor grammar support (object-like " +
            "macros, function-like macros, `include` resolution, conditional compilation, token " +
            "pasting, variadic macros, and multiline macro invocations) is deliberately NOT " +
            "duplicated into this manifest - it already has 57 dedicated regression tests in " +
            "`Tests/RTLStation.Tests/Preprocessor/PreprocessorProductionTests.cs`, plus dedicated " +
            "deterministic snapshot fixtures under `Tests/Fixtures/Diagnostics/Preprocessor/`. " +
            "Re-adding the same cases here as grammar-manifest fixtures would be redundant test " +
            "surface, not new coverage.");
        sb.AppendLine();
        sb.AppendLine("## Constructs");
        sb.AppendLine();
        sb.AppendLine(
            "| Test ID | Construct | Language | Status | Diagnostic IDs | Component | Notes |");
        sb.AppendLine("|---|---|---|---|---|---|---|");
        foreach (var r in cases)
        {
            string ids = string.Join(", ", r.SafeExpectedDiagnosticIds);
            string notes = r.SafeNotes.Replace("|", "\\|");
            sb.AppendLine(
                $"| {r.SafeTestId} | {r.SafeConstruct} | {r.SafeLanguage} | {r.SafeStatus} | " +
                $"{ids} | {InferComponent(r)} | {notes} |");
        }
        sb.AppendLine();

        return (sb.ToString(), json);
    }

    /// <summary>
    /// Maps a manifest case to the pipeline stage that produces it, derived from the case's
    /// expected diagnostic ids. This is NOT a stored field in the manifest; it is computed here
    /// at report-generation time.
    /// </summary>
    private static string InferComponent(HdlGrammarCoverageCase c)
    {
        string ids = string.Join(",", c.SafeExpectedDiagnosticIds);
        if (ids.Contains("HDLP", StringComparison.Ordinal)) return "HdlParser";
        if (ids.Contains("HDLW", StringComparison.Ordinal)) return "HdlSemanticAnalyzer";
        if (ids.Contains("HDLR", StringComparison.Ordinal)) return "HdlRtlAnalyzer";
        if (ids.Contains("PROJ", StringComparison.Ordinal)) return "RtlProject* services";

        // Any remaining public V1364_/SV1800_ rule id is attributed to the project-level
        // semantic analyzer.
        if (ids.Contains("V1364", StringComparison.Ordinal) ||
            ids.Contains("SV1800", StringComparison.Ordinal))
            return "RtlProjectSemanticAnalyzer";

        return "HdlParser + HdlAstBuilder";
    }

    /// <summary>
    /// A rule-to-implementation coverage matrix, indexed by EXACT rule ID
    /// (never by title - HDLN0001/HDLN0002 and SV1800_0382/SV1800_0383 deliberately share titles).
    /// Built directly from <see cref="HdlRuleCoverageCatalog"/> - the same data that drives the
    /// app's own rule classification (<see cref="HdlRuleClassifier"/>), so this report can never
    /// disagree with what the product itself reports at runtime. The Markdown doc also contains
    /// an "Implementation proof" block (per-category proof totals, the evidence kinds, real-world
    /// corpus exposure, and the narrowed/unsupported/excluded rule lists) read from
    /// <see cref="HdlRuleProofCatalog"/>; the JSON report carries the matching proof-aggregate
    /// fields.
    /// </summary>
    public static (string Markdown, string Json) BuildRuleImplementationCoverage()
    {
        var rows = HdlRuleCoverageCatalog.BuildAllRows();
        var cap = HdlRuleRegistry.CapabilityReport;

        int testedCount = rows.Count(r => r.TestCoverageStatus == "Proven by a coverage fixture");
        int regressionOnlyCount = rows.Count(r => r.TestCoverageStatus ==
            "RegressionSuite (not individually fixture-proven)");
        int totalImplemented = cap.ImplementedCount;

        // totalRuleCount/implementedRuleCount/etc. are sourced from the same
        // HdlCapabilityReport the app itself displays - never a second hardcoded number.
        double implementedPercentage =
            cap.TotalRuleCount == 0 ? 0 : (100.0 * cap.ImplementedCount / cap.TotalRuleCount);

        // An Implemented rule is "tested" if either (a) it has a dedicated named
        // coverage-manifest fixture, or (b) its diagnostic id appears anywhere in the
        // regression suite. Reported separately rather than replacing "implementedPercentage"
        // (which is a different question - does an implementation EXIST - not "is it proven").
        double testedImplementedPercentage =
            totalImplemented == 0 ? 0
                : (100.0 * (testedCount + regressionOnlyCount) / totalImplemented);

        // The STRICTER claim - what share of Implemented rules have an individually-named,
        // dedicated coverage fixture.
        double fixtureVerifiedPercentage =
            totalImplemented == 0 ? 0 : (100.0 * testedCount / totalImplemented);

        // A rule is counted ONCE regardless of which {PositiveTrigger, NoDiagnostic, Both}
        // shape it has - this is a raw per-rule count, not a per-(rule,mode) count.
        int dedicatedPositiveCount = rows.Count(r => r.DedicatedPositiveFixture.Length > 0);
        int dedicatedNoDiagnosticCount = rows.Count(r => r.DedicatedNoDiagnosticFixture.Length > 0);
        int partialWithDedicatedFixtureCount =
            rows.Count(r => r.ImplementationStatus == "PartiallyImplemented" &&
                            (r.DedicatedPositiveFixture.Length > 0 ||
                             r.DedicatedNoDiagnosticFixture.Length > 0));

        // Computed from the catalog rather than hardcoded so this number moves automatically
        // whenever a rule gains ANY dedicated fixture evidence.
        var rulesWithNoFixtureEvidence = rows
            .Where(r => r.DedicatedPositiveFixture.Length == 0 &&
                        r.DedicatedNoDiagnosticFixture.Length == 0)
            .Select(r => r.RuleId)
            .ToList();
        int dedicatedFixtureGapCount = rulesWithNoFixtureEvidence.Count;

        // Implementation proof, computed from the same catalog the report itself reads rather
        // than from a reviewer's sense of what is proven. A rule with no executed proof is DEBT
        // and stays debt; it is never credited.
        var proofs = HdlRuleProofCatalog.BuildAll();
        Dictionary<string, HdlRuleProofRecord> proofByRule =
            proofs.ToDictionary(r => r.RuleId, StringComparer.Ordinal);
        var proofCounts = Enum.GetValues<HdlRuleProofStatus>().ToDictionary(s => s, _ => 0);
        var kindCounts = Enum.GetValues<HdlRuleProofKind>().ToDictionary(k => k, _ => 0);
        var exposureCounts = Enum.GetValues<HdlRuleCorpusExposure>().ToDictionary(e => e, _ => 0);
        foreach (HdlRuleProofRecord p in proofs)
        {
            proofCounts[p.Proof]++;
            kindCounts[p.Kind]++;
            exposureCounts[p.CorpusExposure]++;
        }

        double provenPercentage = totalImplemented == 0
            ? 0 : 100.0 * proofCounts[HdlRuleProofStatus.Proven] / totalImplemented;
        double fixtureCoveredPercentage = totalImplemented == 0
            ? 0 : 100.0 * dedicatedPositiveCount / totalImplemented;
        double noDiagnosticCoveredPercentage = totalImplemented == 0
            ? 0 : 100.0 * dedicatedNoDiagnosticCount / totalImplemented;
        double partialProofPercentage = cap.PartiallyImplementedCount == 0
            ? 0 : 100.0 * partialWithDedicatedFixtureCount / cap.PartiallyImplementedCount;

        string json = JsonSerializer.Serialize(new
        {
            buildVersion = "1.0.74",
            totals = new
            {
                totalRuleCount = cap.TotalRuleCount,
                verilogRuleCount = cap.VerilogRuleCount,
                systemVerilogRuleCount = cap.SystemVerilogRuleCount,
                implementedCount = cap.ImplementedCount,
                partiallyImplementedCount = cap.PartiallyImplementedCount,
                missingCheckerCount = cap.MissingCheckerCount,
                metadataOnlyCount = cap.MetadataOnlyCount,
                disabledCount = cap.DisabledCount,
                excludedCount = cap.ExcludedCount,
                awaitingClosureCount = HdlRuleDispositionCatalog.AwaitingClosure.Count,
                dedicatedFixtureSetCount = HdlRuleFixtureCatalog.Entries.Count,
                implementedPercentage = Math.Round(implementedPercentage, 1),
                testedImplementedPercentage = Math.Round(testedImplementedPercentage, 1),
                fixtureVerifiedPercentageOfImplemented = Math.Round(fixtureVerifiedPercentage, 1),
            },
            // testedImplementedPercentage counts a rule as "tested" if its id appears ANYWHERE in
            // the regression suite, even without a dedicated named fixture;
            // "fixtureVerifiedPercentageOfImplemented" is the stricter, fixture-only figure.
            testedImplementedPercentageCaveat =
                "'testedImplementedPercentage' counts every Implemented rule whose internal " +
                "diagnostic id appears either in a named coverage-manifest fixture (see " +
                "'Proven by a coverage fixture' rows) or in the pre-existing 267+85-test " +
                "regression suite ('RegressionSuite (not individually fixture-proven)' rows). " +
                "It is NOT a claim that every rule has a dedicated, individually-named test - " +
                "see 'fixtureVerifiedPercentageOfImplemented' for the stricter, fixture-only figure.",
            fixtureVerification = new
            {
                totalRuleCount = cap.TotalRuleCount,
                implementedRuleCount = cap.ImplementedCount,
                partiallyImplementedRuleCount = cap.PartiallyImplementedCount,
                missingCheckerRuleCount = cap.MissingCheckerCount,
                coveredExactRuleCount = dedicatedPositiveCount,
                implementedRulesWithDedicatedPositiveFixture = dedicatedPositiveCount,
                implementedRulesWithDedicatedNoDiagnosticFixture = dedicatedNoDiagnosticCount,
                partialRulesWithDedicatedFixtureCount = partialWithDedicatedFixtureCount,
                rulesStillLackingDedicatedFixture = dedicatedFixtureGapCount,
                dedicatedPositiveFixturePercentage = Math.Round(fixtureCoveredPercentage, 1),
                dedicatedNoDiagnosticFixturePercentage = Math.Round(noDiagnosticCoveredPercentage, 1),
                partialRulesWithDedicatedFixturePercentage = Math.Round(partialProofPercentage, 1),
                implementedRuleIdsWithDedicatedTrigger = rows
                    .Where(r => r.DedicatedPositiveFixture.Length > 0)
                    .Select(r => r.RuleId).ToList(),
                implementedRuleIdsWithDedicatedNoDiagnostic = rows
                    .Where(r => r.DedicatedNoDiagnosticFixture.Length > 0)
                    .Select(r => r.RuleId).ToList(),
                rulesWithNoFixtureEvidence,
                note =
                    "Dedicated fixture evidence is deliberately curated and non-exhaustive - " +
                    "see HdlRuleCoverageCatalog.PositiveTriggerFixtureProof/" +
                    "NoDiagnosticFixtureProof. PartiallyImplemented rules have no " +
                    "individually-mapped internal diagnostic id to hang a dedicated fixture off " +
                    "of by definition, so partialRulesWithDedicatedFixtureCount is expected to " +
                    "be small or zero - this reports that honestly rather than inventing " +
                    "per-rule fixtures this version."
            },
            implementationProof = new
            {
                proven          = proofCounts[HdlRuleProofStatus.Proven],
                mapped          = proofCounts[HdlRuleProofStatus.Mapped],
                partial         = proofCounts[HdlRuleProofStatus.Partial],
                unsupported     = proofCounts[HdlRuleProofStatus.Unsupported],
                excluded        = proofCounts[HdlRuleProofStatus.Excluded],
                provenPercentageOfImplemented = Math.Round(provenPercentage, 1),
                mappedOnlyDebt  = proofCounts[HdlRuleProofStatus.Mapped],
                bothExposureAndControlProven = 0,
                evidenceKinds = new
                {
                    dedicatedFixtureSet                    = kindCounts[HdlRuleProofKind.DedicatedFixtureSet],
                    dedicatedProjectFixtureSet             = kindCounts[HdlRuleProofKind.DedicatedProjectFixtureSet],
                    grammarManifestCase                    = kindCounts[HdlRuleProofKind.GrammarManifestCase],
                    auditFixturePresent                    = kindCounts[HdlRuleProofKind.AuditFixturePresent],
                    none                                   = kindCounts[HdlRuleProofKind.None],
                },
                realWorldCorpusExposure = new
                {
                    externalVerilog       = exposureCounts[HdlRuleCorpusExposure.ExternalVerilog],
                    externalSystemVerilog = exposureCounts[HdlRuleCorpusExposure.ExternalSystemVerilog],
                    externalBoth          = exposureCounts[HdlRuleCorpusExposure.ExternalBoth],
                    none                  = exposureCounts[HdlRuleCorpusExposure.None],
                },
                narrowedRuleCount = HdlRuleDispositionCatalog.NarrowedRules.Count,
                note =
                    "Proven means a four-category fixture set is EXECUTED through HdlAnalysisService.Check " +
                    "by RuleFixtureTraceabilityTests, asserting this exact rule id, its exact severity, an exact " +
                    "occurrence count and the source line the fixture marks. Mapped means an implementation exists " +
                    "- a dedicated internal diagnostic id or a direct emitter - with nothing asserting that it " +
                    "produces this rule id; those rules are enumerated in HdlRuleProofDebtBaseline, which may only " +
                    "shrink. Unsupported means the engine positively knows the condition is not judged, with a " +
                    "written statement and a preserved reproduction. Corpus exposure is NOT proof: the known-clean " +
                    "corpus is gated to produce zero errors, so silence there is evidence against false positives " +
                    "and evidence of nothing else, and whether the corpus contains the construct a rule guards is " +
                    "not measured. Fixture files that merely EXIST (Tests/Fixtures/Diagnostics) are reported under " +
                    "evidenceKinds.auditFixturePresent and never counted as proof.",
            },
            rules = rows.Select(r => new
            {
                ruleId = r.RuleId,
                title = r.Title,
                standard = r.Standard,
                severity = r.Severity,
                implementationStatus = r.ImplementationStatus,
                internalDiagnosticIds = r.InternalDiagnosticIds,
                checkerOrService = r.CheckerOrService,
                testCoverageStatus = r.TestCoverageStatus,
                testIdOrFixturePath = r.TestIdOrFixturePath,
                notes = r.Notes,
                dedicatedPositiveFixture = r.DedicatedPositiveFixture,
                dedicatedNoDiagnosticFixture = r.DedicatedNoDiagnosticFixture,
                partialExplanation = r.PartialExplanation,
                proof = proofByRule[r.RuleId].Proof.ToString(),
                proofKind = proofByRule[r.RuleId].Kind.ToString(),
                positiveTriggerProof = proofByRule[r.RuleId].PositiveTriggerProof,
                negativeControlProof = proofByRule[r.RuleId].NegativeControlProof,
                regressionTests = proofByRule[r.RuleId].RegressionTests,
                corpusExposure = proofByRule[r.RuleId].CorpusExposure.ToString(),
                partialityKind = proofByRule[r.RuleId].PartialityKind.ToString(),
                unsupportedBehavior = proofByRule[r.RuleId].UnsupportedBehavior,
                narrowedScopeNote = proofByRule[r.RuleId].NarrowedScopeNote,
            }),
        }, JsonOpts) + "\n";

        var sb = new StringBuilder();
        sb.AppendLine("# Rule Implementation Coverage (v1.0.74)");
        sb.AppendLine();
        sb.AppendLine(
            "Generated from `HdlRuleRegistry` + `HdlDiagnosticRuleMapper` (the same " +
            "classification the app itself uses - see `HdlRuleClassifier`) by " +
            "`HdlCoverageReportWriter.BuildRuleImplementationCoverage`. Do not hand-edit.");
        sb.AppendLine();
        sb.AppendLine("Implementation status meanings (from `HdlRuleImplementationStatus`):");
        sb.AppendLine("- **Implemented** - a pipeline stage produces this exact rule ID via `HdlDiagnosticRuleMapper`.");
        sb.AppendLine("- **PartiallyImplemented** - a live pipeline stage exists for this rule's checkType, but this exact rule ID is not individually enforced.");
        sb.AppendLine("- **MetadataOnly** - loaded and enabled, but nothing in the current build enforces it.");
        sb.AppendLine("- **MissingChecker** - the JSON names a checker that does not exist in this build.");
        sb.AppendLine("- **Disabled** - `enabled: false` in the JSON; never executed.");
        sb.AppendLine("- **Excluded** - the rule belongs to a domain outside syntax checking " +
                      "(style/connectivity lint, runtime simulation behavior, or the build flow) " +
                      "and is deliberately never emitted as a syntax diagnostic. Every excluded " +
                      "rule records its owning domain and reason in `HdlRuleDispositionCatalog`; " +
                      "see the \"Rules excluded from syntax checking\" section below.");
        sb.AppendLine();

        sb.AppendLine("## Totals");
        sb.AppendLine();
        sb.AppendLine("- Total rules: **" + cap.TotalRuleCount + "** (" + cap.VerilogRuleCount +
                      " Verilog, " + cap.SystemVerilogRuleCount + " SystemVerilog)");
        sb.AppendLine("- Implemented: **" + cap.ImplementedCount + "**");
        sb.AppendLine("- Partially implemented: **" + cap.PartiallyImplementedCount + "**");
        sb.AppendLine("- Excluded from syntax checking: **" + cap.ExcludedCount + "**");
        sb.AppendLine("- Pending checker support: **" + cap.MissingCheckerCount + "**");
        sb.AppendLine("- Documentation-only (metadata-only): **" + cap.MetadataOnlyCount + "**");
        sb.AppendLine("- Disabled: **" + cap.DisabledCount + "**");
        sb.AppendLine("- Implemented percentage: **" + implementedPercentage.ToString("0.0") + "%**");
        sb.AppendLine("- Tested-implemented percentage (regression suite or coverage fixture): **" +
                      testedImplementedPercentage.ToString("0.0") + "%**");
        sb.AppendLine("- Of which individually fixture-verified: **" +
                      fixtureVerifiedPercentage.ToString("0.0") + "%**");
        if (cap.DuplicateRuleIds.Count > 0)
            sb.AppendLine("- Duplicate rule IDs detected: **" + cap.DuplicateRuleIds.Count + "** (" +
                          string.Join(", ", cap.DuplicateRuleIds) + ")");
        sb.AppendLine();

        sb.AppendLine("## Dedicated rule fixture coverage");
        sb.AppendLine();
        sb.AppendLine(
            "Distinct from - and stricter than - \"Tested-implemented percentage\" above: this " +
            "section counts only rules with a NAMED, DEDICATED fixture specifically about that " +
            "exact rule (either triggering it on bad input, or proving valid input does not " +
            "trigger it), not the broader regression-suite assurance every Implemented rule " +
            "already has. See `HdlRuleCoverageCatalog.PositiveTriggerFixtureProof`/" +
            "`NoDiagnosticFixtureProof` for the exact, curated evidence table this section is " +
            "computed from.");
        sb.AppendLine();
        sb.AppendLine("- Catalog rules: **" + cap.TotalRuleCount + "**");
        sb.AppendLine("- Implemented rules: **" + cap.ImplementedCount + " / " + cap.TotalRuleCount +
                      "** (" + implementedPercentage.ToString("0.0") + "%)");
        sb.AppendLine("- Partially implemented rules: **" + cap.PartiallyImplementedCount + " / " +
                      cap.TotalRuleCount + "** (" +
                      (cap.TotalRuleCount == 0 ? 0 : 100.0 * cap.PartiallyImplementedCount / cap.TotalRuleCount)
                          .ToString("0.0") + "%)");
        sb.AppendLine("- Missing checker rules: **" + cap.MissingCheckerCount + " / " +
                      cap.TotalRuleCount + "** (" +
                      (cap.TotalRuleCount == 0 ? 0 : 100.0 * cap.MissingCheckerCount / cap.TotalRuleCount)
                          .ToString("0.0") + "%)");
        sb.AppendLine("- Implemented rules with dedicated positive trigger fixtures: **" +
                      dedicatedPositiveCount + " / " + totalImplemented + "** (" +
                      fixtureCoveredPercentage.ToString("0.0") + "%)");
        sb.AppendLine("- Implemented rules with dedicated valid no-diagnostic fixtures: **" +
                      dedicatedNoDiagnosticCount + " / " + totalImplemented + "** (" +
                      noDiagnosticCoveredPercentage.ToString("0.0") + "%)");
        sb.AppendLine("- Partially implemented rules with dedicated fallback or unsupported fixtures: **" +
                      partialWithDedicatedFixtureCount +
                      " / " + cap.PartiallyImplementedCount + "** (" +
                      partialProofPercentage.ToString("0.0") + "%)");
        sb.AppendLine("- Rules with no dedicated fixture evidence: **" + dedicatedFixtureGapCount +
                      " / " + cap.TotalRuleCount + "**");
        sb.AppendLine();
        sb.AppendLine(
            "Partially implemented rules have, by definition, no individually-mapped internal " +
            "diagnostic id to hang a dedicated fixture off of - a near-zero count in that row is " +
            "the expected, honest result this version, not a gap left unaddressed. See the " +
            "\"Partially implemented rules\" table below for why each one is partial and what " +
            "full implementation would require.");
        sb.AppendLine();

        sb.AppendLine("## Implementation proof");
        sb.AppendLine();
        sb.AppendLine(
            "The sections above answer \"does an implementation exist\". This one answers \"is " +
            "that implementation proven\", which until v0.3.177 nothing asked. A rule was reported " +
            "Implemented because its id appeared as a string in `HdlDiagnosticRuleMapper`'s " +
            "table - which is how `SV1800_0225` spent 46 releases classified Implemented while its " +
            "only emitter could not run.");
        sb.AppendLine();
        sb.AppendLine("- **Proven** - a fixture set is executed against the rule and asserts it: " +
                      "**" + proofCounts[HdlRuleProofStatus.Proven] + " / " + totalImplemented +
                      "** implemented rules (" + provenPercentage.ToString("0.0") + "%)");
        sb.AppendLine("- **Mapped only** - a real emitter exists, nothing asserts it produces this " +
                      "rule id: **" + proofCounts[HdlRuleProofStatus.Mapped] + "**");
        sb.AppendLine("- **Partial** - a live stage exists but no emitter individually targets the " +
                      "rule: **" + proofCounts[HdlRuleProofStatus.Partial] + "**");
        sb.AppendLine("- **Unsupported** - the condition is knowingly not judged, with a written " +
                      "reason: **" + proofCounts[HdlRuleProofStatus.Unsupported] + "**");
        sb.AppendLine("- **Excluded** - outside syntax checking entirely: **" +
                      proofCounts[HdlRuleProofStatus.Excluded] + "**");
        sb.AppendLine();
        sb.AppendLine("Proof debt - implemented rules with no executed proof - stands at " +
                      $"**{proofCounts[HdlRuleProofStatus.Mapped]}**, enumerated rule by rule in " +
                      "`HdlRuleProofDebtBaseline`. That list is not a suppression or waiver list: " +
                      "every rule in it is fully live in the product, and what is missing is evidence, " +
                      "not enforcement. `RuleProofGateTests` fails if a newly implemented rule is not " +
                      "in it (so new work must arrive with its proof), if an entry is stale (so proving " +
                      "a rule forces its removal), and if the count rises.");
        sb.AppendLine();
        sb.AppendLine("### Evidence kinds");
        sb.AppendLine();
        sb.AppendLine("Not all evidence is proof, and the difference is reported rather than blurred:");
        sb.AppendLine();
        sb.AppendLine("- Dedicated four-category fixture set, executed through single-file analysis and " +
                      "asserting the public rule id: **" +
                      kindCounts[HdlRuleProofKind.DedicatedFixtureSet] + "** (yields Proven)");
        sb.AppendLine("- Dedicated project fixture set, executed through project analysis and asserting " +
                      "the public rule id: **" +
                      kindCounts[HdlRuleProofKind.DedicatedProjectFixtureSet] + "** (yields Proven)");
        sb.AppendLine("- Grammar-manifest case, executed but asserting the INTERNAL diagnostic id: **" +
                      kindCounts[HdlRuleProofKind.GrammarManifestCase] + "**");
        sb.AppendLine("- RuleAudit fixture files that exist, with only their existence asserted: **" +
                      kindCounts[HdlRuleProofKind.AuditFixturePresent] + "**");
        sb.AppendLine("- No dedicated evidence of any kind: **" +
                      kindCounts[HdlRuleProofKind.None] + "**");
        sb.AppendLine();
        sb.AppendLine(
            "The third row is deliberately not counted. `RuleAuditMatrixTests` asserts that files " +
            "exist in a directory, which proves nothing about what the engine does with them; " +
            "crediting it would raise the headline figure without testing anything.");
        sb.AppendLine();
        sb.AppendLine("### Real-world corpus exposure");
        sb.AppendLine();
        sb.AppendLine(
            "Tracked separately because it is **not proof**. The known-clean corpus is gated to " +
            "produce zero errors, so almost nothing fires on it by construction - and whether the " +
            "corpus even contains the construct a given rule guards is not measured. Silence here is " +
            "evidence against false positives and evidence of nothing else.");
        sb.AppendLine();
        sb.AppendLine("- Observed firing on vendored third-party Verilog: **" +
                      exposureCounts[HdlRuleCorpusExposure.ExternalVerilog] + "**");
        sb.AppendLine("- Observed firing on vendored third-party SystemVerilog: **" +
                      exposureCounts[HdlRuleCorpusExposure.ExternalSystemVerilog] + "**");
        sb.AppendLine("- Observed on both: **" + exposureCounts[HdlRuleCorpusExposure.ExternalBoth] + "**");
        sb.AppendLine("- Silent across the approved corpus: **" +
                      exposureCounts[HdlRuleCorpusExposure.None] + "**");
        sb.AppendLine();

        AppendNarrowedRuleSection(sb);
        AppendUnsupportedRuleSection(sb);
        AppendRuleFixtureMatrixSection(sb, cap);

        // Excluded rules are listed with explicit domain/reason text for each
        // (see HdlRuleDispositionCatalog).
        AppendExcludedRuleSection(sb, rows);

        sb.AppendLine("## Implemented rules");
        sb.AppendLine();
        AppendRuleTable(sb, rows.Where(r => r.ImplementationStatus == "Implemented"));

        sb.AppendLine("## Partially implemented rules");
        sb.AppendLine();
        sb.AppendLine(
            "Each row explains why the rule is only partially implemented, which broad fallback " +
            "(if any) currently covers a real violation, and what full implementation would " +
            "require - see build requirement 5.");
        sb.AppendLine();
        AppendPartialRuleTable(sb, rows.Where(r => r.ImplementationStatus == "PartiallyImplemented"));

        sb.AppendLine("## Pending checker / metadata-only / disabled rules");
        sb.AppendLine();
        sb.AppendLine(
            "These rules are cataloged in the JSON rule files but are not currently enforced by " +
            "any checker in this build - listed for transparency, not as a to-do list promise.");
        sb.AppendLine();
        AppendRuleTable(sb, rows.Where(r =>
            r.ImplementationStatus is "MissingChecker" or "MetadataOnly" or "Disabled"));

        return (sb.ToString(), json);
    }

    /// <summary>
    /// Four-category fixture matrix: one row per rule with a complete valid/invalid/boundary/
    /// recovery set. Placed in the Markdown only - the JSON report carries no matching field.
    /// </summary>
    private static void AppendRuleFixtureMatrixSection(StringBuilder sb, HdlCapabilityReport cap)
    {
        var entries = HdlRuleFixtureCatalog.Entries;
        double pct = cap.ImplementedCount == 0
            ? 0
            : 100.0 * entries.Count / cap.ImplementedCount;

        sb.AppendLine("## Four-category rule fixture matrix");
        sb.AppendLine();
        sb.AppendLine(
            "Rules with a COMPLETE fixture set - a valid positive case, an invalid negative " +
            "case, a boundary case, and a recovery case - each executed through the production " +
            "entry point `HdlAnalysisService.Check` by `RuleFixtureTraceabilityTests`. The " +
            "negative and recovery rows assert the exact rule id and severity and that the " +
            "generic \"unexpected construct\" fallback is NOT also produced; the recovery row " +
            "additionally asserts that a declaration written after the malformed region is " +
            "still parsed and registered in a real symbol scope.");
        sb.AppendLine();
        sb.AppendLine("- Implemented rules with a complete four-category fixture set: " +
                      $"**{entries.Count} / {cap.ImplementedCount}** ({pct:0.0}%)");
        sb.AppendLine("- Implemented rules without one: " +
                      $"**{cap.ImplementedCount - entries.Count} / {cap.ImplementedCount}**");
        sb.AppendLine();
        sb.AppendLine(
            "This is the honest live figure, not a target. Rules implemented before v0.3.131 " +
            "keep the evidence they already had (the regression suite, plus the curated proof " +
            "table in `HdlRuleCoverageCatalog`); the four-category matrix covers the rules " +
            "v0.3.131 moved to a final state.");
        sb.AppendLine();

        sb.AppendLine(
            "| Rule ID | Language | Positive | Negative | Boundary | Recovery | " +
            "Expected severity | Later-code survivor |");
        sb.AppendLine("|---|---|---|---|---|---|---|---|");
        foreach (var e in entries.OrderBy(e => e.RuleId, StringComparer.Ordinal))
        {
            sb.AppendLine(
                $"| {e.RuleId} | {(e.Language == RtlLanguage.SystemVerilog ? "SystemVerilog" : "Verilog")} " +
                $"| `{e.PositiveFixture}` | `{e.NegativeFixture}` | `{e.BoundaryFixture}` " +
                $"| `{e.RecoveryFixture}` | {e.ExpectedSeverity} " +
                $"| {(e.RecoverySurvivorSymbol.Length > 0 ? "`" + e.RecoverySurvivorSymbol + "`" : "- (semantic rule; parsing is never interrupted)")} |");
        }
        sb.AppendLine();
    }

    /// <summary>
    /// The "Rules with a deliberately narrowed scope" subsection, rendered from
    /// <see cref="HdlRuleDispositionCatalog.NarrowedRules"/>.
    /// </summary>
    private static void AppendNarrowedRuleSection(StringBuilder sb)
    {
        var narrowed = HdlRuleDispositionCatalog.NarrowedRules
            .OrderBy(d => d.RuleId, StringComparer.Ordinal)
            .ToList();
        if (narrowed.Count == 0)
            return;

        sb.AppendLine("### Rules with a deliberately narrowed scope");
        sb.AppendLine();
        sb.AppendLine(
            "Each of these is implemented, proven and gated exactly like any other proven rule. " +
            "What is recorded here is the BOUNDARY of the claim: the part of the standard's " +
            "sentence RTLStation covers, the part it knowingly does not, and the engine " +
            "limitation behind the difference.");
        sb.AppendLine();
        sb.AppendLine("| Rule ID | Supported | Not supported | Why |");
        sb.AppendLine("|---|---|---|---|");
        foreach (var d in narrowed)
        {
            sb.AppendLine(
                $"| {d.RuleId} | {d.SupportedSubset} | {d.ExcludedBehavior} | {d.Reason} |");
        }
        sb.AppendLine();
    }

    /// <summary>
    /// The "Rules recorded Unsupported" subsection, rendered from
    /// <see cref="HdlRuleDispositionCatalog.UnsupportedRules"/>. Deliberately ordered by rule
    /// id, not by the order the catalog happens to be declared in, so the rendering does not
    /// change when rows are added in the middle.
    /// </summary>
    private static void AppendUnsupportedRuleSection(StringBuilder sb)
    {
        var unsupported = HdlRuleDispositionCatalog.UnsupportedRules
            .OrderBy(d => d.RuleId, StringComparer.Ordinal)
            .ToList();
        if (unsupported.Count == 0)
            return;

        sb.AppendLine("### Rules recorded Unsupported");
        sb.AppendLine();
        sb.AppendLine(
            "Each of these is a syntax rule whose condition the engine positively does not " +
            "judge. The entry states exactly what is not detected and names a preserved " +
            "reproduction, so the limitation can be re-run rather than taken on trust.");
        sb.AppendLine();
        sb.AppendLine("| Rule ID | Parser entry point | Emitter | What is not supported | Reproduction |");
        sb.AppendLine("|---|---|---|---|---|");
        foreach (var d in unsupported)
        {
            sb.AppendLine(
                $"| {d.RuleId} | `{d.ParserEntryPoint}` | " +
                $"{string.Join(", ", d.ProductionEmitters)} | {d.UnsupportedBehavior} | " +
                $"{d.ReproductionReference} |");
        }
        sb.AppendLine();
    }

    private static void AppendExcludedRuleSection(StringBuilder sb, List<HdlRuleCoverageRow> rows)
    {
        // The canonical exclusion model is HdlRuleDispositionCatalog.ExcludedRules, which
        // records an explicit owning domain and reason for each rule.
        var excluded = HdlRuleDispositionCatalog.ExcludedRules
            .OrderBy(d => d.RuleId, StringComparer.Ordinal)
            .ToList();
        if (excluded.Count == 0)
            return;

        var titleById = rows.ToDictionary(r => r.RuleId, r => r.Title, StringComparer.Ordinal);

        sb.AppendLine("## Rules excluded from syntax checking");
        sb.AppendLine();
        sb.AppendLine(
            "These rules are cataloged by IEEE but belong to a domain RTLStation's syntax checker " +
            "does not own. Each records its owning domain and the reason it does not belong here. " +
            "An excluded rule emits NO syntax diagnostic - enforced by " +
            "`HdlRuleClosureGateTests.T06`, which fails if any excluded rule acquires an emitter.");
        sb.AppendLine();
        sb.AppendLine("| Rule ID | Title | Owning domain | Syntax still parsed | Handled by | Reason |");
        sb.AppendLine("|---|---|---|---|---|---|");
        foreach (var d in excluded)
        {
            sb.AppendLine(
                $"| {d.RuleId} | " +
                $"{titleById.GetValueOrDefault(d.RuleId, "")} | " +
                $"{d.ExclusionDomain} | " +
                $"{(d.SyntaxStillParsed ? "Yes" : "No")} | " +
                $"{(d.HandledBy.Length == 0 ? "- (no subsystem; not planned)" : d.HandledBy)} | " +
                $"{d.ExclusionReason} |");
        }
        sb.AppendLine();
    }

    /// <summary>Plain (non-rules-section) rule table - no Notes column clipping.</summary>
    private static void AppendRuleTable(StringBuilder sb, IEnumerable<HdlRuleCoverageRow> rows)
    {
        sb.AppendLine("| Rule ID | Title | Standard | Severity | Internal ID(s) | Test coverage | Test/Fixture | No-diagnostic fixture | Notes |");
        sb.AppendLine("|---|---|---|---|---|---|---|---|---|");
        foreach (var row in rows)
        {
            string ids = string.Join(", ", row.InternalDiagnosticIds);
            string notes = row.Notes.Replace("|", "\\|");
            string title = row.Title.Replace("|", "\\|");
            string noDiagCol = row.DedicatedNoDiagnosticFixture.Length > 0
                ? row.DedicatedNoDiagnosticFixture
                : "-";
            sb.AppendLine(
                $"| {row.RuleId} | {title} | {row.Standard} | {row.Severity} | {ids} | " +
                $"{row.TestCoverageStatus} | {row.TestIdOrFixturePath} | {noDiagCol} | {notes} |");
        }
        sb.AppendLine();
    }

    /// <summary>
    /// Partially-implemented rules get a dedicated table that explains - per rule, not as one
    /// generic blanket statement - WHY the rule is partial and what full implementation would
    /// require.
    /// </summary>
    private static void AppendPartialRuleTable(StringBuilder sb, IEnumerable<HdlRuleCoverageRow> rows)
    {
        sb.AppendLine("| Rule ID | Title | Standard | Severity | Why partial / what full implementation would require | Dedicated fixture evidence |");
        sb.AppendLine("|---|---|---|---|---|---|");
        foreach (var row in rows)
        {
            string title = row.Title.Replace("|", "\\|");
            string why = row.PartialExplanation.Replace("|", "\\|");
            string evidence = row.DedicatedPositiveFixture.Length > 0 ||
                               row.DedicatedNoDiagnosticFixture.Length > 0
                ? string.Join("; ",
                    new[] {
                        row.DedicatedPositiveFixture.Length > 0
                            ? "trigger: " + row.DedicatedPositiveFixture : null,
                        row.DedicatedNoDiagnosticFixture.Length > 0
                            ? "no-diagnostic: " + row.DedicatedNoDiagnosticFixture : null,
                    }.Where(s => s != null))
                : "None";
            sb.AppendLine(
                $"| {row.RuleId} | {title} | {row.Standard} | {row.Severity} | {why} | {evidence} |");
        }
        sb.AppendLine();
    }

    /// <summary>
    /// A diagnostics reference doc sourced DIRECTLY from
    /// <see cref="HdlRuleRegistry"/> + <see cref="HdlProjectDiagnosticCatalog"/>'s own
    /// in-memory data (the exact instances the running app itself loads). Initializes
    /// <see cref="HdlRuleRegistry"/> first if that has not happened yet.
    /// </summary>
    public static string BuildDiagnosticsReferenceDoc()
    {
        if (!HdlRuleRegistry.IsInitialized)
            HdlRuleRegistry.Initialize();

        var cap = HdlRuleRegistry.CapabilityReport;
        var verilogRules = HdlRuleRegistry
            .GetRulesForLanguage("verilog")
            .OrderBy(r => r.SafeId, StringComparer.Ordinal)
            .ToList();
        var systemVerilogRules = HdlRuleRegistry
            .GetRulesForLanguage("systemverilog")
            .OrderBy(r => r.SafeId, StringComparer.Ordinal)
            .ToList();
        var projectEntries = HdlProjectDiagnosticCatalog.Entries;

        var sb = new StringBuilder();
        sb.AppendLine("# RTLStation Diagnostics Reference");
        sb.AppendLine();
        sb.AppendLine("**Version:** 1.0.74");
        sb.AppendLine($"**Total catalog rules:** {cap.TotalRuleCount} " +
                      $"({cap.VerilogRuleCount} Verilog, {cap.SystemVerilogRuleCount} SystemVerilog)");
        sb.AppendLine();
        sb.AppendLine(
            $"For which of these {cap.TotalRuleCount} catalog rules are actually mapped to a " +
            "real, enforced diagnostic (vs. cataloged-only), see " +
            "`Docs/RuleImplementationCoverage.md` - this document is a static dump of the catalog's " +
            "own per-rule data (title/message/suggestion/severity/category) and does not change " +
            "when a mapping is added; only its version header moves.");
        sb.AppendLine();
        sb.AppendLine("Rules are sourced from two embedded JSON rule sets:");
        sb.AppendLine($"- Verilog: IEEE 1364-2005 ({cap.VerilogRuleCount} rules, V1364_0001–V1364_{cap.VerilogRuleCount:D4})");
        sb.AppendLine($"- SystemVerilog: IEEE 1800-2023 ({cap.SystemVerilogRuleCount} rules, SV1800_0001–SV1800_{cap.SystemVerilogRuleCount:D4})");
        sb.AppendLine();
        sb.AppendLine(
            "Project-level diagnostics (`PROJ****`) are produced separately, only when a " +
            "`.rtlstation` project is open - see `Docs/HdlEngineArchitecture.md` for " +
            "architecture and implementation-status detail.");
        sb.AppendLine();
        sb.AppendLine("---");
        sb.AppendLine();

        sb.AppendLine("## Verilog IEEE 1364-2005");
        sb.AppendLine();
        AppendDiagnosticsTable(sb, verilogRules.Select(r => (
            r.SafeId, r.SafeSeverity, r.SafeCategory, r.SafeTitle,
            r.SafeMessage, r.SafeSuggestion)));
        sb.AppendLine("---");
        sb.AppendLine();

        sb.AppendLine("## SystemVerilog IEEE 1800-2023");
        sb.AppendLine();
        AppendDiagnosticsTable(sb, systemVerilogRules.Select(r => (
            r.SafeId, r.SafeSeverity, r.SafeCategory, r.SafeTitle,
            r.SafeMessage, r.SafeSuggestion)));
        sb.AppendLine("---");
        sb.AppendLine();

        sb.AppendLine("## Project-level diagnostics (PROJ****)");
        sb.AppendLine();
        sb.AppendLine(
            "Produced by the project-wide services (`Services/RtlProject*.cs`) only when a " +
            "`.rtlstation` project is open. These are not sourced from the JSON rule catalog, so " +
            "`Category` is not populated in the underlying diagnostic objects. `Suggestion` " +
            "(v0.3.26) is looked up by `RtlProjectModuleIndexBuilder.MakeDiagnostic` from this same catalog.");
        sb.AppendLine();
        AppendDiagnosticsTable(sb, projectEntries.Select(e => (
            e.RuleId, e.Severity, "", e.Title, e.Message, e.Suggestion)));
        sb.AppendLine(
            "Note: `PROJ0015`–`PROJ0023` and `PROJ0025` are intentionally unused numbers " +
            "(reserved but never assigned - several originally-scoped checks in that range turned " +
            "out to reuse an existing per-file/JSON-backed rule instead of needing a new ID). " +
            "See `Docs/HdlEngineArchitecture.md` for detail.");

        return sb.ToString();
    }

    private static void AppendDiagnosticsTable(
        StringBuilder sb,
        IEnumerable<(string Id, string Severity, string Category, string Title,
                     string Message, string Suggestion)> rows)
    {
        sb.AppendLine("| Rule ID | Severity | Category | Title | Message | Suggestion |");
        sb.AppendLine("|---------|----------|----------|-------|---------|------------|");
        foreach (var (id, severity, category, title, message, suggestion) in rows)
        {
            string escapedTitle = title.Replace("|", "\\|");
            string escapedMessage = message.Replace("|", "\\|");
            string escapedSuggestion = suggestion.Replace("|", "\\|");
            sb.AppendLine($"| {id} | {severity} | {category} | {escapedTitle} | {escapedMessage} | {escapedSuggestion} |");
        }
        sb.AppendLine();
    }

    /// <summary>
    /// Known unsupported/partial syntax. The count of manifest-tracked
    /// unsupported/partial cases is computed from the manifest; the narrative explanation
    /// below it lives in an embedded .md resource.
    /// </summary>
    public static string BuildKnownUnsupportedSyntaxDoc(HdlGrammarCoverageManifest manifest)
    {
        int knownUnsupportedTotal = manifest.SafeCases.Count(c =>
            c.SafeCategory == "KnownUnsupported" ||
            c.SafeStatus is "unsupported" or "partial");

        string headerSection =
            "# Known Unsupported / Partial Syntax (v1.0.74)\n\n" +
            $"**Manifest-tracked unsupported/partial construct count:** {knownUnsupportedTotal} " +
            "(see Tests/Fixtures/HdlGrammarCoverageManifest.json - cases with category " +
            "\"KnownUnsupported\" or an expectedStatus of \"unsupported\"/\"partial\"; the narrative below " +
            "covers additional constructs not yet given their own manifest entry).\n";

        string narrative = ReadEmbeddedResourceText(
            "TalnoLor.HdlEngine.Coverage.KnownUnsupportedSyntaxBody.md");

        return headerSection + narrative;
    }

    /// <summary>
    /// A diagnostic-ID integrity report. Fails (Status: "Error") if a
    /// diagnostic ID is neither a known rule nor an approved fallback, a rule ID is duplicated,
    /// or a diagnostic's Verilog/SystemVerilog rule mirror is missing.
    /// </summary>
    public static string BuildDiagnosticIntegrityReport()
    {
        if (!HdlRuleRegistry.IsInitialized)
            HdlRuleRegistry.Initialize();

        var classifications = HdlDiagnosticRegistry.ClassifyAll();
        var knownRules = classifications.Where(c => !c.IsFallback).ToList();
        var approvedFallbacks = classifications.Where(c => c.IsFallback && c.FallbackReason != null).ToList();
        var unapproved = classifications.Where(c => !c.IsApproved)
            .OrderBy(c => c.InternalId, StringComparer.Ordinal)
            .ToList();

        var duplicates = HdlRuleRegistry.DuplicateRuleIds
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToList();
        var mirrorMissing = classifications
            .Where(c => (c.HasVerilogRule && !c.VerilogRuleExists) ||
                        (c.HasSystemVerilogRule && !c.SystemVerilogRuleExists))
            .Select(c => c.InternalId)
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToList();

        // The known failure stages are the names of the HdlDiagnosticSourceStage enum itself.
        var allStageNames = Enum
            .GetNames<HdlDiagnosticSourceStage>()
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();

        string overallStatus =
            unapproved.Count > 0 || duplicates.Count > 0 || mirrorMissing.Count > 0
            ? "Error"
            : "Valid";

        var report = new
        {
            buildVersion = "1.0.74",
            status = overallStatus,
            catalogCounts = new
            {
                verilogRuleDiagnostics = HdlRuleRegistry.GetRulesForLanguage("verilog").Count,
                systemVerilogRuleDiagnostics = HdlRuleRegistry.GetRulesForLanguage("systemverilog").Count,
                projectDiagnostics = HdlProjectDiagnosticCatalog.Entries.Count,
                vhdlDiagnostics = HdlVhdlDiagnosticCatalog.Entries.Count,
                internalFailures = HdlInternalFailureCatalog.Entries.Count,
            },
            validation = new
            {
                totalChecked = classifications.Count,
                knownRules = knownRules.Count,
                approvedFallbacks = approvedFallbacks.Count,
                unapprovedFallbacks = unapproved.Count,
                unapprovedFallbackIds = unapproved.Select(c => c.InternalId).ToList(),
                approvedFallbackList = approvedFallbacks
                    .OrderBy(c => c.InternalId, StringComparer.Ordinal)
                    .Select(c => new
                    {
                        internalId = c.InternalId,
                        reason = c.FallbackReason,
                    }),
            },
            duplicateRuleIds = duplicates,
            ruleMirrorMismatchIds = mirrorMissing,
            failureStages = new
            {
                knownFailureStages = allStageNames,
            },
            vhdl = new
            {
                analysisLevel = HdlAnalysisLevel.LimitedStructural.ToString(),
                diagnosticCount = HdlVhdlDiagnosticCatalog.Entries.Count,
                notes = "VHDL uses a limited structural check (string/bracket/keyword balance); " +
                        "every VHDL diagnostic carries a VHDL#### rule id. No full VHDL parser or " +
                        "semantic analyzer exists.",
            },
            internalFailureCatalog = new
            {
                knownFallbackIds = HdlInternalFailureCatalog.Entries
                    .Select(e => e.RuleId)
                    .OrderBy(id => id, StringComparer.Ordinal)
                    .ToList(),
            },
        };

        return JsonSerializer.Serialize(report, JsonOpts) + "\n";
    }

    /// <summary>
    /// A machine-readable, versioned grammar-feature catalog derived DIRECTLY from
    /// <see cref="HdlSyntaxFeatureCatalog"/>'s own executable data - never a second
    /// hand-maintained grammar.
    /// </summary>
    public static (string Markdown, string Json) BuildGrammarFeatureCatalog()
    {
        var features = HdlSyntaxFeatureCatalog.Features
            .OrderBy(f => f.FeatureId, StringComparer.Ordinal)
            .ToList();

        string json = JsonSerializer.Serialize(new
        {
            buildVersion = "1.0.74",
            source_of_truth = "HdlSyntaxFeatureCatalog (executable C# catalog)",
            totals = new
            {
                featureCount = features.Count,
                verilogFeatures = features.Count(f => f.Dialect == HdlFeatureDialect.Verilog),
                systemVerilogFeatures = features.Count(f => f.Dialect == HdlFeatureDialect.SystemVerilog),
                syntaxSupported = features.Count(f => f.Support.SyntaxOverall == HdlFeatureSupport.Supported),
                syntaxPartial = features.Count(f => f.Support.SyntaxOverall == HdlFeatureSupport.Partial),
                syntaxUnsupported = features.Count(f => f.Support.SyntaxOverall == HdlFeatureSupport.Unsupported),
                astRepresented = features.Count(f => f.Support.AstRepresented is HdlFeatureSupport.Supported or HdlFeatureSupport.Partial),
                semanticAndStaticSupported = features.Count(f => f.Support.StaticallyValidated is HdlFeatureSupport.Supported or HdlFeatureSupport.Partial),
                simulated = features.Count(f => f.Support.Simulated == HdlFeatureSupport.Supported),
                completeFixtureSets = features.Count(f => f.HasCompleteFixtureSet),
                knownLimitationRows = features.Count(f => f.KnownLimitations != "None."),
            },
            features = features.Select(f => new
            {
                featureId = f.FeatureId,
                displayName = f.DisplayName,
                standard = f.Standard,
                lrmSection = f.LrmSection,
                dialect = f.Dialect.ToString(),
                parserEntryPoint = f.ParserEntryPoint,
                astNodeTypes = f.AstNodeTypes.Select(t => t.Name).ToArray(),
                support = new
                {
                    lexed = FormatSupport(f.Support.Lexed),
                    parsed = FormatSupport(f.Support.Parsed),
                    astRepresented = FormatSupport(f.Support.AstRepresented),
                    nameResolved = FormatSupport(f.Support.NameResolved),
                    typeChecked = FormatSupport(f.Support.TypeChecked),
                    elaborated = FormatSupport(f.Support.Elaborated),
                    staticallyValidated = FormatSupport(f.Support.StaticallyValidated),
                    simulated = FormatSupport(f.Support.Simulated),
                    syntaxOverall = FormatSupport(f.Support.SyntaxOverall),
                    semanticOverall = FormatSupport(f.Support.SemanticOverall),
                    staticOverall = FormatSupport(f.Support.StaticOverall),
                },
                fixtures = new
                {
                    positiveMinimal = f.PositiveMinimalFixture,
                    positiveRealistic = f.PositiveRealisticFixture,
                    negative = f.NegativeFixture,
                    recovery = f.RecoveryFixture,
                    hasCompleteFixtureSet = f.HasCompleteFixtureSet,
                },
                knownLimitations = f.KnownLimitations,
                diagnosticIds = f.DiagnosticIds,
                docCategory = f.DocCategory,
                notes = f.Notes,
            }),
        }, JsonOpts) + "\n";

        var md = new StringBuilder();
        md.Append("# Grammar Feature Catalog (v").Append("1.0.74").Append(")\n\n");
        md.Append("> **Generated file - do not edit by hand.** Source of truth: the executable ")
          .Append("`HdlSyntaxFeatureCatalog` (TalnoLor/HdlEngine/Grammar/Features). ")
          .Append("Regenerate with `DRAVILIA_REGENERATE_DOCS=1`.\n\n");
        md.Append("> **Simulation is out of scope.** RTLStation parses and statically validates ")
          .Append("HDL; it does not perform behavioral, gate-level, UDP, or timing simulation. The ")
          .Append("`Sim` column is therefore `Unsupported`/`NotApplicable` for every feature by design.\n\n");
        md.Append($"**Features:** {features.Count}  |  ")
          .Append($"Verilog: {features.Count(f => f.Dialect == HdlFeatureDialect.Verilog)}  |  ")
          .Append($"SystemVerilog: {features.Count(f => f.Dialect == HdlFeatureDialect.SystemVerilog)}  |  ")
          .Append($"Syntax supported: {features.Count(f => f.Support.SyntaxOverall == HdlFeatureSupport.Supported)}  |  ")
          .Append($"Syntax partial: {features.Count(f => f.Support.SyntaxOverall == HdlFeatureSupport.Partial)}  |  ")
          .Append($"Complete fixture set: {features.Count(f => f.HasCompleteFixtureSet)}\n\n");
        md.Append("| Feature ID | Name | Std | LRM | Parser Entry | AST Node | Lex | Parse | AST | Name | Type | Static | Elab | Sim | Fixtures | Diagnostics | Known Limitations |\n");
        md.Append("|---|---|---|---|---|---|---|---|---|---|---|---|---|---|---|---|---|\n");
        foreach (var f in features)
        {
            md.Append("| `").Append(f.FeatureId)
              .Append("` | ").Append(f.DisplayName)
              .Append(" | ").Append(f.Dialect == HdlFeatureDialect.Verilog ? "V1364" : "SV1800")
              .Append(" | ").Append(f.LrmSection ?? "-")
              .Append(" | `").Append(f.ParserEntryPoint)
              .Append("` | ").Append(f.AstNodeTypes.Count > 0
                    ? string.Join(", ", f.AstNodeTypes.Select(t => t.Name))
                    : "-")
              .Append(" | ").Append(FormatSupport(f.Support.Lexed))
              .Append(" | ").Append(FormatSupport(f.Support.Parsed))
              .Append(" | ").Append(FormatSupport(f.Support.AstRepresented))
              .Append(" | ").Append(FormatSupport(f.Support.NameResolved))
              .Append(" | ").Append(FormatSupport(f.Support.TypeChecked))
              .Append(" | ").Append(FormatSupport(f.Support.StaticallyValidated))
              .Append(" | ").Append(FormatSupport(f.Support.Elaborated))
              .Append(" | ").Append(FormatSupport(f.Support.Simulated))
              .Append(" | ").Append(f.HasCompleteFixtureSet ? "✓" : "-")
              .Append(" | ").Append(f.DiagnosticIds.Count > 0 ? string.Join(", ", f.DiagnosticIds) : "-")
              .Append(" | ").Append(f.KnownLimitations)
              .Append(" |\n");
        }

        return (md.ToString(), json);
    }

    internal static string FormatSupport(HdlFeatureSupport s) => s.ToString();

    private static string ReadEmbeddedResourceText(string resourceName)
    {
        var asm = Assembly.GetExecutingAssembly();
        using Stream? stream = asm.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException("Embedded resource not found: " + resourceName);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
