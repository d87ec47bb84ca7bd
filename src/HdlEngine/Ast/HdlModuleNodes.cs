namespace TalnoLor.HdlEngine.Ast;

using System.Collections.Generic;

/// <summary>
/// AST node for one source file.
/// </summary>
internal sealed class HdlSourceFileNode : HdlAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.SourceFile;

    // Source file path
    public string FilePath { get; }

    /// <summary>
    /// Create source-file node.
    /// </summary>
    /// <param name="filePath">Source file path.</param>
    public HdlSourceFileNode(string filePath)
    {
        FilePath = filePath;
    }
}

/// <summary>
/// AST node for module declaration.
/// </summary>
internal sealed class HdlModuleNode : HdlAstNode
{
    /// <summary>
    /// HeaderSpan starts as HdlAstSourceSpan.Unknown and HasCompletePortList starts true. A module
    /// the parser never updates therefore reads as having a complete port list and an unknown
    /// header span. HasGatePrimitiveDrivers starts false.
    /// </summary>
    public override HdlAstNodeKind Kind => HdlAstNodeKind.ModuleDeclaration;

    // Module name
    public string Name { get; }

    // Source span of module header
    public HdlAstSourceSpan HeaderSpan { get; set; } = HdlAstSourceSpan.Unknown;

    // Whether module port list is complete or not
    public bool HasCompletePortList { get; set; } = true;

    // Whether gate primitive drivers exist or not
    public bool HasGatePrimitiveDrivers { get; set; }

    /// <summary>
    /// Create module node.
    /// </summary>
    /// <param name="name">Module name.</param>
    public HdlModuleNode(string name)
    {
        // Only the name is fixed here. The three flags have public setters and can change after
        // construction.
        Name = name;
    }
}

/// <summary>
/// AST node for one port declaration.
/// </summary>
internal sealed class HdlPortNode : HdlAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.PortDeclaration;

    // Port name
    public string Name { get; }

    // Port direction (input/output/inout)
    public string Direction { get; }

    // Type text
    public string TypeText { get; }

    // Range text like [3:0]
    public string RangeText { get; }

    // Range AST
    public HdlRangeExpressionNode? RangeExpression { get; private set; }

    // Packed dimensions
    public List<HdlRangeExpressionNode> PackedDimensions { get; } = [];

    // Unpacked dimensions
    public List<HdlRangeExpressionNode> UnpackedDimensions { get; } = [];

    // Unpacked dimension text
    public string UnpackedDimensionText { get; set; } = "";

    // Default value text
    public string DefaultValueText { get; set; } = "";

    // Value AST
    public HdlExpressionAstNode? ValueExpression { get; private set; }

    // Whether the declaration comes from ANSI style module header
    public bool IsAnsiStyle { get; }

    /// <summary>
    /// Create port node.
    /// </summary>
    /// <param name="name">Port name.</param>
    /// <param name="direction">Port direction.</param>
    /// <param name="typeText">Type text.</param>
    /// <param name="rangeText">Range text.</param>
    /// <param name="isAnsiStyle">Whether the declaration comes from ANSI style module header.</param>
    public HdlPortNode(string name, string direction, string typeText, string rangeText, bool isAnsiStyle)
    {
        // Direction, type and range arrive as plain strings and are not checked. RangeText is kept
        // alongside the range ASTs that are attached later.
        Name = name;
        Direction = direction;
        TypeText = typeText;
        RangeText = rangeText;
        // IsAnsiStyle is fixed here. UnpackedDimensionText and DefaultValueText instead have
        // public setters and default to empty strings.
        IsAnsiStyle = isAnsiStyle;
    }

    /// <summary>
    /// Set range expression AST.
    /// </summary>
    /// <param name="node">Range expression AST.</param>
    public void SetRangeExpression(HdlRangeExpressionNode node)
    {
        // RangeExpression holds a single range, while PackedDimensions and UnpackedDimensions are
        // lists. Every setter and adder here also calls AddChild, so the child order follows the
        // order of calls.
        RangeExpression = node;
        AddChild(node);
    }

    /// <summary>
    /// Add packed dimension.
    /// </summary>
    /// <param name="node">Packed dimension.</param>
    public void AddPackedDimension(HdlRangeExpressionNode node)
    {
        // The dimension lists are public and mutable. Adding to them directly skips AddChild.
        PackedDimensions.Add(node);
        AddChild(node);
    }

    /// <summary>
    /// Add unpacked dimension.
    /// </summary>
    /// <param name="node">Unpacked dimension.</param>
    public void AddUnpackedDimension(HdlRangeExpressionNode node)
    {
        UnpackedDimensions.Add(node);
        AddChild(node);
    }

    /// <summary>
    /// Set value expression AST.
    /// </summary>
    /// <param name="node">Value expression AST.</param>
    public void SetValueExpression(HdlExpressionAstNode node)
    {
        // ValueExpression stays null until this runs, even when DefaultValueText is not empty.
        ValueExpression = node;
        AddChild(node);
    }
}

/// <summary>
/// AST node for parameter declaration.
/// </summary>
internal sealed class HdlParameterNode : HdlAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.ParameterDeclaration;

    // Parameter name
    public string Name { get; }

    // Value text
    public string ValueText { get; }

    // Range text like [7:0]
    public string RangeText { get; }

    // Range AST
    public HdlRangeExpressionNode? RangeExpression { get; private set; }

    // Value AST
    public HdlExpressionAstNode? ValueExpression { get; private set; }

    /// <summary>
    /// Create parameter node.
    /// </summary>
    /// <param name="name">Parameter name.</param>
    /// <param name="valueText">Value text.</param>
    /// <param name="rangeText">Range text.</param>
    public HdlParameterNode(string name, string valueText, string rangeText)
    {
        // ValueText and RangeText keep the source text. The matching ASTs stay null until their
        // setters run.
        Name = name;
        ValueText = valueText;
        RangeText = rangeText;
    }

    /// <summary>
    /// Set value expression AST.
    /// </summary>
    /// <param name="node">Value expression AST.</param>
    public void SetValueExpression(HdlExpressionAstNode node)
    {
        // Setting the value and the range both call AddChild, so the child order depends on which
        // setter runs first.
        ValueExpression = node;
        AddChild(node);
    }

    /// <summary>
    /// Set range expression AST.
    /// </summary>
    /// <param name="node">Range expression AST.</param>
    public void SetRangeExpression(HdlRangeExpressionNode node)
    {
        RangeExpression = node;
        AddChild(node);
    }
}

/// <summary>
/// AST node for localparam declaration.
/// </summary>
internal sealed class HdlLocalparamNode : HdlAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.LocalparamDeclaration;

    // localparam name
    public string Name { get; }

    // Value text
    public string ValueText { get; }

    // Range text like [3:0]
    public string RangeText { get; }

    // Value AST
    public HdlExpressionAstNode? ValueExpression { get; private set; }

    /// <summary>
    /// Create localparam node.
    /// </summary>
    /// <param name="name">localparam name.</param>
    /// <param name="valueText">Value text.</param>
    /// <param name="rangeText">Range text.</param>
    public HdlLocalparamNode(string name, string valueText, string rangeText)
    {
        // This node keeps its range only as RangeText; unlike HdlParameterNode, it has no range
        // AST setter.
        Name = name;
        ValueText = valueText;
        RangeText = rangeText;
    }

    /// <summary>
    /// Set value expression AST.
    /// </summary>
    /// <param name="node">Expression AST to evaluate actual value.</param>
    public void SetValueExpression(HdlExpressionAstNode node)
    {
        ValueExpression = node;
        AddChild(node);
    }
}

/// <summary>
/// AST node for net declaration.
/// </summary>
internal sealed class HdlNetDeclarationNode : HdlAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.NetDeclaration;

    // Declaration kind text (wire/reg)
    public string DeclarationKindText { get; }

    // Name
    public string Name { get; }

    // Range text like [1:0]
    public string RangeText { get; }

    // Range AST
    public HdlRangeExpressionNode? RangeExpression { get; private set; }

    // Value AST
    public HdlExpressionAstNode? ValueExpression { get; private set; }

    // Unpacked dimension text
    public string UnpackedDimensionText { get; set; } = "";

    // Unpacked dimension
    public HdlRangeExpressionNode? UnpackedDimensionExpression { get; private set; }

    /// <summary>
    /// Create net declaration node.
    /// </summary>
    /// <param name="declarationKindText">Declaration-kind text.</param>
    /// <param name="name">Name.</param>
    /// <param name="rangeText">Range text.</param>
    public HdlNetDeclarationNode(string declarationKindText, string name, string rangeText)
    {
        // The declaration kind arrives as text and is not checked against a fixed set.
        DeclarationKindText = declarationKindText;
        Name = name;
        RangeText = rangeText;
    }

    /// <summary>
    /// Set range expression AST.
    /// </summary>
    /// <param name="node">Range expression AST.</param>
    public void SetRangeExpression(HdlRangeExpressionNode node)
    {
        RangeExpression = node;
        AddChild(node);
    }

    /// <summary>
    /// Set value expression AST.
    /// </summary>
    /// <param name="node">Value expression AST.</param>
    public void SetValueExpression(HdlExpressionAstNode node)
    {
        ValueExpression = node;
        AddChild(node);
    }

    /// <summary>
    /// Set unpacked dimension expression AST.
    /// </summary>
    /// <param name="node">Unpacked dimension expression AST.</param>
    public void SetUnpackedDimensionExpression(HdlRangeExpressionNode node)
    {
        // Only one unpacked dimension AST is held, not a list. UnpackedDimensionText is set
        // separately through its public setter.
        UnpackedDimensionExpression = node;
        AddChild(node);
    }
}

/// <summary>
/// AST node for variable declaration At procedural/intermediate region.
/// </summary>
internal sealed class HdlVariableDeclarationNode : HdlAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.VariableDeclaration;

    // Declaration kind text (int/string/real/time)
    public string DeclarationKindText { get; }

    // Name
    public string Name { get; }

    // Range text like [1:0]
    public string RangeText { get; }

    // Range AST
    public HdlRangeExpressionNode? RangeExpression { get; private set; }

    // Value AST
    public HdlExpressionAstNode? ValueExpression { get; private set; }

    // Unpacked dimension text
    public string UnpackedDimensionText { get; set; } = "";

    // Unpacked dimension
    public HdlRangeExpressionNode? UnpackedDimensionExpression { get; private set; }

    /// <summary>
    /// Create variable declaration node.
    /// </summary>
    /// <param name="declarationKindText">Declaration-kind text.</param>
    /// <param name="name">Name.</param>
    /// <param name="rangeText">Range text.</param>
    public HdlVariableDeclarationNode(string declarationKindText, string name, string rangeText)
    {
        // This has the same shape as HdlNetDeclarationNode and is told apart only by Kind.
        DeclarationKindText = declarationKindText;
        Name = name;
        RangeText = rangeText;
    }

    /// <summary>
    /// Set range expression AST.
    /// </summary>
    /// <param name="node">Range expression AST.</param>
    public void SetRangeExpression(HdlRangeExpressionNode node)
    {
        RangeExpression = node;
        AddChild(node);
    }

    /// <summary>
    /// Set value expression AST.
    /// </summary>
    /// <param name="node">Value expression AST.</param>
    public void SetValueExpression(HdlExpressionAstNode node)
    {
        ValueExpression = node;
        AddChild(node);
    }

    /// <summary>
    /// Set unpacked dimension expression AST.
    /// </summary>
    /// <param name="node">Unpacked dimension expression AST.</param>
    public void SetUnpackedDimensionExpression(HdlRangeExpressionNode node)
    {
        // Only one unpacked dimension AST is held. The text form is set separately.
        UnpackedDimensionExpression = node;
        AddChild(node);
    }
}

/// <summary>
/// AST node for typedef declaration.
/// </summary>
internal sealed class HdlTypedefDeclarationNode : HdlAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.TypedefDeclaration;

    // Type name
    public string Name { get; }

    // Underlying type text
    public string UnderlyingTypeText { get; }

    // Range text
    public string RangeText { get; }

    // Range AST
    public HdlRangeExpressionNode? RangeExpression { get; private set; }

    /// <summary>
    /// Create typedef node.
    /// </summary>
    /// <param name="name">Type name.</param>
    /// <param name="underlyingTypeText">Underlying type text.</param>
    /// <param name="rangeText">Range text.</param>
    public HdlTypedefDeclarationNode(string name, string underlyingTypeText, string rangeText)
    {
        Name = name;
        UnderlyingTypeText = underlyingTypeText;
        RangeText = rangeText;
    }

    /// <summary>
    /// Set range expression AST.
    /// </summary>
    /// <param name="node">Range expression AST.</param>
    public void SetRangeExpression(HdlRangeExpressionNode node)
    {
        // RangeExpression stays null until this runs. RangeText is kept as given.
        RangeExpression = node;
        AddChild(node);
    }
}

/// <summary>
/// AST node for enum literal.
/// </summary>
internal sealed class HdlEnumLiteralNode : HdlAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.EnumLiteral;

    // Enum literal name
    public string Name { get; }

    // Value text
    public string ValueText { get; }

    // Value AST
    public HdlExpressionAstNode? ValueExpression { get; private set; }

    /// <summary>
    /// Create enum literal node.
    /// </summary>
    /// <param name="name">Enum name.</param>
    /// <param name="valueText">Value text.</param>
    public HdlEnumLiteralNode(string name, string valueText)
    {
        // ValueText keeps the source text. ValueExpression stays null until SetValueExpression
        // runs.
        Name = name;
        ValueText = valueText;
    }

    /// <summary>
    /// Set value expression AST.
    /// </summary>
    /// <param name="node">Value expression AST.</param>
    public void SetValueExpression(HdlExpressionAstNode node)
    {
        ValueExpression = node;
        AddChild(node);
    }
}

/// <summary>
/// AST node for enum declaration.
/// </summary>
internal sealed class HdlEnumDeclarationNode : HdlAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.EnumDeclaration;

    // Enum declaration name
    public string Name { get; }

    // Whether it is typedef or not
    public bool IsTypedef { get; }

    // Base type text
    public string BaseTypeText { get; }

    /// <summary>
    /// Create enum declaration node.
    /// </summary>
    /// <param name="name">Enum name.</param>
    /// <param name="isTypedef">Whether it is typedef.</param>
    /// <param name="baseTypeText">Base type text.</param>
    public HdlEnumDeclarationNode(string name, bool isTypedef, string baseTypeText)
    {
        // This node has no list of its literals. IsTypedef and BaseTypeText are stored as given.
        Name = name;
        IsTypedef = isTypedef;
        BaseTypeText = baseTypeText;
    }
}

/// <summary>
/// AST node for one struct field.
/// </summary>
internal sealed class HdlStructFieldNode : HdlAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.StructField;

    // Type text
    public string TypeText { get; }

    // Range text
    public string RangeText { get; }

    // Name
    public string Name { get; }

    /// <summary>
    /// Create struct field node.
    /// </summary>
    /// <param name="typeText">Type text.</param>
    /// <param name="rangeText">Range text.</param>
    /// <param name="name">Name.</param>
    public HdlStructFieldNode(string typeText, string rangeText, string name)
    {
        // The arguments come as type, range, name, while most nodes here take the name first. All
        // three are strings, so a call with swapped arguments still compiles.
        TypeText = typeText;
        RangeText = rangeText;
        Name = name;
    }
}

/// <summary>
/// AST node for struct declaration.
/// </summary>
internal sealed class HdlStructDeclarationNode : HdlAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.StructDeclaration;

    // Struct name
    public string Name { get; }

    // Whether it is typedef or not
    public bool IsTypedef { get; }

    // Whether it is packed or not
    public bool IsPacked { get; }

    /// <summary>
    /// Create struct declaration node.
    /// </summary>
    /// <param name="name">Struct name.</param>
    /// <param name="isTypedef">Whether it is typedef.</param>
    /// <param name="isPacked">Whether it is packed.</param>
    public HdlStructDeclarationNode(string name, bool isTypedef, bool isPacked)
    {
        // IsTypedef and IsPacked are independent flags. This node keeps no list of its fields.
        Name = name;
        IsTypedef = isTypedef;
        IsPacked = isPacked;
    }
}

/// <summary>
/// AST node for import declaration.
/// </summary>
internal sealed class HdlImportDeclarationNode : HdlAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.ImportDeclaration;

    // import target list (package-name, symbol-name/*)
    public List<(string, string)> Imports { get; }

    /// <summary>
    /// Create import declaration node.
    /// </summary>
    /// <param name="imports">import target list.</param>
    public HdlImportDeclarationNode(List<(string, string)> imports)
    {
        // The tuple items are unnamed, so code reads them as Item1 and Item2. The list is kept by
        // reference, not copied, so later changes made by the caller show through.
        Imports = imports;
    }
}

/// <summary>
/// AST node for modport declaration.
/// </summary>
internal sealed class HdlModportDeclarationNode : HdlAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.ModportDeclaration;

    // modport name
    public string Name { get; }

    // modport entry list (direction text, signal name)
    public List<(string, string)> Entries { get; }

    /// <summary>
    /// Create modport declaration node.
    /// </summary>
    /// <param name="name">modport name.</param>
    /// <param name="entries">modport entry list.</param>
    public HdlModportDeclarationNode(string name, List<(string, string)> entries)
    {
        Name = name;
        // The entries list is kept by reference, not copied. Its tuple items are unnamed, so the
        // direction text is Item1 and the signal name is Item2.
        Entries = entries;
    }
}

/// <summary>
/// AST node for package declaration.
/// </summary>
internal sealed class HdlPackageDeclarationNode : HdlAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.PackageDeclaration;

    // package name
    public string Name { get; }

    /// <summary>
    /// Create package declaration node.
    /// </summary>
    /// <param name="name">package name.</param>
    public HdlPackageDeclarationNode(string name)
    {
        Name = name;
    }
}

/// <summary>
/// AST node for interface declaration.
/// </summary>
internal sealed class HdlInterfaceDeclarationNode : HdlAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.InterfaceDeclaration;

    // interface name
    public string Name { get; }

    /// <summary>
    /// Create interface declaration node.
    /// </summary>
    /// <param name="name">interface name.</param>
    public HdlInterfaceDeclarationNode(string name)
    {
        Name = name;
    }
}

/// <summary>
/// AST node for type parameter declaration.
/// </summary>
internal sealed class HdlTypeParameterDeclarationNode : HdlAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.TypeParameterDeclaration;

    // Type parameter name
    public string Name { get; }

    // Default type text
    public string DefaultTypeText { get; }

    // Whether it is localparam or not
    public bool IsLocalParam { get; }

    /// <summary>
    /// Create type parameter declaration node.
    /// </summary>
    /// <param name="name">Type parameter name.</param>
    /// <param name="defaultTypeText">Default type text.</param>
    /// <param name="isLocalParam">Whether it is local parameter or not.</param>
    public HdlTypeParameterDeclarationNode(string name, string defaultTypeText, bool isLocalParam)
    {
        Name = name;
        DefaultTypeText = defaultTypeText;
        // DefaultTypeText is kept as text only, with no AST. IsLocalParam cannot change after
        // construction.
        IsLocalParam = isLocalParam;
    }
}

/// <summary>
/// AST node for type-name start declaration.
/// </summary>
internal sealed class HdlDataTypeReferenceNode : HdlAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.DataTypeReference;

    // Type name
    public string TypeName { get; }

    // Name
    public string Name { get; }

    // unpacked dimension text
    public string UnpackedDimensionText { get; set; } = "";

    // unpacked dimension AST
    public HdlRangeExpressionNode? UnpackedDimensionExpression { get; private set; }

    // Value AST
    public HdlExpressionAstNode? ValueExpression { get; private set; }

    /// <summary>
    /// Create data type reference node.
    /// </summary>
    /// <param name="typeName">Type name.</param>
    /// <param name="name">Name.</param>
    public HdlDataTypeReferenceNode(string typeName, string name)
    {
        // Only the type name and the declared name are fixed here. The unpacked dimension text has
        // a public setter, and both ASTs stay null until their setters run.
        TypeName = typeName;
        Name = name;
    }

    /// <summary>
    /// Set unpacked dimension expression.
    /// </summary>
    /// <param name="node">Unpacked dimension expression.</param>
    public void SetUnpackedDimensionExpression(HdlRangeExpressionNode node)
    {
        // Both setters here call AddChild, so the child order follows the order of calls.
        UnpackedDimensionExpression = node;
        AddChild(node);
    }

    /// <summary>
    /// Set value expression.
    /// </summary>
    /// <param name="node">Value expression.</param>
    public void SetValueExpression(HdlExpressionAstNode node)
    {
        ValueExpression = node;
        AddChild(node);
    }
}
