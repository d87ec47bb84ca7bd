using System;
using System.Collections.Generic;
using System.Linq;

namespace TalnoLor.HdlEngine.Analysis
{
    /// <summary>
    /// Pure helpers that turn case-coverage findings into the plain-English
    /// fragments a case-coverage diagnostic message is built from.
    /// <see cref="FormatMissingValues"/> turns the list of selector values that
    /// no arm covers into a readable list, listing them only when there are few;
    /// otherwise naming a sample and generalizing with "N values".
    /// <see cref="DescribeCaseFlavor"/> names the statement
    /// ("unique if statement", "priority case statement", ...).
    /// </summary>
    internal static class HdlCaseCoverageFormatter
    {
        /// <summary>
        /// When more than this many separate gaps exist, the message names one
        /// representative sample and generalizes rather than listing them all.
        /// </summary>
        private const int MaxGroupsToList = 6;

        /// <summary>
        /// When the case selector's own text is longer than this (e.g. a whole
        /// concatenation expression), a generic reference is used instead of
        /// naming it.
        /// </summary>
        private const int MaxSelectorTextLength = 40;

        /// <summary>
        /// Formats <paramref name="values"/> as a plain-English list, grouping
        /// contiguous runs into ranges:
        /// <c>"1 and 2"</c>, <c>"2 through 4"</c>,
        /// <c>"6, 9, and 12"</c>, <c>"2 through 4, 6, and 10 through 11"</c>.
        ///
        /// <para>When more than <see cref="MaxGroupsToList"/> separate groups
        /// exist, or <paramref name="totalMissingCount"/> exceeds the number of
        /// distinct values given (i.e. the values are only a sample),
        /// names one representative value and generalizes with
        /// <paramref name="totalMissingCount"/>, e.g.
        /// <c>"47 values are not handled, including 3."</c>.</para>
        /// </summary>
        public static string FormatMissingValues(IReadOnlyList<ulong> values, long totalMissingCount)
        {
            // Returning early guarantees groups[0] exists in the branch below.
            if (values.Count == 0)
                return "";

            // Distinct matters twice: a duplicate would split a run, since [3, 3, 4] has 3 != 3 +
            // 1 and so gives two groups, and the sample test below compares against the distinct
            // count.
            var sorted = values.Distinct().OrderBy(v => v).ToList();
            var groups = GroupContiguous(sorted);
            // The values count as a sample when the caller reports more gaps than it passed, e.g.
            // 47 total with 5 values given.
            bool representativeSampled = totalMissingCount > sorted.Count;

            if (groups.Count > MaxGroupsToList || representativeSampled)
            {
                // Name ONE representative value (the smallest uncovered
                // selector value or range) and state the total.
                string representative = FormatGroup(groups[0]);
                // Singular and plural forms, e.g. "1 value is not handled, including 3." versus
                // "47 values are not handled, including 2 through 4."
                return $"{totalMissingCount} value{(totalMissingCount == 1 ? "" : "s")} {(totalMissingCount == 1 ? "is" : "are")} not handled, including {representative}.";
            }

            return JoinWithAnd(groups.Select(FormatGroup).ToList());
        }

        private static List<(ulong Low, ulong High)> GroupContiguous(List<ulong> sorted)
        {
            var groups = new List<(ulong Low, ulong High)>();
            int i = 0;
            while (i < sorted.Count)
            {
                ulong low = sorted[i];
                ulong high = low;
                int j = i + 1;
                // Extends the run while each next value is exactly one more, e.g. [2, 3, 4, 6, 10,
                // 11] gives (2,4), (6,6), (10,11). high + 1 cannot wrap here: the list is sorted
                // and distinct, so ulong.MaxValue can only be the last element and the loop stops
                // first.
                while (j < sorted.Count && sorted[j] == high + 1) { high = sorted[j]; j++; }
                groups.Add((low, high));
                i = j;
            }
            return groups;
        }

        private static string FormatGroup((ulong Low, ulong High) g)
            => g.Low == g.High ? $"{g.Low}" : $"{g.Low} through {g.High}";

        /// <summary>Joins items as "A", "A and B", or "A, B, and C".</summary>
        public static string JoinWithAnd(IReadOnlyList<string> items)
        {
            if (items.Count == 0) return "";
            if (items.Count == 1) return items[0];
            if (items.Count == 2) return items[0] + " and " + items[1];
            // Keeps the comma before "and" when there are three or more items.
            return string.Join(", ", items.Take(items.Count - 1)) + ", and " + items[items.Count - 1];
        }

        /// <summary>
        /// e.g. ["CASE_DONE", "CASE_ERROR", "CASE_IDLE"] -> "'CASE_DONE', 'CASE_ERROR', and 'CASE_IDLE'".
        /// </summary>
        public static string FormatMissingEnumMembers(IReadOnlyList<string> memberNames)
            => JoinWithAnd(memberNames.Select(n => "'" + n + "'").ToList());

        /// <summary>
        /// Names the statement for the message, e.g. "unique if statement"
        /// (<c>DescribeCaseFlavor("IF", "UNIQUE")</c>),
        /// "case statement" (<c>DescribeCaseFlavor("CASE", "")</c>, a plain
        /// case), "unique case statement", "priority case statement".
        /// </summary>
        public static string DescribeCaseFlavor(string? kindText, string? qualifierText)
        {
            // A null or empty kind falls back to "case".
            string shape = string.IsNullOrEmpty(kindText) ? "case" : kindText.ToLowerInvariant();
            return string.IsNullOrEmpty(qualifierText)
                ? shape + " statement"
                : qualifierText.ToLowerInvariant() + " " + shape + " statement";
        }

        /// <summary>
        /// A capitalized variant of <see cref="DescribeCaseFlavor"/> without the
        /// "statement" suffix, e.g. <c>DescribeCaseFlavorShort("IF", "UNIQUE") ==
        /// "Unique if"</c>, <c>DescribeCaseFlavorShort("CASE", "") == "Case"</c>.
        /// Used where the flavor phrase is the first word of a sentence.
        /// </summary>
        public static string DescribeCaseFlavorShort(string? kindText, string? qualifierText)
        {
            string shape = string.IsNullOrEmpty(kindText) ? "case" : kindText.ToLowerInvariant();
            string lowered = string.IsNullOrEmpty(qualifierText)
                ? shape
                : qualifierText.ToLowerInvariant() + " " + shape;
            // Capitalize just the leading word for a sentence-initial phrase.
            return char.ToUpperInvariant(lowered[0]) + lowered.Substring(1);
        }

        /// <summary>
        /// Returns <paramref name="selectorText"/> trimmed when it's short
        /// enough to be a useful reference, or a generic "the case selector"
        /// when it's empty/too long (see <see cref="MaxSelectorTextLength"/>).
        /// </summary>
        public static string DescribeSelector(string? selectorText)
        {
            if (string.IsNullOrWhiteSpace(selectorText))
                return "the case selector";
            // The text is trimmed before its length is measured, so surrounding whitespace does
            // not push it past the limit. A selector of exactly MaxSelectorTextLength characters
            // is still named.
            string trimmed = selectorText!.Trim();
            return trimmed.Length <= MaxSelectorTextLength ? trimmed : "the case selector";
        }
    }
}
