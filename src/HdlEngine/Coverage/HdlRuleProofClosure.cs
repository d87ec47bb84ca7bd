using System;
using System.Collections.Generic;
using System.Linq;
using TalnoLor.HdlEngine.RuleEngine;

namespace TalnoLor.HdlEngine.Coverage
{
    /// <summary>
    /// Implemented rules that lack a dedicated fixture proof, and fixture
    /// catalog entries that no longer match an Implemented rule.
    /// </summary>
    internal static class HdlRuleProofClosure
    {
        /// <summary>
        /// Shared with DescribeMissing. Two missing ids render as this prefix followed by "A, B".
        /// </summary>
        public const string MissingPrefix =
                "Implemented rules missing dedicated fixture proof: ";

        /// <summary>
        /// Union of single-file and project fixture coverage. An id in both catalogs counts once.
        /// </summary>
        public static IReadOnlySet<string> CoveredRuleIds()
        {
                var covered = new HashSet<string>(
                        HdlRuleFixtureCatalog.CoveredRuleIds,
                        StringComparer.Ordinal);
                covered.UnionWith(HdlRuleProjectFixtureCatalog.CoveredRuleIds);
                return covered;
        }

        /// <summary>
        /// Implemented rules, neither excluded nor unsupported, that are not
        /// covered by a dedicated fixture or project fixture catalog entry.
        /// </summary>
        public static IReadOnlyList<string> FindMissing()
                => FindMissing(HdlRuleProofCatalog.BuildAll(), CoveredRuleIds());

        /// <summary>
        /// Excluded and unsupported rules are skipped even when Implemented. Distinct collapses ids
        /// registered by more than one rule set. Empty input yields an empty list.
        /// </summary>
        public static IReadOnlyList<string> FindMissing(
                IEnumerable<HdlRuleProofRecord> records,
                IReadOnlySet<string> coveredRuleIds)
                => records
                        .Where(r => r.Implementation
                                == HdlRuleImplementationStatus.Implemented)
                        .Where(r => r.Proof != HdlRuleProofStatus.Excluded
                                && r.Proof != HdlRuleProofStatus.Unsupported)
                        .Select(r => r.RuleId)
                        .Where(id => !coveredRuleIds.Contains(id))
                        .Distinct(StringComparer.Ordinal)
                        .OrderBy(id => id, StringComparer.Ordinal)
                        .ToList();

        /// <summary>
        /// Fixture catalog entries that do not correspond to an Implemented
        /// catalog row that is neither excluded nor unsupported.
        /// </summary>
        public static IReadOnlyList<string> FindStale(
                IEnumerable<HdlRuleProofRecord> records,
                IReadOnlySet<string> coveredRuleIds)
        {
                // The same eligibility filter as FindMissing, so an id is never reported as both
                // missing and stale.
                var implemented = records
                        .Where(r => r.Implementation
                                == HdlRuleImplementationStatus.Implemented
                                && r.Proof != HdlRuleProofStatus.Excluded
                                && r.Proof != HdlRuleProofStatus.Unsupported)
                        .Select(r => r.RuleId)
                        .ToHashSet(StringComparer.Ordinal);

                // A covered id is stale when its rule is unregistered, not Implemented, excluded
                // or unsupported. coveredRuleIds is already a set, so no Distinct is needed.
                return coveredRuleIds
                        .Where(id => !implemented.Contains(id))
                        .OrderBy(id => id, StringComparer.Ordinal)
                        .ToList();
        }

        /// <summary>
        /// An empty list still yields the prefix alone.
        /// </summary>
        public static string DescribeMissing(IReadOnlyList<string> missing)
                => MissingPrefix + string.Join(", ", missing);
}
}
