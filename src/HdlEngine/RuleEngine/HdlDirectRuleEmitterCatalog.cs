using System;
using System.Collections.Generic;
using System.Linq;

namespace TalnoLor.HdlEngine.RuleEngine;

/// <summary>The rules emitted directly by a component under their own public id; the first commit carries none of its rows.</summary>
internal static class HdlDirectRuleEmitterCatalog
{
    /// <summary>
    /// This list holds no rows, so Find returns null for every id.
    /// </summary>
    public static readonly IReadOnlyList<HdlDirectRuleEmitterEntry> Entries = new List<HdlDirectRuleEmitterEntry>();

    /// <summary>
    /// Matching is ordinal and case-sensitive. If an id appears twice, the first row wins.
    /// </summary>
    public static HdlDirectRuleEmitterEntry? Find(string ruleId) =>
        Entries.FirstOrDefault(e => string.Equals(e.RuleId, ruleId, StringComparison.Ordinal));
}
