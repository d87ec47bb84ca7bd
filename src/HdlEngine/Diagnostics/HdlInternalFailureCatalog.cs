using System;
using System.Collections.Generic;
using System.Linq;

namespace TalnoLor.HdlEngine.Diagnostics;

/// <summary>
/// Central, bounded, read-only catalog of internal-failure and catalog-integrity
/// diagnostics: RTLStation's OWN runtime faults captured during HDL analysis,
/// and the report for an internally produced finding whose RTLC id has
/// no catalog rule. This is the single source for the RTLC0001 and
/// RTLC0002 rule IDs and their user-facing copy.
///
/// These findings are a tool-health channel, NOT language-correctness
/// defects in the HDL being analyzed.
/// </summary>
internal static class HdlInternalFailureCatalog
{
    /// <summary>Internal rule: an unexpected exception escaped per-file HDL rule analysis.</summary>
    public const string InternalAnalysisError = "RTLC0001";

    /// <summary>Internal rule: an internally produced finding has no catalog rule.</summary>
    public const string UnmappedInternalDiagnostic = "RTLC0002";

    /// <summary>
    /// Each rule id constant needs exactly one entry here. An id without one makes Contains return
    /// false and TryGet return null. List order is only the order callers see when enumerating.
    /// </summary>
    public static readonly IReadOnlyList<HdlInternalFailureEntry> Entries = new List<HdlInternalFailureEntry>
    {
        // ------------------------------------------------------------------
        // RTLC0001 - Internal analysis error.
        // ------------------------------------------------------------------
        new HdlInternalFailureEntry(
            InternalAnalysisError,
            "error",
            "Internal analysis error",
            "RTLStation hit an unexpected internal error while analyzing this file. This is a tool problem, not a defect in your HDL.",
            "See the RTLStation application log for details and report the issue with the log and the file that triggered it."),

        // ------------------------------------------------------------------
        // RTLC0002 - Internal diagnostic mapping error.
        // ------------------------------------------------------------------
        new HdlInternalFailureEntry(
            UnmappedInternalDiagnostic,
            "error",
            "Internal diagnostic mapping error",
            "RTLStation produced a finding whose internal id has no catalog rule. This is a tool integrity problem, not a defect in your HDL.",
            "See the RTLStation application log for the internal id and report the issue so the missing rule mapping can be added.")
    };

    /// <summary>
    /// Must stay declared after Entries, because static initializers run in textual order and
    /// Entries would otherwise still be null. A repeated RuleId makes ToDictionary throw, failing
    /// the class's initialization on first use. Comparison is ordinal, so "rtlc0001" is not found,
    /// and a null id throws from the dictionary.
    /// </summary>
    private static readonly Dictionary<string, HdlInternalFailureEntry> ById =
        Entries.ToDictionary(e => e.RuleId, StringComparer.Ordinal);

    /// <summary>Returns whether the supplied id is one of the internal rule IDs (RTLC0001/RTLC0002).</summary>
    public static bool Contains(string ruleId) => ById.ContainsKey(ruleId);

    /// <summary>Identity lookup. Returns the catalog entry for an internal rule id, or null when absent.</summary>
    public static HdlInternalFailureEntry? TryGet(string ruleId) =>
        ById.TryGetValue(ruleId, out var entry) ? entry : null;
}

/// <summary>
/// One internal-failure / catalog-integrity catalog entry. The contract is identity
/// + severity + title + message + suggestion only.
/// </summary>
internal sealed record HdlInternalFailureEntry(
    string RuleId,
    string Severity,
    string Title,
    string Message,
    string Suggestion);
