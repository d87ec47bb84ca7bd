/*
 * These types are the parser's syntax models. Each constructor fixes a node's raw source text and
 * starting line and column. Parsed expression and range trees, end positions, flags and child
 * items are attached afterwards through settable properties or get-only lists, so those stay null,
 * zero, empty or at their sentinel until a later step fills them. Several nodes keep both the
 * original text and a structural tree, so either form can be read. DeclaratorGeometry and the
 * extent and end fields describe how far a declarator reaches within its statement.
 */
using System.Collections.Generic;

namespace TalnoLor.HdlEngine.Parser;

/// <summary>
/// Positional record, so two instances are equal when kind, text, line and column all match.
/// </summary>
internal sealed record NetStrengthSyntax(
    NetStrengthKind Kind,
    string Text,
    int Line,
    int Column);

/// <summary>
/// The constructor takes the raw type text, name and start position. Range and value text default
/// to the empty string, so a missing range or initializer reads as "" rather than null, while the
/// structural properties below stay null until assigned.
/// </summary>
internal sealed class DeclarationSyntax
{
    public DeclarationSyntax(
        string typeText,
        string name,
        int line,
        int column,
        string rangeText = "",
        string valueText = "")
    {
        TypeText = typeText;
        Name = name;
        Line = line;
        Column = column;
        RangeText = rangeText;
        ValueText = valueText;
    }

    public string TypeText { get; }
    public string Name { get; }
    public int Line { get; }
    public int Column { get; }
    public string RangeText { get; }

    public string ValueText { get; }

    /// <summary>
    /// Structural syntax for a captured declaration value. This preserves the
    /// raw text above while giving later compiler stages an unambiguous tree for
    /// identifiers, literals, concatenations, replications, and parameter
    /// references that must survive instance overrides.
    /// </summary>
    public ExpressionSyntax? ValueExpression { get; internal set; }

    /// <summary>
    /// Structural syntax for the declaration's packed range. Keeping both the
    /// original range text and token spans lets editor tooling update symbolic
    /// bounds without losing source intent.
    /// </summary>
    public RangeExpressionSyntax? RangeExpression { get; internal set; }

    /// <summary>Whether this declaration declares a type parameter.</summary>
    public bool IsTypeParameter { get; internal set; }

    /// <summary>
    /// Stays "" when no unpacked dimension text has been recorded.
    /// </summary>
    public string UnpackedDimensionText { get; internal set; } = "";

    /// <summary>
    /// The first unpacked dimension's structural syntax. The complete ordered
    /// unpacked dimension list is retained in <see cref="AllUnpackedDimensions"/>.
    /// </summary>
    public RangeExpressionSyntax? UnpackedDimensionExpression { get; internal set; }

    /// <summary>
    /// Packed dimensions in source order, outermost first.
    /// </summary>
    public List<RangeExpressionSyntax> PackedDimensions { get; internal set; } = [];

    /// <summary>
    /// Unpacked dimensions in source order, outermost first.
    /// </summary>
    public List<RangeExpressionSyntax> AllUnpackedDimensions { get; internal set; } = [];

    /// <summary>Net strength and charge-storage metadata.</summary>
    public NetStrengthSyntax? Strength { get; internal set; }

    /// <summary>
    /// List-position geometry for this declarator. Null for forms that do not
    /// belong to a comma list, such as task port declarations.
    /// </summary>
    public DeclaratorGeometry? Geometry { get; internal set; }

    /// <summary>
    /// Earlier boundary of the unit that a declarator removal may legally select.
    /// </summary>
    public int ExtentStartLine { get; internal set; }
    /// <summary>
    /// Paired with ExtentStartLine; both remain 0 until assigned.
    /// </summary>
    public int ExtentStartColumn { get; internal set; }

    /// <summary>
    /// Resolved declarator end. Data declarations get the object end
    /// from <see cref="Geometry"/>.
    /// </summary>
    public int EndLine { get; internal set; }
    /// <summary>
    /// Paired with EndLine; both remain 0 until assigned.
    /// </summary>
    public int EndColumn { get; internal set; }

    /// <summary>
    /// Unlike the list properties above, this has a public setter, so callers outside the parser
    /// may replace the list as well as append to it.
    /// </summary>
    public List<HdlAttributeSyntax> Attributes { get; set; } = [];
}

/// <summary>
/// Keeps both sides of an assignment as raw text from the constructor. The parsed left and right
/// expressions and the end position are set later and read null or 0 before that.
/// </summary>
internal sealed class AssignmentSyntax
{
    public AssignmentSyntax(string lhsText, string rhsText, int line, int column)
    {
        LhsText = lhsText;
        RhsText = rhsText;
        Line = line;
        Column = column;
    }

    public string LhsText { get; }
    public string RhsText { get; }
    public int Line { get; }
    public int Column { get; }

    public ExpressionSyntax? LhsExpression { get; internal set; }
    public ExpressionSyntax? RhsExpression { get; internal set; }
    public int EndLine { get; internal set; }
    public int EndColumn { get; internal set; }
    public List<HdlAttributeSyntax> Attributes { get; set; } = [];
}

/// <summary>
/// One formal name paired with its actual text. ActualExpression is null until the structural form
/// is attached.
/// </summary>
internal sealed class PortConnectionSyntax
{
    public PortConnectionSyntax(string formalName, string actualText, int line, int column)
    {
        FormalName = formalName;
        ActualText = actualText;
        Line = line;
        Column = column;
    }

    public string FormalName { get; }
    public string ActualText { get; }
    public int Line { get; }
    public int Column { get; }

    public ExpressionSyntax? ActualExpression { get; internal set; }
}

/// <summary>
/// Mirrors DeclarationSyntax's text-plus-tree pattern for a single parameter override inside an
/// instantiation.
/// </summary>
internal sealed class ParameterOverrideSyntax
{
    public ParameterOverrideSyntax(string name, string valueText, int line, int column)
    {
        Name = name;
        ValueText = valueText;
        Line = line;
        Column = column;
    }

    public string Name { get; }
    public string ValueText { get; }
    public int Line { get; }
    public int Column { get; }
    public ExpressionSyntax? ValueExpression { get; internal set; }
    /// <summary>
    /// Set by the parser alongside ValueExpression; it defaults to false.
    /// </summary>
    public bool IsTypeLikeValue { get; internal set; }
}

/// <summary>
/// Start position and raw parameter override text are fixed at construction. Array range,
/// connection flags and all other positions have public setters and are filled in while the
/// instantiation is parsed. The connection and override lists are get-only and are populated in
/// place.
/// </summary>
internal sealed class ModuleInstantiationSyntax
{
    public ModuleInstantiationSyntax(
        string moduleType,
        string instanceName,
        int line,
        int column,
        string parameterOverrideText = "")
    {
        ModuleType = moduleType;
        InstanceName = instanceName;
        Line = line;
        Column = column;
        ParameterOverrideText = parameterOverrideText;
    }

    public string ModuleType { get; }
    public string InstanceName { get; }
    public int Line { get; }
    public int Column { get; }
    public string ParameterOverrideText { get; }
    /// <summary>
    /// Remains null unless an array range is assigned.
    /// </summary>
    public RangeExpressionSyntax? ArrayRange { get; set; }
    public List<PortConnectionSyntax> PortConnections { get; } = [];
    public List<ParameterOverrideSyntax> ParameterOverrides { get; } = [];
    /// <summary>
    /// Both flags default to false and are set independently of the PortConnections contents.
    /// </summary>
    public bool HasWildcardConnection { get; set; }
    public bool HasCompleteConnectionList { get; set; }

    /// <summary>
    /// Location of the referenced module/checker/interface name.
    /// </summary>
    public int TypeNameLine { get; set; }
    /// <summary>
    /// TypeNameLine and TypeNameColumn give the referenced type name's position, which can differ
    /// from Line and Column.
    /// </summary>
    public int TypeNameColumn { get; set; }
    public int ExtentStartLine { get; set; }
    public int ExtentStartColumn { get; set; }
    public int EndLine { get; set; }
    public int EndColumn { get; set; }

    public List<HdlAttributeSyntax> Attributes { get; set; } = [];
}

/// <summary>
/// Models both tasks and functions, told apart by IsFunction. Unlike DeclarationSyntax, EndLine is
/// fixed at construction. Return-type fields default to "" or empty lists and stay so unless the
/// parser fills them.
/// </summary>
internal sealed class TaskOrFunctionSyntax
{
    public TaskOrFunctionSyntax(
        bool isFunction,
        string name,
        int line,
        int column,
        int endLine)
    {
        IsFunction = isFunction;
        Name = name;
        Line = line;
        Column = column;
        EndLine = endLine;
    }

    public bool IsFunction { get; }
    public string Name { get; }
    public int Line { get; }
    public int Column { get; }
    public int EndLine { get; }
    public string ReturnTypeText { get; internal set; } = "";
    public string ReturnRangeText { get; internal set; } = "";
    public RangeExpressionSyntax? ReturnRangeExpression { get; internal set; }
    public List<RangeExpressionSyntax> ReturnPackedDimensions { get; internal set; } = [];
    /// <summary>
    /// These three flags are public and default to false, so a later pass over Body can set them.
    /// </summary>
    public bool AssignsReturnValue { get; set; }
    public bool IsAutomatic { get; set; }
    public bool HasReturnStatement { get; set; }
    public List<StatementSyntax> Body { get; } = [];
    public List<PortDeclarationSyntax> Parameters { get; } = [];
    /// <summary>
    /// Records only positions, as line and column pairs, for each timing control found in the body.
    /// </summary>
    public List<(int Line, int Col)> TimingControlLocations { get; } = [];
    /// <summary>
    /// Each entry pairs an enabled task's name with the position of the enable.
    /// </summary>
    public List<(string Name, int Line, int Col)> TaskEnableLocations { get; } = [];
    public List<HdlAttributeSyntax> Attributes { get; set; } = [];
}

/// <summary>
/// Has no constructor; every property starts at its default, an empty name and position 0, until
/// assigned. Terminals are kept only as raw text with positions, with no expression tree.
/// </summary>
internal sealed class GateInstanceSyntax
{
    public string Name { get; internal set; } = "";
    public int Line { get; internal set; }
    public int Column { get; internal set; }
    public List<(string Text, int Line, int Column)> Terminals { get; } = [];
}

/// <summary>
/// One gate-type keyword shared by every instance in the Instances list. StrengthText and DelayText
/// stay "" when not set.
/// </summary>
internal sealed class GatePrimitiveSyntax
{
    public GatePrimitiveSyntax(string gateType, int line, int column)
    {
        GateType = gateType;
        Line = line;
        Column = column;
    }

    public string GateType { get; }
    public int Line { get; }
    public int Column { get; }
    public string StrengthText { get; internal set; } = "";
    public string DelayText { get; internal set; } = "";
    public List<GateInstanceSyntax> Instances { get; } = [];
}

/// <summary>
/// The constructor keeps the hierarchical path as separate segments next to the full target text.
/// ValueExpression is null until assigned.
/// </summary>
internal sealed class DefparamAssignmentSyntax
{
    public DefparamAssignmentSyntax(
        IReadOnlyList<string> pathSegments,
        string targetText,
        string valueText,
        int line,
        int column)
    {
        PathSegments = pathSegments;
        TargetText = targetText;
        ValueText = valueText;
        Line = line;
        Column = column;
    }

    public IReadOnlyList<string> PathSegments { get; }
    public string TargetText { get; }
    public string ValueText { get; }
    public ExpressionSyntax? ValueExpression { get; internal set; }
    public int Line { get; }
    public int Column { get; }
}

/// <summary>
/// One statement carrying one or more assignments, appended to Assignments in order.
/// </summary>
internal sealed class DefparamStatementSyntax
{
    public DefparamStatementSyntax(int line, int column)
    {
        Line = line;
        Column = column;
    }

    public int Line { get; }
    public int Column { get; }
    public List<DefparamAssignmentSyntax> Assignments { get; } = [];
}

/// <summary>
/// The optional Range applies to the whole declaration, while each name and value pair is a
/// separate entry in Assignments.
/// </summary>
internal sealed class SpecparamDeclarationSyntax
{
    public SpecparamDeclarationSyntax(int line, int column)
    {
        Line = line;
        Column = column;
    }

    public RangeExpressionSyntax? Range { get; internal set; }
    public int Line { get; }
    public int Column { get; }
    public List<SpecparamAssignmentSyntax> Assignments { get; } = [];
}

/// <summary>
/// Here the structural value is named Value rather than ValueExpression, as in the other assignment
/// nodes.
/// </summary>
internal sealed class SpecparamAssignmentSyntax
{
    public SpecparamAssignmentSyntax(string name, string valueText, int line, int column)
    {
        Name = name;
        ValueText = valueText;
        Line = line;
        Column = column;
    }

    public string Name { get; }
    public string ValueText { get; }
    public ExpressionSyntax? Value { get; internal set; }
    public int Line { get; }
    public int Column { get; }
}

/// <summary>
/// Source and destination are kept as raw text. Condition and delay text default to "" and
/// IsStateDependent to false until set.
/// </summary>
internal sealed class SpecifyPathDeclarationSyntax
{
    public SpecifyPathDeclarationSyntax(
        SpecifyPathKind kind,
        string sourceText,
        string destinationText,
        int line,
        int column)
    {
        Kind = kind;
        SourceText = sourceText;
        DestinationText = destinationText;
        Line = line;
        Column = column;
    }

    public SpecifyPathKind Kind { get; }
    public string SourceText { get; }
    public string DestinationText { get; }
    public bool IsStateDependent { get; internal set; }
    public string DelayText { get; internal set; } = "";
    public string ConditionText { get; internal set; } = "";
    public int Line { get; }
    public int Column { get; }
}

/// <summary>
/// Arguments are stored as raw text with their positions, in the order they are appended.
/// </summary>
internal sealed class SystemTimingCheckSyntax
{
    public SystemTimingCheckSyntax(string name, int line, int column)
    {
        Name = name;
        Line = line;
        Column = column;
    }

    public string Name { get; }
    public int Line { get; }
    public int Column { get; }
    public List<(string Text, int Line, int Column)> Arguments { get; } = [];
}

/// <summary>
/// EndLine starts equal to the opening line, so a block whose end is never recorded, with IsClosed
/// still false, reports a single-line span instead of 0.
/// </summary>
internal sealed class SpecifyBlockSyntax
{
    public SpecifyBlockSyntax(int line, int column)
    {
        Line = line;
        Column = column;
        EndLine = line;
    }

    public bool IsClosed { get; internal set; }
    public int Line { get; }
    public int Column { get; }
    public int EndLine { get; internal set; }
    public List<SpecparamDeclarationSyntax> Specparams { get; } = [];
    public List<SpecifyPathDeclarationSyntax> Paths { get; } = [];
    public List<SystemTimingCheckSyntax> TimingChecks { get; } = [];
}

/// <summary>
/// Kind and raw value text are fixed at construction. The numeric fields start at int.MinValue as a
/// "not recognized" sentinel and are set later when the text is parsed.
/// </summary>
internal sealed class TimeScopeDeclarationSyntax
{
    public TimeScopeDeclarationSyntax(
        TimeScopeKind kind,
        string valueText,
        int line,
        int column)
    {
        Kind = kind;
        ValueText = valueText;
        Line = line;
        Column = column;
    }

    public TimeScopeKind Kind { get; }
    public string ValueText { get; }
    public int Line { get; }
    public int Column { get; }

    /// <summary>
    /// Normalized magnitude for timeunit/timeprecision arguments. For `timeunit
    /// 10ns / 1ns`, Magnitude/UnitExponent describe 10 ns and the optional second
    /// value/exponent describe the 1 ns precision. Int.MinValue means the value is
    /// not one of 1, 10, or 100.
    /// </summary>
    public int Magnitude { get; internal set; } = int.MinValue;

    /// <summary>
    /// Base-10 exponent of the IEEE 1800 time unit: s=0, ms=-3, us=-6, ns=-9,
    /// ps=-12, fs=-15. <see cref="ExponentOf"/> combines it with the magnitude
    /// into a single base-10 exponent.
    /// </summary>
    public int UnitExponent { get; internal set; } = int.MinValue;

    /// <summary>
    /// Second-value fields keep "" and int.MinValue when the declaration carries only one value.
    /// </summary>
    public string SecondValueText { get; internal set; } = "";
    public int SecondMagnitude { get; internal set; } = int.MinValue;
    public int SecondUnitExponent { get; internal set; } = int.MinValue;

    /// <summary>
    /// Returns one base-10 exponent, or int.MinValue if either input is the sentinel or the
    /// magnitude is not 1, 10 or 100. For example, 10 with ns (-9) gives 1 + -9 = -8, 100 with ps
    /// (-12) gives 2 + -12 = -10, and 5 gives int.MinValue. Checking the sentinel first keeps it
    /// from being added to another number.
    /// </summary>
    public static int ExponentOf(int magnitude, int unitExponent)
    {
        if (magnitude == int.MinValue || unitExponent == int.MinValue)
            return int.MinValue;
        // Maps only the three allowed magnitudes to powers 0, 1 and 2, and everything else to the
        // sentinel.
        var power = magnitude switch { 1 => 0, 10 => 1, 100 => 2, _ => int.MinValue };
        return power == int.MinValue ? int.MinValue : power + unitExponent;
    }
}

/// <summary>
/// Only IsImport and the start position are fixed at construction. The remaining strings default to
/// "" and Formals starts empty until the parser fills them.
/// </summary>
internal sealed class DpiSubroutineDeclarationSyntax
{
    public DpiSubroutineDeclarationSyntax(
        bool isImport,
        int line,
        int column)
    {
        IsImport = isImport;
        Line = line;
        Column = column;
    }

    public bool IsImport { get; }
    public bool IsFunction { get; internal set; }
    public string SpecString { get; internal set; } = "";
    public string LinkageName { get; internal set; } = "";
    public string Property { get; internal set; } = "";
    public string ReturnTypeText { get; internal set; } = "";
    public string Name { get; internal set; } = "";
    public List<PortDeclarationSyntax> Formals { get; } = [];
    public int Line { get; }
    public int Column { get; }
}

/// <summary>
/// Describes one declarator's place in a comma-separated list: its index and the list size, the
/// bounds of the whole statement, the declarator's own end, and the positions of the commas on each
/// side.
/// </summary>
internal sealed record DeclaratorGeometry(
    int DeclaratorIndex,
    int DeclaratorCount,
    int StatementStartLine,
    int StatementStartColumn,
    int StatementEndLine,
    int StatementEndColumn,
    int DeclaratorEndLine,
    int DeclaratorEndColumn,
    int PrecedingCommaLine,
    int PrecedingCommaColumn,
    int FollowingCommaLine,
    int FollowingCommaColumn)
{
    /// <summary>
    /// True when the statement declares a single name, as with DeclaratorCount 1.
    /// </summary>
    public bool IsOnlyDeclarator => DeclaratorCount == 1;
    /// <summary>
    /// Comparing against DeclaratorCount - 1 means DeclaratorIndex is zero-based: with 3
    /// declarators, index 2 is the last one.
    /// </summary>
    public bool IsLastDeclarator => DeclaratorIndex == DeclaratorCount - 1;
    /// <summary>
    /// A comma is taken as present only when its line is positive, so a line of 0 marks "no comma".
    /// This works because real source lines start at 1.
    /// </summary>
    public bool HasPrecedingComma => PrecedingCommaLine > 0;
    public bool HasFollowingComma => FollowingCommaLine > 0;
}
