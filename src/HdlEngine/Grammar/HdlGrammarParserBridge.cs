/*
 * Maps AST node kinds to grammar production names and tells which productions exist in Verilog or
 * SystemVerilog. Both lookups read the single ProductionByKind table:
 * TryGetProductionNameForAstKind goes from a kind to its production name, while TryGetProduction
 * searches the table by name and builds a production record. A language key that is not
 * "systemverilog" in some letter case is treated as Verilog. In Verilog, entries flagged
 * SystemVerilog-only and the always_comb, always_ff and always_latch keywords yield null. Neither
 * method keeps state between calls, and the table is only read.
 */
using TalnoLor.HdlEngine.Ast;

namespace TalnoLor.HdlEngine.Grammar;

/// <summary>Links AST node kinds to the grammar productions they are built from, per language ("verilog" / "systemverilog").</summary>
internal static class HdlGrammarParserBridge
{
    /// <summary>
    /// Several kinds share one production name. BreakStatement and ContinueStatement both map to
    /// jump_statement. TaskCallStatement and VoidCastStatement both map to
    /// subroutine_call_statement, and only the second is flagged SystemVerilog-only. A kind absent
    /// from this table has no production in either language.
    /// </summary>
    private static readonly Dictionary<HdlAstNodeKind, (string Production, bool SystemVerilogOnly)> ProductionByKind = new()
    {
        [HdlAstNodeKind.SourceFile] = ("source_text", false),
        [HdlAstNodeKind.ModuleDeclaration] = ("module_declaration", false),
        [HdlAstNodeKind.PortDeclaration] = ("port_declaration", false),
        [HdlAstNodeKind.ParameterDeclaration] = ("parameter_declaration", false),
        [HdlAstNodeKind.LocalparamDeclaration] = ("local_parameter_declaration", false),
        [HdlAstNodeKind.NetDeclaration] = ("net_declaration", false),
        [HdlAstNodeKind.VariableDeclaration] = ("variable_declaration", false),
        [HdlAstNodeKind.ContinuousAssignment] = ("continuous_assign", false),
        [HdlAstNodeKind.ProceduralAssignment] = ("blocking_or_nonblocking_assignment", false),
        [HdlAstNodeKind.ProceduralContinuousAssignment] = ("procedural_continuous_assignment", false),
        [HdlAstNodeKind.AlwaysBlock] = ("always_construct", false),
        [HdlAstNodeKind.InitialBlock] = ("initial_construct", false),
        [HdlAstNodeKind.BeginEndBlock] = ("seq_block", false),
        [HdlAstNodeKind.CaseStatement] = ("case_statement", false),
        [HdlAstNodeKind.CaseItem] = ("case_item", false),
        [HdlAstNodeKind.IfStatement] = ("conditional_statement", false),
        [HdlAstNodeKind.LoopStatement] = ("loop_statement", false),
        [HdlAstNodeKind.GenerateBlock] = ("generate_region", false),
        [HdlAstNodeKind.GenerateFor] = ("loop_generate_construct", false),
        [HdlAstNodeKind.GenerateIf] = ("if_generate_construct", false),
        [HdlAstNodeKind.GenerateCase] = ("case_generate_construct", false),
        [HdlAstNodeKind.GenerateCaseItem] = ("case_generate_item", false),
        [HdlAstNodeKind.ModuleInstantiation] = ("module_instantiation", false),
        [HdlAstNodeKind.ModuleInstance] = ("hierarchical_instance", false),
        [HdlAstNodeKind.PortConnection] = ("port_connection", false),
        [HdlAstNodeKind.DefparamStatement] = ("defparam_assignment", false),
        [HdlAstNodeKind.FunctionDeclaration] = ("function_declaration", false),
        [HdlAstNodeKind.TaskDeclaration] = ("task_declaration", false),
        [HdlAstNodeKind.TaskCallStatement] = ("subroutine_call_statement", false),
        [HdlAstNodeKind.EventControlStatement] = ("procedural_timing_control_statement", false),
        [HdlAstNodeKind.WaitStatement] = ("wait_statement", false),
        [HdlAstNodeKind.DisableStatement] = ("disable_statement", false),
        [HdlAstNodeKind.EventTriggerStatement] = ("event_trigger", false),
        [HdlAstNodeKind.ForkJoinStatement] = ("par_block", false),
        [HdlAstNodeKind.Expression] = ("expression", false),
        [HdlAstNodeKind.LiteralExpression] = ("primary_literal", false),
        [HdlAstNodeKind.IdentifierExpression] = ("hierarchical_identifier", false),
        [HdlAstNodeKind.EscapedIdentifierExpression] = ("escaped_identifier", false),
        [HdlAstNodeKind.SystemFunctionCallExpression] = ("system_tf_call", false),
        [HdlAstNodeKind.FunctionCallExpression] = ("function_subroutine_call", false),
        [HdlAstNodeKind.UnaryExpression] = ("unary_operator", false),
        [HdlAstNodeKind.BinaryExpression] = ("binary_operator", false),
        [HdlAstNodeKind.ConditionalExpression] = ("conditional_expression", false),
        [HdlAstNodeKind.ConcatenationExpression] = ("concatenation", false),
        [HdlAstNodeKind.ReplicationExpression] = ("multiple_concatenation", false),
        [HdlAstNodeKind.BitSelectExpression] = ("bit_select", false),
        [HdlAstNodeKind.PartSelectExpression] = ("part_select_range", false),
        [HdlAstNodeKind.IndexedPartSelectExpression] = ("indexed_range", false),
        [HdlAstNodeKind.ParenthesizedExpression] = ("mintypmax_expression", false),
        [HdlAstNodeKind.RangeExpression] = ("range_expression", false),
        [HdlAstNodeKind.MemberAccessExpression] = ("member_identifier", true),
        [HdlAstNodeKind.TypedefDeclaration] = ("type_declaration", true),
        [HdlAstNodeKind.EnumDeclaration] = ("enum_declaration", true),
        [HdlAstNodeKind.EnumLiteral] = ("enum_name_declaration", true),
        [HdlAstNodeKind.StructDeclaration] = ("struct_union", true),
        [HdlAstNodeKind.StructField] = ("struct_union_member", true),
        [HdlAstNodeKind.PackageDeclaration] = ("package_declaration", true),
        [HdlAstNodeKind.ImportDeclaration] = ("package_import_declaration", true),
        [HdlAstNodeKind.InterfaceDeclaration] = ("interface_declaration", true),
        [HdlAstNodeKind.ModportDeclaration] = ("modport_declaration", true),
        [HdlAstNodeKind.TypeParameterDeclaration] = ("type_parameter_declaration", true),
        [HdlAstNodeKind.DataTypeReference] = ("data_type", true),
        [HdlAstNodeKind.BindDirective] = ("bind_directive", true),
        [HdlAstNodeKind.AssertStatement] = ("immediate_assertion_statement", true),
        [HdlAstNodeKind.ConcurrentAssertion] = ("concurrent_assertion_item", true),
        [HdlAstNodeKind.PropertyDeclaration] = ("property_declaration", true),
        [HdlAstNodeKind.SequenceDeclaration] = ("sequence_declaration", true),
        [HdlAstNodeKind.ClockingBlock] = ("clocking_declaration", true),
        [HdlAstNodeKind.CastExpression] = ("cast", true),
        [HdlAstNodeKind.StreamingConcatenationExpression] = ("streaming_concatenation", true),
        [HdlAstNodeKind.BreakStatement] = ("jump_statement", true),
        [HdlAstNodeKind.ContinueStatement] = ("jump_statement", true),
        [HdlAstNodeKind.AssignmentPattern] = ("assignment_pattern_expression", true),
        [HdlAstNodeKind.AssignmentPatternEntry] = ("assignment_pattern", true),
        [HdlAstNodeKind.VoidCastStatement] = ("subroutine_call_statement", true),
    };

    /// <summary>SystemVerilog-only always keywords: in Verilog they have no production.</summary>
    private static readonly HashSet<string> SystemVerilogAlwaysKeywords = new(StringComparer.Ordinal)
    {
        "always_comb", "always_ff", "always_latch",
    };

    /// <summary>The production an AST node of <paramref name="kind"/> is built from, or null when the language has none.</summary>
    public static string? TryGetProductionNameForAstKind(HdlAstNodeKind kind, string langKey, string? keywordText = null)
    {
        // An unknown kind returns null before the language is looked at.
        if (!ProductionByKind.TryGetValue(kind, out var entry)) return null;
        // The comparison ignores case, so "SystemVerilog" counts. A null key, or any other key
        // including "verilog", takes the Verilog path.
        bool isSystemVerilog = string.Equals(langKey, "systemverilog", StringComparison.OrdinalIgnoreCase);
        // For example, MemberAccessExpression with "verilog" returns null, while with
        // "systemverilog" it returns member_identifier.
        if (entry.SystemVerilogOnly && !isSystemVerilog) return null;
        // In Verilog this keyword test runs for every kind, not only AlwaysBlock, and it matches
        // case-sensitively. AlwaysBlock with keyword "always_ff" gives null in Verilog but
        // always_construct in SystemVerilog, and plain "always" passes in both.
        if (!isSystemVerilog && keywordText != null && SystemVerilogAlwaysKeywords.Contains(keywordText)) return null;
        return entry.Production;
    }

    /// <summary>The production of that name in the language's grammar, or null when it has none.</summary>
    public static HdlGrammarProduction? TryGetProduction(string langKey, string productionName)
    {
        // The language key is read the same way as above, and this result also sets the Language
        // text of the record returned.
        bool isSystemVerilog = string.Equals(langKey, "systemverilog", StringComparison.OrdinalIgnoreCase);
        // This is a linear search over the table values, because the table is keyed by kind and
        // not by production name.
        foreach (var entry in ProductionByKind.Values)
        {
            // Production names are matched case-sensitively.
            if (!string.Equals(entry.Production, productionName, StringComparison.Ordinal)) continue;
            // A SystemVerilog-only entry is skipped rather than ending the search, so a name
            // shared with a Verilog entry still resolves. For example, subroutine_call_statement
            // is found in Verilog through TaskCallStatement even though VoidCastStatement is
            // flagged. The record below uses only the name and the language, so it does not matter
            // which matching entry is reached first.
            if (entry.SystemVerilogOnly && !isSystemVerilog) continue;
            // Each call builds a new record with Unknown status and an empty rule-id list. The
            // language is written as lowercase "verilog" or "systemverilog", whatever case the key
            // had.
            return new HdlGrammarProduction(productionName, isSystemVerilog ? "systemverilog" : "verilog",
                HdlGrammarProductionStatus.Unknown, []);
        }
        // This is reached when no entry has this name, or when every entry with it is
        // SystemVerilog-only and the key is Verilog; jump_statement in Verilog ends here.
        return null;
    }
}
