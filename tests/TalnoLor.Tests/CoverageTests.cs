/*
 * Tests the reports and release gates built from the engine's catalogs: rule implementation
 * coverage, the syntax capability document, the shipping gate and manifest, and grammar coverage.
 * Each is checked against counts taken straight from the underlying catalog. The file also covers
 * the fault boundary that turns an engine exception into an internal diagnostic, and the
 * compatibility corpus runner over fixtures written to a temporary folder. The rule registry and
 * the engine test hooks are static, so tests that change them restore them in finally blocks for
 * the tests that follow.
 */
using System.Text.Json;
using TalnoLor.HdlEngine;
using TalnoLor.HdlEngine.Coverage;
using TalnoLor.HdlEngine.Grammar.Features;
using TalnoLor.HdlEngine.RuleEngine;

namespace TalnoLor.Tests;

public class CoverageTests
{
    /// <summary>
    /// Builds a minimal ruleset JSON for one language in which every rule is a warning of type
    /// semantic-check. An empty id list gives a pack with no rules.
    /// </summary>
    private static string Pack(string id, string language, IEnumerable<string> ruleIds) =>
        JsonSerializer.Serialize(new
        {
            rulesetId = id,
            language,
            rules = ruleIds.Select(r => new { id = r, title = "Rule " + r, severity = "warning", checkType = "semantic-check" }),
        });

    [Fact]
    public void RuleCoverageReportListsEveryRegisteredRule()
    {
        const string verilog = """
            { "rulesetId": "v", "language": "verilog", "rules": [
              { "id": "V1364_0059", "title": "Incomplete case", "severity": "warning", "message": "case not full", "checkType": "semantic-check" },
              { "id": "V1364_0999", "title": "Style", "severity": "info", "checkType": "lint-style" } ] }
            """;
        const string systemVerilog = """
            { "rulesetId": "sv", "language": "systemverilog", "rules": [
              { "id": "SV1800_0118", "title": "Unexpected construct", "severity": "error", "checkType": "parser-check" } ] }
            """;
        // Resetting before initializing lets the inline packs replace whatever catalogs an earlier
        // test loaded.
        try
        {
            HdlRuleRegistry.ResetForTests();
            HdlRuleRegistry.InitializeForTests(verilog, systemVerilog);
            // Collects every rule from every loaded set, keyed by id. ToDictionary throws on a
            // duplicate id, so the packs must use distinct ids.
            var registered = HdlRuleRegistry.AllRuleSets.SelectMany(s => s.SafeRules).ToDictionary(r => r.SafeId);

            var (markdown, json) = HdlCoverageReportWriter.BuildRuleImplementationCoverage();

            using var doc = JsonDocument.Parse(json);
            var rows = doc.RootElement.GetProperty("rules").EnumerateArray().ToList();
            // The report must list exactly the registered rules. The ids are compared as sorted
            // lists, so row order does not matter.
            Assert.Equal(registered.Keys.Order(), rows.Select(r => r.GetProperty("ruleId").GetString()!).Order());
            foreach (var row in rows)
            {
                var rule = registered[row.GetProperty("ruleId").GetString()!];
                Assert.Equal(rule.ImplementationStatus.ToString(), row.GetProperty("implementationStatus").GetString());
                Assert.Contains(rule.SafeId, markdown);
            }
            // Two Verilog rules plus one SystemVerilog rule make three.
            Assert.Equal(3, doc.RootElement.GetProperty("totals").GetProperty("totalRuleCount").GetInt32());
            Assert.Equal(registered.Values.Count(r => r.ImplementationStatus == HdlRuleImplementationStatus.Implemented),
                doc.RootElement.GetProperty("totals").GetProperty("implementedCount").GetInt32());
        }
        finally
        {
            // Resetting again lets later tests load the embedded catalogs instead of these packs.
            HdlRuleRegistry.ResetForTests();
        }
    }

    [Fact]
    public void CapabilityDocumentMetricsMatchTheFeatureCatalog()
    {
        var features = HdlSyntaxFeatureCatalog.Features;

        var (markdown, json) = HdlCapabilityDocumentBuilder.Build();

        using var doc = JsonDocument.Parse(json);
        var metrics = doc.RootElement.GetProperty("metrics");
        var listed = doc.RootElement.GetProperty("features").EnumerateArray().ToList();
        // Every metric is recomputed here from the catalog, so the document cannot drift from it.
        Assert.Equal(features.Count, metrics.GetProperty("totalFeatures").GetInt32());
        Assert.Equal(features.Count(f => f.Dialect == HdlFeatureDialect.Verilog), metrics.GetProperty("verilogFeatures").GetInt32());
        Assert.Equal(features.Count(f => f.Dialect == HdlFeatureDialect.SystemVerilog), metrics.GetProperty("systemVerilogFeatures").GetInt32());
        Assert.Equal(features.Count(f => f.HasCompleteFixtureSet), metrics.GetProperty("featuresWithCompleteFixtureSet").GetInt32());
        // Features appear sorted by id with ordinal comparison, so their order does not depend on
        // culture.
        Assert.Equal(features.Select(f => f.FeatureId).Order(StringComparer.Ordinal), listed.Select(f => f.GetProperty("featureId").GetString()!));

        // Every feature lands in exactly one bucket, and each bucket's count is the number of its features.
        int bucketTotal = 0;
        foreach (var (bucket, key) in new[] { ("FullySupported", "fullySupported"), ("PartiallySupported", "partiallySupported"),
                     ("RecognizedButLimited", "recognizedButLimited"), ("ExplicitlyUnsupported", "explicitlyUnsupported"), ("NotApplicable", "notApplicable") })
        {
            int n = listed.Count(f => f.GetProperty("classification").GetString() == bucket);
            Assert.Equal(n, metrics.GetProperty(key).GetInt32());
            bucketTotal += n;
        }
        Assert.Equal(features.Count, bucketTotal);
        Assert.Contains($"| Tracked syntax features | {features.Count} |", markdown);
        // A feature whose overall syntax support is NotApplicable must also be classified
        // NotApplicable.
        Assert.All(features.Where(f => f.Support.SyntaxOverall == HdlFeatureSupport.NotApplicable),
            f => Assert.Equal("NotApplicable", listed.Single(l => l.GetProperty("featureId").GetString() == f.FeatureId).GetProperty("classification").GetString()));
    }

    [Fact]
    public void ShippingGateVerdictFollowsTheRuleCatalogs()
    {
        // The mapper's entries, each pairing an internal diagnostic id with optional Verilog and
        // SystemVerilog rule ids.
        var mapped = HdlDiagnosticRuleMapper.AllEntries;
        try
        {
            // With empty packs, every mapped diagnostic points at a rule nobody loaded.
            HdlRuleRegistry.ResetForTests();
            HdlRuleRegistry.InitializeForTests(Pack("v", "verilog", []), Pack("sv", "systemverilog", []));
            var shipped = HdlShippingGate.Evaluate();
            // Counts the internal ids that are mapped to at least one non-empty rule id. An id
            // whose rule columns are both null or empty is not expected among the broken
            // references.
            int withRule = HdlDiagnosticRegistry.AllInternalDiagnosticIds().Count(id => mapped.Any(e => e.InternalId == id
                && ((e.VerilogRuleId ?? "").Length > 0 || (e.SystemVerilogRuleId ?? "").Length > 0)));
            // A positive count keeps the broken-reference check from passing trivially.
            Assert.True(withRule > 0);
            Assert.Equal(withRule, shipped.BrokenRuleReferenceCount);
            Assert.False(shipped.GatesPassed);
            Assert.Equal("NotQualified", shipped.ShippingStatus);
            // The supported-feature count follows the syntax catalog alone, so the empty packs do
            // not change it.
            Assert.Equal(HdlSyntaxFeatureCatalog.Features.Count(f => f.Support.SyntaxOverall == HdlFeatureSupport.Supported), shipped.FeaturesSupported);
            Assert.Contains("\"ShippingStatus\": \"NotQualified\"", HdlShippingGate.BuildManifestJson());

            // As shipped, the embedded catalogs hold every rule the mapper names, so the references resolve.
            HdlRuleRegistry.ResetForTests();
            var loaded = HdlShippingGate.Evaluate();
            Assert.Equal(0, loaded.BrokenRuleReferenceCount);
            // The unapproved count must equal a direct classification of all ids and, with the
            // embedded catalogs loaded, be zero.
            Assert.Equal(HdlDiagnosticRegistry.ClassifyAll().Count(c => !c.IsApproved), loaded.UnapprovedIdCount);
            Assert.Equal(0, loaded.UnapprovedIdCount);
            Assert.True(loaded.GatesPassed);
            Assert.Equal("QualifiedWithDocumentedLimitations", loaded.ShippingStatus);
            Assert.Equal(HdlRuleRegistry.GetRulesForLanguage("verilog").Count, loaded.VerilogRuleCount);
        }
        finally
        {
            HdlRuleRegistry.ResetForTests();
        }
    }
    [Fact]
    public void ShippingManifestBlocksOnMissingOrFailingRobustnessCampaigns()
    {
        // Every manifest built by these tests is NotPassed. The helper returns its blocking
        // reasons for the caller to inspect.
        static List<string> Blocking(HdlShippingManifestInputs? inputs)
        {
            using var doc = JsonDocument.Parse(HdlShippingManifest.BuildJson(inputs));
            Assert.Equal("NotPassed", doc.RootElement.GetProperty("releaseStatus").GetString());
            return doc.RootElement.GetProperty("blockingReasons").EnumerateArray().Select(e => e.GetString()!).ToList();
        }

        // With no inputs, both the campaign results and the corpus results are reported as not
        // supplied.
        var none = Blocking(null);
        Assert.Contains("robustness campaign results were not supplied to the generator", none);
        Assert.Contains("known-clean corpus results were not supplied to the generator", none);

        // clean differs from crashed only in CrashCount, so that count alone decides Passed here.
        var crashed = new HdlRobustnessCampaignSummary("mutations", 4, 40, 1, 0, 0, 0, 0, 0, 0, 0);
        var clean = crashed with { CrashCount = 0 };
        Assert.False(crashed.Passed);
        // Supplying the corpus counts removes the corpus reasons, and a single crashed campaign
        // among the results is enough to block.
        var failing = Blocking(new HdlShippingManifestInputs(RobustnessCampaigns: [clean, crashed], CorpusErrorSeverityCount: 0, CorpusResolutionWarningCount: 0));
        Assert.Contains("a robustness campaign reported a crash, hang, bound violation or integrity failure", failing);
        Assert.DoesNotContain(failing, r => r.StartsWith("known-clean corpus", StringComparison.Ordinal));

        // Without corpus counts the manifest stays NotPassed, but with only clean campaigns no
        // robustness reason remains.
        var passing = Blocking(new HdlShippingManifestInputs(RobustnessCampaigns: [clean]));
        Assert.DoesNotContain(passing, r => r.Contains("robustness campaign", StringComparison.Ordinal));
    }
    [Fact]
    public void GrammarCoverageReportCountsOnlyGrammarCasesByStatus()
    {
        // The manifest holds three grammar cases and one rule case. R001's Rules category is left
        // out of the report, which leaves three cases.
        var manifest = JsonSerializer.Deserialize<HdlGrammarCoverageManifest>("""
            { "cases": [
              { "testId": "G002", "construct": "always_ff", "language": "SystemVerilog", "category": "Grammar/Positive", "expectedStatus": "supported", "expectedDiagnosticIds": [] },
              { "testId": "G001", "construct": "missing endmodule", "language": "Verilog", "category": "Grammar/Negative", "expectedStatus": "invalid", "expectedDiagnosticIds": ["HDLP0001"] },
              { "testId": "G003", "construct": "checker", "language": "SystemVerilog", "category": "KnownUnsupported", "expectedStatus": "partial", "notes": "a|b" },
              { "testId": "R001", "construct": "width", "category": "Rules/Positive", "expectedStatus": "supported" } ] }
            """)!;

        var (markdown, json) = HdlCoverageReportWriter.BuildGrammarSupportCoverage(manifest);

        using var doc = JsonDocument.Parse(json);
        var totals = doc.RootElement.GetProperty("totals");
        Assert.Equal(3, totals.GetProperty("caseCount").GetInt32());
        Assert.Equal(1, totals.GetProperty("supported").GetInt32());
        Assert.Equal(1, totals.GetProperty("partial").GetInt32());
        // G001, the negative case expected to be invalid, is the one counted as proven invalid.
        Assert.Equal(1, totals.GetProperty("provenInvalidNegative").GetInt32());
        var cases = doc.RootElement.GetProperty("cases").EnumerateArray().ToList();
        // Cases are sorted by test id, whatever order the manifest lists them in.
        Assert.Equal(["G001", "G002", "G003"], cases.Select(c => c.GetProperty("testId").GetString()!));
        Assert.Equal("HdlParser", cases[0].GetProperty("component").GetString());
        Assert.Contains("| G003 | checker | SystemVerilog | partial |", markdown);
        // The pipe in G003's notes is escaped so it does not split the Markdown table cell.
        Assert.Contains("a\\|b", markdown);
    }
    [Fact]
    public void InjectedEngineFaultBecomesAnInternalFailureDiagnostic()
    {
        var fault = new InvalidOperationException("injected");
        try
        {
            // While the injector is set, every analysis run throws from inside the engine.
            TalnoLor.HdlEngine.Diagnostics.HdlEngineTestHooks.FaultInjector = () => throw fault;

            var result = HdlAnalysisService.Check("/tmp/f.v", "module f; endmodule\n", RtlLanguage.Verilog);

            // The boundary yields a single RTLC0001 internal-failure diagnostic and records the
            // very exception object it caught.
            var d = Assert.Single(result.Diagnostics);
            Assert.Equal("RTLC0001", d.InternalId);
            Assert.Equal(HdlDiagnosticSourceStage.InternalFailure, d.SourceStage);
            Assert.Same(fault, TalnoLor.HdlEngine.Diagnostics.HdlEngineTestHooks.LastBoundaryException);
        }
        finally
        {
            // Both hooks are static and must be cleared, or every later analysis in the test run
            // would fail the same way.
            TalnoLor.HdlEngine.Diagnostics.HdlEngineTestHooks.FaultInjector = null;
            TalnoLor.HdlEngine.Diagnostics.HdlEngineTestHooks.LastBoundaryException = null;
        }
        // With the hooks cleared, the same input analyzes without RTLC0001, so that diagnostic
        // came only from the injected fault.
        Assert.DoesNotContain(HdlAnalysisService.Check("/tmp/f.v", "module f; endmodule\n", RtlLanguage.Verilog).Diagnostics, x => x.InternalId == "RTLC0001");
    }

    [Fact]
    public void CompatibilityCorpusClassifiesPassingAndFailingFixtures()
    {
        string repo = Path.Combine(Path.GetTempPath(), "compat-" + Guid.NewGuid().ToString("N"));
        // The corpus root is derived from a fresh, uniquely named temporary folder that the
        // finally block deletes.
        string root = HdlCompatibilityCorpus.RootPath(repo);
        void Write(string rel, string text)
        {
            string path = Path.Combine(root, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
        }
        // The header comment names the error id that a negative fixture expects. The same text
        // counts as a failure when it sits among the valid cases.
        const string missingSemicolon = "// EXPECT-ERROR: HDLP0043\nmodule broken(input a, output y);\n  assign y = a\nendmodule\n";
        try
        {
            Write("Expressions/valid/add.v", "module add(input [3:0] a, input [3:0] b, output [4:0] y);\n  assign y = a + b;\nendmodule\n");
            Write("Expressions/valid/broken.v", missingSemicolon);
            Write("Expressions/invalid/broken.v", missingSemicolon);
            // This text file yields no case.
            Write("Expressions/invalid/readme.txt", "not a case");
            Write("Projects/pair/top.v", "module top(input a, output y);\n  leaf u0(.a(a), .y(y));\nendmodule\n");
            Write("Projects/pair/leaf.v", "module leaf(input a, output y);\n  assign y = ~a;\nendmodule\n");
            // Each project folder is one case. pair connects top to leaf, while orphan has no
            // top.v and no module named top.
            Write("Projects/orphan/main.v", "module main(input a, output y);\n  assign y = a;\nendmodule\n");

            var results = HdlCompatibilityCorpus.RunAll(repo);

            // Expression files come first, valid before invalid, followed by the project folders
            // in name order.
            Assert.Equal(["Expressions/valid/add.v", "Expressions/valid/broken.v", "Expressions/invalid/broken.v", "Projects/orphan", "Projects/pair"],
                results.Select(r => r.Case.Id));
            Assert.True(results[0].Passed);
            Assert.Empty(results[0].ErrorIds);
            Assert.False(results[1].Passed);
            // A valid fixture that hits a parse error fails and reports the error ids it hit.
            Assert.Equal(["HDLP0043"], results[1].ErrorIds);
            Assert.Equal("HDLP0043", results[2].Case.ExpectedErrorId);
            // The invalid fixture passes because the expected HDLP0043 was detected.
            Assert.True(results[2].Passed);
            Assert.False(results[3].Passed);
            Assert.Equal("top module did not resolve", results[3].Detail);
            Assert.True(results[4].Passed, results[4].Detail);
            var expressions = HdlCompatibilityCorpus.Summarize(results).Single(s => s.Category == "Expressions");
            // Expressions holds two valid cases, one of them passing, and one invalid case that
            // was detected.
            Assert.Equal((2, 1, 1, 1), (expressions.Valid, expressions.ValidPassing, expressions.Invalid, expressions.InvalidDetected));

            // An engine fault on a valid case is a crash, never a pass.
            TalnoLor.HdlEngine.Diagnostics.HdlEngineTestHooks.FaultInjector = () => throw new InvalidOperationException("injected");
            var crashed = HdlCompatibilityCorpus.Run(repo, results[0].Case);
            Assert.True(crashed.Crashed);
            Assert.False(crashed.Passed);
        }
        finally
        {
            TalnoLor.HdlEngine.Diagnostics.HdlEngineTestHooks.FaultInjector = null;
            // Clears the injector and deletes the temporary repository whatever the test's
            // outcome.
            if (Directory.Exists(repo)) Directory.Delete(repo, true);
        }
    }
}
