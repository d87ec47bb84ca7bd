/*
 * Describes one declared name in a SystemVerilog design and bundles the scopes built for a source
 * file. HdlSymbol takes its identity, declared text and position through its constructor, and
 * works out its read and write access there once. Its semantic links, such as range and value
 * expressions, type info and class details, have internal setters and are filled in after the
 * symbol is created. SymbolTableResult collects the file scope, the scopes looked up by name or by
 * syntax node, and the diagnostics, and hands them out through read-only views.
 */
using System.Collections.Generic;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.Types;

namespace TalnoLor.HdlEngine.Symbols;

/// <summary>
/// A symbol record whose kind, direction, texts and position cannot change after construction, so
/// its access flags stay valid for its whole lifetime.
/// </summary>
internal sealed class HdlSymbol
{
    public string Name           { get; }
    public HdlSymbolKind Kind    { get; }
    public HdlPortDirection Direction { get; }

    public string DataTypeText   { get; }   // e.g. "logic", "reg", "int"
    public string RangeText      { get; }   // e.g. "[3:0]", "[N-1:0]" (may be empty)

    // Scalar 'value' of a parameter/localparam/enum-member.
    public string ValueText      { get; }

    /// <summary>
    /// Taken from the optional constructor argument, which defaults to false.
    /// </summary>
    public bool IsTypeParameter  { get; }

    /// <summary>
    /// Name of the enclosing module, printed after "@" by ToString.
    /// </summary>
    public string ModuleName     { get; }

    // ── Semantic tree links ───────────────────────────────────────────
    public HdlScope? DeclaringScope { get; internal set; }           // optional backref
    public bool      IsAutomatic    { get; internal set; }           // for tasks/functions
    public RangeExpressionSyntax? RangeExpression { get; internal set; } // for Variable/Net/Port/Struct/Enum etc.
    public ExpressionSyntax? ValueExpression { get; internal set; }      // for Parameter/LocalParam/EnumMember value
    public HdlSymbol? EnumBaseLiteral { get; internal set; }             // for enum members with explicit base
    /// <summary>
    /// Starts at 0 until it is set after construction.
    /// </summary>
    public int EnumImplicitOffset { get; internal set; }                 // for enum members w/o explicit base
    public RangeExpressionSyntax? UnpackedDimensionExpression { get; internal set; } // optional
    /// <summary>
    /// The dimension lists start empty rather than null, so callers can loop over them before any
    /// dimensions are recorded.
    /// </summary>
    public List<RangeExpressionSyntax> PackedDimensions { get; internal set; } = new();
    public List<RangeExpressionSyntax> AllUnpackedDimensions { get; internal set; } = new();

    /// <summary>
    /// Starts as an empty string, unlike RangeText, which comes from the constructor.
    /// </summary>
    public string UnpackedDimensionText { get; internal set; } = "";

    public TalnoLor.HdlEngine.Types.HdlTypeInfo? TypeInfo { get; internal set; }

    /// <summary>
    /// Starts empty and is filled through its internal setter after construction.
    /// </summary>
    public List<HdlPortDeclarationContribution> ContributingDeclarations { get; internal set; } = new();

    // Canonical semantic type of the symbol.
    public TalnoLor.HdlEngine.Types.HdlCanonicalType CanonicalType { get; internal set; }

    // One-level struct fields when this symbol is a struct type.
    public List<HdlStructFieldInfo>? StructFields { get; internal set; }

    // For Kind == Port only: what produced this port symbol during merging.
    public HdlSymbolKind? PortObjectKind { get; internal set; }

    // SystemVerilog class/method qualifiers; only populated for class members.
    public HdlClassMemberQualifiers Qualifiers { get; internal set; }

    // Declared SystemVerilog class member visibility (`local` / `protected` / `public`).
    public HdlMemberVisibility Visibility { get; internal set; }

    // True for a `static` class property or class method.
    public bool IsStaticClassMember => Qualifiers.HasFlag(HdlClassMemberQualifiers.Static);

    /// <summary>
    /// Prototype and definition flags are separate and both start false.
    /// </summary>
    public bool IsMethodPrototype { get; internal set; }
    public bool IsMethodDefinition { get; internal set; }
    public HdlScope? ClassScope { get; internal set; }
    public bool HasDeclarationConflict { get; internal set; }

    // Access predicates: shared by the access checker and hover text-extraction.
    // IsReadable  — can appear as an rvalue (source in a net_connection).
    // IsWritable  — can be driven (destination in a net_connection).
    public bool IsReadable { get; }
    /// <summary>
    /// Get-only and set just once in the constructor from Kind and Direction, which are also
    /// get-only, so the pair cannot go out of step with the kind.
    /// </summary>
    public bool IsWritable { get; }

    public bool IsPort      => Kind == HdlSymbolKind.Port;
    public bool IsNet       => Kind == HdlSymbolKind.Net;
    public bool IsVariable  => Kind == HdlSymbolKind.Variable;
    public bool IsInstance  => Kind == HdlSymbolKind.Instance;
    public bool IsTask      => Kind == HdlSymbolKind.Task;
    public bool IsFunction  => Kind == HdlSymbolKind.Function;
    /// <summary>
    /// Covers type-declaring kinds only, so an EnumLiteral symbol is not a type.
    /// </summary>
    public bool IsType      => Kind is HdlSymbolKind.Typedef or HdlSymbolKind.Struct or HdlSymbolKind.Enum;
    /// <summary>
    /// Enum literals share the read-only access of parameters in ComputeAccess but are not counted
    /// here.
    /// </summary>
    public bool IsParameterLike => Kind is HdlSymbolKind.Parameter or HdlSymbolKind.LocalParam;

    /// <summary>
    /// Position values are stored exactly as the caller passes them.
    /// </summary>
    public int Line              { get; }
    public int Column            { get; }
    public string Source         { get; }   // "ANSI module port", "discipline", "enum", etc.

    public HdlSymbol(
        string name,
        HdlSymbolKind kind,
        HdlPortDirection direction,
        string dataTypeText,
        string rangeText,
        string moduleName,
        int line,
        int column,
        string source,
        string valueText = "",
        bool isTypeParameter = false)
    {
        Name          = name;
        Kind          = kind;
        Direction     = direction;
        DataTypeText  = dataTypeText;
        RangeText     = rangeText;
        ValueText     = valueText;
        IsTypeParameter = isTypeParameter;
        ModuleName    = moduleName;
        Line          = line;
        Column        = column;
        Source        = source;

        (IsReadable, IsWritable) = ComputeAccess(kind, direction);
    }

    /// <summary>
    /// Every kind is readable. Only Port with any direction other than Input, plus Net and
    /// Variable, are writable. For example, an Input port gives (true, false), an Output port gives
    /// (true, true), and a Task falls to the default arm and gives (true, false). The
    /// Parameter/LocalParam/EnumLiteral arm gives the same result as the default arm.
    /// </summary>
    private static (bool r, bool w) ComputeAccess(HdlSymbolKind kind, HdlPortDirection dir) =>
        kind switch
        {
            HdlSymbolKind.Port => dir switch {
                HdlPortDirection.Input  => (r: true,  w: false),
                HdlPortDirection.Output => (r: true,  w: true),
                HdlPortDirection.Inout  => (r: true,  w: true),  // approximate
                _                       => (r: true,  w: true),
            },
            HdlSymbolKind.Net or HdlSymbolKind.Variable => (r: true, w: true),
            HdlSymbolKind.Parameter or HdlSymbolKind.LocalParam or
            HdlSymbolKind.EnumLiteral => (r: true, w: false),
            _                        => (r: true, w: false),
        };

    public override string ToString() =>
        $"{Kind} {Name} ({Direction}) {DataTypeText}{(RangeText.Length > 0 ? " " + RangeText : "")} @ {ModuleName}:{Line}";
}

/// <summary>
/// The finished output of symbol-table building, pairing declaration units and syntax nodes with
/// their scopes.
/// </summary>
internal sealed class SymbolTableResult
{
    public HdlScope FileScope { get; }
    public System.Collections.Generic.IReadOnlyDictionary<string, HdlScope> ModuleScopes    { get; }
    public System.Collections.Generic.IReadOnlyDictionary<string, HdlScope> PackageScopes   { get; }
    /// <summary>
    /// A set of names kept alongside InterfaceScopes. It is stored as its own argument, so nothing
    /// here keeps the two in step.
    /// </summary>
    public System.Collections.Generic.IReadOnlySet<string> InterfaceNames { get; }
    public System.Collections.Generic.IReadOnlyDictionary<string, HdlScope> InterfaceScopes { get; }
    public System.Collections.Generic.IReadOnlyDictionary<string, HdlScope> CheckerScopes     { get; }
    public System.Collections.Generic.IReadOnlyList<SymbolDiagnostic> Diagnostics { get; }

    // Block scopes
    public System.Collections.Generic.IReadOnlyDictionary<BlockStatementSyntax, HdlScope> BlockScopes { get; }

    // Task/function scopes — set of scope objects for task/function bodies
    public System.Collections.Generic.IReadOnlyDictionary<TaskOrFunctionSyntax, HdlScope> TaskFunctionScopes    { get; }
    public System.Collections.Generic.IReadOnlyDictionary<GenerateForSyntax,   HdlScope>  GenerateForScopes      { get; }
    /// <summary>
    /// Holds both branch scopes of a generate-if. Either branch may be null.
    /// </summary>
    public System.Collections.Generic.IReadOnlyDictionary<GenerateIfSyntax,    (HdlScope? ThenScope, HdlScope? ElseScope)> GenerateIfScopes { get; }
    public System.Collections.Generic.IReadOnlyDictionary<GenerateCaseItemSyntax, HdlScope> GenerateCaseItemScopes { get; }
    public System.Collections.Generic.IReadOnlyDictionary<GenerateRegionSyntax, HdlScope>   GenerateRegionScopes   { get; }

    /// <summary>
    /// Returns the same sequence as Diagnostics.
    /// </summary>
    public IEnumerable<SymbolDiagnostic> AllDiagnostics => Diagnostics;

    /// <summary>
    /// The dictionaries and the set are stored by reference, not copied. Any later change the
    /// builder makes to them is visible through these read-only properties.
    /// </summary>
    internal SymbolTableResult(
        HdlScope fileScope,
        Dictionary<string, HdlScope> moduleScopes,
        Dictionary<string, HdlScope> packageScopes,
        HashSet<string> interfaceNames,
        Dictionary<string, HdlScope> interfaceScopes,
        Dictionary<string, HdlScope> checkerScopes,
        Dictionary<BlockStatementSyntax, HdlScope> blockScopes,
        Dictionary<TaskOrFunctionSyntax, HdlScope> taskFunctionScopes,
        Dictionary<GenerateForSyntax, HdlScope>    generateForScopes,
        Dictionary<GenerateIfSyntax, (HdlScope? ThenScope, HdlScope? ElseScope)> generateIfScopes,
        Dictionary<GenerateCaseItemSyntax, HdlScope> generateCaseItemScopes,
        Dictionary<GenerateRegionSyntax, HdlScope>   generateRegionScopes,
        List<SymbolDiagnostic> diagnostics)
    {
        FileScope          = fileScope;
        ModuleScopes       = moduleScopes;
        PackageScopes      = packageScopes;
        InterfaceNames     = interfaceNames;
        InterfaceScopes    = interfaceScopes;
        CheckerScopes      = checkerScopes;
        BlockScopes        = blockScopes;
        TaskFunctionScopes = taskFunctionScopes;
        GenerateForScopes  = generateForScopes;
        GenerateIfScopes   = generateIfScopes;
        GenerateCaseItemScopes = generateCaseItemScopes;
        GenerateRegionScopes   = generateRegionScopes;
        // AsReadOnly wraps the list rather than copying it, so diagnostics added to the original
        // list afterwards still show through.
        Diagnostics        = diagnostics.AsReadOnly();
    }
}
