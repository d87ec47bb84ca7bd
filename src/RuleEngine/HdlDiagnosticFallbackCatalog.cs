/*
 * Holds the hand-written list of internal diagnostic IDs allowed to have no existing rule mapping,
 * each paired with a reason string. HdlDiagnosticRegistry.Classify reads this list only after
 * finding that an ID has neither a Verilog nor a SystemVerilog mapping whose rule is present in
 * the loaded rules. It then copies the matching entry's Reason into
 * HdlDiagnosticClassification.FallbackReason, and that non-null reason is what lets IsApproved
 * become true for such an ID. An entry for an ID that does have an existing mapped rule is never
 * read, because Classify skips the lookup when isFallback is false.
 */
namespace TalnoLor.HdlEngine.RuleEngine;

/// <summary>
/// One approved fallback entry: an internal diagnostic that has no dedicated rule mapping,
/// along with the reason why mapping it to a near-enough existing rule would be wrong or
/// misleading.
/// </summary>
internal sealed record HdlDiagnosticFallbackEntry(string InternalId, string Reason);

/// <summary>
/// Explicit, reviewable list of internal diagnostics that are approved to use the
/// "no exact rule" fallback path.
/// </summary>
internal static class HdlDiagnosticFallbackCatalog
{
    /// <summary>
    /// Classify searches this list linearly with FirstOrDefault and plain string ==, so a match
    /// must be exact and case-sensitive. For example, "HDLP0058" finds the first entry, but
    /// "hdlp0058" finds nothing and leaves FallbackReason null. Entry order affects the result only
    /// if an ID appears twice, and then the first entry's reason wins. Removing an entry makes that
    /// ID unapproved unless a mapped rule for it exists. Adding an ID that no diagnostic-ID
    /// constant class declares has no effect on ClassifyAll, which classifies only discovered IDs.
    /// </summary>
    public static readonly IReadOnlyList<HdlDiagnosticFallbackEntry> Entries = new List<HdlDiagnosticFallbackEntry>
    {
        new("HDLP0058",
            "Defensive-only diagnostic (TrailingTokensAfterExpression) with no known reachable trigger through normal " +
            "input given the parser's closed-slice expression boundaries (HdlParser's own boundaries are already " +
            "correct); kept without a rule mapping unless testing proves a real trigger."),

        new("HDLP0073",
            "No dedicated JSON rule exists for 'bind' statement target-name syntax in either rule catalog " +
            "(verified); bind is a shallow, parser-only construct - see Docs/KnownUnsupportedSyntax.md."),

        new("HDLP0074",
            "No dedicated JSON rule exists for 'bind' statement checker-name syntax in either rule catalog " +
            "(verified); bind is a shallow, parser-only construct - see Docs/KnownUnsupportedSyntax.md."),

        new("HDLP0075",
            "No dedicated JSON rule exists for 'bind' statement instance-name syntax in either rule catalog " +
            "(verified); bind is a shallow, parser-only construct - see Docs/KnownUnsupportedSyntax.md."),

        new("HDLP0076",
            "No dedicated JSON rule exists for 'bind' statement connection-list syntax in either rule catalog " +
            "(verified); bind is a shallow, parser-only construct - see Docs/KnownUnsupportedSyntax.md."),

        new("HDLP0077",
            "No dedicated JSON rule exists for a clocking block header's missing event expression. SV1800_0096 " +
            "(used by the sibling HDLP0078) covers only the endclocking BALANCE, a different failure - reusing it " +
            "here would be an inaccurate 'near-enough' match, the same trap avoided elsewhere in HdlDiagnosticRuleMapper."),

        new("HDLP0081",
            "v0.3.32: no dedicated JSON rule exists for 'this advanced SVA construct is recognized but not " +
            "implemented' (throughout/within/intersect/first_match/strong/weak/not-property/ " +
            "sync_accept_on/accept_on/reject_on/s_eventually/eventually/until/until_with, a local variable declared " +
            "inside a property/sequence body, a direct recursive property/sequence self-reference, or a multi-instance " +
            "bind target-instance list) - this is a project scope-cut, not an IEEE syntax violation, so no real rule " +
            "ID would honestly describe it; see Docs/KnownUnsupportedSyntax.md's v0.3.32 section. v0.3.130: " +
            "HdlParser.UnsupportedSvaConstructNames is now EMPTY - 'dist', its last member, is parsed structurally " +
            "via ParseDistributionList - so this diagnostic is no longer reachable for any SUPPORTED SVA construct. " +
            "It is retained (not retired) because the scan machinery it belongs to still guards structured parsing, " +
            "and a future scope-cut would repopulate the set; the multi-instance bind target-instance list remains a " +
            "live emitter. The mapping stays honest either way."),

        new("HDLX0011",
            "No dedicated JSON rule exists for macro-invocation recursion (verified against both rule files); " +
            "reusing the macro-DEFINITION-syntax rule (V1364_0089/SV1800_0106) would misdescribe a different " +
            "construct (the call site, not the `define site)."),

        new("HDLX0012",
            "No dedicated JSON rule exists for function-like macro argument-count mismatch at the call site " +
            "(verified against both rule files); same reasoning as HDLX0011."),

        new("HDLX0013",
            "No dedicated JSON rule exists for a malformed function-like macro invocation at the call site " +
            "(verified against both rule files); same reasoning as HDLX0011."),

        new("HDLX0019",
            "No dedicated JSON rule exists for a compiler directive that is recognized but whose " +
            "analysis-relevant effect is unsupported (verified against both rule files) - the IEEE " +
            "directive-syntax rules describe malformed syntax, not a recognized-but-unsupported directive; " +
            "same honest-fallback precedent as HDLX0011-0014."),

        new("HDLW0016",
            "No dedicated catalog rule fits 'enum literal value out of the enum's declared range' (verified)."),

        new("HDLW0017",
            "No dedicated catalog rule fits 'unknown struct field name' (verified)."),

        new("HDLW0020",
            "No dedicated catalog rule fits 'unknown interface type on a bare-typed port' (verified) - " +
            "SV1800_0041/0042/0043 were checked and describe different constructs entirely."),

        new("HDLW0021",
            "No dedicated catalog rule fits 'unknown modport name on a known interface' (verified)."),

        new("HDLW0022",
            "No dedicated catalog rule fits 'duplicate modport name within one interface' (verified) - " +
            "modports are IEEE 1800-only, so no Verilog-side rule could ever apply either way."),

        new("HDLW0023",
            "No dedicated catalog rule fits 'modport entry names an undeclared interface signal' (verified)."),

        new("HDLW0024",
            "No dedicated catalog rule fits 'unknown interface member access' (verified) - the " +
            "interface-member analog of HDLW0017 UnknownStructField."),

        new("HDLW0025",
            "No dedicated catalog rule fits 'assignment drives an input-direction modport signal' (verified)."),
        new("HDLW0099",
            "No dedicated catalog rule fits 'interface member is not exposed by the selected modport view' " +
            "(verified) - the visibility analog of HDLW0025's direction check; modports are IEEE 1800-only, " +
            "so no Verilog-side rule could apply either way."),

        new("HDLW0027",
            "No dedicated catalog rule fits 'explicit import names a symbol the package doesn't declare' " +
            "(verified), same SV1800_0049 mismatch as the sibling import checks."),

        new("HDLW0028",
            "No dedicated catalog rule fits 'two wildcard imports ambiguously declare the same referenced name' " +
            "(verified), same SV1800_0049 compilation-order mismatch as the sibling import checks."),

        new("HDLW0029",
            "No dedicated catalog rule fits 'a package's own import chain cycles back to itself' (verified), " +
            "same SV1800_0049 mismatch as the sibling import checks."),

        new("HDLW0033",
            "No dedicated catalog rule fits 'unpacked array element index out of range' (verified) - distinct " +
            "from InvalidBitSelect (HDLW0009), which is a PACKED bit-select out of range."),

        new("HDLX0014",
            "No dedicated JSON rule exists for a SystemVerilog '``' token-paste result that cannot form a " +
            "single valid token (verified against both rule files); same reasoning as HDLX0011-0013 - the " +
            "call-site behavior of a macro construct, not the `define site itself."),

        new("HDLP0086",
            "No dedicated JSON rule exists for 'disable' statement malformation (IEEE 1364/1800 section 9.6) in " +
            "either rule catalog - verified by searching both by keyword ('disable') and by IEEE section " +
            "reference; unlike 'wait' (9.7, V1364_0061) and fork/join (V1364_0063/SV1800_0063), no rule anywhere " +
            "covers this construct."),

        new("HDLP0090",
            "No dedicated rule fits a malformed class HEADER/body shape distinct from the missing-'endclass' " +
            "case - SV1800_0084 ('Class Must End With Endclass', used by HDLP0091) covers only that one " +
            "specific failure; verified no broader 'class declaration syntax' rule exists in either catalog."),

        new("HDLP0099",
            "No dedicated rule fits a malformed checker HEADER/body shape distinct from the missing-'endchecker' " +
            "case - SV1800_0044 ('Checker Must End With Endchecker', used by HDLP0100) covers only that one " +
            "specific failure; verified no broader 'checker declaration syntax' rule exists in either catalog - " +
            "same pattern as HDLP0090/MalformedClass."),

        new("HDLW0044",
            "No dedicated catalog rule fits 'a struct's own field-type chain refers back to itself' (verified) - " +
            "the struct-field analog of CyclicTypedef (HDLW0019), which has the same fallback reasoning."),

        new("HDLP0105",
            "No dedicated JSON rule exists for a missing boolean/sequence/property operand inside an " +
            "SVA expression (verified) - a local malformation, not an IEEE lint rule."),

        new("HDLP0106",
            "No dedicated JSON rule exists for a missing '##' cycle-delay value (verified) - same " +
            "SVA-malformation reasoning as HDLP0105."),

        new("HDLP0107",
            "No dedicated JSON rule exists for a missing right operand of a sequence operator " +
            "(throughout/within/intersect) (verified) - same SVA-malformation reasoning as HDLP0105."),

        new("HDLP0108",
            "No dedicated JSON rule exists for a missing property-operator operand (verified) - same " +
            "SVA-malformation reasoning as HDLP0105."),

        new("HDLP0109",
            "No dedicated JSON rule exists for a malformed accept_on/reject_on abort-condition clause " +
            "(verified) - same SVA-malformation reasoning as HDLP0105."),

        new("HDLP0110",
            "No dedicated JSON rule exists for a malformed property 'case(...)...endcase' (verified) - " +
            "same SVA-malformation reasoning as HDLP0105."),

        new("HDLP0111",
            "No dedicated JSON rule exists for a malformed property 'if(...)' then/else clause (verified) - " +
            "same SVA-malformation reasoning as HDLP0105."),

        new("HDLP0150",
            "No dedicated JSON rule exists for malformed defparam statement syntax in either catalog " +
            "(verified) - V1364_0037 is the semantic localparam-override rule and V1364_0034 covers " +
            "parameter declarations (LRM 4.10.1), not defparam statements (12.2.1)."),

        new("HDLP0175",
            "No catalog rule describes a malformed 'timeunit'/'timeprecision' DECLARATION SHAPE (a missing " +
            "value, a missing ';', or a malformed '/' second value) in either rule file - verified by " +
            "searching both by keyword and by IEEE section. SV1800_0017/SV1800_0018 are " +
            "lexer-token rules about the time LITERAL itself (emitted by HDLL0019/HDLP0188), and " +
            "SV1800_0024-0026 are the semantic precision/order/consistency rules (emitted by " +
            "HDLW0101-HDLW0103); none of the five describes the declaration's syntax, so reusing one would be " +
            "the inaccurate near-match this mapper avoids everywhere else."),

        new("HDLP0189",
            "No catalog rule describes a malformed ASSIGNMENT PATTERN shape (\"'{ ... }\", IEEE 1800-2023 " +
            "§10.9) in either rule file - verified by searching both by keyword and by IEEE section. " +
            "SV1800_0055-0058 are the four SEMANTIC structure/array-literal rules (brace nesting versus " +
            "the target's real layout, and the presence of a resolvable type); a pattern whose braces do " +
            "not even close has no layout and no type to compare against, so none of the four honestly " +
            "applies to it. Reusing one would be the inaccurate near-match this mapper avoids everywhere " +
            "else."),

        new("HDLP0190",
            "No catalog rule describes a DUPLICATE 'default:' entry inside an assignment pattern in either " +
            "rule file - verified by keyword and by IEEE section. SV1800_0055-0058 are the four semantic " +
            "structure/array-literal rules (nesting versus the target's real layout, and the presence of a " +
            "resolvable type); a repeated 'default' is a defect in the pattern's own entry list, " +
            "independent of any target layout, so none of the four honestly applies. Same reasoning as " +
            "HDLP0189 above."),

        new("HDLX0020",
            "No JSON rule exists or should exist for a macro expansion that exceeds RTLStation's safe output " +
            "budget - IEEE 1364-2005 §19 and 1800-2023 §22 define macro semantics and place no bound on " +
            "expanded output, so the limit is a TOOL resource policy rather than a language rule. Same class " +
            "of honest fallback as HDLX0011 (recursive macro expansion), which is likewise a tool-imposed " +
            "bound on a construct the standard describes without limiting."),

        new("HDLX0021",
            "No JSON rule exists or should exist for a source file larger than RTLStation's safe analysis " +
            "limit - file size is outside IEEE 1364/1800 entirely, which specifies a language and not a " +
            "file-system policy. Same reasoning as HDLX0018 (source encoding), which is a file-level property " +
            "the standards likewise do not describe."),

        new("HDLX0023",
            "No JSON rule exists or should exist for included files producing more text than RTLStation's " +
            "safe budget - the standards bound `include NESTING (1364-2005 §19.5 recommends a minimum " +
            "supported depth) but place no bound on total spliced output, so this is a TOOL resource policy. " +
            "Same reasoning as HDLX0020 (macro expansion budget), whose ceiling this shares."),

        new("HDLX0015",
            "No dedicated JSON rule exists for an unterminated 'translate_off'/'translate_on' vendor pragma " +
            "pair in either rule catalog (verified) - these are a Xilinx/Synopsys synthesis-tool convention, " +
            "not an IEEE 1364/1800 construct."),
        new("HDLX0024",
            "No dedicated JSON rule exists for an unterminated '`pragma protect begin_protected' envelope " +
            "(verified) - the protect pragmas are an IEEE 1735 tooling convention carried in a compiler " +
            "directive the 1364/1800 grammars leave to the tool; same vendor-pragma reasoning as HDLX0015."),

        new("HDLX0016",
            "No dedicated JSON rule exists for a stray 'translate_on' with no matching 'translate_off' " +
            "(verified); same vendor-pragma reasoning as HDLX0015."),

        new("HDLX0017",
            "No dedicated JSON rule exists for a nested 'translate_off' (verified); same vendor-pragma " +
            "reasoning as HDLX0015."),

        new("HDLP0147",
            "No JSON rule exists or should exist for exceeding the parser's nesting depth limit - this is an " +
            "engine safety rail (HdlAnalysisLimits.MaxParserRecursionDepth), not an IEEE 1364/1800 language " +
            "violation."),

        new("HDLP0148",
            "No JSON rule exists or should exist for reaching the per-analysis diagnostic budget - this " +
            "reports engine truncation (HdlAnalysisLimits.MaxDiagnosticsPerAnalysis), not a property of the " +
            "analyzed source."),

        new("HDLP0154",
            "No dedicated catalog rule fits 'the optional end label after a closing keyword names a " +
            "different construct than the one being closed' (IEEE 1800-2023 §3.4, verified) - the catalog " +
            "has no end-label rule for any design unit."),

        new("HDLP0153",
            "No JSON rule exists or should exist for exhausting the construct-recovery token budget - " +
            "this is an engine safety rail (HdlParser.MaxRecoveryTokens) reporting that resynchronization " +
            "stopped deliberately, exactly like HDLP0147 and HDLP0148, not an IEEE 1364/1800 language violation."),

        new("HDLX0018",
            "No JSON rule exists or should exist for a source file whose bytes are not valid in its " +
            "declared/assumed encoding - file encoding is outside IEEE 1364/1800, which specifies a " +
            "character set and not a byte encoding. See HdlSourceTextLoader for the policy.")
    };
}
