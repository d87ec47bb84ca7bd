using System;
using System.Collections.Generic;

namespace TalnoLor.HdlEngine.Coverage
{
    /// <summary>
    /// No-ratchet debt baseline. ``RuleIds`` is an empty set, and the
    /// pinned debt count is zero.
    /// </summary>
    internal static class HdlRuleProofDebtBaseline
    {
        /// <summary>
        /// Zero matches the empty RuleIds set below.
        /// </summary>
        public const int PinnedDebtCount = 0;

        /// <summary>
        /// Ordinal, like the other rule-id sets in this namespace.
        /// </summary>
        public static readonly IReadOnlySet<string> RuleIds =
                new HashSet<string>(StringComparer.Ordinal);
    }
}
