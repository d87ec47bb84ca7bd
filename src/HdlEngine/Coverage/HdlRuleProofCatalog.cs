/*
 * Builds one proof record for each registered rule that has an id, joining the rule registry with
 * several evidence catalogs and the three static tables declared here. BuildAll initializes the
 * registry if needed, builds the internal-id mapping once, and passes each rule to BuildOne, which
 * gathers emitter paths, fixture and project evidence, disposition entries, regression suites and
 * corpus exposure. ClassifyProof sets the status from exclusion, unsupported status,
 * implementation status and fixture evidence, and falls back to WeakestEvidenceKind when only
 * mapped or partial backing exists. RuleIdsWithStatus and MappedButUnprovenRuleIds rebuild the
 * full list on every call and then filter it by status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalnoLor.HdlEngine.RuleEngine;

namespace TalnoLor.HdlEngine.Coverage
{
    /// <summary>
    /// Catalog-wide proof/review matrix: one record per rule, stating how
    /// the rule is proven and what evidence backs it.
    /// </summary>
    internal static class HdlRuleProofCatalog
    {
        /// <summary>Rules that have an audit fixture present.</summary>
        public static readonly IReadOnlySet<string> AuditFixtureRuleIds =
                new HashSet<string>(StringComparer.Ordinal)
                {
                        "V1364_0101", "V1364_0023", "V1364_0047", "V1364_0052",
                        "V1364_0110", "V1364_0115", "PROJ0028", "V1364_0059",
                        "V1364_0112", "V1364_0077", "V1364_0078", "V1364_0093",
                        "V1364_0117", "V1364_0037", "PROJ0055", "PROJ0056", "PROJ0057"
                };

        /// <summary>
        /// Regression test suites that exercise a rule, keyed by rule id.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> RegressionSuites =
                new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal)
                {
                        ["SV1800_0067"] = new[] { "ClockingDriveFalsePositiveTests" },
                        ["SV1800_0079"] = new[] { "BareModuleScopeGenerateTests" },
                        ["V1364_0079"] = new[] { "BareModuleScopeGenerateTests" },
                        ["V1364_0057"] = new[] { "NoSilentStatementKeywordTests" },
                };

        /// <summary>
        /// The real-corpus exposure for every rule with that class of
        /// evidence, plus a one-line note behind it.  Absent from this
        /// catalog means "not cross-checked against the corpus".
        /// </summary>
        public static readonly IReadOnlyDictionary<string, (HdlRuleCorpusExposure Exposure, string Note)> CorpusExposureByRule =
                new Dictionary<string, (HdlRuleCorpusExposure, string)>(StringComparer.Ordinal)
                {
                        // Keys use ordinal comparison, so a rule id must match exactly, including
                        // case. For a rule missing from this table, TryGetValue in BuildOne leaves
                        // the tuple at its default, so the exposure is the enum's default value
                        // and the note is null, which BuildOne turns into an empty string.
                        ["SV1800_0122"] = (HdlRuleCorpusExposure.ExternalSystemVerilog,
                                "Fires on the CommonCellsSrc project (pulp-platform/common_cells @ 63b7c50d). "
                              + "Each finding is an output port whose driver lives in a module outside the "
                              + "vendored subset, so it follows from the deliberately bounded selection rather "
                              + "than from the source being wrong - classified individually in that fixture's "
                              + "FIXTURE_METADATA.md, never baselined."),
                        ["SV1800_0112"] = (HdlRuleCorpusExposure.ExternalSystemVerilog,
                                "Declared-but-unused signals on both new SystemVerilog projects - the most "
                              + "frequent design-quality finding on them, as it is on the Verilog corpus."),
                        ["SV1800_0118"] = (HdlRuleCorpusExposure.ExternalSystemVerilog,
                                "A function that returns without assigning its own name, on VeeR EH1."),
                        ["SV1800_0120"] = (HdlRuleCorpusExposure.ExternalSystemVerilog,
                                "A signal read before it is written within one procedural block, on ibex."),
                        ["SV1800_0124"] = (HdlRuleCorpusExposure.ExternalSystemVerilog,
                                "Case statements with no default branch, on VeeR EH1."),
                        ["SV1800_0128"] = (HdlRuleCorpusExposure.ExternalSystemVerilog,
                                "Declared-but-unused parameters on both new SystemVerilog projects."),
                        ["SV1800_0130"] = (HdlRuleCorpusExposure.ExternalSystemVerilog,
                                "Implicit width extension on assignment, on ibex."),
                        ["V1364_0046"] = (HdlRuleCorpusExposure.ExternalVerilog,
                                "Part-select range validation reached on real third-party Verilog."),
                        ["V1364_0047"] = (HdlRuleCorpusExposure.ExternalVerilog,
                                "Possible assignment truncation, the width-checking family's most common "
                              + "finding on real RTL."),
                        ["V1364_0048"] = (HdlRuleCorpusExposure.ExternalVerilog,
                                "Mixed signed and unsigned operands in one expression."),
                        ["V1364_0059"] = (HdlRuleCorpusExposure.ExternalVerilog,
                                "Case statements without full coverage of their selector."),
                        ["V1364_0067"] = (HdlRuleCorpusExposure.ExternalVerilog,
                                "A function returning through a mechanism other than its own name."),
                        ["V1364_0100"] = (HdlRuleCorpusExposure.ExternalVerilog,
                                "Declared-but-unused signals, the single most frequent finding on the "
                              + "Verilog corpus."),
                        ["V1364_0103"] = (HdlRuleCorpusExposure.ExternalVerilog,
                                "Combinational blocks that may infer an unintended latch."),
                        ["V1364_0104"] = (HdlRuleCorpusExposure.ExternalVerilog,
                                "Signals with more than one concurrent driver."),
                        ["V1364_0115"] = (HdlRuleCorpusExposure.ExternalVerilog,
                                "Declared-but-unused parameters, common in width-parameterized IP where not "
                              + "every parameter is consumed by every configuration."),
                        ["V1364_0116"] = (HdlRuleCorpusExposure.ExternalVerilog,
                                "Implicit width extension on assignment."),
                };

        /// <summary>Ids of the rules whose proof has the given status.</summary>
        public static IReadOnlyList<string> RuleIdsWithStatus(HdlRuleProofStatus status)
                => BuildAll()
                       .Where(r => r.Proof == status)
                       .Select(r => r.RuleId)
                       .ToList();

        /// <summary>Implemented rules backed only by mapped evidence.</summary>
        public static IReadOnlyList<string> MappedButUnprovenRuleIds()
                => RuleIdsWithStatus(HdlRuleProofStatus.Mapped);

        /// <summary>
        /// Builds one proof record per registered rule, ordered by rule id.
        /// </summary>
        public static List<HdlRuleProofRecord> BuildAll()
        {
                // The guard means Initialize runs only when the registry is not yet set up, so
                // callers can ask for records without preparing the registry first.
                if (!HdlRuleRegistry.IsInitialized)
                        HdlRuleRegistry.Initialize();
                // The rule-id to internal-id mapping is built once per BuildAll call and shared by
                // every BuildOne call instead of being rebuilt for each rule.
                var ruleIdToInternalIds = HdlRuleCoverageCatalog.BuildRuleIdToInternalIds();
                var records = new List<HdlRuleProofRecord>();

                // Nothing is deduplicated here, so a rule id that appears in two rule sets
                // produces two records.
                foreach (HdlRuleSet set in HdlRuleRegistry.AllRuleSets)
                {
                        foreach (HdlRule rule in set.SafeRules)
                        {
                                // Rules with a null or empty Id get no record at all; only the
                                // remaining rules reach BuildOne, which keys all of its lookups by
                                // SafeId.
                                if (string.IsNullOrEmpty(rule.Id))
                                        continue;
                                records.Add(BuildOne(rule, ruleIdToInternalIds));
                        }
                }

                // Ordinal ordering does not depend on culture. For example, "PROJ0028" sorts
                // before "SV1800_0067", which sorts before "V1364_0023", because P, S and V
                // compare by code point. OrderBy is stable, so records that share an id keep their
                // registry order.
                return records.OrderBy(r => r.RuleId, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Collects every piece of evidence for one rule and packs it into a record. Missing
        /// evidence becomes empty strings, an empty suite array or None rather than null, so
        /// consumers never need null checks on these fields.
        /// </summary>
        private static HdlRuleProofRecord BuildOne(
                HdlRule rule,
                Dictionary<string, List<string>> ruleIdToInternalIds)
        {
                string ruleId = rule.SafeId;

                // TryGetValue leaves mapped as null when the rule has no internal ids, and the
                // next line turns that case into an empty list.
                ruleIdToInternalIds.TryGetValue(ruleId, out List<string>? mapped);
                // The list is copied so that appending the direct emitter below never changes the
                // list held in the shared mapping, which later rules in the same BuildAll pass
                // still read.
                var paths = new List<string>(mapped ?? new List<string>());

                HdlDirectRuleEmitterEntry? directEmitter =
                        HdlDirectRuleEmitterCatalog.Find(ruleId);
                // The emitter type name goes after the mapped internal ids, so it is the last
                // entry in paths and is also checked by WeakestEvidenceKind.
                if (directEmitter != null)
                        paths.Add(directEmitter.EmitterType);

                HdlRuleFixtureEvidence? fixtureEvidence = HdlRuleFixtureCatalog.Find(ruleId);
                HdlRuleProjectFixtureEvidence? projectEvidence =
                        HdlRuleProjectFixtureCatalog.Find(ruleId);
                // Any of these disposition lookups may return null. A null gap becomes
                // HdlRulePartialityKind.None in the record, and null unsupported or narrowed
                // entries become empty strings.
                HdlRuleDispositionCatalog.HdlRuleClosureGap? gap =
                        HdlRuleDispositionCatalog.FindGap(ruleId);
                HdlRuleDisposition? unsupported =
                        HdlRuleDispositionCatalog.FindUnsupported(ruleId);
                HdlRuleNarrowedScope? narrowed =
                        HdlRuleDispositionCatalog.FindNarrowed(ruleId);

                (HdlRuleProofStatus proof, HdlRuleProofKind kind) =
                        ClassifyProof(rule, fixtureEvidence, paths);

                RegressionSuites.TryGetValue(ruleId, out IReadOnlyList<string>? suites);
                CorpusExposureByRule.TryGetValue(ruleId,
                        out (HdlRuleCorpusExposure Exposure, string Note) corpus);

                // Each fixture field prefers single-fixture evidence, then the project directory,
                // then an empty string; a rule with only project evidence therefore reports its
                // project directories. The partial explanation is built only when proof is
                // Partial. A narrowed scope is written as "Supported: A Not supported: B", with a
                // single space between the two parts.
                return new HdlRuleProofRecord(
                        ruleId,
                        rule.SafeLanguage,
                        rule.SafeTitle,
                        rule.SafeSeverity,
                        rule.ImplementationStatus,
                        proof,
                        kind,
                        fixtureEvidence?.NegativeFixture
                                ?? projectEvidence?.NegativeProjectDir ?? "",
                        fixtureEvidence?.PositiveFixture
                                ?? projectEvidence?.PositiveProjectDir ?? "",
                        paths,
                        suites ?? Array.Empty<string>(),
                        corpus.Exposure,
                        corpus.Note ?? "",
                        gap?.Kind ?? HdlRulePartialityKind.None,
                        proof == HdlRuleProofStatus.Partial
                                ? HdlRuleCoverageCatalog.BuildPartialExplanation(rule)
                                : "",
                        unsupported?.UnsupportedBehavior ?? "",
                        unsupported?.ReproductionReference ?? "",
                        narrowed == null
                                ? ""
                                : $"Supported: {narrowed.SupportedSubset} "
                                + $"Not supported: {narrowed.ExcludedBehavior}");
        }

        /// <summary>
        /// The check order sets priority. Exclusion beats unsupported, and both beat implementation
        /// status, so an Implemented rule listed as excluded comes back Excluded with kind None.
        /// </summary>
        private static (HdlRuleProofStatus Proof, HdlRuleProofKind Kind) ClassifyProof(
                HdlRule rule,
                HdlRuleFixtureEvidence? fixtureEvidence,
                List<string> emitters)
        {
                string ruleId = rule.SafeId;

                if (HdlRuleDispositionCatalog.ExcludedRuleIds.Contains(ruleId))
                        return (HdlRuleProofStatus.Excluded, HdlRuleProofKind.None);
                if (HdlRuleDispositionCatalog.UnsupportedRuleIds.Contains(ruleId))
                        return (HdlRuleProofStatus.Unsupported, HdlRuleProofKind.None);

                if (rule.ImplementationStatus == HdlRuleImplementationStatus.Implemented)
                {
                        // Single-fixture evidence is checked before project fixtures, so a rule
                        // with both kinds is reported as DedicatedFixtureSet.
                        if (fixtureEvidence != null)
                                return (HdlRuleProofStatus.Proven, HdlRuleProofKind.DedicatedFixtureSet);
                        // This repeats the project catalog lookup that BuildOne already made,
                        // because only single-fixture evidence is passed in.
                        if (HdlRuleProjectFixtureCatalog.Find(ruleId) != null)
                                return (HdlRuleProofStatus.Proven, HdlRuleProofKind.DedicatedProjectFixtureSet);

                        // An Implemented rule without any dedicated fixture is Mapped, with its
                        // kind taken from the weaker evidence sources.
                        return (
                                HdlRuleProofStatus.Mapped,
                                WeakestEvidenceKind(ruleId, emitters));
                }

                // Every implementation status other than Implemented falls through to Partial,
                // whatever fixtures the rule has.
                return (
                        HdlRuleProofStatus.Partial,
                        WeakestEvidenceKind(ruleId, emitters));
        }

        /// <summary>
        /// Picks the strongest of the two weak evidence sources. Emitter paths matching a grammar
        /// manifest case win over the audit fixture list, and None is returned when neither
        /// applies.
        /// </summary>
        private static HdlRuleProofKind WeakestEvidenceKind(
                string ruleId,
                List<string> emitters)
        {
                // One matching path is enough. The paths include both the mapped internal ids and
                // the direct emitter type, and each is looked up as a key of
                // PositiveTriggerFixtureProof.
                if (emitters.Any(HdlRuleCoverageCatalog.PositiveTriggerFixtureProof.ContainsKey))
                        return HdlRuleProofKind.GrammarManifestCase;

                // For example, V1364_0047 is in the audit set. If it is Implemented, has no
                // dedicated fixture and no emitter path matches, it is classified Mapped with kind
                // AuditFixturePresent.
                if (AuditFixtureRuleIds.Contains(ruleId))
                        return HdlRuleProofKind.AuditFixturePresent;

                return HdlRuleProofKind.None;
        }

}
}
