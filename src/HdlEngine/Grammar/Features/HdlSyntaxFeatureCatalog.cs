/*
 * Builds a fixed catalog of Verilog and SystemVerilog syntax constructs and how far each is
 * handled. For each construct it records an id, display name, standard and section, parser method
 * name, syntax node type, support matrix, limitation text, documentation category, diagnostic ids
 * and fixture paths. Feat packs one such HdlSyntaxFeature from positional and named arguments and
 * derives the standard name from the dialect. BuildFeatures calls Feat once per construct. The
 * public Features list is built from that result at type initialization and sorted by FeatureId,
 * so the order of the Add calls never reaches callers.
 */
namespace TalnoLor.HdlEngine.Grammar.Features;

using TalnoLor.HdlEngine.Parser;
using static TalnoLor.HdlEngine.Grammar.Features.HdlFeatureSupport;

/// <summary>
/// Holds no instance state. Both public lists are static readonly fields computed once when the
/// type initializes; the private constants and methods below exist only to build them.
/// </summary>
internal static class HdlSyntaxFeatureCatalog
{
    /// <summary>
    /// Prefix for fixture files under the grammar tree. Its trailing slash means each relative path
    /// must start without one: $"{GX}Positive/module_no_ports.v" yields
    /// "Tests/Fixtures/Grammar/Positive/module_no_ports.v". The paths are stored as strings only;
    /// nothing in this file opens or checks them.
    /// </summary>
    private const string GX = "Tests/Fixtures/Grammar/";
    /// <summary>
    /// Prefix for per-rule fixture folders, used by the later entries whose fixtures live under a
    /// rule folder. For example, $"{RX}SV1800_0036/positive.sv" becomes
    /// "Tests/Fixtures/Rules/SV1800_0036/positive.sv".
    /// </summary>
    private const string RX = "Tests/Fixtures/Rules/";
    /// <summary>
    /// Short aliases for the two dialect values keep each Feat call compact. Because they are
    /// constants, the enum values are folded in at compile time and cannot change after startup.
    /// </summary>
    private const HdlFeatureDialect V = HdlFeatureDialect.Verilog;
    /// <summary>
    /// Feat tests only for Verilog, so this value, like any other non-Verilog dialect, makes the
    /// entry record IEEE 1800-2023 as its standard.
    /// </summary>
    private const HdlFeatureDialect SV = HdlFeatureDialect.SystemVerilog;

    /// <summary>
    /// Packs one catalog entry into an HdlSyntaxFeature. The eight leading parameters are required;
    /// the named ones default to null. Standard is derived from dialect alone: Verilog gives "IEEE
    /// 1364-2005" and any other value gives "IEEE 1800-2023". lrm is stored exactly as passed and
    /// is not compared with Standard. entry is a method name kept as plain text, and nothing here
    /// checks that such a method exists. A null ast becomes an empty AstNodeTypes array; otherwise
    /// it becomes a one-element array, so an entry can name at most one node type.
    /// </summary>
    private static HdlSyntaxFeature Feat(string id, string name, HdlFeatureDialect dialect, string entry, Type? ast,
        HdlFeatureSupportMatrix support, string limitations, string category,
        string? lrm = null, string[]? diags = null, string? notes = null,
        string? posMin = null, string? posReal = null, string? neg = null, string? recovery = null)
    {
        // One object initializer sets every property. DiagnosticIds and AstNodeTypes are never
        // null after this step, so consumers can enumerate them directly. Notes and the four
        // fixture properties stay null whenever the caller omits them, so those still need a null
        // test before use.
        return new HdlSyntaxFeature
        {
            FeatureId = id,
            DisplayName = name,
            Standard = dialect == HdlFeatureDialect.Verilog ? "IEEE 1364-2005" : "IEEE 1800-2023",
            LrmSection = lrm,
            Dialect = dialect,
            ParserEntryPoint = entry,
            AstNodeTypes = ast == null ? Array.Empty<Type>() : new[] { ast },
            Support = support,
            KnownLimitations = limitations,
            DiagnosticIds = diags ?? Array.Empty<string>(),
            DocCategory = category,
            Notes = notes,
            PositiveMinimalFixture = posMin,
            PositiveRealisticFixture = posReal,
            NegativeFixture = neg,
            RecoveryFixture = recovery
        };
    }

    /// <summary>
    /// Builds the unsorted catalog, one Add per construct, loosely grouped by topic. Adding a
    /// construct needs only a new Feat call here; its position does not matter, because sorting
    /// happens in the Features initializer. No duplicate FeatureId check is made, and OrderBy is
    /// stable, so duplicates would keep their insertion order.
    /// </summary>
    private static List<HdlSyntaxFeature> BuildFeatures()
    {
        // Filled in source order and returned whole. Nothing is cached here, so every call creates
        // fresh HdlSyntaxFeature objects.
        var f = new List<HdlSyntaxFeature>();

        // Only entry that passes null as the AST type, so its AstNodeTypes is empty. It uses the
        // eight-argument matrix constructor directly, with Supported in the first two slots and
        // NotApplicable in the remaining six. The entry point is recorded as the bare name
        // "Parse".
        f.Add(Feat("V1364.Syntax.CompilationUnit.SourceText", "Compilation unit (source text)", V,
            "Parse", null, new HdlFeatureSupportMatrix(Supported, Supported, NotApplicable, NotApplicable, NotApplicable, NotApplicable, NotApplicable, NotApplicable),
            "The top-level parse produces file-scope construct lists (modules, packages, interfaces, …); there is no single compilation-unit AST node in the parser syntax model.",
            "CompilationUnit", "1800-2023 3.12",
            posMin: $"{GX}Positive/module_no_ports.v", posReal: $"{GX}Positive/module_multiple_in_file.v",
            neg: $"{GX}Negative/bad_compilation_unit_stray_endmodule.v", recovery: $"{GX}Negative/malformed_compilation_unit_recovery.v"));

        // Uses the five-value FullSyntax factory instead of the eight-argument constructor. The
        // values (Supported, Partial, Supported, Partial, NotApplicable) recur unchanged for the
        // port list, parameter port list, instantiation, defparam and interface entries. The
        // negative and recovery fixtures both exercise a missing endmodule: one at end of file,
        // one before a following unit.
        f.Add(Feat("V1364.Syntax.Module.ModuleDeclaration", "Module declaration", V,
            "ParseModuleDeclaration", typeof(ModuleDeclarationSyntax), HdlFeatureSupportMatrix.FullSyntax(Supported, Partial, Supported, Partial, NotApplicable),
            "Type checking of module contents is partial (width/signedness only).",
            "Modules", "1364-2005 12.1",
            posMin: $"{GX}Positive/module_no_ports.v", posReal: $"{GX}Positive/module_comments_whitespace.v",
            neg: $"{GX}Negative/missing_endmodule_at_eof.v", recovery: $"{GX}Negative/missing_endmodule_before_next.v"));

        // Has the same FullSyntax values as the module entry. Backslash escapes inside the
        // limitation string store the port examples with their double quotes. The positive
        // fixtures split the header styles: module_ansi_ports.v is the minimal one and
        // module_non_ansi_ports.v the realistic one.
        f.Add(Feat("V1364.Syntax.Module.PortList", "Module port list (ANSI/non-ANSI)", V,
            "ParsePortList", typeof(PortDeclarationSyntax), HdlFeatureSupportMatrix.FullSyntax(Supported, Partial, Supported, Partial, NotApplicable),
            "Both ANSI and non-ANSI headers are supported; unpacked port dimensions after the port name (e.g. \"output logic [4:0] x [63:0]\") are captured as text plus structured ranges in both styles (v0.3.119) and resolve to array types for ANSI ports. An ANSI port initializer (\"output reg [31:0] q = 32'd0\") is parsed through the ordinary expression grammar and captured as text plus a structured expression since v0.3.191, admitted per standard: IEEE 1364-2005 A.2.3 allows it only on a variable-typed output (reg/integer/time), while IEEE 1800-2023 A.1.3 allows it on any ANSI port. The initializer is not evaluated, and no reset or power-up value is modelled from it.",
            "Modules", "1364-2005 12.3",
            posMin: $"{GX}Positive/module_ansi_ports.v", posReal: $"{GX}Positive/module_non_ansi_ports.v",
            neg: $"{GX}Negative/bad_port_missing_name.v", recovery: $"{GX}Negative/malformed_port_list_recovery.v"));

        // Records the generic DeclarationSyntax as its node type. The virtual interface and
        // rand/randc entries record the same type, so searching the catalog by AST type returns
        // several features for it. The realistic fixture is parameter_port_list_realistic.v.
        f.Add(Feat("V1364.Syntax.Module.ParameterPortList", "Parameter port list (#(...))", V,
            "ParseParameterList", typeof(DeclarationSyntax), HdlFeatureSupportMatrix.FullSyntax(Supported, Partial, Supported, Partial, NotApplicable),
            "Parameter type ports are represented as ordinary parameter declarations.",
            "Modules", "1364-2005 12.1.3",
            posMin: $"{GX}Positive/module_parameters.v", posReal: $"{GX}Positive/parameter_port_list_realistic.v",
            neg: $"{GX}Negative/bad_parameter_missing_name.v", recovery: $"{GX}Negative/malformed_parameter_port_list_recovery.v"));

        // Covers module and gate instantiation under one id but names only
        // ModuleInstantiationSyntax. Gate primitives get their own entry with GatePrimitiveSyntax.
        // Its category "Instantiation" is shared with the defparam entry that follows.
        f.Add(Feat("V1364.Syntax.Module.Instantiation", "Module/gate instantiation", V,
            "ParseModuleInstantiation", typeof(ModuleInstantiationSyntax), HdlFeatureSupportMatrix.FullSyntax(Supported, Partial, Supported, Partial, NotApplicable),
            "Parameter override and port-connection expressions are captured as raw text + tokens.",
            "Instantiation", "1364-2005 12.1.2",
            posMin: $"{GX}Positive/inst_simple.v", posReal: $"{GX}Positive/inst_named_ports.v",
            neg: $"{GX}Negative/bad_instance_missing_semicolon.v", recovery: $"{GX}Negative/malformed_instantiation_recovery.v"));

        // Grouped with instantiation by category. Minimal and realistic fixtures are
        // defparam_min.v and defparam_basic.v; the negative fixture targets a bad hierarchical
        // path, the part of the construct that the limitation text says is structured.
        f.Add(Feat("V1364.Syntax.Module.Defparam", "defparam parameter override statement", V,
            "ParseDefparamStatement", typeof(DefparamStatementSyntax), HdlFeatureSupportMatrix.FullSyntax(Supported, Partial, Supported, Partial, NotApplicable),
            "Hierarchical target paths and value expressions are structured; project elaboration applies module-level and generate-region-top-level directives (generate-body-scoped directives are parsed but not applied).",
            "Instantiation", "1364-2005 12.2.1",
            posMin: $"{GX}Positive/defparam_min.v", posReal: $"{GX}Positive/defparam_basic.v",
            neg: $"{GX}Negative/bad_defparam_bad_target.v", recovery: $"{GX}Negative/malformed_defparam.v"));

        // The third FullSyntax slot is NotApplicable here, while the module-level entries above
        // pass Supported there. The realistic fixture is an expression file (indexed part-select)
        // rather than one named for assignments.
        f.Add(Feat("V1364.Syntax.Module.ContinuousAssignment", "Continuous assignment", V,
            "ParseAssignStatement", typeof(AssignmentSyntax), HdlFeatureSupportMatrix.FullSyntax(Supported, Partial, NotApplicable, Partial, NotApplicable),
            "Drive-strength and delay controls are parsed but not modeled.",
            "Statements", "1364-2005 6.1",
            posMin: $"{GX}Positive/assign_continuous.v", posReal: $"{GX}Positive/expr_indexed_part_select_plus.v",
            neg: $"{GX}Negative/bad_continuous_assign_missing_rhs.v", recovery: $"{GX}Negative/malformed_continuous_assign_recovery.v"));

        // Built with the full constructor: Supported in slots one to three and seven, Partial in
        // slot four, NotApplicable elsewhere. Two diagnostic ids are listed and kept in the given
        // order. The "Primitives" category is shared with the user-defined primitive entry near
        // the end of the method.
        f.Add(Feat("V1364.Syntax.Primitive.GatePrimitive", "Gate/switch/pull primitive", V,
            "ParseGatePrimitive", typeof(GatePrimitiveSyntax), new HdlFeatureSupportMatrix(Supported, Supported, Supported, Partial, NotApplicable, NotApplicable, Supported, NotApplicable),
            "All 26 gate/switch/pull types parse with per-instance terminal-count validation. Drive/charge strength and delay are captured as text, not evaluated. Gate primitives inside a generate body are not yet dispatched (module-scope only).",
            "Primitives", "1364-2005 7.1", diags: new[] { "HDLP0103", "HDLP0104" },
            posMin: $"{GX}Positive/gate_primitive_min.v", posReal: $"{GX}Positive/gate_primitive.v",
            neg: $"{GX}Negative/bad_gate_primitive.v", recovery: $"{GX}Negative/malformed_gate_primitive.v"));

        // First SystemVerilog entry, so Feat records IEEE 1800-2023 as its standard. It uses the
        // same FullSyntax values as the module declaration. The long limitation string is stored
        // verbatim; its last sentence covers nested interface instances, which the matrix values
        // alone do not show.
        f.Add(Feat("SV1800.Syntax.Interface.InterfaceDeclaration", "Interface declaration", SV,
            "ParseInterfaceDeclaration", typeof(InterfaceDeclarationSyntax), HdlFeatureSupportMatrix.FullSyntax(Supported, Partial, Supported, Partial, NotApplicable),
            "Interface-body generate regions (explicit and bare, v0.5.1), function/task declarations (v0.5.1) and - since v0.5.11 - every remaining module_common_item the module body dispatches (continuous assigns, procedural blocks, DPI import/export, classes, virtual interface variables, covergroups, concurrent assertions, properties, sequences, clocking blocks and designations, bind, timeunit/timeprecision, let) parse into the same node shapes modules use. Depth is where the gap remains: interface procedural blocks, assertions, properties and sequences are not semantically analyzed (module-only analyzers), generate content is not symbol-walked or elaborated, and subroutine bodies get no internal scope. Nested interface instances are captured structurally but do not enter the project hierarchy.",
            "Interfaces", "1800-2023 25.3",
            posMin: $"{GX}Positive/iface_basic.sv", posReal: $"{GX}Positive/iface_body_items.sv",
            neg: $"{GX}Negative/malformed_interface_missing_rparen.sv", recovery: $"{GX}Negative/malformed_interface_recovery.sv"));

        // FullSyntax starts Partial, Unsupported here, where the enclosing interface entry starts
        // Supported, Partial. The realistic fixture modport_direction_check.sv targets port
        // directions rather than a basic modport file.
        f.Add(Feat("SV1800.Syntax.Interface.ModportDeclaration", "Modport declaration", SV,
            "ParseModportDeclaration", typeof(ModportDeclarationSyntax), HdlFeatureSupportMatrix.FullSyntax(Partial, Unsupported, Partial, Partial, NotApplicable),
            "Modport import/export subroutine prototypes are not modeled.",
            "Interfaces", "1800-2023 25.5",
            posMin: $"{GX}Positive/iface_modport.sv", posReal: $"{GX}Positive/modport_direction_check.sv",
            neg: $"{GX}Negative/malformed_modport_missing_signal.sv", recovery: $"{GX}Negative/malformed_modport_recovery.sv"));

        // Opens the Packages category, which the import, export and let entries below share. No
        // diags are passed, so DiagnosticIds is empty. The negative fixture exercises the lifetime
        // form that the limitation text describes.
        f.Add(Feat("SV1800.Syntax.Package.PackageDeclaration", "Package declaration", SV,
            "ParsePackageDeclaration", typeof(PackageDeclarationSyntax), HdlFeatureSupportMatrix.FullSyntax(Supported, Partial, NotApplicable, Partial, NotApplicable),
            "Package-body functions and tasks parse (v0.3.132) and register as package symbols callable via pkg::name, but their bodies get no internal scope and they do not reach the project layer, so cross-file constant evaluation of a package function does not happen. The optional lifetime ('package automatic p;' / 'package static p;') is consumed and retained on the node (v0.5.10; nothing reads a lifetime yet). timeunit/timeprecision, let and export package items parse since v0.5.10 (see their own features) and DPI import/export declarations since v0.5.11 (a DPI import's name registers as a package symbol); nettype still has no package branch.",
            "Packages", "1800-2023 26.2",
            posMin: $"{GX}Positive/pkg_declaration.sv", posReal: $"{GX}Positive/pkg_comprehensive.sv",
            neg: $"{GX}Negative/malformed_pkg_lifetime_missing_name.sv", recovery: $"{GX}Negative/malformed_package_recovery.sv"));

        // FullSyntax has NotApplicable in slots two and three. Three of the four fixtures cover
        // the module-header position: module_header_import.sv is the realistic positive, and the
        // bad_ and malformed_ header-import files are the negative and recovery cases.
        f.Add(Feat("SV1800.Syntax.Package.ImportDeclaration", "Package import declaration", SV,
            "ParseImportDeclaration", typeof(ImportDeclarationSyntax), HdlFeatureSupportMatrix.FullSyntax(Supported, NotApplicable, NotApplicable, Partial, NotApplicable),
            "None. Accepted at file scope, as a module/interface/package/checker body item, and in the module-header position between the module name and the parameter/port lists (IEEE 1800-2023 26.4 / A.1.2; header form since v0.3.132, regression-proven v0.5.0).",
            "Packages", "1800-2023 26.3",
            posMin: $"{GX}Positive/pkg_wildcard_import.sv", posReal: $"{GX}Positive/module_header_import.sv",
            neg: $"{GX}Negative/bad_module_header_import.sv", recovery: $"{GX}Negative/malformed_module_header_import.sv"));

        // Parses through its own entry point but records ImportDeclarationSyntax, the import
        // entry's node type, which fits the limitation text's note that exports reuse that shape.
        // The negative and recovery arguments name the same file, so both fixture properties hold
        // one path.
        f.Add(Feat("SV1800.Syntax.Package.PackageExportDeclaration", "Package export declaration", SV,
            "ParsePackageExportDeclaration", typeof(ImportDeclarationSyntax), HdlFeatureSupportMatrix.FullSyntax(Unsupported, NotApplicable, NotApplicable, Partial, NotApplicable),
            "v0.5.10: 'export pkg::*;', 'export pkg::name;', comma lists and 'export *::*;' parse as package body items into the package's Exports list (the import node shape under an export flag). Recorded only - no export semantics are modeled: RTLStation already resolves every package member through the importing scope, so an export neither adds nor removes visibility, and the 26.6 requirement that an exported name was first imported is not checked. Package scope only; a DPI 'export \"DPI-C\"' inside a package is still not dispatched.",
            "Packages", "1800-2023 26.6", diags: new[] { "HDLP0206" },
            posMin: $"{GX}Positive/pkg_export_declaration.sv", posReal: $"{GX}Positive/pkg_mixed_items.sv",
            neg: $"{GX}Negative/malformed_pkg_export_missing_scope.sv", recovery: $"{GX}Negative/malformed_pkg_export_missing_scope.sv"));

        // Lists HDLP0205 as its only diagnostic id. Its realistic fixture pkg_mixed_items.sv is
        // also the export entry's realistic fixture, so one file backs both features.
        f.Add(Feat("SV1800.Syntax.Package.LetDeclaration", "let declaration (package scope)", SV,
            "ParseLetDeclaration", typeof(LetDeclarationSyntax), HdlFeatureSupportMatrix.FullSyntax(Partial, Unsupported, NotApplicable, Partial, NotApplicable),
            "v0.5.10: 'let name [(ports)] = expression;' parses as a package body item - each formal with its optional type (or 'untyped') and default, and the body as one expression. The name registers as a function-like package symbol so 'pkg::name(...)' resolves; the body is not expanded at a use, not type-checked and not constant-evaluated, and formal types are kept as text. A direction keyword on a formal (not part of the let grammar) is tolerated, not diagnosed. Module, interface, generate and checker bodies do not dispatch 'let' yet.",
            "Packages", "1800-2023 11.12", diags: new[] { "HDLP0205" },
            posMin: $"{GX}Positive/pkg_let_declaration.sv", posReal: $"{GX}Positive/pkg_mixed_items.sv",
            neg: $"{GX}Negative/malformed_pkg_let_missing_name.sv", recovery: $"{GX}Negative/malformed_pkg_let_missing_equals.sv"));

        // Every FullSyntax value except the last is Partial. The category string "Bind" appears on
        // no other entry, so this feature forms its own documentation group.
        f.Add(Feat("SV1800.Syntax.Bind.BindDirective", "Bind directive", SV,
            "ParseBindDirective", typeof(BindDirectiveSyntax), HdlFeatureSupportMatrix.FullSyntax(Partial, Partial, Partial, Partial, NotApplicable),
            "Bind target-name/instance syntax has no dedicated IEEE rule; multi-instance target lists are not modeled.",
            "Bind", "1800-2023 23.11", diags: new[] { "HDLP0073" },
            posMin: $"{GX}Positive/bind_basic.sv", posReal: $"{GX}Positive/bind_hierarchical.sv",
            neg: $"{GX}Negative/malformed_bind_missing_target.sv", recovery: $"{GX}Negative/malformed_bind_recovery.sv"));

        // The Declarations category is shared with the enum, struct/union, virtual interface and
        // timeunit entries. The realistic fixture typedef_of_typedef.sv builds a typedef on
        // another typedef, a chain like those the limitation text says are checked for cycles.
        f.Add(Feat("SV1800.Syntax.Type.TypedefDeclaration", "Typedef declaration", SV,
            "ParseTypedefDeclaration", typeof(TypedefDeclarationSyntax), HdlFeatureSupportMatrix.FullSyntax(Supported, Partial, NotApplicable, Partial, NotApplicable),
            "Forward typedefs are accepted; cyclic typedef chains are flagged semantically.",
            "Declarations", "1800-2023 6.18",
            posMin: $"{GX}Positive/decl_typedef_struct_packed.sv", posReal: $"{GX}Positive/typedef_of_typedef.sv",
            neg: $"{GX}Negative/bad_typedef_missing_name.sv", recovery: $"{GX}Negative/malformed_typedef_recovery.sv"));

        // Same matrix values as the typedef entry. The realistic fixture enum_case_exhaustive.sv
        // exercises enum values in a case statement rather than the declaration alone.
        f.Add(Feat("SV1800.Syntax.Type.EnumDeclaration", "Enum declaration", SV,
            "ParseEnumDeclaration", typeof(EnumDeclarationSyntax), HdlFeatureSupportMatrix.FullSyntax(Supported, Partial, NotApplicable, Partial, NotApplicable),
            "Enum base-type range checking of literal values is partial.",
            "Declarations", "1800-2023 6.19",
            posMin: $"{GX}Positive/decl_typedef_enum.sv", posReal: $"{GX}Positive/enum_case_exhaustive.sv",
            neg: $"{GX}Negative/bad_enum_missing_brace.sv", recovery: $"{GX}Negative/malformed_enum_recovery.sv"));

        // The entry point name mentions only struct, yet all four fixtures are union files
        // (union_min.sv, union.sv, bad_union.sv, malformed_union.sv). Struct coverage therefore
        // sits elsewhere, for example in the typedef entry's decl_typedef_struct_packed.sv.
        f.Add(Feat("SV1800.Syntax.Type.StructUnionDeclaration", "Struct/union declaration", SV,
            "ParseStructDeclaration", typeof(StructDeclarationSyntax), HdlFeatureSupportMatrix.FullSyntax(Supported, Partial, NotApplicable, Partial, NotApplicable),
            "v0.3.90: union and 'union tagged' now parse (IsUnion/IsTagged); the canonical type model (HdlCanonicalType) represents struct/union fields + packed width. Unpacked array dimensions on packed-struct fields are diagnosed, not modeled; tagged-union tag semantics are not modeled.",
            "Declarations", "1800-2023 7.3",
            posMin: $"{GX}Positive/union_min.sv", posReal: $"{GX}Positive/union.sv",
            neg: $"{GX}Negative/bad_union.sv", recovery: $"{GX}Negative/malformed_union.sv"));

        // One of only two entries built with the ParsedShallow factory; the other is the immediate
        // assertion. Its node type is the generic DeclarationSyntax, matching the limitation
        // text's statement that it is stored as a plain declaration.
        f.Add(Feat("SV1800.Syntax.Type.VirtualInterfaceDeclaration", "Virtual interface declaration", SV,
            "ParseVirtualInterfaceDeclaration", typeof(DeclarationSyntax), HdlFeatureSupportMatrix.ParsedShallow(Partial, Unsupported, NotApplicable, Partial, NotApplicable),
            "Represented as a plain declaration; virtual-interface semantics are not modeled.",
            "Declarations", "1800-2023 25.9",
            posMin: $"{GX}Positive/virtual_interface_min.sv", posReal: $"{GX}Positive/virtual_interface_declaration_forms.sv",
            neg: $"{GX}Negative/bad_virtual_interface_missing_name.sv", recovery: $"{GX}Negative/malformed_virtual_interface_recovery.sv"));

        // The dialect is Verilog, so Standard reads IEEE 1364-2005 even though the limitation text
        // also covers the SystemVerilog bare form. This entry and the generate if and case entries
        // use Try-prefixed entry points, and the helper list at the end names their Core
        // counterparts.
        f.Add(Feat("V1364.Syntax.Generate.GenerateFor", "Generate for", V,
            "TryParseGenerateFor", typeof(GenerateForSyntax), HdlFeatureSupportMatrix.FullSyntax(Partial, Partial, Supported, Partial, NotApplicable),
            "Both generate_block forms are accepted as of v0.3.123: a 'begin [: name] ... end' block and a single begin-less generate item. In SystemVerilog the keyword-less bare form (IEEE 1800-2023 27.2) is dispatched at module-item position since v0.3.176 and at interface-item position since v0.5.1, with both inline and previously declared genvars. Since v1.0.40 the bare form is also accepted in Verilog (1364-2005 12.4 makes the region optional; A.1.4 lists the construct as a module item). As of v1.0.22 the header is read by the expression parser and normalized by structure: grouping parentheses are transparent, the condition is one comparison (<, <=, >, >=, ==, !=) with the genvar on either side, and the step is 'i = i +/- k', 'i = k + i', 'i++'/'i--' or 'i +=/-= k'. A condition that is not a single comparison (a logical combination, an arithmetic left side) is still reported as an unrecognized generate-for shape.",
            "Generate", "1364-2005 12.4.1",
            posMin: $"{GX}Positive/generate_for_min.v", posReal: $"{GX}Positive/generate_for_header_forms.v",
            neg: $"{GX}Negative/malformed_generate_for_condition.v", recovery: $"{GX}Negative/malformed_generate_for_recovery.v"));

        // Shares the generate-for matrix. The realistic fixture is a Verilog bare-generate file
        // and the negative fixture has a .sv extension: fixture extensions are plain strings here
        // and are not tied to Dialect.
        f.Add(Feat("V1364.Syntax.Generate.GenerateIf", "Generate if", V,
            "TryParseGenerateIf", typeof(GenerateIfSyntax), HdlFeatureSupportMatrix.FullSyntax(Partial, Partial, Supported, Partial, NotApplicable),
            "Both generate_block forms are accepted for the then- and else-branches as of v0.3.123, including 'else if' chains and begin-less nesting; 'else' binds to the innermost unmatched 'if'. In SystemVerilog the keyword-less bare form (IEEE 1800-2023 27.2) is dispatched at module-item position since v0.3.176 and at interface-item position since v0.5.1. Since v1.0.40 the bare form is also accepted in Verilog (1364-2005 12.4 makes the region optional; A.1.4 lists the construct as a module item).",
            "Generate", "1364-2005 12.4.2",
            posMin: $"{GX}Positive/generate_if_min.v", posReal: $"{GX}Positive/gen_bare_module_scope_verilog.v",
            neg: $"{GX}Negative/generate_if_missing_body.sv", recovery: $"{GX}Negative/malformed_generate_if_recovery.v"));

        // Same matrix as the other two generate entries. The recovery fixture checks a missing
        // endcase, and the realistic one checks a named instance inside a generate case.
        f.Add(Feat("V1364.Syntax.Generate.GenerateCase", "Generate case", V,
            "TryParseGenerateCase", typeof(GenerateCaseSyntax), HdlFeatureSupportMatrix.FullSyntax(Partial, Partial, Supported, Partial, NotApplicable),
            "'case', 'casez' and 'casex' are all parsed as of v0.3.123, and an item body may be either a 'begin [: name] ... end' block or a single begin-less generate item. Project elaboration selects a branch for plain 'case' only - no x/z/? wildcard matching is modeled, so a 'casez'/'casex' generate elaborates no branch rather than guessing one by equality.",
            "Generate", "1364-2005 12.4.3",
            posMin: $"{GX}Positive/generate_case_min.v", posReal: $"{GX}Positive/gen_case_named_instance.sv",
            neg: $"{GX}Negative/bad_generate_case_missing_expr.v", recovery: $"{GX}Negative/malformed_generate_case_missing_endcase.sv"));

        // First of the statement entries that use FullSyntax(Partial, Partial, NotApplicable,
        // Partial, NotApplicable). Its node type ProceduralBlockSyntax is also recorded by the
        // final block entry further down, so the two features cannot be told apart by node type
        // alone.
        f.Add(Feat("V1364.Syntax.Statement.ProceduralBlock", "Procedural block (always/initial)", V,
            "ParseProceduralBlock", typeof(ProceduralBlockSyntax), HdlFeatureSupportMatrix.FullSyntax(Partial, Partial, NotApplicable, Partial, NotApplicable),
            "always_ff/always_comb/always_latch qualifiers are recognized; final blocks are skipped.",
            "Statements", "1364-2005 9.9",
            posMin: $"{GX}Positive/proc_always_posedge.v", posReal: $"{GX}Positive/intra_assignment_timing_control.v",
            neg: $"{GX}Negative/bad_always_missing_event.v", recovery: $"{GX}Negative/malformed_procedural_block_recovery.v"));

        // One of three entries that pass notes; every other entry leaves Notes null through Feat's
        // default. All four fixtures focus on concatenation left-hand sides, the case the note
        // describes.
        f.Add(Feat("V1364.Syntax.Statement.ProceduralAssignment", "Procedural (blocking/nonblocking) assignment", V,
            "ParseProceduralAssignment", typeof(ProceduralAssignmentSyntax), HdlFeatureSupportMatrix.FullSyntax(Partial, Partial, NotApplicable, Partial, NotApplicable),
            "A hierarchical-call LHS is treated as a task call and skipped.",
            "Statements", "1364-2005 9.2", diags: new[] { "HDLP0020" },
            notes: "v0.3.106: a concatenation lvalue ('{a, b} <= expr;', IEEE 1364-2005 9.2.1/9.2.2) dispatches to this entry point from statement position; element-level writability is validated semantically by HdlAssignmentTargetAnalyzer (V1364_0052), not by the parser.",
            posMin: $"{GX}Positive/assign_concat_lvalue_min.v", posReal: $"{GX}Positive/assign_concat_lvalue.v",
            neg: $"{GX}Negative/bad_concat_lvalue.v", recovery: $"{GX}Negative/malformed_concat_lvalue.v"));

        // diags sits on its own line. Feat binds named arguments by name, so their layout and
        // order within the call do not matter.
        f.Add(Feat("V1364.Syntax.Statement.ProceduralContinuousAssignment", "Procedural continuous assignment (assign/force/deassign/release)", V,
            "ParseProceduralContinuousAssignment", typeof(ProceduralContinuousAssignmentSyntax), HdlFeatureSupportMatrix.FullSyntax(Partial, Partial, NotApplicable, Partial, NotApplicable),
            "assign/force record a write to their target under a dedicated driver form; deassign/release record the named variable as a use, never a driver. The override/release SIMULATION semantics (which driver wins at what time) are not modeled - RTLStation is a static checker - and multiple-driver analysis deliberately does not count force/assign as a competing driver (forcing a driven signal is normal testbench practice).",
            "Statements", "1364-2005 9.3",
            diags: new[] { "HDLP0191" },
            posMin: $"{GX}Positive/procedural_continuous_assignment_min.v", posReal: $"{GX}Positive/procedural_continuous_assignment.v",
            neg: $"{GX}Negative/bad_procedural_continuous_assignment.v", recovery: $"{GX}Negative/malformed_procedural_continuous_assignment.v"));

        // Uses FullSyntax(Partial, NotApplicable, NotApplicable, Partial, NotApplicable), which
        // the event control, wait, disable, event trigger, fork/join and task enable entries also
        // use. Fixtures are void_cast_min.sv and void_cast_realistic.sv.
        f.Add(Feat("SV1800.Syntax.Statement.VoidCastStatement", "Void-cast call statement (void'(call()))", SV,
            "ParseVoidCastStatement", typeof(VoidCastStatementSyntax), HdlFeatureSupportMatrix.FullSyntax(Partial, NotApplicable, NotApplicable, Partial, NotApplicable),
            "The operand is parsed structurally, so its reads and the called subroutine are real references; the discarded result value is not type-checked.",
            "Statements", "1800-2023 13.4.1",
            posMin: $"{GX}Positive/void_cast_min.sv", posReal: $"{GX}Positive/void_cast_realistic.sv",
            neg: $"{GX}Negative/bad_void_cast_missing_paren.sv", recovery: $"{GX}Negative/malformed_void_cast_recovery.sv"));

        // The limitation string is the literal "None.", shared with several loop and control
        // entries, so KnownLimitations holds text rather than null even where nothing is limited.
        // The realistic fixture is also the disable entry's.
        f.Add(Feat("V1364.Syntax.Statement.BlockStatement", "Sequential block (begin/end)", V,
            "ParseBlockStatement", typeof(BlockStatementSyntax), HdlFeatureSupportMatrix.FullSyntax(Partial, Partial, NotApplicable, Partial, NotApplicable),
            "None.",
            "Statements", "1364-2005 9.8",
            posMin: $"{GX}Positive/proc_begin_end.v", posReal: $"{GX}Positive/named_block_nested_and_disable.sv",
            neg: $"{GX}Negative/missing_end_nested_begin.v", recovery: $"{GX}Negative/malformed_block_recovery.v"));

        // Fixtures progress from if_min.v to proc_nested_if_else.v, covering nested else chains.
        // The limitation string records that the condition is kept as text.
        f.Add(Feat("V1364.Syntax.Statement.IfStatement", "If/else statement", V,
            "ParseIfStatement", typeof(IfStatementSyntax), HdlFeatureSupportMatrix.FullSyntax(Partial, Partial, NotApplicable, Partial, NotApplicable),
            "The condition expression is captured as text.",
            "Statements", "1364-2005 9.4",
            posMin: $"{GX}Positive/if_min.v", posReal: $"{GX}Positive/proc_nested_if_else.v",
            neg: $"{GX}Negative/bad_if_missing_condition.v", recovery: $"{GX}Negative/malformed_if_recovery.v"));

        // The realistic fixture casex_basic.v covers one of the variants named in the display
        // name. The negative fixture checks a missing endcase, which the casex file family also
        // exercises.
        f.Add(Feat("V1364.Syntax.Statement.CaseStatement", "Case/casez/casex statement", V,
            "ParseCaseStatement", typeof(CaseStatementSyntax), HdlFeatureSupportMatrix.FullSyntax(Partial, Partial, NotApplicable, Partial, NotApplicable),
            "Case-item and selector expressions are captured as text.",
            "Statements", "1364-2005 9.5",
            posMin: $"{GX}Positive/proc_case_with_default.v", posReal: $"{GX}Positive/casex_basic.v",
            neg: $"{GX}Negative/casex_missing_endcase.v", recovery: $"{GX}Negative/malformed_case_recovery.v"));

        // A plain for-loop entry with "None." as its limitation. Minimal, realistic, negative and
        // recovery fixtures follow the for_ and _for_ naming pattern.
        f.Add(Feat("V1364.Syntax.Statement.ForStatement", "For loop", V,
            "ParseForStatement", typeof(ForStatementSyntax), HdlFeatureSupportMatrix.FullSyntax(Partial, Partial, NotApplicable, Partial, NotApplicable),
            "None.",
            "Statements", "1364-2005 9.6",
            posMin: $"{GX}Positive/for_min.v", posReal: $"{GX}Positive/for_realistic.v",
            neg: $"{GX}Negative/bad_for_missing_semicolon.v", recovery: $"{GX}Negative/malformed_for_recovery.v"));

        // Dialect is SystemVerilog with section 12.7.3. The negative and recovery fixtures are
        // both malformed foreach files but test different gaps: a missing body and a missing
        // parenthesis.
        f.Add(Feat("SV1800.Syntax.Statement.ForeachStatement", "Foreach loop", SV,
            "ParseForeachStatement", typeof(ForeachStatementSyntax), HdlFeatureSupportMatrix.FullSyntax(Partial, Partial, NotApplicable, Partial, NotApplicable),
            "None.",
            "Statements", "1800-2023 12.7.3",
            posMin: $"{GX}Positive/foreach_basic.sv", posReal: $"{GX}Positive/foreach_if_body.sv",
            neg: $"{GX}Negative/malformed_foreach_missing_body.sv", recovery: $"{GX}Negative/malformed_foreach_missing_paren.sv"));

        // Shares section "1364-2005 9.6" with the for, repeat and forever entries, so several
        // features map to one LrmSection string.
        f.Add(Feat("V1364.Syntax.Statement.WhileStatement", "While loop", V,
            "ParseWhileStatement", typeof(WhileStatementSyntax), HdlFeatureSupportMatrix.FullSyntax(Partial, Partial, NotApplicable, Partial, NotApplicable),
            "None.",
            "Statements", "1364-2005 9.6",
            posMin: $"{GX}Positive/while_min.v", posReal: $"{GX}Positive/while_realistic.v",
            neg: $"{GX}Negative/bad_while_missing_paren.v", recovery: $"{GX}Negative/malformed_while_recovery.v"));

        // The realistic fixture event_trigger.v is also used by the event control and event
        // trigger entries, so one file serves three features.
        f.Add(Feat("V1364.Syntax.Statement.RepeatStatement", "Repeat loop", V,
            "ParseRepeatStatement", typeof(RepeatStatementSyntax), HdlFeatureSupportMatrix.FullSyntax(Partial, Partial, NotApplicable, Partial, NotApplicable),
            "None.",
            "Statements", "1364-2005 9.6",
            posMin: $"{GX}Positive/repeat_min.v", posReal: $"{GX}Positive/event_trigger.v",
            neg: $"{GX}Negative/bad_repeat_missing_count.v", recovery: $"{GX}Negative/malformed_repeat_recovery.v"));

        // The negative fixture checks a forever with no body; the recovery fixture follows the
        // shared malformed_*_recovery naming.
        f.Add(Feat("V1364.Syntax.Statement.ForeverStatement", "Forever loop", V,
            "ParseForeverStatement", typeof(ForeverStatementSyntax), HdlFeatureSupportMatrix.FullSyntax(Partial, Partial, NotApplicable, Partial, NotApplicable),
            "None.",
            "Statements", "1364-2005 9.6",
            posMin: $"{GX}Positive/forever_min.v", posReal: $"{GX}Positive/forever_realistic.v",
            neg: $"{GX}Negative/bad_forever_missing_body.v", recovery: $"{GX}Negative/malformed_forever_recovery.v"));

        // A SystemVerilog loop under section 12.7.2, so Standard becomes IEEE 1800-2023. Fixtures
        // are do_while_loop.sv and do_while_realistic.sv.
        f.Add(Feat("SV1800.Syntax.Statement.DoWhileStatement", "Do-while loop", SV,
            "ParseDoWhileStatement", typeof(DoWhileStatementSyntax), HdlFeatureSupportMatrix.FullSyntax(Partial, Partial, NotApplicable, Partial, NotApplicable),
            "None.",
            "Statements", "1800-2023 12.7.2",
            posMin: $"{GX}Positive/do_while_loop.sv", posReal: $"{GX}Positive/do_while_realistic.sv",
            neg: $"{GX}Negative/bad_do_while_missing_while.sv", recovery: $"{GX}Negative/malformed_do_while_recovery.sv"));

        // Shares event_trigger.v as its realistic fixture with the repeat and event trigger
        // entries. The negative fixture checks an @ with no expression.
        f.Add(Feat("V1364.Syntax.Statement.EventControlStatement", "Event control statement (@)", V,
            "ParseEventControlStatement", typeof(EventControlStatementSyntax), HdlFeatureSupportMatrix.FullSyntax(Partial, NotApplicable, NotApplicable, Partial, NotApplicable),
            "None.",
            "Statements", "1364-2005 9.7",
            posMin: $"{GX}Positive/event_control_min.v", posReal: $"{GX}Positive/event_trigger.v",
            neg: $"{GX}Negative/bad_event_control_missing_expr.v", recovery: $"{GX}Negative/malformed_event_control_recovery.v"));

        // The realistic fixture event_control_and_wait_statement.sv is a .sv file under a
        // Verilog-dialect entry. The negative fixture tests a malformed wait condition.
        f.Add(Feat("V1364.Syntax.Statement.WaitStatement", "Wait statement", V,
            "ParseWaitStatement", typeof(WaitStatementSyntax), HdlFeatureSupportMatrix.FullSyntax(Partial, NotApplicable, NotApplicable, Partial, NotApplicable),
            "None.",
            "Statements", "1364-2005 9.7.5",
            posMin: $"{GX}Positive/wait_min.v", posReal: $"{GX}Positive/event_control_and_wait_statement.sv",
            neg: $"{GX}Negative/malformed_wait_condition.sv", recovery: $"{GX}Negative/malformed_wait_recovery.v"));

        // The realistic fixture named_block_nested_and_disable.sv is shared with the block
        // statement entry. The negative fixture is a disable with no name.
        f.Add(Feat("V1364.Syntax.Statement.DisableStatement", "Disable statement", V,
            "ParseDisableStatement", typeof(DisableStatementSyntax), HdlFeatureSupportMatrix.FullSyntax(Partial, NotApplicable, NotApplicable, Partial, NotApplicable),
            "None.",
            "Statements", "1364-2005 9.6.2",
            posMin: $"{GX}Positive/disable_min.v", posReal: $"{GX}Positive/named_block_nested_and_disable.sv",
            neg: $"{GX}Negative/bad_disable_missing_name.v", recovery: $"{GX}Negative/malformed_disable_recovery.v"));

        // Its limitation text covers the '->>' form as well, which this Verilog entry reports but
        // does not model. It reuses event_trigger.v as its realistic fixture.
        f.Add(Feat("V1364.Syntax.Statement.EventTrigger", "Event trigger statement (->)", V,
            "ParseEventTriggerStatement", typeof(EventTriggerStatementSyntax), HdlFeatureSupportMatrix.FullSyntax(Partial, NotApplicable, NotApplicable, Partial, NotApplicable),
            "The target is parsed as an expression and referenced; the SystemVerilog nonblocking form '->>' is recognized and reported as SystemVerilog-only in a Verilog file, but its scheduling semantics are not modeled.",
            "Statements", "1364-2005 9.7.3",
            posMin: $"{GX}Positive/event_trigger_min.v", posReal: $"{GX}Positive/event_trigger.v",
            neg: $"{GX}Negative/malformed_event_trigger_missing_target.v", recovery: $"{GX}Negative/malformed_event_trigger_recovery.v"));

        // Filed under the Verilog dialect, though the limitation mentions join_any and join_none
        // and the negative fixture missing_join_for_fork.sv has a .sv extension.
        f.Add(Feat("V1364.Syntax.Statement.ForkJoin", "Fork/join block", V,
            "ParseForkJoinStatement", typeof(ForkJoinStatementSyntax), HdlFeatureSupportMatrix.FullSyntax(Partial, NotApplicable, NotApplicable, Partial, NotApplicable),
            "join/join_any/join_none are distinguished; process control is not modeled.",
            "Statements", "1364-2005 9.8.2",
            posMin: $"{GX}Positive/fork_join_min.v", posReal: $"{GX}Positive/fork_join_and_disable_fork.sv",
            neg: $"{GX}Negative/missing_join_for_fork.sv", recovery: $"{GX}Negative/malformed_fork_join_recovery.v"));

        // Records TaskOrFunctionSyntax, the function entry's node type as well, so the two
        // subroutine declarations share one node type.
        f.Add(Feat("V1364.Syntax.Subroutine.TaskDeclaration", "Task declaration", V,
            "ParseTaskDeclaration", typeof(TaskOrFunctionSyntax), HdlFeatureSupportMatrix.FullSyntax(Partial, Partial, NotApplicable, Partial, NotApplicable),
            "Task bodies are parsed structurally; argument-passing semantics are not modeled.",
            "Subroutines", "1364-2005 10.2",
            posMin: $"{GX}Positive/task_decl_and_call.v", posReal: $"{GX}Positive/hierarchical_task_enable.v",
            neg: $"{GX}Negative/bad_task_missing_endtask.v", recovery: $"{GX}Negative/malformed_task_recovery.v"));

        // Shares TaskOrFunctionSyntax with the task entry. The realistic fixture
        // function_return_value_select.sv is a .sv file under this Verilog-dialect entry.
        f.Add(Feat("V1364.Syntax.Subroutine.FunctionDeclaration", "Function declaration", V,
            "ParseFunctionDeclaration", typeof(TaskOrFunctionSyntax), HdlFeatureSupportMatrix.FullSyntax(Partial, Partial, NotApplicable, Partial, NotApplicable),
            "Return-type and automatic/static lifetime are parsed; call semantics are not modeled.",
            "Subroutines", "1364-2005 10.3",
            posMin: $"{GX}Positive/func_simple.v", posReal: $"{GX}Positive/function_return_value_select.sv",
            neg: $"{GX}Negative/bad_function_missing_endfunction.v", recovery: $"{GX}Negative/malformed_function_recovery.v"));

        // Uses the same minimal and realistic fixtures as the task declaration entry
        // (task_decl_and_call.v and hierarchical_task_enable.v), so one pair of files backs both
        // features.
        f.Add(Feat("V1364.Syntax.Subroutine.TaskEnable", "Task enable / subroutine call statement", V,
            "ParseTaskEnableStatement", typeof(TaskCallStatementSyntax), HdlFeatureSupportMatrix.FullSyntax(Partial, NotApplicable, NotApplicable, Partial, NotApplicable),
            "Arguments are captured as text.",
            "Subroutines", "1364-2005 10.2.1",
            posMin: $"{GX}Positive/task_decl_and_call.v", posReal: $"{GX}Positive/hierarchical_task_enable.v",
            neg: $"{GX}Negative/bad_task_enable_missing_paren.v", recovery: $"{GX}Negative/malformed_task_enable_recovery.v"));

        // The second ParsedShallow entry, with Unsupported in the first three values. It passes
        // notes, giving a non-null Notes. The notes string mentions four assertion kinds sharing
        // this one entry point.
        f.Add(Feat("SV1800.Syntax.Assertion.ImmediateAssertion", "Immediate assertion", SV,
            "ParseImmediateAssertion", typeof(AssertStatementSyntax), HdlFeatureSupportMatrix.ParsedShallow(Unsupported, Unsupported, Unsupported, Partial, NotApplicable),
            "Assertion semantics are not evaluated; pass/else action statements parse but are not retained.",
            "Assertions", "1800-2023 16.3",
            notes: "v0.3.175: 'expect' (1800-2023 16.17) joins assert/assume/cover at this entry point - it shares their exact procedural shape and was previously consumed by the silent statement-keyword fallback with no node and no diagnostic (v0.3.174 audit BUG-5). The condition expression now parses structurally and its reads are recorded, for all four kinds.",
            posMin: $"{GX}Positive/assert_immediate.sv", posReal: $"{GX}Positive/immediate_assertion_realistic.sv",
            neg: $"{GX}Negative/malformed_assert_missing_condition.sv", recovery: $"{GX}Negative/malformed_immediate_assertion_recovery.sv"));

        // Lists three diagnostic ids, including HDLP0081, which the limitation text ties to
        // 'dist'. It passes notes as well, and its negative fixture tests a chained implication.
        f.Add(Feat("SV1800.Syntax.Assertion.ConcurrentAssertion", "Concurrent assertion", SV,
            "ParseConcurrentAssertion", typeof(ConcurrentAssertionSyntax), HdlFeatureSupportMatrix.FullSyntax(Partial, Unsupported, Unsupported, Partial, NotApplicable),
            "v0.3.92: the property body is parsed into typed SVA nodes and signal/property/sequence references are name-resolved; static type-checking and temporal execution are not modeled. Only 'dist' (weighted distribution) remains an unsupported SVA construct (HDLP0081).",
            "Assertions", "1800-2023 16.5", diags: new[] { "HDLP0081", "HDLP0105", "HDLP0108" },
            notes: "v0.3.175: 'restrict property' (1800-2023 16.5) joins assert/assume/cover at the module, generate and checker dispatch gates - legal restrict previously reported a FALSE 'Unexpected restrict in module body' error (v0.3.174 audit BUG-5). At procedural statement position restrict reports HDLP0022, because the procedural assertion family is assert/assume/cover/expect only.",
            posMin: $"{GX}Positive/assert_property.sv", posReal: $"{GX}Positive/concurrent_assertion_realistic.sv",
            neg: $"{GX}Negative/sva_malformed_chained_implication.sv", recovery: $"{GX}Negative/malformed_concurrent_assertion_recovery.sv"));

        // Carries five diagnostic ids, a superset of the concurrent assertion's three. The
        // realistic fixture sva_property_if.sv exercises the property if form named in the
        // limitation text.
        f.Add(Feat("SV1800.Syntax.Assertion.PropertyDeclaration", "Property declaration", SV,
            "ParsePropertyDeclaration", typeof(PropertyDeclarationSyntax), HdlFeatureSupportMatrix.FullSyntax(Partial, Unsupported, Unsupported, Partial, NotApplicable),
            "v0.3.92: the property_expr grammar (implication, until/accept_on/reject_on/sync_* / nexttime/always/eventually / not / and / or / implies / iff, property if/case) parses into typed nodes with name resolution; type-checking and temporal execution are not modeled. Multiple local variables are supported; only 'dist' remains unsupported (HDLP0081).",
            "Assertions", "1800-2023 16.12", diags: new[] { "HDLP0081", "HDLP0105", "HDLP0108", "HDLP0110", "HDLP0111" },
            posMin: $"{GX}Positive/property_block.sv", posReal: $"{GX}Positive/sva_property_if.sv",
            neg: $"{GX}Negative/malformed_property_missing_endproperty.sv", recovery: $"{GX}Negative/malformed_property_recovery.sv"));

        // Unlike the property and concurrent entries, the diags do not include HDLP0081, matching
        // the limitation text's statement that dist no longer reaches it here. The realistic
        // fixture sva_throughout.sv covers the throughout operator.
        f.Add(Feat("SV1800.Syntax.Assertion.SequenceDeclaration", "Sequence declaration", SV,
            "ParseSequenceDeclaration", typeof(SequenceDeclarationSyntax), HdlFeatureSupportMatrix.FullSyntax(Partial, Unsupported, Unsupported, Partial, NotApplicable),
            "v0.3.92: sequence bodies (delays, repetition, throughout/within/intersect, first_match, strong/weak, and sequence methods .triggered/.matched) parse into typed nodes with name resolution; type-checking and temporal execution are not modeled. v0.3.130: 'dist' (expression_or_dist, §16.9.10) is now parsed too, by delegating to the constraint grammar's own list parser, so NO supported SVA construct reaches HDLP0081.",
            "Assertions", "1800-2023 16.8", diags: new[] { "HDLP0105", "HDLP0107", "HDLP0161" },
            posMin: $"{GX}Positive/sequence_block.sv", posReal: $"{GX}Positive/sva_throughout.sv",
            neg: $"{GX}Negative/malformed_sequence_missing_endsequence.sv", recovery: $"{GX}Negative/malformed_sequence_recovery.sv"));

        // Full constructor: Supported in slots one to three, Partial in four, Unsupported in the
        // last four. The recovery fixture tests a malformed skew, the part this entry's limitation
        // text says is kept in the tree.
        f.Add(Feat("SV1800.Syntax.Assertion.ClockingBlock", "Clocking block", SV,
            "ParseClockingBlock", typeof(ClockingBlockSyntax), new HdlFeatureSupportMatrix(Supported, Supported, Supported, Partial, Unsupported, Unsupported, Unsupported, Unsupported),
            "v0.3.130: clocking items are typed (ClockingItemSyntax) and input/output SKEWS are retained (ClockingSkewSyntax: edge qualifiers, '#delay', and '#1step'). Before this release a skew was consumed and then discarded and an item was only a (direction, name) pair, so the timing that is the point of a clocking block was absent from the AST. A named block is registered as an HdlSymbolKind.Clocking symbol, so a duplicate clocking name gets the same HDLS0001 as any other duplicate. PARTIAL: a clocking item's '= hierarchical_expression' binding is consumed but not modelled. NOT SUPPORTED AND NOT PLANNED: no timing is simulated, no signal is sampled or driven, and no skew delay is ever applied.",
            "Assertions", "1800-2023 14.3", diags: new[] { "HDLP0166", "HDLP0167" },
            posMin: $"{GX}Positive/clocking_skews_and_directions.sv", posReal: $"{GX}Positive/clocking_default_and_global.sv",
            neg: $"{GX}Negative/malformed_clocking_missing_endclocking.sv", recovery: $"{GX}Negative/clocking_malformed_skew.sv"));

        // Records ClockingReferenceSyntax under ParseClockingDesignation. Its minimal fixture is
        // the clocking block entry's realistic one, and its realistic fixture
        // constraint_inline_randomize_combined.sv is shared with the inline randomize and cross
        // matches entries.
        f.Add(Feat("SV1800.Syntax.Clocking.DefaultClocking", "Default and global clocking", SV,
            "ParseClockingDesignation", typeof(ClockingReferenceSyntax), new HdlFeatureSupportMatrix(Supported, Supported, Supported, Supported, Unsupported, Unsupported, Unsupported, Unsupported),
            "v0.3.130: 'default clocking' (§14.12) and 'global clocking' (§14.14) - both the block-declaring form and the bare designation that REFERENCES an already-declared block. Before this release neither keyword had a dispatch branch at module scope at all. The two are kept DISTINCT in the AST (IsDefault vs IsGlobal): a global clocking block is unit-scoped and is not merely a default. A designation is resolved statically against the declared clocking blocks, and PROJ0067 reports one that names nothing, or that names a symbol which is not a clocking block. NOT SUPPORTED AND NOT PLANNED: no clock is driven, sampled, or advanced.",
            "Assertions", "1800-2023 14.12", diags: new[] { "HDLP0168" },
            posMin: $"{GX}Positive/clocking_default_and_global.sv", posReal: $"{GX}Positive/constraint_inline_randomize_combined.sv",
            neg: $"{GX}Negative/clocking_unknown_default_reference.sv", recovery: $"{GX}Negative/malformed_default_clocking_recovery.sv"));

        // Has the longest diags list in the catalog: twenty ids across the HDLP, HDLS and HDLW
        // prefixes, stored in the order written. Slot five is Partial and slot seven Supported,
        // values that several constraint entries repeat.
        f.Add(Feat("SV1800.Syntax.Class.ClassDeclaration", "Class declaration", SV,
            "ParseClassDeclaration", typeof(ClassDeclarationSyntax), new HdlFeatureSupportMatrix(Supported, Supported, Supported, Supported, Partial, Unsupported, Supported, Unsupported),
            "Class members are declared into a real class scope and validated: duplicate members, illegal qualifier combinations, inheritance cycles, override signature mismatches, extern prototype/definition pairing, pure-virtual rules, and specialization argument binding. NOT validated: an unknown BASE CLASS or unknown MEMBER (both require project-wide visibility, since either may be declared in another file), and member access through a class handle. No object is ever constructed and no method is ever executed - there is no class runtime.",
            "Classes", "1800-2023 8.3",
            diags: new[] { "HDLP0090", "HDLP0091", "HDLP0112", "HDLP0113", "HDLP0114", "HDLS0001", "HDLS0003", "HDLS0004", "HDLS0005", "HDLW0055", "HDLW0056", "HDLW0057", "HDLW0058", "HDLW0059", "HDLW0060", "HDLW0061", "HDLW0065", "HDLW0066", "HDLW0067", "HDLW0068" },
            posMin: $"{GX}Positive/class_parameterized_declaration.sv", posReal: $"{GX}Positive/class_realistic_uvm_style.sv",
            neg: $"{GX}Negative/class_override_signature_mismatch.sv", recovery: $"{GX}Negative/class_malformed_parameter_list.sv"));

        // First of eight entries whose entry point is ParseConstraintDeclaration. Within that
        // group the AST type tells them apart, except the Solving entry, which also records
        // ConstraintDeclarationSyntax.
        f.Add(Feat("SV1800.Syntax.Constraint.Declaration", "Class constraint declaration", SV,
            "ParseConstraintDeclaration", typeof(ConstraintDeclarationSyntax), new HdlFeatureSupportMatrix(Supported, Supported, Supported, Supported, Partial, Unsupported, Supported, Unsupported),
            "Constraint declarations parse into typed nodes, are declared into the class scope (so a name collision with a property or method is reported), and their bodies are fully name-resolved. 'static' and 'extern' qualifiers are recorded. NOT supported: constraint_mode()/rand_mode() runtime state, and CROSS-FILE extern prototype/definition matching (an owner class declared in another file is resolved by neither this release nor project analysis, which has no class index yet).",
            "Constraints", "1800-2023 18.5",
            diags: new[] { "HDLP0094", "HDLP0122", "HDLP0123", "HDLS0001", "HDLW0081" },
            posMin: $"{GX}Positive/constraint_basic_forms.sv", posReal: $"{GX}Positive/constraint_realistic_transaction.sv",
            neg: $"{GX}Negative/constraint_extern_without_definition.sv", recovery: $"{GX}Negative/constraint_malformed_missing_brace.sv"));

        // Shares its entry point with the other constraint entries and is told apart by
        // ExpressionConstraintSyntax. The negative fixture constraint_unknown_name.sv is reused by
        // the conditional and soft/unique entries.
        f.Add(Feat("SV1800.Syntax.Constraint.Expression", "Constraint expressions and inside sets", SV,
            "ParseConstraintDeclaration", typeof(ExpressionConstraintSyntax), new HdlFeatureSupportMatrix(Supported, Supported, Supported, Supported, Partial, Unsupported, Supported, Unsupported),
            "Boolean constraint expressions and 'inside' sets (values, ranges, and mixed sets) parse into typed nodes and every identifier is resolved against foreach indices, class members, the base chain, the lexical parent chain, and imports. Assignments and system task calls are rejected with dedicated rules. NOT supported: full type compatibility checking between an inside operand and its set elements - the canonical type model covers class handles, not every property's declared type.",
            "Constraints", "1800-2023 18.5",
            diags: new[] { "HDLP0118", "HDLP0119", "HDLW0069", "HDLW0072", "HDLW0073" },
            posMin: $"{GX}Positive/constraint_basic_forms.sv", posReal: $"{GX}Positive/constraint_realistic_transaction.sv",
            neg: $"{GX}Negative/constraint_unknown_name.sv", recovery: $"{GX}Negative/constraint_malformed_missing_brace.sv"));

        // Slot seven is Partial here where the declaration and expression entries have Supported.
        // Three diagnostic ids are listed, and the negative fixture tests a negative dist weight.
        f.Add(Feat("SV1800.Syntax.Constraint.Distribution", "Distribution constraints (dist)", SV,
            "ParseConstraintDeclaration", typeof(DistributionConstraintSyntax), new HdlFeatureSupportMatrix(Supported, Supported, Supported, Supported, Partial, Unsupported, Partial, Unsupported),
            "'dist' lists parse into typed items that preserve the DISTINCTION between ':=' (per-value weighting) and ':/' (weight divided across a range) - both are dedicated token kinds as of this release. Empty lists and negative literal weights are reported. NOT supported: weights are not evaluated, so a non-constant or computed negative weight is not detected, and no distribution is ever sampled.",
            "Constraints", "1800-2023 18.5.4", diags: new[] { "HDLP0124", "HDLW0074", "HDLW0075" },
            posMin: $"{GX}Positive/constraint_distribution.sv", posReal: $"{GX}Positive/constraint_realistic_transaction.sv",
            neg: $"{GX}Negative/constraint_negative_dist_weight.sv", recovery: $"{GX}Negative/constraint_malformed_dist_weight.sv"));

        // Records SolveBeforeConstraintSyntax. The negative fixture checks a solve target that is
        // not random. The recovery fixture, constraint_malformed_missing_brace.sv, is shared with
        // most other constraint entries.
        f.Add(Feat("SV1800.Syntax.Constraint.SolveBefore", "Solve-before ordering", SV,
            "ParseConstraintDeclaration", typeof(SolveBeforeConstraintSyntax), new HdlFeatureSupportMatrix(Supported, Supported, Supported, Supported, Partial, Unsupported, Supported, Unsupported),
            "Comma-separated lists on both sides parse into typed nodes. Validated: unknown names, duplicate targets, a variable on both sides, and a target not declared 'rand'/'randc'. NOT supported: solve ordering is never applied - there is no solver - and cyclic solve-before relationships across separate constraints are not detected.",
            "Constraints", "1800-2023 18.5.10", diags: new[] { "HDLP0125", "HDLW0071", "HDLW0076", "HDLW0077" },
            posMin: $"{GX}Positive/constraint_solve_and_unique.sv", posReal: $"{GX}Positive/constraint_realistic_transaction.sv",
            neg: $"{GX}Negative/constraint_solve_non_random.sv", recovery: $"{GX}Negative/constraint_malformed_missing_brace.sv"));

        // Records ImplicationConstraintSyntax for both implication and if/else forms. Slot seven
        // is Partial. Two diagnostic ids are listed.
        f.Add(Feat("SV1800.Syntax.Constraint.Conditional", "Implication and conditional constraints", SV,
            "ParseConstraintDeclaration", typeof(ImplicationConstraintSyntax), new HdlFeatureSupportMatrix(Supported, Supported, Supported, Supported, Partial, Unsupported, Partial, Unsupported),
            "'->' implication and 'if/else' constraints parse into DEDICATED node types, keeping constraint implication distinct from SVA implication and from an event trigger even though all three spell '->'. Both a single item and a braced set are accepted in every branch. NOT supported: the condition's type is not checked for integral convertibility.",
            "Constraints", "1800-2023 18.5.6", diags: new[] { "HDLP0126", "HDLP0127" },
            posMin: $"{GX}Positive/constraint_conditional_and_foreach.sv", posReal: $"{GX}Positive/constraint_realistic_transaction.sv",
            neg: $"{GX}Negative/constraint_unknown_name.sv", recovery: $"{GX}Negative/constraint_malformed_missing_brace.sv"));

        // Records ForeachConstraintSyntax. Its minimal fixture
        // constraint_conditional_and_foreach.sv is shared with the conditional entry, and its
        // negative fixture tests a duplicate foreach index.
        f.Add(Feat("SV1800.Syntax.Constraint.Foreach", "Foreach constraints", SV,
            "ParseConstraintDeclaration", typeof(ForeachConstraintSyntax), new HdlFeatureSupportMatrix(Supported, Supported, Supported, Supported, Partial, Unsupported, Partial, Unsupported),
            "'foreach' parses with a typed index list that PRESERVES omitted positions, and each index is declared into its own nested scope so it resolves inside the body and cannot leak to a sibling item. Nested foreach constraints nest scopes. Validated: duplicate indices, and a target the engine can prove has no dimensions. NOT supported: index COUNT is not checked against the array's actual dimension count, which needs dimension information the type model does not yet attach to class properties.",
            "Constraints", "1800-2023 18.5.8", diags: new[] { "HDLP0128", "HDLW0078", "HDLW0079" },
            posMin: $"{GX}Positive/constraint_conditional_and_foreach.sv", posReal: $"{GX}Positive/constraint_realistic_transaction.sv",
            neg: $"{GX}Negative/constraint_duplicate_foreach_index.sv", recovery: $"{GX}Negative/constraint_malformed_foreach.sv"));

        // One feature id covers soft, disable soft and unique, but only SoftConstraintSyntax is
        // recorded, because Feat keeps at most one node type per entry.
        f.Add(Feat("SV1800.Syntax.Constraint.SoftAndUnique", "Soft, disable-soft, and uniqueness constraints", SV,
            "ParseConstraintDeclaration", typeof(SoftConstraintSyntax), new HdlFeatureSupportMatrix(Supported, Supported, Supported, Supported, Partial, Unsupported, Partial, Unsupported),
            "'soft', 'disable soft', and 'unique { ... }' parse into dedicated node types with their names resolved. An empty uniqueness set is reported. NOT supported: soft-constraint PRIORITY is never applied and 'disable soft' never removes anything, because there is no solver; and a 'disable soft' target is not checked for actually having a soft constraint, which would require whole-class constraint-set analysis.",
            "Constraints", "1800-2023 18.5.14", diags: new[] { "HDLP0129", "HDLP0130", "HDLW0080" },
            posMin: $"{GX}Positive/constraint_solve_and_unique.sv", posReal: $"{GX}Positive/constraint_realistic_transaction.sv",
            neg: $"{GX}Negative/constraint_unknown_name.sv", recovery: $"{GX}Negative/constraint_malformed_missing_brace.sv"));

        // Uses ParseClassDeclaration as its entry point and the generic DeclarationSyntax as its
        // node type. It is one of three entries that reach the parser through the class
        // declaration method.
        f.Add(Feat("SV1800.Syntax.Constraint.RandomVariables", "Random property qualifiers (rand / randc)", SV,
            "ParseClassDeclaration", typeof(DeclarationSyntax), new HdlFeatureSupportMatrix(Supported, Supported, Supported, Supported, Partial, Unsupported, Partial, Unsupported),
            "'rand' and 'randc' are recorded as typed class-member qualifiers and consulted by solve-before validation. 'randc' on a provably non-integral type is reported. NOT supported: no random value is ever generated; randc cycling has no runtime state; and randc legality is checked only against types the engine can prove non-integral, because the qualifier substrate still folds modifiers into the property's type text.",
            "Constraints", "1800-2023 18.4", diags: new[] { "HDLW0070", "HDLW0071" },
            posMin: $"{GX}Positive/constraint_basic_forms.sv", posReal: $"{GX}Positive/constraint_realistic_transaction.sv",
            neg: $"{GX}Negative/constraint_randc_non_integral.sv", recovery: $"{GX}Negative/constraint_malformed_missing_brace.sv"));

        // Enters through ParseRandomizeCall and records InlineConstraintClauseSyntax. Slot seven
        // is Unsupported here, unlike the other constraint entries. The limitation text refers to
        // the Constraint.Solving entry by its short name.
        f.Add(Feat("SV1800.Syntax.Constraint.InlineRandomize", "Inline randomize with clauses", SV,
            "ParseRandomizeCall", typeof(InlineConstraintClauseSyntax), new HdlFeatureSupportMatrix(Supported, Supported, Supported, Supported, Partial, Unsupported, Unsupported, Unsupported),
            "v0.3.130 completed this feature. The 'with { ... }' body is now routed through ParseConstraintSet - the SAME method a NAMED constraint block uses - so an inline constraint and an equivalent named constraint produce identical AST structure, spans, operator handling and recovery; there is no inline-only grammar. Names inside the body ARE resolved (HdlConstraintSemanticAnalyzer), against the randomized object's class and base chain, the enclosing class, the enclosing method's formals and locals, and the randomize()/with() variable lists. All three call forms are recognized structurally, so a user method merely NAMED 'randomize' is never mistaken for the standard call. Before v0.3.130 the typed nodes existed but nothing ever constructed them: the call was swallowed whole and an undefined name inside an inline constraint produced no diagnostic at all. PARTIAL: a receiver deeper than a simple handle ('a.b.c.randomize()') is not resolved to a class, so its members are not declared into the inline scope. NOT SUPPORTED AND NOT PLANNED: randomize() is never invoked, no value is ever generated, and no constraint is ever solved - see Constraint.Solving.",
            "Constraints", "1800-2023 18.7", diags: new[] { "HDLP0164", "HDLP0165" },
            posMin: $"{GX}Positive/constraint_inline_randomize.sv", posReal: $"{GX}Positive/constraint_inline_randomize_combined.sv",
            neg: $"{GX}Negative/constraint_inline_unknown_name.sv", recovery: $"{GX}Negative/constraint_inline_missing_brace.sv"));

        // Every matrix slot is NotApplicable except the last, which is Unsupported; the runtime
        // coverage entry repeats this pattern. No diags are passed, so DiagnosticIds is empty.
        f.Add(Feat("SV1800.Syntax.Constraint.Solving", "Constraint solving and randomization", SV,
            "ParseConstraintDeclaration", typeof(ConstraintDeclarationSyntax), new HdlFeatureSupportMatrix(NotApplicable, NotApplicable, NotApplicable, NotApplicable, NotApplicable, NotApplicable, NotApplicable, Unsupported),
            "NOT IMPLEMENTED AND NOT PLANNED for this release line. RTLStation contains no constraint solver, no SAT/SMT backend, and no random number generator. Constraints are analyzed statically only: no randomize() call is executed, no value is generated, no soft priority is resolved, no solve-before ordering is applied, and rand_mode()/constraint_mode() change no state. Recognizing randomize syntax is never reported as simulation.",
            "Constraints", "1800-2023 18.5",
            posMin: $"{GX}Positive/randomize_call_min.sv", posReal: $"{GX}Positive/randomize_call_forms.sv",
            neg: $"{GX}Negative/bad_randomize_call_missing_paren.sv", recovery: $"{GX}Negative/malformed_randomize_recovery.sv"));

        // Full constructor with Partial in slot four and Unsupported in five, six and eight. Six
        // diagnostic ids are listed, one of them HDLS0001, which the class and constraint
        // declaration entries also list.
        f.Add(Feat("SV1800.Syntax.Coverage.CovergroupDeclaration", "Covergroup declaration", SV,
            "ParseCovergroupDeclaration", typeof(CovergroupDeclarationSyntax), new HdlFeatureSupportMatrix(Supported, Supported, Supported, Partial, Unsupported, Unsupported, Supported, Unsupported),
            "Covergroup headers parse into typed nodes including FORMAL ARGUMENTS (previously discarded), sampling events, and 'with function sample' declarations (previously unhandled - legal UVM-style source reported a spurious error). Covergroups are declared as symbols in every scope they may appear in, and formals are declared into a dedicated covergroup scope so coverpoints and bins can reference them. Duplicate formals are reported. NOT supported: covergroup instance construction, arrays of covergroup instances, and covergroup inheritance. No covergroup object is ever constructed and no sampling ever occurs.",
            "Coverage", "1800-2023 19.3", diags: new[] { "HDLP0092", "HDLP0093", "HDLP0131", "HDLP0132", "HDLP0133", "HDLS0001" },
            posMin: $"{GX}Positive/coverage_covergroup_forms.sv", posReal: $"{GX}Positive/coverage_realistic_transaction.sv",
            neg: $"{GX}Negative/coverage_malformed_sampling_event.sv", recovery: $"{GX}Negative/coverage_malformed_bin.sv"));

        // The negative and recovery arguments name the same file,
        // coverage_malformed_coverpoint.sv. First of three entries that enter through
        // ParseCoverpointDeclaration.
        f.Add(Feat("SV1800.Syntax.Coverage.Coverpoint", "Coverpoint declarations and iff clauses", SV,
            "ParseCoverpointDeclaration", typeof(CoverpointDeclarationSyntax), new HdlFeatureSupportMatrix(Supported, Supported, Supported, Partial, Unsupported, Unsupported, Supported, Unsupported),
            "Coverpoints parse into typed nodes with their label, expression, and 'iff' condition all PRESERVED. The 'iff' clause is the headline fix: it was previously swallowed into the coverpoint expression because its guard tested for a lexer keyword that does not exist, so 'coverpoint x iff (en);' reported a spurious error on entirely valid source. Coverpoint LABELS are declared as symbols and duplicate labels are reported. NOT supported: identifiers inside a coverpoint EXPRESSION, an iff condition, or a bin value are not name-resolved, so an undefined signal there produces no diagnostic; and coverpoint expression TYPE validation is not performed, because the engine cannot classify an expression type category.",
            "Coverage", "1800-2023 19.5", diags: new[] { "HDLP0134", "HDLP0145" },
            posMin: $"{GX}Positive/coverage_coverpoint_bins.sv", posReal: $"{GX}Positive/coverage_realistic_transaction.sv",
            neg: $"{GX}Negative/coverage_malformed_coverpoint.sv", recovery: $"{GX}Negative/coverage_malformed_coverpoint.sv"));

        // Shares ParseCoverpointDeclaration and is told apart by CoverageBinSyntax. The negative
        // and recovery fixtures are again one file. Seven diagnostic ids are listed, the
        // second-largest set after the class entry.
        f.Add(Feat("SV1800.Syntax.Coverage.Bins", "Coverage bins, bin arrays, wildcard, ignore, illegal, default", SV,
            "ParseCoverpointDeclaration", typeof(CoverageBinSyntax), new HdlFeatureSupportMatrix(Supported, Supported, Supported, Partial, Unsupported, Unsupported, Supported, Unsupported),
            "Every bin form parses into a typed node that preserves its KIND (bins / ignore_bins / illegal_bins), its wildcard modifier, its array form (single, unsized '[]', or sized '[n]'), its value set with ranges, and its 'with' and 'iff' clauses. 'default' and 'default sequence' are distinct. Bin bodies were previously discarded wholesale as balanced braces. NOT supported: bin value sets are never expanded, wildcard patterns are never enumerated, and general bin OVERLAP detection is not performed. Bin NAMES are declared into a per-coverpoint scope, so duplicate bin names, duplicate default bins, inverted constant ranges, and empty value sets are all reported, and 'binsof' can resolve a qualified bin. NOT supported: names INSIDE a bin value set are not resolved, and bin values are not type-checked against the coverpoint expression.",
            "Coverage", "1800-2023 19.5", diags: new[] { "HDLP0135", "HDLP0136", "HDLP0146", "HDLW0083", "HDLW0091", "HDLW0092", "HDLW0093" },
            posMin: $"{GX}Positive/coverage_coverpoint_bins.sv", posReal: $"{GX}Positive/coverage_realistic_transaction.sv",
            neg: $"{GX}Negative/coverage_malformed_bin.sv", recovery: $"{GX}Negative/coverage_malformed_bin.sv"));

        // Slot four is Unsupported here, where the other coverage entries have Partial or
        // Supported. Slot seven is Partial. Records CoverageTransitionSyntax.
        f.Add(Feat("SV1800.Syntax.Coverage.TransitionBins", "Transition bins and repetition", SV,
            "ParseCoverpointDeclaration", typeof(CoverageTransitionSyntax), new HdlFeatureSupportMatrix(Supported, Supported, Supported, Unsupported, Unsupported, Unsupported, Partial, Unsupported),
            "Transition sequences parse into dedicated nodes - NOT expression trees. '=>' is not modeled as a binary operator and '[* n]' is not modeled as an index, because doing either would distort the shared expression grammar and lose the ordering semantics. All three repetition kinds are represented ('[* n]' consecutive, '[-> n]' goto, '[= n]' nonconsecutive), each with an optional 'm:n' range. NOT supported: no temporal tracking occurs, and transition VALUES are not type-checked against the coverpoint expression.",
            "Coverage", "1800-2023 19.5.3", diags: new[] { "HDLP0137", "HDLP0138" },
            posMin: $"{GX}Positive/coverage_transition_bins.sv", posReal: $"{GX}Positive/coverage_realistic_transaction.sv",
            neg: $"{GX}Negative/bad_transition_bin_missing_arrow.sv", recovery: $"{GX}Negative/coverage_malformed_transition.sv"));

        // First of two entries that enter through ParseCrossDeclaration and record
        // CrossDeclarationSyntax. The two cross entries therefore cannot be told apart by entry
        // point or node type, only by FeatureId.
        f.Add(Feat("SV1800.Syntax.Coverage.Cross", "Cross coverage and cross bins", SV,
            "ParseCrossDeclaration", typeof(CrossDeclarationSyntax), new HdlFeatureSupportMatrix(Supported, Supported, Supported, Supported, Unsupported, Unsupported, Supported, Unsupported),
            "Cross declarations parse with typed item references carrying their own spans, an 'iff' clause, and a CROSS BODY - previously the body was discarded as balanced braces. Cross bins parse into a dedicated selection language ('binsof', 'intersect', '&&', '||', '!', parentheses) rather than as arithmetic expressions. Cross items RESOLVE to the coverpoints they name, and binsof resolves both its coverpoint and its qualified bin, so an unknown cross item, a duplicate item, a one-item cross, an unknown binsof target, and a binsof naming a coverpoint outside this cross are all reported. NOT supported: matches-based filtering is not represented at all (see the dedicated entry), and no runtime cross bins are ever generated.",
            "Coverage", "1800-2023 19.6", diags: new[] { "HDLP0139", "HDLP0140", "HDLP0141", "HDLP0142", "HDLP0143" },
            posMin: $"{GX}Positive/coverage_cross.sv", posReal: $"{GX}Positive/coverage_realistic_transaction.sv",
            neg: $"{GX}Negative/coverage_malformed_binsof.sv", recovery: $"{GX}Negative/coverage_malformed_cross.sv"));

        // Enters through ParseCovergroupDeclaration but records CoverageOptionAssignmentSyntax.
        // The negative fixture tests an option with no equals sign.
        f.Add(Feat("SV1800.Syntax.Coverage.Options", "Coverage option assignments", SV,
            "ParseCovergroupDeclaration", typeof(CoverageOptionAssignmentSyntax), new HdlFeatureSupportMatrix(Supported, Supported, Supported, Partial, Unsupported, Unsupported, Supported, Unsupported),
            "'option.NAME = value;' and 'type_option.NAME = value;' parse into typed assignments that preserve the namespace, the option name, and the value expression with exact spans - previously they were recognized and skipped to the semicolon. 'option' and 'type_option' remain CONTEXTUAL keywords (still usable as ordinary identifiers). Option names are validated against a registry of the standard instance and type options, and an option assigned at a scope where it is not legal is reported. NOT supported: no option is ever applied at runtime, and option VALUES are not type-checked.",
            "Coverage", "1800-2023 19.7", diags: new[] { "HDLP0144" },
            posMin: $"{GX}Positive/coverage_options.sv", posReal: $"{GX}Positive/coverage_realistic_transaction.sv",
            neg: $"{GX}Negative/bad_option_missing_equals.sv", recovery: $"{GX}Negative/coverage_malformed_option.sv"));

        // Has the same entry point and node type as the cross entry above. The negative and
        // recovery fixtures name the same file. Three diagnostic ids are listed.
        f.Add(Feat("SV1800.Syntax.Coverage.CrossMatches", "Cross 'matches' filtering", SV,
            "ParseCrossDeclaration", typeof(CrossDeclarationSyntax), new HdlFeatureSupportMatrix(Supported, Supported, Supported, Supported, Unsupported, Unsupported, Partial, Unsupported),
            "'matches'-based cross-bin filtering parses into the cross-selection AST (a CrossSelectWithSyntax carrying the 'with' expression and the 'matches' operand) and the coverpoints it names resolve. The match expression is retained, never evaluated: no bin is filtered, no coverage is sampled, no percentage is computed. A malformed 'with' or 'matches' clause reports HDLP0162/HDLP0163; a selection the parser cannot classify still reports HDLP0141.",
            "Coverage", "1800-2023 19.6.1", diags: new[] { "HDLP0141", "HDLP0162", "HDLP0163" },
            posMin: $"{GX}Positive/coverage_cross_with_matches.sv", posReal: $"{GX}Positive/constraint_inline_randomize_combined.sv",
            neg: $"{GX}Negative/coverage_malformed_matches.sv", recovery: $"{GX}Negative/coverage_malformed_matches.sv"));

        // Matrix pattern is the same as the Solving entry: all NotApplicable except the last slot,
        // Unsupported. The node type CovergroupDeclarationSyntax is shared with the covergroup
        // declaration entry.
        f.Add(Feat("SV1800.Syntax.Coverage.RuntimeSampling", "Runtime coverage sampling and collection", SV,
            "ParseCovergroupDeclaration", typeof(CovergroupDeclarationSyntax), new HdlFeatureSupportMatrix(NotApplicable, NotApplicable, NotApplicable, NotApplicable, NotApplicable, NotApplicable, NotApplicable, Unsupported),
            "NOT IMPLEMENTED AND NOT PLANNED for this release line. RTLStation performs STATIC coverage analysis only. There is no sampling, no bin hit counting, no coverage accumulation, no coverage percentage calculation, no coverage goals evaluated, no per-instance runtime state, no coverage database, no UCIS import or export, no coverage merging, and no coverage report generation. sample(), start(), stop(), get_coverage(), and get_inst_coverage() are never executed. Parsing coverage syntax is never reported as simulation.",
            "Coverage", "1800-2023 19.1",
            posMin: $"{GX}Positive/coverage_sample_call_min.sv", posReal: $"{GX}Positive/coverage_sample_calls.sv",
            neg: $"{GX}Negative/bad_coverage_sample_call_missing_paren.sv", recovery: $"{GX}Negative/malformed_coverage_sample_recovery.sv"));

        // FullSyntax starts with three Unsupported values. The minimal fixture is an empty
        // checker, and the realistic one adds parameters, ports and a body.
        f.Add(Feat("SV1800.Syntax.Checker.CheckerDeclaration", "Checker declaration", SV,
            "ParseCheckerDeclaration", typeof(CheckerDeclarationSyntax), HdlFeatureSupportMatrix.FullSyntax(Unsupported, Unsupported, Unsupported, Partial, NotApplicable),
            "Checker body is parsed structurally; checker semantics are not modeled.",
            "Checkers", "1800-2023 17.2",
            posMin: $"{GX}Positive/checker_empty.sv", posReal: $"{GX}Positive/checker_params_ports_body.sv",
            neg: $"{GX}Negative/malformed_checker_missing_name.sv", recovery: $"{GX}Negative/malformed_checker_missing_endchecker.sv"));

        // Full constructor: Supported, Supported, Partial, Unsupported, then NotApplicable in slot
        // five and Unsupported in six to eight. The section string "1364-2005 29" names a whole
        // clause rather than a subsection.
        f.Add(Feat("V1364.Syntax.Primitive.UserDefinedPrimitive", "User-defined primitive (UDP)", V,
            "ParseUserDefinedPrimitive", typeof(PrimitiveDeclarationSyntax), new HdlFeatureSupportMatrix(Supported, Supported, Partial, Unsupported, NotApplicable, Unsupported, Unsupported, Unsupported),
            "Header, port declarations and state table parse into structured syntax with row spans, and rows are validated for field count and legal symbols. The table is data only - it is never evaluated, so a UDP is never simulated and no output value is ever computed. Symbols are Partial: the primitive is indexed as a design unit so instantiations resolve, but its ports are not modelled as a full port list.",
            "Primitives", "1364-2005 29",
            posMin: $"{GX}Positive/udp_min.v", posReal: $"{GX}Positive/udp_realistic.v",
            neg: $"{GX}Negative/bad_udp_missing_table.v", recovery: $"{GX}Negative/malformed_udp_recovery.v"));

        // First entry that uses the rule-fixture prefix. Three fixtures come from folder
        // SV1800_0036 and the realistic positive from SV1800_0037. Three diagnostic ids are
        // listed.
        f.Add(Feat("SV1800.Syntax.Program.ProgramDeclaration", "Program declaration", SV,
            "ParseProgramDeclaration", typeof(ProgramDeclarationSyntax), new HdlFeatureSupportMatrix(Supported, Partial, Partial, Unsupported, NotApplicable, Unsupported, Unsupported, Unsupported),
            "The program header name is captured and the body is recovered to 'endprogram' without full program-body parsing or semantics. v0.3.131: the two IEEE 24.3 legality rules ARE now enforced on that recovery walk - an 'always' procedure (HDLP0180) and a design-element instantiation (HDLP0187) are each positively identified at body depth 0 - and a missing 'endprogram' now reports HDLP0181 instead of returning silently. Recovery is verified: a program never hides a following design unit.",
            "Programs", "1800-2023 24.3", diags: new[] { "HDLP0180", "HDLP0181", "HDLP0187" },
            posMin: $"{RX}SV1800_0036/positive.sv", posReal: $"{RX}SV1800_0037/positive.sv",
            neg: $"{RX}SV1800_0036/negative.sv", recovery: $"{RX}SV1800_0036/recovery.sv"));

        // Rule fixtures mix folders: the realistic positive is under V1364_0083 and the other
        // three under V1364_0084. Six consecutive diagnostic ids are listed.
        f.Add(Feat("V1364.Syntax.Specify.SpecifyBlock", "Specify block, specparams, module paths and timing checks", V,
            "ParseSpecifyBlock", typeof(SpecifyBlockSyntax), new HdlFeatureSupportMatrix(Supported, Supported, Supported, Partial, NotApplicable, NotApplicable, Supported, Unsupported),
            "Specify items, specparam declarations, parallel/full/state-dependent module paths and system timing checks all parse into typed nodes with real spans, and the block's balance, item legality, path shape, specparam shape and timing-check argument list are validated. Path DELAY values and timing-check ARGUMENTS are kept as source text plus spans rather than typed delay trees: RTLStation performs no timing analysis, so a typed delay model nothing reads would be speculative. Before this release the whole construct was a HdlParser.SkippedBodyItems member - consumed with no AST node, so a missing 'endspecify' silently swallowed the rest of the module body.",
            "Specify blocks", "1364-2005 14",
            diags: new[] { "HDLP0169", "HDLP0170", "HDLP0171", "HDLP0172", "HDLP0173", "HDLP0174" },
            posMin: $"{RX}V1364_0084/positive.v", posReal: $"{RX}V1364_0083/positive.v",
            neg: $"{RX}V1364_0084/negative.v", recovery: $"{RX}V1364_0084/recovery.v"));

        // Fixtures come from SV1800_0017, except the realistic one from SV1800_0025. Five
        // diagnostic ids span the HDLP and HDLW prefixes.
        f.Add(Feat("SV1800.Syntax.TimeScope.TimeScopeDeclaration", "timeunit / timeprecision declaration", SV,
            "ParseTimeScopeDeclaration", typeof(TimeScopeDeclarationSyntax), new HdlFeatureSupportMatrix(Supported, Supported, Supported, NotApplicable, NotApplicable, NotApplicable, Supported, Unsupported),
            "Both keywords, the combined 'unit / precision' form, and the space-before-unit malformation are recognized; the literal is decomposed to an exact integer magnitude and unit exponent so the precision/order/consistency rules are compared without any floating-point arithmetic. Neither keyword had a dispatch branch anywhere before this release. No simulation time is modeled - the values are validated, never used. Dispatched from module bodies (v0.3.131) and package bodies (v0.5.10); interface, program and checker bodies and the compilation unit do not dispatch them yet.",
            "Declarations", "1800-2023 3.14.2", diags: new[] { "HDLP0175", "HDLP0188", "HDLW0101", "HDLW0102", "HDLW0103" },
            posMin: $"{RX}SV1800_0017/positive.sv", posReal: $"{RX}SV1800_0025/positive.sv",
            neg: $"{RX}SV1800_0017/negative.sv", recovery: $"{RX}SV1800_0017/recovery.sv"));

        // Its only category string is "Foreign interface", used by no other entry. All four
        // fixtures point under rule folders, three of them SV1800_0099.
        f.Add(Feat("SV1800.Syntax.Dpi.DpiSubroutineDeclaration", "DPI import / export declaration", SV,
            "ParseDpiSubroutineDeclaration", typeof(DpiSubroutineDeclarationSyntax), new HdlFeatureSupportMatrix(Supported, Supported, Supported, Partial, NotApplicable, NotApplicable, Supported, Unsupported),
            "The specification string, optional context/pure property, optional linkage name, function/task kind, return type, name and formal list all parse into a typed node. Dispatched from module bodies (v0.3.131) and, since v0.5.11, from package and interface bodies; a DPI IMPORT's name registers as a function/task symbol in its container (v0.5.11 - before that a call to it drew a false undeclared-identifier warning), a DPI EXPORT names an existing subroutine and adds no symbol. RTLStation performs NO foreign-function linkage and NO call - only the declaration is modeled. Checker bodies do not dispatch DPI declarations.",
            "Foreign interface", "1800-2023 35.5", diags: new[] { "HDLP0176", "HDLP0186" },
            posMin: $"{RX}SV1800_0099/positive.sv", posReal: $"{RX}SV1800_0100/positive.sv",
            neg: $"{RX}SV1800_0099/negative.sv", recovery: $"{RX}SV1800_0099/recovery.sv"));

        // Its realistic fixture is boundary.sv in the same rule folder, not a second positive
        // file; the randsequence and final block entries follow the same pattern.
        f.Add(Feat("SV1800.Syntax.Statement.RandCase", "randcase statement", SV,
            "ParseRandCaseStatement", typeof(RandCaseStatementSyntax), new HdlFeatureSupportMatrix(Supported, Supported, Supported, Supported, NotApplicable, NotApplicable, Supported, Unsupported),
            "Every branch's weight expression and body statement parse normally, so names used inside a branch resolve like names anywhere else, and the 'endcase' balance plus the at-least-one-branch requirement are enforced. NO weight is evaluated and NO branch is selected - RTLStation performs no randomization. 'randcase' is matched as a soft keyword, so a design using the word as an identifier is unaffected.",
            "Statements", "1800-2023 18.16", diags: new[] { "HDLP0177" },
            posMin: $"{RX}SV1800_0088/positive.sv", posReal: $"{RX}SV1800_0088/boundary.sv",
            neg: $"{RX}SV1800_0088/negative.sv", recovery: $"{RX}SV1800_0088/recovery.sv"));

        // Slot three is Partial and slot four NotApplicable here, while the randcase entry above
        // has Supported in both. One diagnostic id is listed.
        f.Add(Feat("SV1800.Syntax.Statement.RandSequence", "randsequence statement", SV,
            "ParseRandSequenceStatement", typeof(RandSequenceStatementSyntax), new HdlFeatureSupportMatrix(Supported, Supported, Partial, NotApplicable, NotApplicable, NotApplicable, Supported, Unsupported),
            "The start-production name and the 'endsequence' balance are modeled exactly. Production BODIES are deliberately not built into a typed grammar tree: nothing downstream generates sequences, so a tree no consumer reads would be speculative - the balance is what the catalog rule asks for. Matched as a soft keyword with a '(' name ')' lookahead, so an identifier of the same name is unaffected.",
            "Statements", "1800-2023 18.17", diags: new[] { "HDLP0178" },
            posMin: $"{RX}SV1800_0089/positive.sv", posReal: $"{RX}SV1800_0089/boundary.sv",
            neg: $"{RX}SV1800_0089/negative.sv", recovery: $"{RX}SV1800_0089/recovery.sv"));

        // Records ProceduralBlockSyntax, the node type of the procedural block entry. Telling the
        // two apart needs FeatureId or the entry point name ParseFinalBlock.
        f.Add(Feat("SV1800.Syntax.Statement.FinalBlock", "final block", SV,
            "ParseFinalBlock", typeof(ProceduralBlockSyntax), new HdlFeatureSupportMatrix(Supported, Supported, Supported, Supported, NotApplicable, NotApplicable, Supported, Unsupported),
            "A final block reuses ProceduralBlockSyntax (ProceduralBlockKind.Final) because it IS a procedural block - its body parses through the ordinary statement dispatch, so names inside it resolve. It was a HdlParser.SkippedBodyItems member before this release, meaning the entire block was discarded with no node and no diagnostics. Nothing in the block is executed; RTLStation performs no simulation.",
            "Statements", "1800-2023 9.2.3", diags: new[] { "HDLP0179" },
            posMin: $"{RX}SV1800_0061/positive.sv", posReal: $"{RX}SV1800_0061/boundary.sv",
            neg: $"{RX}SV1800_0061/negative.sv", recovery: $"{RX}SV1800_0061/recovery.sv"));

        // Shares the class entry's slot pattern: Partial in five, Unsupported in six and eight.
        // HDLW0065 and HDLW0066 also appear in the class declaration's list.
        f.Add(Feat("SV1800.Syntax.Class.ExternMethodPrototype", "Extern / pure virtual method prototype", SV,
            "ParseExternMethodPrototype", typeof(ExternMethodPrototypeSyntax), new HdlFeatureSupportMatrix(Supported, Supported, Supported, Supported, Partial, Unsupported, Supported, Unsupported),
            "Prototypes are parsed into typed nodes, declared into the class scope, and matched to their out-of-block definitions; a concrete class that fails to implement an inherited pure virtual method is reported. Argument TYPES are not compared between a prototype and its definition (only the kind, argument count, and visibility are), because the canonical type model covers class handles this release and not every formal's declared type. No method is ever executed.",
            "Classes", "1800-2023 8.24", diags: new[] { "HDLP0115", "HDLW0062", "HDLW0063", "HDLW0065", "HDLW0066" },
            posMin: $"{GX}Positive/class_extern_and_pure_virtual.sv", posReal: $"{GX}Positive/class_realistic_uvm_style.sv",
            neg: $"{GX}Negative/class_extern_without_definition.sv", recovery: $"{GX}Negative/class_malformed_extern_prototype.sv"));

        // Its minimal and realistic fixtures are the same files as the extern prototype entry's.
        // Its recovery fixture class_malformed_extern_prototype.sv is shared with it as well.
        f.Add(Feat("SV1800.Syntax.Class.OutOfBlockMethodDefinition", "Out-of-block method definition", SV,
            "ParseOutOfBlockMethodDefinition", typeof(OutOfBlockMethodDefinitionSyntax), new HdlFeatureSupportMatrix(Supported, Supported, Supported, Supported, Partial, Unsupported, Supported, Unsupported),
            "The 'Class::method' qualifier and the body are parsed into a typed node, and the definition is resolved against its declaring class: an unknown class and a method the class never declared are both reported. Argument types are not compared against the prototype (see the extern prototype feature). No method is ever executed.",
            "Classes", "1800-2023 8.24", diags: new[] { "HDLP0117", "HDLW0063", "HDLW0064" },
            posMin: $"{GX}Positive/class_extern_and_pure_virtual.sv", posReal: $"{GX}Positive/class_realistic_uvm_style.sv",
            neg: $"{GX}Negative/class_out_of_block_unknown_class.sv", recovery: $"{GX}Negative/class_malformed_extern_prototype.sv"));

        // Section "1800-2023 6.18" matches the typedef entry's section, so two features point at
        // one standard section. Slot seven is Partial.
        f.Add(Feat("SV1800.Syntax.Class.ForwardTypedef", "Forward type declaration", SV,
            "ParseForwardTypedef", typeof(ForwardTypedefSyntax), new HdlFeatureSupportMatrix(Supported, Supported, Supported, Partial, Unsupported, Unsupported, Partial, Unsupported),
            "'typedef class Foo;' is parsed into a typed node carrying the declared kind, and the later full definition parses normally. NOT yet enforced: a forward declaration that never receives a definition is not reported, and a forward-declared name is not distinguished from a complete definition during member access - both require the member-access resolution deferred to a later release.",
            "Classes", "1800-2023 6.18", diags: new[] { "HDLP0116" },
            posMin: $"{GX}Positive/class_forward_and_nested.sv", posReal: $"{GX}Positive/class_realistic_uvm_style.sv",
            neg: $"{GX}Negative/bad_forward_typedef_missing_name.sv", recovery: $"{GX}Negative/malformed_forward_typedef_recovery.sv"));

        // Enters through ParseClassDeclaration and records ClassDeclarationSyntax, the same pair
        // as the class declaration entry, so only FeatureId separates them.
        f.Add(Feat("SV1800.Syntax.Class.InterfaceClass", "Interface class", SV,
            "ParseClassDeclaration", typeof(ClassDeclarationSyntax), new HdlFeatureSupportMatrix(Supported, Supported, Supported, Supported, Partial, Unsupported, Partial, Unsupported),
            "'interface class' declarations and 'implements' clauses parse into typed nodes with per-name spans, and pure virtual methods are permitted in them. NOT yet enforced: that a class actually implements every method of each interface it names, and that an interface class declares no concrete method bodies - both require the cross-class member matching deferred to a later release.",
            "Classes", "1800-2023 8.26", diags: new[] { "HDLP0114" },
            posMin: $"{GX}Positive/class_interface_class.sv", posReal: $"{GX}Positive/class_realistic_uvm_style.sv",
            neg: $"{GX}Negative/bad_interface_class_extends_missing_name.sv", recovery: $"{GX}Negative/class_malformed_implements_clause.sv"));

        // Records ModuleDeclarationSyntax, the module declaration's node type, under a
        // Try-prefixed entry point. Its matrix has Supported in the first two slots and
        // NotApplicable elsewhere.
        f.Add(Feat("V1364.Syntax.Attribute.AttributeInstances", "Attribute instances ((* *))", V,
            "TryParseAttributeInstances", typeof(ModuleDeclarationSyntax), new HdlFeatureSupportMatrix(Supported, Supported, NotApplicable, NotApplicable, NotApplicable, NotApplicable, NotApplicable, NotApplicable),
            "Recognized at compilation-unit scope (before a module/interface/package/program/checker/class declaration, v0.3.122), before a module-body item (v0.3.46) and before a generate-body item (v0.3.118). Attributes are preserved as HdlAttributeSyntax metadata on the annotated node and never interpreted as synthesis behavior. Still unsupported: attributes on ports, on a generate-construct header, and on items inside an interface/package/class body; an attribute value is a single token, so a multi-token constant expression is not modeled.",
            "Attributes", "1364-2005 2.8", diags: new[] { "HDLP0101", "HDLP0102" },
            posMin: $"{GX}Positive/attribute_ram_style_on_declaration.sv", posReal: $"{GX}Positive/attribute_before_module_declaration.sv",
            neg: $"{GX}Negative/malformed_attribute_missing_value.sv", recovery: $"{GX}Negative/malformed_attribute_file_scope_missing_close.sv"));

        // Returned unsorted; ordering is applied only by the Features initializer.
        return f;
    }

    /// <summary>
    /// Sorted once at type initialization by FeatureId with ordinal comparison, which compares
    /// character codes. Every "SV1800" id therefore precedes every "V1364" id, since 'S' sorts
    /// before 'V'. Within one prefix, "Syntax.Class" precedes "Syntax.Clocking" because 'a' sorts
    /// before 'o'. ToList copies the sorted result into a List exposed through IReadOnlyList.
    /// </summary>
    public static readonly IReadOnlyList<HdlSyntaxFeature> Features =
        BuildFeatures().OrderBy(f => f.FeatureId, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Parser helper method names as plain strings, grouped by the inline comments. Unlike
    /// Features, the list is not sorted and carries no metadata. Nothing in this file reads it or
    /// compares it with the ParserEntryPoint values.
    /// </summary>
    public static readonly IReadOnlyList<string> InternalHelperMethods = new[]
    {
        // Expression and body helpers
        "TryParseExpression", "TryParseLhsExpression", "ParseRangeText", "ParseRangeTextAndExpression",
        "ParseOneRangeTextAndExpression", "ParseUnpackedDimensionText", "ParsePackedRangeTextAndExpression",
        "ParseTypedDeclaration", "ParseModuleBody", "ParseInterfaceBody", "ParsePackageBody", "ParseBodyDeclaration",
        "ParseLetPortList", "ParseUdpPortList", "ParseUdpBody", "ParseUdpPortDeclaration", "ParseUdpTable",
        "ParseSimpleBodyDeclaration", "ParseStatement", "ParseStatementCore",
        "TryParseGenerateForCore", "TryParseGenerateIfCore", "TryParseGenerateCaseCore",
        "ParseSvaPropertyExprCore", "ParseSvaSequenceExprCore", "ParseOneClassMember", "ParseOneCheckerMember",
        "ParseOneCoverageItem", "ParseOneGenerateBodyItem",
        "ParseTypedDeclarationCore", "ParseTypedDeclarationTail", "ParseTypedefAlias",
        "ParseParameterOverrides", "ParseOneParameter",
        "ParseNonAnsiPortNameList", "TryParseOnePort", "TryParseNetStrength", "ParsePortDefaultValue",
        "ParseClassMethod", "ParseClassProperty", "ParseClassParameterList", "ParseClassSpecializationArgs",
        "ParseImplementsList", "ParseConstraintSet", "ParseOneConstraintItem", "ParseConstraintBranch",
        "ParseSoftConstraint", "ParseDisableSoftConstraint", "ParseSolveBeforeConstraint",
        "ParseConditionalConstraint", "ParseForeachConstraint", "ParseForeachIndexList",
        "ParseUniquenessConstraint", "ParseExpressionOrDistOrImplication", "ParseDistributionTail",
        "ParseImplicationTail", "ParseConstraintExpression", "ParseConstraintExpressionList",
        "TryParseConstraintExpression", "ParseDistributionList", "ParseRandomizeArgumentList",
        "ParseInlineConstraintClause",
        "ParseCovergroupFormalList", "ParseCovergroupSamplingEvent", "ParseCovergroupSampleMethod",
        "ParseCoverpointBody", "ParseCoverageBin", "ParseBinRightHandSide", "ParseCoverageValueSet",
        "ParseTransitionList", "ParseTransitionSequence", "ParseTransitionItem", "ParseTransitionRepetition",
        "ParseCrossBody", "ParseCrossBin", "ParseCrossSelectExpression", "ParseCrossSelectOr",
        "ParseCrossSelectAnd", "ParseCrossSelectPrimary", "ParseBinsofExpression",
        "ParseCrossSelectPostfix", "ParseCrossSelectMatchesClause",
        "ParseCoverageOptionAssignment", "TryParseCoverageIffClause", "TryParseCoverageWithClause",
        "TryParseCoverageExpression",
        "ParseGenerateItemsUntil", "ParseGenerateBlockBody", "ParseGenerateBodyOrItem",
        "ParseSensitivityEntries", "ParseCaseItem",
        "ParseLocalDeclarationStatement", "ParseLocalTypedDeclarationStatement",
        "ParseLocalVirtualInterfaceDeclarationStatement",
        "ParseTaskOrFunctionParameters", "ParseNonAnsiTaskOrFunctionFormalDeclaration",
        "ParseTaskOrFunctionBody", "ParseInstanceConnections", "ParseGateInstance",
        "ParseOneAttributeInstance",
        // SVA grammar helpers
        "ParseSvaConstructBody", "ParseSvaConstructBodyInParens", "ParseLeadingSvaLocalVariable",
        "ParseSvaFormalArgList", "ParseSvaClockingEvent", "ParseSvaDisableIff",
        "ParseSvaTopExpr", "ParseSvaSequenceExpr", "ParseSvaDelayChain", "ParseSvaCycleDelayValue",
        "ParseSvaRangeValue", "ParseSvaTerm", "ParseSvaFirstMatchOrStrengthTerm",
        "ParseSvaRepetitionSuffix", "ParseSvaPropertyExpr", "ParseSvaPropertyPrefix",
        "ParseSvaIfProperty", "ParseSvaCaseProperty", "ParseSvaFormalDefault",
        // Clocking helpers
        "ParseClockingDefaultSkewLine", "ParseClockingDirectionItem", "TryParseClockingSkew",
        // Specify helpers
        "ParseOneSpecifyItem", "ParseSpecparamDeclaration", "ParsePathDeclaration",
        "ParseStateDependentPath", "ParseSystemTimingCheck",
        // DPI helpers
        "ParseDpiFormals"
    };
}
