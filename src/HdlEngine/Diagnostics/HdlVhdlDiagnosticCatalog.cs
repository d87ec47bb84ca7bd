/*
 * Holds the fixed user-facing copy for the thirteen VHDL structure rules, VHDL0001 to VHDL0013.
 * Each entry pairs an id constant with a severity, title, message and suggestion. The entries are
 * built once into a list, and that list is indexed by rule id into an ordinal dictionary. Contains
 * and TryGet answer lookups from that dictionary. Callers use the public constants rather than
 * literal strings, so a finding's id and its catalog entry stay in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalnoLor.HdlEngine.Diagnostics;

/// <summary>
/// Central, bounded, read-only catalog of VHDL design-structure / unclosed-region
/// diagnostics. This is the single source for the VHDL0001-VHDL0013 rule IDs and their
/// user-facing copy.
///
/// This catalog provides IDENTITY, SEVERITY, TITLE, MESSAGE and SUGGESTION only.
/// </summary>
internal static class HdlVhdlDiagnosticCatalog
{
    /// <summary>Lexical rule.</summary>
    public const string UnclosedString = "VHDL0001";

    /// <summary>Strict end-guard violation rules.</summary>
    public const string EndEntityWithoutMatch = "VHDL0002";
    /// <summary>
    /// The remaining end-guard ids fall under the VHDL0002 summary above. Lookups compare ids
    /// ordinally, so a caller passing "vhdl0003" or an id with surrounding spaces gets no entry.
    /// </summary>
    public const string EndArchitectureWithoutMatch = "VHDL0003";
    public const string EndProcessWithoutMatch = "VHDL0004";
    public const string EndCaseWithoutMatch = "VHDL0005";
    public const string EndLoopWithoutMatch = "VHDL0006";

    /// <summary>Unclosed-pair rules, one per opener.</summary>
    public const string EntityNotClosed = "VHDL0007";
    /// <summary>
    /// The unclosed-pair ids mirror the end-guard ids opener by opener, offset by five. For
    /// example, EndEntityWithoutMatch VHDL0002 pairs with EntityNotClosed VHDL0007, and
    /// EndLoopWithoutMatch VHDL0006 pairs with LoopNotClosed VHDL0011. Keep that correspondence
    /// when adding an opener to both groups.
    /// </summary>
    public const string ArchitectureNotClosed = "VHDL0008";
    public const string ProcessNotClosed = "VHDL0009";
    public const string CaseNotClosed = "VHDL0010";
    public const string LoopNotClosed = "VHDL0011";

    /// <summary>Paren-balance rules.</summary>
    public const string UnmatchedCloseParen = "VHDL0012";
    /// <summary>
    /// VHDL0013 is the highest id here. A new rule needs a new constant plus a matching entry in
    /// Entries, or Contains and TryGet will not recognise it.
    /// </summary>
    public const string UnmatchedOpenParen = "VHDL0013";

    /// <summary>
    /// The list holds thirteen entries in ascending id order: one lexical, five end-guard, five
    /// unclosed-pair and two paren rules. Every severity is "error". The order matters only for
    /// callers that enumerate Entries, since lookups go through ById.
    /// </summary>
    public static readonly IReadOnlyList<HdlVhdlDiagnosticEntry> Entries = new List<HdlVhdlDiagnosticEntry>
    {
        // ------------------------------------------------------------------
        // VHDL0001 - Unclosed string literal (lexical).
        // ------------------------------------------------------------------
        new HdlVhdlDiagnosticEntry(
            UnclosedString,
            "error",
            "Unclosed string literal",
            "A VHDL string literal is not closed before the end of the line.",
            "Add the missing closing double-quote to the string literal."),

        // ------------------------------------------------------------------
        // VHDL0002-0006 - Strict end-guard violations ("end <opener>" with no open keyword).
        // ------------------------------------------------------------------
        new HdlVhdlDiagnosticEntry(
            EndEntityWithoutMatch,
            "error",
            "'end entity' without a matching 'entity'",
            "An 'end entity' was found with no open 'entity' declaration to close.",
            "Remove the stray 'end entity', or add the matching 'entity' declaration."),

        new HdlVhdlDiagnosticEntry(
            EndArchitectureWithoutMatch,
            "error",
            "'end architecture' without a matching 'architecture'",
            "An 'end architecture' was found with no open 'architecture' body to close.",
            "Remove the stray 'end architecture', or add the matching 'architecture' declaration."),

        new HdlVhdlDiagnosticEntry(
            EndProcessWithoutMatch,
            "error",
            "'end process' without a matching 'process'",
            "An 'end process' was found with no open 'process' to close.",
            "Remove the stray 'end process', or add the matching 'process' statement."),

        new HdlVhdlDiagnosticEntry(
            EndCaseWithoutMatch,
            "error",
            "'end case' without a matching 'case'",
            "An 'end case' was found with no open 'case' statement to close.",
            "Remove the stray 'end case', or add the matching 'case' statement."),

        new HdlVhdlDiagnosticEntry(
            EndLoopWithoutMatch,
            "error",
            "'end loop' without a matching 'loop'",
            "An 'end loop' was found with no open 'loop' to close.",
            "Remove the stray 'end loop', or add the matching 'loop' statement."),

        // ------------------------------------------------------------------
        // VHDL0007-0011 - Unclosed pairs (entity / architecture / process / case / loop).
        // ------------------------------------------------------------------
        new HdlVhdlDiagnosticEntry(
            EntityNotClosed,
            "error",
            "'entity' is not closed with 'end entity'",
            "An 'entity' declaration was opened but never closed with a matching 'end entity'.",
            "Add the matching 'end entity' (the explicit-keyword form is recommended)."),

        new HdlVhdlDiagnosticEntry(
            ArchitectureNotClosed,
            "error",
            "'architecture' is not closed with 'end architecture'",
            "An 'architecture' body was opened but never closed with a matching 'end architecture'.",
            "Add the matching 'end architecture' (the explicit-keyword form is recommended)."),

        new HdlVhdlDiagnosticEntry(
            ProcessNotClosed,
            "error",
            "'process' is not closed with 'end process'",
            "A 'process' was opened but never closed with a matching 'end process'.",
            "Add the matching 'end process'."),

        new HdlVhdlDiagnosticEntry(
            CaseNotClosed,
            "error",
            "'case' is not closed with 'end case'",
            "A 'case' statement was opened but never closed with a matching 'end case'.",
            "Add the matching 'end case'."),

        new HdlVhdlDiagnosticEntry(
            LoopNotClosed,
            "error",
            "'loop' is not closed with 'end loop'",
            "A 'loop' was opened but never closed with a matching 'end loop'.",
            "Add the matching 'end loop'."),

        // ------------------------------------------------------------------
        // VHDL0012-0013 - Parentheses balance.
        // ------------------------------------------------------------------
        new HdlVhdlDiagnosticEntry(
            UnmatchedCloseParen,
            "error",
            "Unmatched ')'",
            "A closing parenthesis has no matching opening parenthesis.",
            "Remove the extra ')', or add the matching '('."),

        new HdlVhdlDiagnosticEntry(
            UnmatchedOpenParen,
            "error",
            "Unmatched '(' - missing closing ')'",
            "An opening parenthesis is never closed.",
            "Add the missing ')', or remove the extra '('.")
    };

    /// <summary>
    /// This field must stay below Entries because static field initializers run in textual order;
    /// if moved above, Entries would still be null when ToDictionary runs. ToDictionary throws on a
    /// repeated RuleId, so two entries sharing an id make the type's static initialization fail,
    /// and every later use of the class then throws. The ordinal comparer makes lookups exact and
    /// case-sensitive. Passing a null id to Contains or TryGet throws from the dictionary instead
    /// of returning false or null.
    /// </summary>
    private static readonly Dictionary<string, HdlVhdlDiagnosticEntry> ById =
        Entries.ToDictionary(e => e.RuleId, StringComparer.Ordinal);

    /// <summary>Returns whether the supplied id is one of the VHDL design-structure rule IDs.</summary>
    public static bool Contains(string ruleId) => ById.ContainsKey(ruleId);

    /// <summary>Identity lookup. Returns the catalog entry for a VHDL rule id, or null when absent.</summary>
    public static HdlVhdlDiagnosticEntry? TryGet(string ruleId) =>
        ById.TryGetValue(ruleId, out var entry) ? entry : null;
}

/// <summary>
/// One VHDL design-structure catalog entry. The contract is identity + severity +
/// title + message + suggestion only.
/// </summary>
internal sealed record HdlVhdlDiagnosticEntry(
    string RuleId,
    string Severity,
    string Title,
    string Message,
    string Suggestion);
