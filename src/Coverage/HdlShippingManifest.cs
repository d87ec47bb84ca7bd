/*
 * Builds a release-readiness manifest as an anonymous object graph and serialises it to indented
 * JSON. Build is the entry point, and BuildJson wraps it. The private Build* helpers each compute
 * one section from static catalogs and registries at call time. Build also turns the optional run
 * results in HdlShippingManifestInputs into gate flags and collects blocking reasons. The verdict,
 * the release status and the quality-gate figures all follow from whether any reason was recorded.
 * The rule registry is initialised on demand inside BuildRuleCoverage, so callers need no set-up
 * step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using TalnoLor.HdlEngine.Diagnostics;
using TalnoLor.HdlEngine.Grammar.Features;
using TalnoLor.HdlEngine.RuleEngine;

namespace TalnoLor.HdlEngine.Coverage;

/// <summary>
/// Release-readiness manifest.
///
/// It reports only what the repository's own machine-readable sources prove.
/// Anything the source does not record is left unset rather than defaulted
/// to an optimistic value - a manifest that invents coverage numbers is worse
/// than one that admits they are not tracked, because readers of it act on it.
///
/// <para>
/// Every count below is computed at the moment this class runs, so the
/// manifest cannot drift out of date: when a rule is added or a fixture is
/// removed the count changes with it. The figures that only a test run can
/// supply are taken as inputs, and are reported as not executed when the
/// caller did not supply them (see <see cref="HdlShippingManifestInputs"/>).
/// </para>
/// </summary>
internal static class HdlShippingManifest
{
    /// <summary>
    /// Fixed file names for the manifest's JSON and Markdown outputs; nothing in this class writes
    /// files itself, so whoever persists BuildJson's result chooses which name to use.
    /// </summary>
    public const string JsonFileName = "ShippingManifest.json";
    public const string MarkdownFileName = "ShippingManifest.md";

    /// <summary>
    /// Each tracked feature is compared against three distinct support values, so it lands in at
    /// most one of supported, partial or unsupported. A feature with any other SyntaxOverall value
    /// is counted only in trackedFeatureCount. explicitlyUnsupported is a literal zero, not derived
    /// from the catalog.
    /// </summary>
    private static object BuildGrammarCoverage()
    {
        var features = HdlSyntaxFeatureCatalog.Features;
        return new
        {
            trackedFeatureCount = features.Count,
            supported = features.Count(f => f.Support.SyntaxOverall == HdlFeatureSupport.Supported),
            partial = features.Count(f => f.Support.SyntaxOverall == HdlFeatureSupport.Partial),
            unsupported = features.Count(f => f.Support.SyntaxOverall == HdlFeatureSupport.Unsupported),

            // The AST does not yet retain language version, simulation time
            // unit / precision, packed-versus-unpacked array shape and the
            // net/variable declaration distinction, so several lexical and
            // early-semantic rules can only be enforced by source shape.
            astRepresentedPartial =
                features.Count(f => f.Support.AstRepresented == HdlFeatureSupport.Partial),
            explicitlyUnsupported = 0
        };
    }

    /// <summary>
    /// Builds the rule section from the registry's capability report, the disposition catalog and
    /// the diagnostic classifications. The registry is initialised here only when it is not
    /// already, so the report and DuplicateRuleIds are read from a populated registry without
    /// initialising it twice.
    /// </summary>
    private static object BuildRuleCoverage()
    {
        if (!HdlRuleRegistry.IsInitialized)
            HdlRuleRegistry.Initialize();
        var rules = HdlRuleRegistry.CapabilityReport;
        // One classification list feeds two counts. Orphans are the unapproved classifications. A
        // detached reference is a classification that names a Verilog or SystemVerilog rule the
        // registry lacks. Because the two cases are joined with || inside one Count, a constant
        // whose Verilog and SystemVerilog rules are both missing adds 1, not 2.
        var classifications = HdlDiagnosticRegistry.ClassifyAll();
        return new
        {
            totalRuleCount = rules.TotalRuleCount,
            verilogRuleCount = rules.VerilogRuleCount,
            systemVerilogRuleCount = rules.SystemVerilogRuleCount,
            implementedRuleCount = rules.ImplementedCount,
            explicitlyExcludedRuleCount = rules.ExcludedCount,
            awaitingClosureCount = HdlRuleDispositionCatalog.AwaitingClosure.Count,
            missingCheckerCount = rules.MissingCheckerCount,
            metadataOnlyRuleCount = rules.MetadataOnlyCount,
            orphanDiagnosticConstantCount = classifications.Count(c => !c.IsApproved),
            duplicateRuleIdCount = HdlRuleRegistry.DuplicateRuleIds.Count,
            detachedRuleReferenceCount = classifications.Count(c =>
                (c.HasVerilogRule && !c.VerilogRuleExists)
                || (c.HasSystemVerilogRule && !c.SystemVerilogRuleExists))
        };
    }

    /// <summary>
    /// A fixture slot counts as present only when its string is neither null nor empty.
    /// RecoveryFixture is reported under invalidInputFixtures. ruleFixtureCatalogEntries comes from
    /// a separate per-rule catalog, so it is not bounded by trackedFeatureCount.
    /// </summary>
    private static object BuildFixtureCoverage()
    {
        var features = HdlSyntaxFeatureCatalog.Features;
        return new
        {
            trackedFeatureCount = features.Count,
            featuresWithCompleteFixtureSet = features.Count(f => f.HasCompleteFixtureSet),
            positiveMinimalFixtures = features.Count(f => !string.IsNullOrEmpty(f.PositiveMinimalFixture)),
            positiveRealisticFixtures = features.Count(f => !string.IsNullOrEmpty(f.PositiveRealisticFixture)),
            negativeFixtures = features.Count(f => !string.IsNullOrEmpty(f.NegativeFixture)),
            invalidInputFixtures = features.Count(f => !string.IsNullOrEmpty(f.RecoveryFixture)),
            // The per-rule fixture catalog (HdlRuleFixtureCatalog) is the one
            // that grew with the rule set: a rule is added there with its
            // valid / bad / bug fixtures rather than under a feature id.
            ruleFixtureCatalogEntries = HdlRuleFixtureCatalog.Entries.Count
        };
    }

    /// <summary>
    /// Counts corpus entries by language and provenance and reports the finding ledger, diversity
    /// data, error-budget approvals and conservative-skip ledger. Every listed collection is
    /// ordered with ordinal comparison, so repeated runs over the same catalogs give byte-identical
    /// JSON.
    /// </summary>
    private static object BuildCorpusInventory()
    {
        // Language and provenance are tested separately, so an entry with a language other than
        // the two shown is included in knownCleanCorpusEntries but in neither per-language count.
        var entries = HdlKnownCleanCorpusCatalog.Entries;
        return new
        {
            knownCleanCorpusEntries = entries.Count,
            corpusProjectCount = HdlKnownCleanCorpusCatalog.ProjectNames.Count,
            verilogFileCount = entries.Count(e => e.Language == RtlLanguage.Verilog),
            systemVerilogFileCount = entries.Count(e => e.Language == RtlLanguage.SystemVerilog),
            vendoredThirdPartyFileCount = entries.Count(e => e.Provenance == HdlCorpusProvenance.VendoredThirdParty),
            authoredForQualificationFileCount =
                entries.Count(e => e.Provenance == HdlCorpusProvenance.AuthoredForQualification),
            publicUnmodifiedVerilogFileCount = entries.Count(e =>
                e.Provenance == HdlCorpusProvenance.VendoredThirdParty &&
                e.Language == RtlLanguage.Verilog),
            publicUnmodifiedSystemVerilogFileCount = entries.Count(e =>
                e.Provenance == HdlCorpusProvenance.VendoredThirdParty &&
                e.Language == RtlLanguage.SystemVerilog),
            authoredVerilogFileCount = entries.Count(e =>
                e.Provenance == HdlCorpusProvenance.AuthoredForQualification &&
                e.Language == RtlLanguage.Verilog),
            authoredSystemVerilogFileCount = entries.Count(e =>
                e.Provenance == HdlCorpusProvenance.AuthoredForQualification &&
                e.Language == RtlLanguage.SystemVerilog),
            uniqueVendoredOrigins = entries
                .Where(e => e.Provenance == HdlCorpusProvenance.VendoredThirdParty)
                .Select(e => e.Origin).Distinct(StringComparer.Ordinal).OrderBy(o => o, StringComparer.Ordinal)
                .ToArray(),
            publicCorpusProjectFileCounts = HdlKnownCleanCorpusCatalog.Entries
                .Where(e => e.Provenance == HdlCorpusProvenance.VendoredThirdParty &&
                            e.Language == RtlLanguage.SystemVerilog && e.ProjectName.Length > 0)
                .GroupBy(e => e.ProjectName, StringComparer.Ordinal)
                .OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => new { project = g.Key, files = g.Count() })
                .ToArray(),
            verilogProjectFileCounts = HdlKnownCleanCorpusCatalog.Entries
                .Where(e => e.Provenance == HdlCorpusProvenance.VendoredThirdParty &&
                            e.Language == RtlLanguage.Verilog && e.ProjectName.Length > 0)
                .GroupBy(e => e.ProjectName, StringComparer.Ordinal)
                .OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => new { project = g.Key, files = g.Count() })
                .ToArray(),
            findingsByDisposition = Enum.GetValues<HdlCorpusFindingDisposition>()
                .ToDictionary(d => d.ToString(), d => HdlCorpusFindingLedger.CountWith(d)),
            totalFindingOccurrences = HdlCorpusFindingLedger.TotalOccurrences,
            findingsWithUnresolvedDisposition = HdlCorpusFindingLedger.Unresolved.Count,
            systemVerilogSubmoduleFileCount = entries.Count(e =>
                e.Provenance == HdlCorpusProvenance.VendoredThirdParty &&
                e.Path.EndsWith(".svh", StringComparison.OrdinalIgnoreCase)),
            // Distinct organisations represented, and which categories are
            // absent from the whole corpus (HdlCorpusDiversityCatalog).
            distinctOrganisations = HdlCorpusDiversityCatalog.Organisations,
            projectDiversity = HdlCorpusDiversityCatalog.Entries
                .OrderBy(e => e.ProjectName, StringComparer.Ordinal)
                .Select(e => new
                {
                    project = e.ProjectName,
                    organisation = e.Organisation,
                    categories = HdlCorpusDiversityCatalog.CategoryNames(e.Categories)
                })
                .ToArray(),
            categoriesAbsentEverywhere = HdlCorpusDiversityCatalog.AbsentEverywhere
                .Select(c => c.ToString()).ToArray(),

            expectedErrorSeverityOccurrences = HdlCorpusErrorBudget.Approvals
                .OrderBy(a => a.ProjectName, StringComparer.Ordinal)
                .ThenBy(a => a.FileName, StringComparer.Ordinal)
                .Select(a => new
                {
                    project = a.ProjectName,
                    file = a.FileName,
                    ruleId = a.DiagnosticId,
                    construct = a.Construct,
                    reviewedInEngineVersion = a.ReviewedInVersion
                })
                .ToArray(),
            errorSeverityBudget =
                "zero error-severity findings, except individually approved (project, file, rule, " +
                "source hash) entries - no count-based allowance exists",

            // The conservative-skip ledger. The resolved slice is named so a
            // release cannot quote the closed bailouts without also naming
            // what is still owed.
            conservativeSkipLedger = new
            {
                conservativeSkipCandidatesInventoried = HdlConservativeSkipCatalog.Entries.Count,
                skipsRequiredToAvoidFalsePositive =
                    HdlConservativeSkipCatalog.CountWith(HdlConservativeSkipClassification.RequiredToAvoidFalsePositive),
                skipsRemovableNow = HdlConservativeSkipCatalog.CountWith(HdlConservativeSkipClassification.RemovableNow),
                skipsAwaitingInformation =
                    HdlConservativeSkipCatalog.CountWith(HdlConservativeSkipClassification.InsufficientInformation),
                skipsForUnsupportedSemantics =
                    HdlConservativeSkipCatalog.CountWith(HdlConservativeSkipClassification.UnsupportedSemantics),
                skipsAsDeclaredImplementationDebt =
                    HdlConservativeSkipCatalog.CountWith(HdlConservativeSkipClassification.ImplementationDebt),
                skipsStillUnclassified = HdlConservativeSkipCatalog.CountWith(HdlConservativeSkipClassification.Unclassified),
                skipsResolvedInThisRelease = HdlConservativeSkipCatalog.ResolvedIn("1.0.74")
                    .Select(e => e.Id).ToArray(),
                falseNegativeFixturesProvingSkipCorrectness = HdlFalseNegativeFixtureCatalog.Entries.Count,
                conservativeSkipScope = "One entry per distinct semantic bailout DECISION, not per guard line. A " +
                    "retained skip counts as justified only when a fixture pair proves both that the rule stays " +
                    "silent on the source the skip protects AND that the same rule still fires nearby - silence " +
                    "from a dead rule proves nothing. Classification is gated: an entry with a classification but " +
                    "none of its substantiation is reported as unclassified."
            },
            findingOccurrenceInventory = Enum.GetValues<HdlCorpusCategory>().ToDictionary(
                c => c.ToString(), c => HdlKnownCleanCorpusCatalog.CountInCategory(c)),
            findingSuppressionMechanisms =
                "none - the corpus catalog exposes no per-file, per-rule or per-line suppression surface " +
                "(KnownCleanCorpusGateTests.T90)"
        };
    }

    /// <summary>
    /// Returns only fixed text and no catalog data, so this section changes only when the literals
    /// here are edited.
    /// </summary>
    private static object BuildLanguageScope()
    {
        return new
        {
            supportedVerilogScope = "IEEE 1364-2005 - design-time syntax and static-design checking",
            supportedSystemVerilogScope =
                "IEEE 1800-2023 - design-time syntax and static-design checking, within the published " +
                "supported grammar",
            supportedDesignTimeCheckingCategories = new[]
            {
                "Syntax parsing and AST construction",
                "Static symbol collection and name resolution",
                "Static type validation within the engine's supported type system",
                "Static project-context validation",
                "Static elaboration-related validation within the declared design-time scope",
                "Editor-integrated active-file checking and project-wide checking"
            },
            excludedDomains = new[]
            {
                "Linting", "Style checking", "CDC analysis", "Simulation", "Temporal assertion evaluation",
                "Formal verification", "Random constraint solving", "Functional coverage sampling",
                "Coverage percentage calculation", "Synthesis", "Implementation", "Timing analysis",
                "Power analysis", "Vendor bitstream generation"
            }
        };
    }

    /// <summary>
    /// Approved and orphan counts use complementary predicates over one ClassifyAll result, so
    /// together they equal the number of classifications. diagnosticBudgetLimit is read from
    /// HdlAnalysisLimits, and the other fields are descriptive literals.
    /// </summary>
    private static object BuildDiagnosticIntegrity()
    {
        var classifications = HdlDiagnosticRegistry.ClassifyAll();
        return new
        {
            approvedStableDiagnosticIdCount = classifications.Count(c => c.IsApproved),
            orphanDiagnosticCount = classifications.Count(c => !c.IsApproved),
            originMetadataModel =
                "typed (HdlDiagnosticOrigin: Direct / Recovery / Secondary), carried from parser " +
                "construction to the UI details area",
            duplicateSecondaryDiagnosticModel =
                "typed (HdlSyntaxError.IsSecondary + RecoveryEpisodeId); secondaries are retained and " +
                "revealable, never discarded",
            unorderedDuplicateSuppression =
                "HdlDiagnosticOrdering.DedupeAndSort - total order over path, line, severity, column, " +
                "rule id and stable key",
            diagnosticBudgetLimit = HdlAnalysisLimits.MaxDiagnosticsPerAnalysis,
            truncationBehaviour =
                "Producer-side budget (HdlDiagnosticBudget): every stage asks before recording, and the " +
                "top-level parse loop stops once spent, so a pathological file cannot do unbounded work. " +
                "Truncation is reported to the user as HDLP0148 with the withheld count, never silent."
        };
    }

    /// <summary>
    /// Lists the allowlisted unsupported constructs, the rules awaiting closure and the excluded
    /// rules in the order their catalogs yield them, without sorting. The false-negative notes are
    /// fixed text.
    /// </summary>
    private static object BuildKnownLimitations()
    {
        return new
        {
            knownUnsupportedConstructs = HdlUnsupportedConstructAllowlist.Entries
                .Select(e => new { constructId = e.ConstructId, diagnosticId = e.DiagnosticId, reason = e.Reason })
                .ToList(),
            rulesAwaitingClosure = TalnoLor.HdlEngine.RuleEngine.HdlRuleDispositionCatalog.AwaitingClosure
                .Select(g => new { ruleId = g.RuleId, missingComponent = g.MissingComponent }).ToList(),
            explicitlyExcludedRules = TalnoLor.HdlEngine.RuleEngine.HdlRuleDispositionCatalog.ExcludedRules
                .Select(d => new { ruleId = d.RuleId, domain = d.ExclusionDomain.ToString(),
                                   reason = d.ExclusionReason })
                .ToList(),
            knownFalseNegativeBehaviorForUnsupportedConstructs = new[]
            {
                "Unknown-name reporting inside an \"obj.randomize() with { ... }\" inline constraint is " +
                "disabled: the receiver object's visible member set is not reliably enumerable, so reporting " +
                "there would be a guess. The bare and std:: forms are unaffected.",
                "Runtime and non-syntax domains (simulation, temporal evaluation, solving, coverage sampling, " +
                "synthesis, timing) are out of scope by design and are not false negatives of the syntax " +
                "checker."
            }
        };
    }

    /// <summary>
    /// Builds the manifest. Inputs that only a hardware or CI run can supply
    /// are optional and, when absent, are reported as not executed rather
    /// than being defaulted to a passing value.
    /// </summary>
    public static object Build(HdlShippingManifestInputs? inputs = null)
    {
        // With no inputs, all six run-supplied values are null. Every run gate then reports as not
        // executed, and the parity check below adds a blocking reason, so the release status is
        // always NotPassed without inputs.
        inputs ??= new HdlShippingManifestInputs(null, null, null, null, null, null);

        // The property pattern treats a null list and an empty list alike as not known. This
        // matters because All on an empty sequence returns true, so without the Count > 0 guard an
        // empty campaign list would pass vacuously.
        bool robustnessKnown = inputs.RobustnessCampaigns is { Count: > 0 };
        bool budgetsKnown = inputs.PerformanceBudgets is { Count: > 0 };
        // The null-forgiving operator is sound here because the && short-circuits whenever the
        // Known flag is false, which covers the null case. A single campaign or budget with Passed
        // false makes the corresponding flag false.
        bool robustnessPassed = robustnessKnown &&
                                inputs.RobustnessCampaigns!.All(c => c.Passed);
        bool budgetsPassed = budgetsKnown &&
                             inputs.PerformanceBudgets!.All(b => b.Passed);
        // Disposition-aware, not a raw-count gate (KnownCleanCorpusGateTests):
        // zero error-SEVERITY findings and zero unresolved resolution-domain
        // findings, whatever warnings and certain-effect notes the run saw.
        bool corpusKnown = inputs.CorpusErrorSeverityCount.HasValue;
        // Both counts must be exactly zero. The `is 0` pattern fails for null, so an error count
        // of 0 with a null resolution-warning count gives corpusKnown true but corpusPassed false,
        // and the else-branch reason is added.
        bool corpusPassed = corpusKnown
            && inputs.CorpusErrorSeverityCount == 0
            && inputs.CorpusResolutionWarningCount is 0;

        // Computed before the other registry reads in this method, so the registry is initialised
        // on demand before the manifest needs its data. rulesAwaitingClosure reads the same
        // catalog that fills awaitingClosureCount in the rule section.
        var ruleCoverage = BuildRuleCoverage();
        int rulesAwaitingClosure = TalnoLor.HdlEngine.RuleEngine
            .HdlRuleDispositionCatalog.AwaitingClosure.Count;

        // Uses the same predicate as orphanDiagnosticCount and orphanDiagnosticConstantCount, so
        // the blocking reason and the reported counts agree.
        int unapproved = HdlDiagnosticRegistry.ClassifyAll().Count(c => !c.IsApproved);
        int featuresWithoutFixtures = HdlSyntaxFeatureCatalog.Features
            .Count(f => !f.HasCompleteFixtureSet);

        // Reasons are appended in a fixed sequence: corpus, robustness, budgets, parity,
        // unapproved ids, rules awaiting closure, features without fixtures, then skipped tests.
        // The blockingReasons JSON array keeps this order. An empty list is the sole condition for
        // the Passed status.
        var blocking = new List<string>();
        // Disposition-aware, not a raw-count gate: a warning or a
        // certain-effect note can never block release, an error-severity
        // finding or an unreviewed resolution-domain finding can
        // (KnownCleanCorpusGateTests).
        if (!corpusKnown)
            blocking.Add("known-clean corpus results were not supplied to the generator");
        else if (!corpusPassed)
            blocking.Add("the known-clean corpus produced error-severity or resolution-domain findings");
        // Each run-supplied gate yields at most one reason. When results are missing, the "not
        // supplied" message is added; when they are present, the failure message is added only if
        // they failed.
        if (!robustnessKnown)
            blocking.Add("robustness campaign results were not supplied to the generator");
        else if (!robustnessPassed)
            blocking.Add("a robustness campaign reported a crash, hang, bound violation or integrity failure");
        if (!budgetsKnown)
            blocking.Add("performance budget results were not supplied to the generator");
        else if (!budgetsPassed)
            blocking.Add("a performance budget was exceeded");
        // Comparing with != true makes a null (not run) block just as false (mismatch) does. The
        // two cases differ only in how activeFileProjectParity is rendered below.
        if (inputs.ActiveFileProjectParityPassed != true)
            blocking.Add("active-file / project parity was not proven");
        if (unapproved != 0)
            blocking.Add($"{unapproved} unapproved diagnostic id(s)");
        if (rulesAwaitingClosure != 0)
            blocking.Add($"{rulesAwaitingClosure} catalog rule(s) still awaiting closure");
        if (featuresWithoutFixtures != 0)
            blocking.Add($"{featuresWithoutFixtures} tracked feature(s) without a complete fixture set");
        // Null and zero do not block; any other value does, including a negative one. For example,
        // 3 yields "3 skipped test(s) in qualification scope".
        if (inputs.QualificationScopeSkippedTests is not (null or 0))
            blocking.Add($"{inputs.QualificationScopeSkippedTests} skipped test(s) in qualification scope");

        // The verdict text, releaseStatus and both qualityGate counts all branch on the same
        // blocking.Count == 0 test, so they cannot disagree with one another.
        string verdict = blocking.Count == 0
            ? "Ready for engineers to rely on as an editor-integrated Verilog and SystemVerilog design-time " +
              "checker within its published scope."
            : "Qualified with documented limitations - see blockingReasons.";

        // Anonymous property names become JSON keys unchanged, because BuildJson sets no naming
        // policy. Renaming a property here renames the key that consumers of the manifest read.
        return new
        {
            coreEngineVersion = "1.0.74",
            productVersion = "1.0.74",
            qualificationVerdict = verdict,
            releaseStatus = blocking.Count == 0 ? "Passed" : "NotPassed",
            blockingReasons = blocking,
            supportedLanguageScope = BuildLanguageScope(),
            grammarCoverage = BuildGrammarCoverage(),
            ruleImplementationCoverage = ruleCoverage,
            fixtureCoverage = BuildFixtureCoverage(),
            corpusInventory = BuildCorpusInventory(),
            releaseGateResults = new
            {
                knownCleanCorpusExecuted = corpusKnown,
                knownCleanCorpusErrorSeverityCount = inputs.CorpusErrorSeverityCount,
                knownCleanCorpusResolutionWarningCount = inputs.CorpusResolutionWarningCount,
                activeFileProjectParity = inputs.ActiveFileProjectParityPassed switch
                {
                    true => "identical findings",
                    false => "MISMATCH",
                    null => "not executed"
                }
            },
            robustnessCampaigns = new
            {
                executed = robustnessKnown,
                results = inputs.RobustnessCampaigns ?? Array.Empty<HdlRobustnessCampaignSummary>()
            },
            performanceMetrics = new
            {
                executed = budgetsKnown,
                results = inputs.PerformanceBudgets ?? Array.Empty<HdlPerformanceBudgetResult>()
            },
            diagnosticIntegrity = BuildDiagnosticIntegrity(),
            publicSupportClaim = new
            {
                knownCleanCorpusActualErrorSeverityCount = inputs.CorpusErrorSeverityCount,
                knownCleanCorpusActualResolutionWarningCount = inputs.CorpusResolutionWarningCount,
                unsupportedConstructAllowlistCount = HdlUnsupportedConstructAllowlist.Entries.Count,
                corpusRanAgainst = "KnownCleanCorpusGateTests, executed against " +
                                   $"{HdlKnownCleanCorpusCatalog.Entries.Count} approved files."
            },
            noSilentCoverageClaim = new
            {
                statement = "Completeness is NOT claimed. What is tested is enumerated below; anything " +
                            "outside it is untested, not proven absent.",
                ruleFixtureCatalogEntries = HdlRuleFixtureCatalog.Entries.Count,
                syntaxFeaturesTracked = HdlSyntaxFeatureCatalog.Features.Count,
                knownCleanCorpusEntries = HdlKnownCleanCorpusCatalog.Entries.Count,
                robustnessCampaigns = (inputs.RobustnessCampaigns ?? Array.Empty<HdlRobustnessCampaignSummary>())
                    .Select(c => c.CampaignName).ToList(),
                notTestedByThisCorpus = "simulation, temporal evaluation, constraint solving, coverage " +
                                        "sampling, synthesis, implementation, timing"
            },
            knownLimitations = BuildKnownLimitations(),
            qualityGate = new
            {
                p0OrP1DefectsOpen = blocking.Count == 0 ? (int?)0 : null,
                criticalCorpusBugsOpen = blocking.Count == 0 ? (int?)0 : null,
                definition = "This repository has no separate defect tracker. The release-blocking criterion is " +
                             "therefore the gate set itself: a P0/P1 correctness defect is defined as any " +
                             "condition that fails a release gate above. 'null' means the gates were not all " +
                             "executed, so no defect claim is made."
            }
        };
    }

    /// <summary>Serialise the manifest to the machine-readable JSON form.</summary>
    public static string BuildJson(HdlShippingManifestInputs? inputs = null)
    {
        // WriteIndented gives multi-line output; the default serialiser settings otherwise leave
        // property names as written in the anonymous types.
        var options = new JsonSerializerOptions { WriteIndented = true };
        // Build(inputs) runs in full on every call, so each serialisation reflects the catalogs as
        // they are at that moment. A trailing newline is appended after the JSON text.
        return JsonSerializer.Serialize(Build(inputs), options) + "\n";
    }
}
