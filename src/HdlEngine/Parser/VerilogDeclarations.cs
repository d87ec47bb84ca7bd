using System.Collections.Generic;

namespace TalnoLor.HdlEngine.Parser
{
    // =============================================================
    // Generate body (IEEE 1800-2023 §27 generate blocks)
    // =============================================================
    // Shared container for items that can appear inside a generate iteration, a
    // generated case item, or an if/else arm of a generate conditional.  The same
    // type can be nested arbitrarily deep — GenerateForSyntax, GenerateCaseItemSyntax
    // and GenerateIfSyntax each hold one.
    internal sealed class GenerateBodySyntax : IHdlBodyItemTarget
    {
        public List<PortDeclarationSyntax> Ports { get; } = new List<PortDeclarationSyntax>();
        public List<DeclarationSyntax> Declarations { get; } = new List<DeclarationSyntax>();
        public List<AssignmentSyntax> Assignments { get; } = new List<AssignmentSyntax>();
        public List<ProceduralBlockSyntax> ProceduralBlocks { get; } = new List<ProceduralBlockSyntax>();
        public List<ModuleInstantiationSyntax> Instantiations { get; } = new List<ModuleInstantiationSyntax>();
        /// <summary>
        /// Each entry pairs the raw text of a port expression with its source line and column.
        /// </summary>
        public List<(string Text, int Line, int Column)> InstantiationPortExprs { get; } =
            new List<(string Text, int Line, int Column)>();
        public List<TaskOrFunctionSyntax> TasksAndFunctions { get; } = new List<TaskOrFunctionSyntax>();
        public List<TypedefDeclarationSyntax> Typedefs { get; } = new List<TypedefDeclarationSyntax>();
        public List<EnumDeclarationSyntax> Enums { get; } = new List<EnumDeclarationSyntax>();
        public List<StructDeclarationSyntax> Structs { get; } = new List<StructDeclarationSyntax>();
        public List<ConcurrentAssertionSyntax> ConcurrentAssertions { get; } = new List<ConcurrentAssertionSyntax>();
        public List<DefparamStatementSyntax> Defparams { get; } = new List<DefparamStatementSyntax>();

        // Nested generate constructs — a generate-for nested inside another generate-for, or an
        // if/case nested inside a construct's (or a loop body's) items.
        public List<GenerateForSyntax> NestedForLoops { get; } = new List<GenerateForSyntax>();
        /// <summary>
        /// For a region body, insertion order matters: the entry at index 0 is exposed as the
        /// region's Conditional and the rest as AdditionalConditionals.
        /// </summary>
        public List<GenerateIfSyntax> NestedConditionals { get; } = new List<GenerateIfSyntax>();
        public List<GenerateCaseSyntax> NestedCases { get; } = new List<GenerateCaseSyntax>();
    }

    // =============================================================
    // Generate region (IEEE 1800-2023 §27)
    // =============================================================
    // A `generate ... endgenerate` region.  The first for-loop and the first conditional are
    // exposed through dedicated properties; any further ones through the Additional* lists.
    internal sealed class GenerateRegionSyntax
    {
        public int Line { get; }
        public int Column { get; }
        // Last source line of the construct (inclusive).
        public int EndLine { get; set; }
        /// <summary>
        /// ForLoop and Conditional are computed from Body on each access and have no setter. They
        /// are null while the matching list is empty; otherwise they return whatever sits at index
        /// 0.
        /// </summary>
        public GenerateForSyntax? ForLoop => Body.NestedForLoops.Count > 0 ? Body.NestedForLoops[0] : null;
        public GenerateIfSyntax? Conditional => Body.NestedConditionals.Count > 0 ? Body.NestedConditionals[0] : null;
        // For-loops / conditionals beyond the first, kept under `Body` so no separate bucket is needed.
        public IReadOnlyList<GenerateForSyntax> AdditionalForLoops =>
            Body.NestedForLoops.Count > 1 ? Body.NestedForLoops.GetRange(1, Body.NestedForLoops.Count - 1) : new List<GenerateForSyntax>();
        /// <summary>
        /// GetRange builds a new shallow copy on every read, so adding to or removing from an
        /// Additional* list leaves Body unchanged. With three loops in Body, AdditionalForLoops
        /// returns the items at index 1 and 2. To change them, mutate Body.NestedForLoops or
        /// Body.NestedConditionals.
        /// </summary>
        public IReadOnlyList<GenerateIfSyntax> AdditionalConditionals =>
            Body.NestedConditionals.Count > 1 ? Body.NestedConditionals.GetRange(1, Body.NestedConditionals.Count - 1) : new List<GenerateIfSyntax>();
        /// <summary>
        /// Unlike the Additional* views, Cases returns Body's own list. Changes made through it
        /// show up in Body.NestedCases, and the reverse.
        /// </summary>
        public IReadOnlyList<GenerateCaseSyntax> Cases => Body.NestedCases;
        /// <summary>
        /// Body is created once and cannot be replaced. Every loop, conditional and case accessor
        /// above reads from it.
        /// </summary>
        public GenerateBodySyntax Body { get; } = new GenerateBodySyntax();
        // Set for a generate block whose contents could not be structurally modeled and
        // which is recorded as an opaque fallback region.
        public bool IsOpaqueFallback { get; set; }
        /// <summary>
        /// Attributes has a public setter, so the whole list can be swapped. Code that kept the
        /// earlier list will no longer see additions made to the new one.
        /// </summary>
        public List<HdlAttributeSyntax> Attributes { get; set; } = new List<HdlAttributeSyntax>();
        /// <summary>
        /// EndLine is taken at construction but keeps a public setter, so it can be moved once the
        /// end of the region is known.
        /// </summary>
        public GenerateRegionSyntax(int line, int column, int endLine)
        {
            Line = line;
            Column = column;
            EndLine = endLine;
        }
    }

    internal sealed class GenerateCaseSyntax
    {
        public ExpressionSyntax CaseExpression { get; }
        public List<GenerateCaseItemSyntax> Items { get; } = new List<GenerateCaseItemSyntax>();
        public List<HdlAttributeSyntax> Attributes { get; set; } = new List<HdlAttributeSyntax>();
        // Keyword that introduced the construct; "case" unless given otherwise.
        public string CaseKeyword { get; }
        /// <summary>
        /// caseKeyword defaults to "case" when omitted, and whatever is passed is stored verbatim.
        /// </summary>
        public GenerateCaseSyntax(ExpressionSyntax caseExpression, string caseKeyword = "case")
        {
            CaseExpression = caseExpression;
            CaseKeyword = caseKeyword;
        }
    }

    internal sealed class GenerateCaseItemSyntax
    {
        public bool IsDefault { get; }
        /// <summary>
        /// BlockLabel may be null and can be replaced after construction.
        /// </summary>
        public string? BlockLabel { get; set; }
        public List<ExpressionSyntax> Labels { get; } = new List<ExpressionSyntax>();
        /// <summary>
        /// This is an alias for Body.Instantiations. Both names return the same list, so an
        /// instantiation added through either one is seen through the other.
        /// </summary>
        public List<ModuleInstantiationSyntax> Instantiations => Body.Instantiations;
        // Items of this branch, including nested generate constructs.
        public GenerateBodySyntax Body { get; } = new GenerateBodySyntax();
        public GenerateCaseItemSyntax(bool isDefault, string? blockLabel)
        {
            IsDefault = isDefault;
            BlockLabel = blockLabel;
        }
    }

    internal sealed class GenerateForSyntax
    {
        public string GenVar { get; }
        /// <summary>
        /// GenVarLine and GenVarColumn locate the loop variable itself, separate from where the
        /// loop construct starts.
        /// </summary>
        public int GenVarLine { get; }
        public int GenVarColumn { get; }
        public ExpressionSyntax InitValue { get; }
        public string CompareOp { get; }
        public ExpressionSyntax BoundValue { get; }
        public string StepOp { get; }
        public ExpressionSyntax StepValue { get; }
        public string? BlockLabel { get; set; }
        /// <summary>
        /// Only code in the same assembly can set this, and it defaults to false.
        /// </summary>
        public bool HasInlineGenvar { get; internal set; }
        /// <summary>
        /// Same list object as Body.Instantiations, not a copy.
        /// </summary>
        public List<ModuleInstantiationSyntax> Instantiations => Body.Instantiations;
        // Items of the loop body, including nested generate constructs.
        public GenerateBodySyntax Body { get; } = new GenerateBodySyntax();
        public List<HdlAttributeSyntax> Attributes { get; set; } = new List<HdlAttributeSyntax>();
        public GenerateForSyntax(string genVar, int genVarLine, int genVarColumn, ExpressionSyntax initValue,
                                 string compareOp, ExpressionSyntax boundValue, string stepOp,
                                 ExpressionSyntax stepValue, string? blockLabel)
        {
            GenVar = genVar;
            GenVarLine = genVarLine;
            GenVarColumn = genVarColumn;
            InitValue = initValue;
            CompareOp = compareOp;
            BoundValue = boundValue;
            StepOp = stepOp;
            StepValue = stepValue;
            BlockLabel = blockLabel;
        }
    }

    internal sealed class GenerateIfSyntax
    {
        public ExpressionSyntax Condition { get; }
        /// <summary>
        /// Either branch label may be null, and both can be set after construction.
        /// </summary>
        public string? ThenLabel { get; set; }
        public string? ElseLabel { get; set; }
        /// <summary>
        /// The Then/Else instantiation accessors return the lists owned by ThenBody and ElseBody.
        /// Items added here land in the branch bodies.
        /// </summary>
        public List<ModuleInstantiationSyntax> ThenInstantiations => ThenBody.Instantiations;
        public List<ModuleInstantiationSyntax> ElseInstantiations => ElseBody.Instantiations;
        // Items of each branch, including nested generate constructs.
        public GenerateBodySyntax ThenBody { get; } = new GenerateBodySyntax();
        public GenerateBodySyntax ElseBody { get; } = new GenerateBodySyntax();
        public List<HdlAttributeSyntax> Attributes { get; set; } = new List<HdlAttributeSyntax>();
        public GenerateIfSyntax(ExpressionSyntax condition, string? thenLabel, string? elseLabel)
        {
            Condition = condition;
            ThenLabel = thenLabel;
            ElseLabel = elseLabel;
        }
    }

    // =============================================================
    // typedef (IEEE 1800-2023 §6.18)
    // =============================================================
    internal sealed class TypedefDeclarationSyntax
    {
        public string Name { get; }
        public string UnderlyingTypeText { get; }
        public string RangeText { get; }
        /// <summary>
        /// RangeText is fixed at construction, while RangeExpression is attached later and stays
        /// null until then.
        /// </summary>
        public RangeExpressionSyntax? RangeExpression { get; internal set; }
        public int Line { get; }
        public int Column { get; }
        // Additional packed dimensions beyond the first (`typedef logic [3:0][7:0] Word;`
        // has RangeText = "[3:0]" and [7:0] here), in source order.
        public List<RangeExpressionSyntax> PackedDimensions { get; internal set; } = new List<RangeExpressionSyntax>();

        public TypedefDeclarationSyntax(string name, string underlyingTypeText, string rangeText, int line, int column)
        {
            Name = name;
            UnderlyingTypeText = underlyingTypeText;
            RangeText = rangeText;
            Line = line;
            Column = column;
        }
    }

    // =============================================================
    // enum (IEEE 1800-2023 §6.19)
    // =============================================================
    internal sealed class EnumLiteralSyntax
    {
        public string Name { get; }
        public string ValueText { get; }
        /// <summary>
        /// ValueText is always set by the constructor. ValueExpression is filled in afterwards and
        /// may remain null.
        /// </summary>
        public ExpressionSyntax? ValueExpression { get; internal set; }
        public int Line { get; }
        public int Column { get; }

        public EnumLiteralSyntax(string name, string valueText, int line, int column)
        {
            Name = name;
            ValueText = valueText;
            Line = line;
            Column = column;
        }
    }

    internal sealed class EnumDeclarationSyntax
    {
        public List<EnumLiteralSyntax> Literals { get; } = new List<EnumLiteralSyntax>();
        // Declared name after the closing brace: a variable name (anonymous enum), or
        // the new type name when IsTypedef is true (typedef enum).
        public string DeclaredName { get; }
        public bool IsTypedef { get; }
        public string BaseTypeText { get; }
        public int Line { get; }
        public int Column { get; }
        public RangeExpressionSyntax? RangeExpression { get; internal set; }

        public EnumDeclarationSyntax(string declaredName, bool isTypedef, string baseTypeText, int line, int column)
        {
            DeclaredName = declaredName;
            IsTypedef = isTypedef;
            BaseTypeText = baseTypeText;
            Line = line;
            Column = column;
        }
    }

    // =============================================================
    // packed struct / union (IEEE 1800-2023 §7.2)
    // =============================================================
    internal sealed class StructFieldSyntax
    {
        public string TypeText { get; }
        public string RangeText { get; }
        public string Name { get; }
        public int Line { get; }
        public int Column { get; }
        /// <summary>
        /// As with typedefs, RangeText is set by the constructor and RangeExpression is filled in
        /// afterwards, possibly never.
        /// </summary>
        public RangeExpressionSyntax? RangeExpression { get; internal set; }
        // Additional packed dimensions beyond the first (`logic [3:0][7:0] data;` has
        // RangeText = "[3:0]" and [7:0] here).
        public List<RangeExpressionSyntax> PackedDimensions { get; internal set; } = new List<RangeExpressionSyntax>();
        // Unpacked dimension after the field name (`logic a[3:0];`), distinct from the
        // packed RangeText/RangeExpression above — packed dimensions precede the field
        // name, unpacked ones follow it.
        public string UnpackedDimensionText { get; internal set; } = "";
        /// <summary>
        /// This stays null until assigned, whereas UnpackedDimensionText starts as "" instead of
        /// null.
        /// </summary>
        public RangeExpressionSyntax? UnpackedDimensionExpression { get; internal set; }

        public StructFieldSyntax(string typeText, string rangeText, string name, int line, int column)
        {
            TypeText = typeText;
            RangeText = rangeText;
            Name = name;
            Line = line;
            Column = column;
        }
    }

    internal sealed class StructDeclarationSyntax
    {
        public List<StructFieldSyntax> Fields { get; } = new List<StructFieldSyntax>();
        public string DeclaredName { get; }
        public bool IsTypedef { get; }
        public bool IsPacked { get; }
        /// <summary>
        /// IsPacked is fixed by the constructor, but IsUnion and IsTagged are set afterwards and
        /// default to false.
        /// </summary>
        public bool IsUnion { get; internal set; }
        public bool IsTagged { get; internal set; }
        public int Line { get; }
        public int Column { get; }

        public StructDeclarationSyntax(string declaredName, bool isTypedef, bool isPacked, int line, int column)
        {
            DeclaredName = declaredName;
            IsTypedef = isTypedef;
            IsPacked = isPacked;
            Line = line;
            Column = column;
        }
    }

    // =============================================================
    // import declaration (IEEE 1800-2023 §26)
    // =============================================================
    internal sealed class ImportDeclarationSyntax
    {
        public List<(string PackageName, string MemberName, int Line, int Column)> Imports { get; } =
            new List<(string, string, int, int)>();
        public int Line { get; }
        public int Column { get; }
        // An export declaration reuses this syntax node, with the same Imports collection.
        public bool IsExport { get; }

        public ImportDeclarationSyntax(int line, int column, bool isExport = false)
        {
            Line = line;
            Column = column;
            // This defaults to false, so code building a plain import need not pass it.
            IsExport = isExport;
        }
    }

    // =============================================================
    // let declaration (IEEE 1800-2023 §11.12)
    // =============================================================
    // let identifier [(let_port_list)] = expression;
    internal sealed class LetDeclarationSyntax
    {
        public string Name { get; }
        public List<LetPortSyntax> Ports { get; } = new List<LetPortSyntax>();
        // The let body, as a parsed expression and as raw source text.
        public ExpressionSyntax? Body { get; internal set; }
        /// <summary>
        /// BodyText starts as "" instead of null, so it can be read before the body is attached.
        /// </summary>
        public string BodyText { get; internal set; } = "";
        public int Line { get; }
        public int Column { get; }

        public LetDeclarationSyntax(string name, int line, int column)
        {
            Name = name;
            Line = line;
            Column = column;
        }
    }

    internal sealed class LetPortSyntax
    {
        public string Name { get; }
        public string TypeText { get; }
        public string DefaultText { get; }
        public int Line { get; }
        public int Column { get; }

        public LetPortSyntax(string name, string typeText, string defaultText, int line, int column)
        {
            Name = name;
            TypeText = typeText;
            DefaultText = defaultText;
            Line = line;
            Column = column;
        }
    }

    // =============================================================
    // interface modport (IEEE 1800-2023 §25.5)
    // =============================================================
    internal sealed class ModportDeclarationSyntax
    {
        public string Name { get; }
        public List<(string Direction, string Name, int Line, int Column)> Entries { get; } =
            new List<(string Direction, string Name, int Line, int Column)>();
        public int Line { get; }
        public int Column { get; }
        public List<HdlAttributeSyntax> Attributes { get; set; } = new List<HdlAttributeSyntax>();

        public ModportDeclarationSyntax(string name, int line, int column)
        {
            Name = name;
            Line = line;
            Column = column;
        }
    }

    // =============================================================
    // package (IEEE 1800-2023 §26)
    // =============================================================
    internal sealed class PackageDeclarationSyntax
    {
        public string Name { get; }
        public int Line { get; }
        public int Column { get; }
        // Last source line of the package (inclusive).
        public int EndLine { get; internal set; }
        public List<HdlAttributeSyntax> Attributes { get; set; } = new List<HdlAttributeSyntax>();
        public List<DeclarationSyntax> Declarations { get; } = new List<DeclarationSyntax>();
        public List<TypedefDeclarationSyntax> Typedefs { get; } = new List<TypedefDeclarationSyntax>();
        public List<EnumDeclarationSyntax> Enums { get; } = new List<EnumDeclarationSyntax>();
        public List<StructDeclarationSyntax> Structs { get; } = new List<StructDeclarationSyntax>();
        public List<ImportDeclarationSyntax> Imports { get; } = new List<ImportDeclarationSyntax>();
        public List<ClassDeclarationSyntax> Classes { get; } = new List<ClassDeclarationSyntax>();
        public List<CovergroupDeclarationSyntax> Covergroups { get; } = new List<CovergroupDeclarationSyntax>();
        public List<PropertyDeclarationSyntax> Properties { get; } = new List<PropertyDeclarationSyntax>();
        public List<SequenceDeclarationSyntax> Sequences { get; } = new List<SequenceDeclarationSyntax>();
        // Bodies of extern methods defined outside their class in this package
        // (`function void SimpleBusDriver::v(); ... endfunction`) —
        // see OutOfBlockMethodDefinitionSyntax.
        public List<OutOfBlockMethodDefinitionSyntax> OutOfBlockMethods { get; } = new List<OutOfBlockMethodDefinitionSyntax>();
        public List<ForwardTypedefSyntax> ForwardTypedefs { get; } = new List<ForwardTypedefSyntax>();
        public List<TaskOrFunctionSyntax> TasksAndFunctions { get; } = new List<TaskOrFunctionSyntax>();
        // Package lifetime (`package automatic p;`), empty when not given.
        public string Lifetime { get; internal set; } = "";
        // Every timeunits declaration, in source order.
        public List<TimeScopeDeclarationSyntax> TimeScopeDeclarations { get; } = new List<TimeScopeDeclarationSyntax>();
        /// <summary>
        /// This stays at int.MaxValue until a non-time item's line is recorded, so until then it
        /// compares greater than any real source line.
        /// </summary>
        public int FirstNonTimeItemLine { get; internal set; } = int.MaxValue;
        // let declarations inside the package (IEEE 1800-2023 §11.12).
        public List<LetDeclarationSyntax> Lets { get; } = new List<LetDeclarationSyntax>();
        /// <summary>
        /// Uses the same node type as Imports; IsExport on each node records whether it came from
        /// an export declaration.
        /// </summary>
        public List<ImportDeclarationSyntax> Exports { get; } = new List<ImportDeclarationSyntax>();
        // IEEE 1800-2023 §35: `import "DPI-C"` subroutine declarations.
        public List<DpiSubroutineDeclarationSyntax> DpiSubroutines { get; } = new List<DpiSubroutineDeclarationSyntax>();

        public PackageDeclarationSyntax(string name, int line, int column)
        {
            Name = name;
            Line = line;
            Column = column;
        }
    }

    // =============================================================
    // primitive (UDP) — IEEE 1364-2005 §8
    // =============================================================
    // One table row of a combinational or sequential UDP.  Combinational rows have no
    // CurrentState; sequential rows carry the current state, and an OutputField of "-"
    // means the output is unchanged.
    internal sealed class UdpTableRowSyntax
    {
        public IReadOnlyList<string> InputFields { get; }
        public string? CurrentState { get; }
        public string OutputField { get; }
        public int Line { get; }
        public int Column { get; }
        /// <summary>
        /// The input list is stored as given, without a copy. A caller that keeps and mutates it
        /// changes this row.
        /// </summary>
        public UdpTableRowSyntax(IReadOnlyList<string> inputFields, string? currentState, string outputField, int line, int column)
        {
            InputFields = inputFields;
            CurrentState = currentState;
            OutputField = outputField;
            Line = line;
            Column = column;
        }
    }

    internal sealed class PrimitiveDeclarationSyntax
    {
        public string Name { get; }
        public int Line { get; }
        public int Column { get; }
        // Last source line of the primitive (inclusive).
        public int EndLine { get; internal set; }
        public List<string> PortNames { get; } = new List<string>();
        public List<PortDeclarationSyntax> PortDeclarations { get; } = new List<PortDeclarationSyntax>();
        public List<UdpTableRowSyntax> TableRows { get; } = new List<UdpTableRowSyntax>();
        public bool IsSequential { get; internal set; }
        /// <summary>
        /// This is null when no initial value text was recorded. IsSequential stays false until
        /// set.
        /// </summary>
        public string? InitialValueText { get; internal set; }
        public List<HdlAttributeSyntax> Attributes { get; set; } = new List<HdlAttributeSyntax>();

        public PrimitiveDeclarationSyntax(string name, int line, int column)
        {
            Name = name;
            Line = line;
            Column = column;
            EndLine = line;  // default to single-line until parser encounters closing tag
        }
    }

    // =============================================================
    // checker (IEEE 1800-2023 §17)
    // =============================================================
    internal sealed class CheckerDeclarationSyntax
    {
        public string Name { get; }
        /// <summary>
        /// The checker's parameter list is kept as raw text and is not broken into individual
        /// parameters.
        /// </summary>
        public string ParameterListText { get; }
        public int Line { get; }
        public int Column { get; }
        // Last source line of the checker (inclusive).
        public int EndLine { get; internal set; }
        public List<HdlAttributeSyntax> Attributes { get; set; } = new List<HdlAttributeSyntax>();
        public List<PortDeclarationSyntax> Ports { get; } = new List<PortDeclarationSyntax>();
        public List<DeclarationSyntax> Declarations { get; } = new List<DeclarationSyntax>();
        public List<TypedefDeclarationSyntax> Typedefs { get; } = new List<TypedefDeclarationSyntax>();
        public List<EnumDeclarationSyntax> Enums { get; } = new List<EnumDeclarationSyntax>();
        public List<StructDeclarationSyntax> Structs { get; } = new List<StructDeclarationSyntax>();
        public List<ImportDeclarationSyntax> Imports { get; } = new List<ImportDeclarationSyntax>();
        // Verification items of the checker body.
        public List<ClassDeclarationSyntax> Classes { get; } = new List<ClassDeclarationSyntax>();
        public List<CovergroupDeclarationSyntax> Covergroups { get; } = new List<CovergroupDeclarationSyntax>();
        public List<ConcurrentAssertionSyntax> ConcurrentAssertions { get; } = new List<ConcurrentAssertionSyntax>();
        public List<PropertyDeclarationSyntax> Properties { get; } = new List<PropertyDeclarationSyntax>();
        public List<SequenceDeclarationSyntax> Sequences { get; } = new List<SequenceDeclarationSyntax>();
        // IEEE 1800-2023 §14.3 clocking blocks.
        public List<ClockingBlockSyntax> ClockingBlocks { get; } = new List<ClockingBlockSyntax>();

        public CheckerDeclarationSyntax(string name, string parameterListText, int line, int column)
        {
            Name = name;
            ParameterListText = parameterListText;
            Line = line;
            Column = column;
        }
    }

    // =============================================================
    // program block — IEEE 1800-2023 §24
    // =============================================================
    internal sealed class ProgramDeclarationSyntax
    {
        public string Name { get; }
        public int Line { get; }
        public int Column { get; }
        // Last source line of the program (inclusive).
        public int EndLine { get; internal set; }
        public bool IsRecovered { get; internal set; }
        public List<HdlAttributeSyntax> Attributes { get; set; } = new List<HdlAttributeSyntax>();
        public ProgramDeclarationSyntax(string name, int line, int column)
        {
            Name = name;
            Line = line;
            Column = column;
        }
    }

    // =============================================================
    // interface (IEEE 1800-2023 §25) — a top-level, instantiable construct with its own
    // ports, declarations, instantiations and body items, held the same way a module is.
    // =============================================================
    internal sealed class InterfaceDeclarationSyntax : IHdlBodyItemTarget
    {
        public string Name { get; }
        public int Line { get; }
        public int Column { get; }
        // Last source line of the interface (inclusive).
        public int EndLine { get; internal set; }
        // `(* attr *) interface name; endinterface`
        public List<HdlAttributeSyntax> Attributes { get; set; } = new List<HdlAttributeSyntax>();
        public List<PortDeclarationSyntax> Ports { get; } = new List<PortDeclarationSyntax>();
        public List<(string Name, int Line, int Column)> PortNames { get; } = new List<(string, int, int)>();
        public List<DeclarationSyntax> Declarations { get; } = new List<DeclarationSyntax>();
        public List<TypedefDeclarationSyntax> Typedefs { get; } = new List<TypedefDeclarationSyntax>();
        public List<EnumDeclarationSyntax> Enums { get; } = new List<EnumDeclarationSyntax>();
        public List<StructDeclarationSyntax> Structs { get; } = new List<StructDeclarationSyntax>();
        public List<ImportDeclarationSyntax> Imports { get; } = new List<ImportDeclarationSyntax>();
        // Named bundles of direction-annotated signal names —
        // `modport bus_initiator(output addr, input data);`.
        public List<ModportDeclarationSyntax> Modports { get; } = new List<ModportDeclarationSyntax>();
        public List<ModuleInstantiationSyntax> Instantiations { get; } = new List<ModuleInstantiationSyntax>();
        public List<(string Text, int Line, int Column)> InstantiationPortExprs { get; } = new List<(string, int, int)>();
        public List<GenerateRegionSyntax> GenerateRegions { get; } = new List<GenerateRegionSyntax>();
        public List<AssignmentSyntax> Assignments { get; } = new List<AssignmentSyntax>();
        public List<ProceduralBlockSyntax> ProceduralBlocks { get; } = new List<ProceduralBlockSyntax>();
        public List<TaskOrFunctionSyntax> TasksAndFunctions { get; } = new List<TaskOrFunctionSyntax>();
        public List<ConcurrentAssertionSyntax> ConcurrentAssertions { get; } = new List<ConcurrentAssertionSyntax>();
        public List<DefparamStatementSyntax> Defparams { get; } = new List<DefparamStatementSyntax>();
        public List<DpiSubroutineDeclarationSyntax> DpiSubroutines { get; } = new List<DpiSubroutineDeclarationSyntax>();
        public List<ClassDeclarationSyntax> Classes { get; } = new List<ClassDeclarationSyntax>();
        public List<CovergroupDeclarationSyntax> Covergroups { get; } = new List<CovergroupDeclarationSyntax>();
        public List<PropertyDeclarationSyntax> Properties { get; } = new List<PropertyDeclarationSyntax>();
        public List<SequenceDeclarationSyntax> Sequences { get; } = new List<SequenceDeclarationSyntax>();
        // IEEE 1800-2023 §14.3
        public List<ClockingBlockSyntax> ClockingBlocks { get; } = new List<ClockingBlockSyntax>();
        public List<ClockingReferenceSyntax> ClockingReferences { get; } = new List<ClockingReferenceSyntax>();
        // IEEE 1800-2023 §11.12
        public List<LetDeclarationSyntax> Lets { get; } = new List<LetDeclarationSyntax>();

        // Timeunits declarations inside the interface, in source order.
        public List<TimeScopeDeclarationSyntax> TimeScopeDeclarations { get; } = new List<TimeScopeDeclarationSyntax>();
        /// <summary>
        /// Same sentinel as the package form: int.MaxValue until the first non-time item's line is
        /// recorded.
        /// </summary>
        public int FirstNonTimeItemLine { get; internal set; } = int.MaxValue;

        public InterfaceDeclarationSyntax(string name, int line, int column)
        {
            Name = name;
            Line = line;
            Column = column;
        }
    }

    // =============================================================
    // bind directive (IEEE 1800-2023 §23.11)
    // =============================================================
    internal sealed class BindDirectiveSyntax
    {
        // The text between `bind` and the instantiation — the bind target scope and
        // optional instance list, kept as raw text.
        public string TargetText { get; }

        public IReadOnlyList<string> TargetInstanceNames { get; }
        /// <summary>
        /// This is the first target instance name, or null when the list is empty.
        /// </summary>
        public string? TargetInstanceName => TargetInstanceNames.Count > 0 ? TargetInstanceNames[0] : null;

        // The module, interface or checker being instantiated, in the same shape an ordinary
        // instantiation uses.
        public ModuleInstantiationSyntax CheckerInstantiation { get; }
        /// <summary>
        /// Both pass-through names give "" instead of null when the instantiation, or the name it
        /// holds, is null.
        /// </summary>
        public string CheckerModuleType => CheckerInstantiation?.ModuleType ?? "";
        public string InstanceName => CheckerInstantiation?.InstanceName ?? "";

        public int Line { get; }
        public int Column { get; }

        // Source position of the TargetText span itself, which can differ from Line/Column.
        // Defaults to (Line, Column) when not given.
        public int TargetLine { get; }
        public int TargetColumn { get; }

        public BindDirectiveSyntax(string targetText, IReadOnlyList<string> targetInstanceNames,
                                   ModuleInstantiationSyntax checkerInstantiation, int line, int column,
                                   int targetLine = 0, int targetColumn = 0)
        {
            TargetText = targetText;
            // A null instance list is replaced by an empty array, so TargetInstanceNames is never
            // null and TargetInstanceName then returns null instead of throwing.
            TargetInstanceNames = targetInstanceNames ?? System.Array.Empty<string>();
            CheckerInstantiation = checkerInstantiation;
            Line = line;
            Column = column;
            TargetLine = targetLine == 0 ? line : targetLine;
            // The column falls back on its own, apart from the line. With targetLine 7,
            // targetColumn 0 and column 3, the target position becomes (7, 3).
            TargetColumn = targetColumn == 0 ? column : targetColumn;
        }
    }

    // =============================================================
    // Concurrent assertion statement (IEEE 1800-2023 §16.14)
    // =============================================================
    // assert/assume/cover property ([label:] property_spec [action_block]).
    internal sealed class ConcurrentAssertionSyntax
    {
        // "assert" / "assume" / "cover", kept verbatim.
        public string Kind { get; }
        public string PropertyExprText { get; }
        public string? Label { get; set; }

        /// <summary>
        /// This stays null until assigned. PropertyExprText always holds the text, so code reading
        /// Sva must handle null.
        /// </summary>
        public SvaBodySyntax? Sva { get; set; }

        public int Line { get; }
        public int Column { get; }

        public ConcurrentAssertionSyntax(string kind, string propertyExprText, int line, int column)
        {
            Kind = kind;
            PropertyExprText = propertyExprText;
            Line = line;
            Column = column;
        }
    }

    // =============================================================
    // property_declaration (IEEE 1800-2023 §16.12)
    // =============================================================
    // property identifier [(formal list)];
    //   property_spec;
    // endproperty [: identifier]
    // The body is kept as text, alongside its formals and parsed SVA body.
    internal sealed class PropertyDeclarationSyntax
    {
        public string Name { get; }
        public string BodyText { get; }
        public int Line { get; }
        public int Column { get; }
        // Last source line of the declaration (inclusive).
        public int EndLine { get; internal set; }

        /// <summary>
        /// Formals has a public setter. Assigning a new list detaches it from any earlier reference
        /// to the old one.
        /// </summary>
        public List<SvaFormalArgSyntax> Formals { get; set; } = new List<SvaFormalArgSyntax>();

        /// <summary>
        /// Sva starts as an empty SvaBodySyntax, so it is never null after construction.
        /// ConcurrentAssertionSyntax.Sva, by contrast, stays null until assigned.
        /// </summary>
        public SvaBodySyntax Sva { get; set; } = new SvaBodySyntax();

        public PropertyDeclarationSyntax(string name, string bodyText, int line, int column)
        {
            Name = name;
            BodyText = bodyText;
            Line = line;
            Column = column;
        }
    }

    // =============================================================
    // sequence_declaration (IEEE 1800-2023 §16.8)
    // =============================================================
    // Held the same way as a property declaration, so that named sequence instances
    // referenced inside a property body can be resolved to their source text.
    internal sealed class SequenceDeclarationSyntax
    {
        public string Name { get; }
        public string BodyText { get; }
        public int Line { get; }
        public int Column { get; }
        // Last source line of the declaration (inclusive).
        public int EndLine { get; internal set; }
        public List<SvaFormalArgSyntax> Formals { get; set; } = new List<SvaFormalArgSyntax>();
        public SvaBodySyntax Sva { get; set; } = new SvaBodySyntax();
        public SequenceDeclarationSyntax(string name, string bodyText, int line, int column)
        {
            Name = name;
            BodyText = bodyText;
            Line = line;
            Column = column;
        }
    }

    // =============================================================
    // clocking block — IEEE 1800-2023 §14.3
    // =============================================================
    internal sealed class ClockingSkewSyntax
    {
        // Set for the `#1step` skew form; DelayText is left empty in that case.
        public bool IsOneStep { get; internal set; }
        /// <summary>
        /// Both strings start as "", never null, and IsOneStep defaults to false.
        /// </summary>
        public string EdgeKeyword { get; internal set; } = "";
        public string DelayText { get; internal set; } = "";
        public int Line { get; }
        public int Column { get; }

        public ClockingSkewSyntax(int line, int column)
        {
            Line = line;
            Column = column;
        }
    }

    internal sealed class ClockingItemSyntax
    {
        // "input" / "output" / "inout".
        public string Direction { get; }

        public string SignalName { get; }

        // null when not specified on this item; otherwise carries the per-signal
        // skew, e.g. from 'input #1step'.
        public ClockingSkewSyntax? InputSkew { get; internal set; }
        /// <summary>
        /// Input and output skews are independent, and either or both may be null.
        /// </summary>
        public ClockingSkewSyntax? OutputSkew { get; internal set; }

        public int Line { get; }
        public int Column { get; }

        public ClockingItemSyntax(string direction, string signalName, int line, int column)
        {
            Direction = direction;
            SignalName = signalName;
            Line = line;
            Column = column;
        }
    }
}
