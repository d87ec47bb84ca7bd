/*
 * Defines the syntax-tree node types a hardware-description parser builds: a module node that
 * gathers one list per construct kind, a statement hierarchy rooted at StatementSyntax, and
 * separate nodes for class, clocking and covergroup constructs. Each constructor fixes a node's
 * identity and start position. Properties with internal setters let code in the same assembly fill
 * in end positions, flags and parsed expressions after the node exists. Many nodes keep both raw
 * source text and a nullable ExpressionSyntax, so the text is always there while the parsed form
 * may be missing. Collection properties are get-only and start empty, so they are never null and
 * are filled by adding to them.
 */
using System;
using System.Collections.Generic;

namespace TalnoLor.HdlEngine.Parser;

/// <summary>
/// Records one clocking block. Its name, event text and start position are fixed at construction.
/// The default and global flags, header skews, end line and member items are filled in afterwards
/// through internal setters or by adding to Items. Both flags start false.
/// </summary>
internal sealed class ClockingBlockSyntax
{
    public string Name { get; }
    public string EventText { get; }
    public bool IsDefault { get; internal set; }
    public bool IsGlobal { get; internal set; }
    /// <summary>Block-level default input skew recorded in the header.</summary>
    public ClockingSkewSyntax? DefaultInputSkew { get; internal set; }
    /// <summary>Block-level default output skew recorded in the header.</summary>
    public ClockingSkewSyntax? DefaultOutputSkew { get; internal set; }
    public int Line { get; }
    public int Column { get; }
    /// <summary>
    /// Stays 0 until assigned, because the constructor does not seed it from Line the way
    /// ProceduralBlockSyntax does. Consumers must treat 0 as "end not recorded".
    /// </summary>
    public int EndLine { get; internal set; }
    public List<ClockingItemSyntax> Items { get; } = new();

    public ClockingBlockSyntax(string name, string eventText, int line, int column)
    {
        Name = name;
        EventText = eventText;
        Line = line;
        Column = column;
    }
}

/// <summary>
/// A use of a clocking block by name. Unlike the settable flag on ClockingBlockSyntax, IsGlobal
/// here is fixed when the reference is created.
/// </summary>
internal sealed class ClockingReferenceSyntax
{
    public string Name { get; }
    public bool IsGlobal { get; }
    public int Line { get; }
    public int Column { get; }

    public ClockingReferenceSyntax(string name, bool isGlobal, int line, int column)
    {
        Name = name;
        IsGlobal = isGlobal;
        Line = line;
        Column = column;
    }
}

/// <summary>
/// Kind is a free-form string stored as given. Condition is non-nullable and set at construction,
/// unlike the many statement nodes whose parsed expression is an optional later addition.
/// </summary>
internal sealed class AssertStatementSyntax : StatementSyntax
{
    public string Kind { get; }
    public ExpressionSyntax Condition { get; }

    public AssertStatementSyntax(string kind, ExpressionSyntax condition, int line, int column)
        : base(line, column)
    {
        Kind = kind;
        Condition = condition;
    }
}

/// <summary>
/// Collects everything found inside one module, with a separate list for each construct kind. Each
/// list keeps insertion order. Line and Column mark the module's start, while EndLine stays 0 until
/// set. The class serves as an IHdlBodyItemTarget, so it can be handed to code that adds body items
/// through that interface.
/// </summary>
internal sealed class ModuleDeclarationSyntax : IHdlBodyItemTarget
{
    public string Name { get; }
    public List<PortDeclarationSyntax> Ports { get; } = new();
    /// <summary>
    /// Holds bare port names with their positions, apart from Ports, which holds full declarations.
    /// The two lists are filled independently, and nothing here keeps them the same length or in
    /// matching order.
    /// </summary>
    public List<(string Name, int Line, int Column)> PortNames { get; } = new();
    /// <summary>
    /// Starts true, and only an internal setter can clear it. A module therefore counts as having a
    /// complete port list unless code explicitly sets this to false.
    /// </summary>
    public bool HasCompletePortList { get; internal set; } = true;
    public int Line { get; }
    public int Column { get; }
    public int EndLine { get; internal set; }
    /// <summary>
    /// Unlike the other lists, this one has a public setter, so the whole list can be replaced
    /// rather than only appended to. The property is declared non-nullable.
    /// </summary>
    public List<HdlAttributeSyntax> Attributes { get; set; } = new();
    public List<DeclarationSyntax> Declarations { get; } = new();
    public List<AssignmentSyntax> Assignments { get; } = new();
    public List<ProceduralBlockSyntax> ProceduralBlocks { get; } = new();
    public List<ModuleInstantiationSyntax> Instantiations { get; } = new();
    /// <summary>
    /// Port connection expressions from instantiations, kept as raw text with their source
    /// positions rather than as parsed expressions.
    /// </summary>
    public List<(string Text, int Line, int Column)> InstantiationPortExprs { get; } = new();
    public List<TaskOrFunctionSyntax> TasksAndFunctions { get; } = new();
    public List<GenerateRegionSyntax> GenerateRegions { get; } = new();
    public List<TypedefDeclarationSyntax> Typedefs { get; } = new();
    public List<EnumDeclarationSyntax> Enums { get; } = new();
    public List<StructDeclarationSyntax> Structs { get; } = new();
    public List<ImportDeclarationSyntax> Imports { get; } = new();
    public List<ConcurrentAssertionSyntax> ConcurrentAssertions { get; } = new();
    public List<PropertyDeclarationSyntax> Properties { get; } = new();
    public List<SequenceDeclarationSyntax> Sequences { get; } = new();
    public List<ClockingBlockSyntax> ClockingBlocks { get; } = new();
    public List<ClockingReferenceSyntax> ClockingReferences { get; } = new();
    public List<DefparamStatementSyntax> Defparams { get; } = new();
    public List<ClassDeclarationSyntax> Classes { get; } = new();
    public List<CovergroupDeclarationSyntax> Covergroups { get; } = new();
    public List<GatePrimitiveSyntax> GatePrimitives { get; } = new();
    public List<SpecifyBlockSyntax> SpecifyBlocks { get; } = new();
    public List<TimeScopeDeclarationSyntax> TimeScopeDeclarations { get; } = new();
    /// <summary>Earliest source line of any non-time declaration or item in this module.</summary>
    public int FirstNonTimeItemLine { get; internal set; } = int.MaxValue;
    public List<DpiSubroutineDeclarationSyntax> DpiSubroutines { get; } = new();

    public ModuleDeclarationSyntax(string name, int line, int column)
    {
        Name = name;
        Line = line;
        Column = column;
    }
}

/// <summary>
/// Base of every statement node, holding only the start position. The constructor is protected, so
/// only subclasses create instances. Line and Column have no setters, so a statement's position is
/// fixed for its lifetime.
/// </summary>
internal abstract class StatementSyntax
{
    public int Line { get; }
    public int Column { get; }

    protected StatementSyntax(int line, int column)
    {
        Line = line;
        Column = column;
    }
}

/// <summary>
/// A sequence of statements in source order. BlockName stays null until assigned, so null marks a
/// block without a recorded label.
/// </summary>
internal sealed class BlockStatementSyntax : StatementSyntax
{
    public BlockStatementSyntax(int line, int col) : base(line, col) { }

    public string? BlockName { get; internal set; }
    public List<StatementSyntax> Statements { get; } = new();
}

/// <summary>
/// Wraps declarations that appear among procedural statements, so they can sit in the same
/// statement lists as any other StatementSyntax.
/// </summary>
internal sealed class LocalDeclarationStatementSyntax : StatementSyntax
{
    public LocalDeclarationStatementSyntax(int line, int col) : base(line, col) { }

    public List<DeclarationSyntax> Declarations { get; } = new();
}

/// <summary>
/// IsHierarchical and RootName are init-only. They can be given only in an object initializer when
/// the call node is created, unlike the internal-set properties elsewhere in this file. RootName
/// stays null when not supplied.
/// </summary>
internal sealed class TaskCallStatementSyntax : StatementSyntax
{
    public string Name { get; }
    public bool IsSystemCall { get; }
    public bool IsHierarchical { get; init; }
    public string? RootName { get; init; }
    public List<ExpressionSyntax> Arguments { get; } = new();

    public TaskCallStatementSyntax(string name, bool isSystemCall, int line, int col)
        : base(line, col)
    {
        Name = name;
        IsSystemCall = isSystemCall;
    }
}

/// <summary>
/// ConditionText is always set from the constructor, while ConditionExpression stays null until
/// assigned. Either branch may be null, and a null ElseStatement stands for an if without an else.
/// </summary>
internal sealed class IfStatementSyntax : StatementSyntax
{
    public string ConditionText { get; }
    public StatementSyntax? ThenStatement { get; }
    public StatementSyntax? ElseStatement { get; }
    public ExpressionSyntax? ConditionExpression { get; internal set; }

    public IfStatementSyntax(string condition, StatementSyntax? then, StatementSyntax? elseStmt, int line, int col)
        : base(line, col)
    {
        ConditionText = condition;
        ThenStatement = then;
        ElseStatement = elseStmt;
    }
}

/// <summary>
/// One arm of a case statement. The label is kept as raw text, and the parsed label expressions are
/// attached later.
/// </summary>
internal sealed class CaseItemSyntax
{
    public string LabelText { get; }
    public StatementSyntax Statement { get; }
    public int Line { get; }
    public int Column { get; }
    public bool IsDefault { get; }
    /// <summary>Comma-separated label expressions that populate <see cref="LabelText"/>, retained so parameter substitution can re-substitute label tokens. Empty when the label list could not be decomposed.</summary>
    public List<ExpressionSyntax> LabelExpressions { get; internal set; } = new();

    public CaseItemSyntax(string labelText, StatementSyntax statement, int line, int col)
    {
        LabelText = labelText;
        Statement = statement;
        Line = line;
        Column = col;
        // Computed once from the trimmed label with a case-insensitive comparison. For example, "
        // DEFAULT " yields true. "default, 3" yields false, because the whole trimmed text must
        // equal the single word.
        IsDefault = labelText.Trim().Equals("default", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Keeps the case kind, selector and qualifier as raw text. SelectorExpression is filled in later
/// and stays null until then. Items are added to CaseItems in order.
/// </summary>
internal sealed class CaseStatementSyntax : StatementSyntax
{
    public string KindText { get; }
    public string ExpressionText { get; }
    public ExpressionSyntax? SelectorExpression { get; internal set; }
    public List<CaseItemSyntax> CaseItems { get; } = new();
    public string QualifierText { get; }
    /// <summary>1-based end line of the closing <c>endcase</c> token. Zero when the parser did not see the case block close cleanly (malformed source); downstream code must fall back to a "until next sibling" walk in that case.</summary>
    public int EndLine { get; internal set; }
    /// <summary>1-based end column of the closing <c>endcase</c> token. Zero when not reliable.</summary>
    public int EndColumn { get; internal set; }
    /// <summary>True when the parser successfully consumed the closing <c>endcase</c> token (i.e., EndLine/EndColumn are populated). When false, downstream consumers should ignore EndLine/EndColumn.</summary>
    public bool HasReliableEnd => EndLine > 0 && EndColumn > 0;
    public bool IsInsideCase { get; internal set; }

    /// <summary>
    /// The qualifier argument is optional and defaults to an empty string. QualifierText is
    /// therefore non-null even when callers omit it.
    /// </summary>
    public CaseStatementSyntax(string kindText, string expressionText, int line, int col, string qualifierText = "")
        : base(line, col)
    {
        KindText = kindText;
        ExpressionText = expressionText;
        QualifierText = qualifierText;
    }
}

/// <summary>
/// Stores the left side, operator and right side as raw text. LeftExpression and RightExpression
/// start null and are attached later.
/// </summary>
internal sealed class ProceduralAssignmentSyntax : StatementSyntax
{
    public string LeftText { get; }
    public string OperatorText { get; }
    public string RightText { get; }
    public ExpressionSyntax? LeftExpression { get; internal set; }
    public ExpressionSyntax? RightExpression { get; internal set; }

    /// <summary>
    /// Depends only on CompoundOperatorText, not on OperatorText. For example, a node built with
    /// OperatorText "+=" still reports false until CompoundOperatorText is set to a non-empty value
    /// such as "+".
    /// </summary>
    public bool IsCompoundAssignment => CompoundOperatorText.Length > 0;
    public bool HasIntraAssignmentTimingControl { get; internal set; }
    /// <summary>
    /// Initialised to an empty string, so the Length check in IsCompoundAssignment never meets null
    /// on a freshly built node.
    /// </summary>
    public string CompoundOperatorText { get; internal set; } = "";

    public ProceduralAssignmentSyntax(string left, string op, string right, int line, int col)
        : base(line, col)
    {
        LeftText = left;
        OperatorText = op;
        RightText = right;
    }
}

internal sealed class ProceduralContinuousAssignmentSyntax : StatementSyntax
{
    public string Kind { get; }
    public string LeftText { get; }
    public string RightText { get; }
    public ExpressionSyntax? LeftExpression { get; internal set; }
    public ExpressionSyntax? RightExpression { get; internal set; }

    /// <summary>
    /// Uses an exact, case-sensitive pattern match. "assign" and "force" give true, while "Assign"
    /// or any other Kind text gives false.
    /// </summary>
    public bool AppliesValue => Kind is "assign" or "force";

    public ProceduralContinuousAssignmentSyntax(string kind, string left, string right, int line, int col)
        : base(line, col)
    {
        Kind = kind;
        LeftText = left;
        RightText = right;
    }
}

internal sealed class VoidCastStatementSyntax : StatementSyntax
{
    public string ExpressionText { get; }
    public ExpressionSyntax? Expression { get; internal set; }

    public VoidCastStatementSyntax(string expressionText, int line, int col)
        : base(line, col)
    {
        ExpressionText = expressionText;
    }
}

internal sealed class SensitivityEntrySyntax
{
    public HdlSensitivityEdgeKind EdgeKind { get; }
    public string SignalName { get; }
    public int Line { get; }
    public int Column { get; }

    public SensitivityEntrySyntax(HdlSensitivityEdgeKind edgeKind, string signalName, int line, int column)
    {
        EdgeKind = edgeKind;
        SignalName = signalName;
        Line = line;
        Column = column;
    }
}

/// <summary>
/// One procedural block with its kind, raw header text, sensitivity entries and optional body. Body
/// stays null until assigned.
/// </summary>
internal sealed class ProceduralBlockSyntax
{
    public ProceduralBlockKind Kind { get; }
    public string HeaderText { get; }
    public List<SensitivityEntrySyntax> SensitivityEntries { get; } = new();
    public StatementSyntax? Body { get; internal set; }
    public List<HdlAttributeSyntax> Attributes { get; set; } = new();
    public int Line { get; }
    public int Column { get; }
    public bool IsStarSensitivity { get; internal set; }
    /// <summary>Populated by the parser post-pass: true when the block body contains a direct event-control statement <c>@(...)</c>, a wait statement, or <c>#delay</c>.</summary>
    public bool HasProceduralTimingControl { get; internal set; }
    /// <summary>End line filled in after the parser confirms the matching <c>end</c> keyword.</summary>
    public int EndLine { get; internal set; }

    public ProceduralBlockSyntax(ProceduralBlockKind kind, string headerText, int line, int col)
    {
        Kind = kind;
        HeaderText = headerText;
        Line = line;
        Column = col;
        EndLine = line;
    }
}

/// <summary>
/// Keeps the three header parts as raw text and requires a body at construction. Only the condition
/// has a parsed counterpart, which stays null until set.
/// </summary>
internal sealed class ForStatementSyntax : StatementSyntax
{
    public string InitText { get; }
    public string ConditionText { get; }
    public string StepText { get; }
    public StatementSyntax Body { get; }
    public ExpressionSyntax? ConditionExpression { get; internal set; }

    public ForStatementSyntax(string init, string cond, string step, StatementSyntax body, int line, int col)
        : base(line, col)
    {
        InitText = init;
        ConditionText = cond;
        StepText = step;
        Body = body;
    }

    /// <summary>
    /// Returns names declared in the loop's init clause, in source order, or an empty list when the
    /// clause does not start with a declaration type. For example, "int i = 0, j = 1" yields ["i",
    /// "j"], while "i = 0" yields an empty list because "i" is not a type keyword.
    /// </summary>
    public List<string> DeclaredLoopVariableNames()
    {
        var result = new List<string>();
        if (string.IsNullOrWhiteSpace(InitText))
            return result;

        // Splits on every comma, including any inside brackets. Only the first segment is checked
        // for a type keyword, and later segments such as " j = 1" are taken as further names of
        // that same declaration.
        var segments = InitText.Split(',');
        // Passing a null char array makes Split break on whitespace. RemoveEmptyEntries drops the
        // gaps, so leading spaces do not produce an empty first token.
        var firstSegment = segments[0].Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
        if (firstSegment.Length == 0 || !LoopDeclarationTypeKeywords.Contains(firstSegment[0]))
            return result;

        foreach (var segment in segments)
        {
            // Drops everything from the first '=' onward and tokenises the rest. "bit [7:0] b = 0"
            // becomes ["bit", "[7:0]", "b"], and the last token is the candidate name.
            var declarationTokens = segment.Split('=')[0]
                .Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
            if (declarationTokens.Length == 0)
                continue;

            var name = declarationTokens[^1];
            // Skips candidates that do not begin with a letter or underscore, such as a bracketed
            // range or a number left behind when a segment holds no name.
            if (name.Length == 0 || (!char.IsLetter(name[0]) && name[0] != '_'))
                continue;
            // Skips candidates that are themselves type words. This covers cases like "int
            // unsigned", where the last token is a type word rather than a variable name.
            if (LoopDeclarationTypeKeywords.Contains(name) || name is "signed" or "unsigned")
                continue;

            result.Add(name);
        }

        return result;
    }

    /// <summary>
    /// Uses ordinal comparison, so matching is case-sensitive. "INT" at the start of the init
    /// clause is not recognised, and the method then returns an empty list.
    /// </summary>
    static readonly HashSet<string> LoopDeclarationTypeKeywords = new(StringComparer.Ordinal)
    {
        "int", "integer", "bit", "byte", "shortint", "longint", "logic", "reg", "time", "genvar", "var",
        "real", "shortreal", "realtime",
    };
}

/// <summary>
/// The constructor stores the caller's iterator list directly rather than copying it, so later
/// changes to that list are visible through IteratorNames.
/// </summary>
internal sealed class ForeachStatementSyntax : StatementSyntax
{
    public string ArrayText { get; }
    public List<string> IteratorNames { get; }
    public StatementSyntax Body { get; }

    public ForeachStatementSyntax(string arrayText, List<string> iteratorNames, StatementSyntax body, int line, int col)
        : base(line, col)
    {
        ArrayText = arrayText;
        IteratorNames = iteratorNames;
        Body = body;
    }
}

internal sealed class WhileStatementSyntax : StatementSyntax
{
    public string ConditionText { get; }
    public StatementSyntax Body { get; }
    public ExpressionSyntax? ConditionExpression { get; internal set; }

    public WhileStatementSyntax(string condition, StatementSyntax body, int line, int col)
        : base(line, col)
    {
        ConditionText = condition;
        Body = body;
    }
}

internal sealed class RepeatStatementSyntax : StatementSyntax
{
    public string CountExpressionText { get; }
    public StatementSyntax Body { get; }
    public ExpressionSyntax? CountExpression { get; internal set; }

    public RepeatStatementSyntax(string countExpr, StatementSyntax body, int line, int col)
        : base(line, col)
    {
        CountExpressionText = countExpr;
        Body = body;
    }
}

internal sealed class ForeverStatementSyntax : StatementSyntax
{
    public StatementSyntax Body { get; }

    public ForeverStatementSyntax(StatementSyntax body, int line, int col)
        : base(line, col)
    {
        Body = body;
    }
}

/// <summary>
/// Stores the given sensitivity list directly, not a copy. The star flag is kept separately from
/// the entries, and the controlled statement is required.
/// </summary>
internal sealed class EventControlStatementSyntax : StatementSyntax
{
    public bool IsStarSensitivity { get; }
    public List<SensitivityEntrySyntax> SensitivityEntries { get; }
    public StatementSyntax Statement { get; }

    public EventControlStatementSyntax(bool isStarSensitivity, List<SensitivityEntrySyntax> sensitivityEntries, StatementSyntax statement, int line, int col)
        : base(line, col)
    {
        IsStarSensitivity = isStarSensitivity;
        SensitivityEntries = sensitivityEntries;
        Statement = statement;
    }
}

/// <summary>
/// Body is nullable, so a wait that has no following statement is represented with a null Body.
/// ConditionExpression stays null until assigned.
/// </summary>
internal sealed class WaitStatementSyntax : StatementSyntax
{
    public string ConditionText { get; }
    public ExpressionSyntax? ConditionExpression { get; internal set; }
    public StatementSyntax? Body { get; }

    public WaitStatementSyntax(string conditionText, StatementSyntax? body, int line, int col)
        : base(line, col)
    {
        ConditionText = conditionText;
        Body = body;
    }
}

/// <summary>
/// The body comes before the condition text in the constructor, matching the order in which the two
/// appear in a do-while loop.
/// </summary>
internal sealed class DoWhileStatementSyntax : StatementSyntax
{
    public StatementSyntax Body { get; }
    public string ConditionText { get; }
    public ExpressionSyntax? ConditionExpression { get; internal set; }

    public DoWhileStatementSyntax(StatementSyntax body, string conditionText, int line, int col)
        : base(line, col)
    {
        Body = body;
        ConditionText = conditionText;
    }
}

/// <summary>
/// TargetName is stored as given, alongside the IsFork flag. Both values are fixed at construction.
/// </summary>
internal sealed class DisableStatementSyntax : StatementSyntax
{
    public string TargetName { get; }
    public bool IsFork { get; }

    public DisableStatementSyntax(string targetName, bool isFork, int line, int col)
        : base(line, col)
    {
        TargetName = targetName;
        IsFork = isFork;
    }
}

/// <summary>
/// Holds both the raw target text and a non-null parsed target, plus a flag recording whether the
/// trigger is the non-blocking form.
/// </summary>
internal sealed class EventTriggerStatementSyntax : StatementSyntax
{
    public string TargetText { get; }
    public ExpressionSyntax Target { get; }
    public bool IsNonBlocking { get; }

    public EventTriggerStatementSyntax(string targetText, ExpressionSyntax target, bool isNonBlocking, int line, int col)
        : base(line, col)
    {
        TargetText = targetText;
        Target = target;
        IsNonBlocking = isNonBlocking;
    }
}

internal sealed class BreakStatementSyntax : StatementSyntax
{
    public BreakStatementSyntax(int line, int col) : base(line, col) { }
}

internal sealed class ContinueStatementSyntax : StatementSyntax
{
    public ContinueStatementSyntax(int line, int col) : base(line, col) { }
}

/// <summary>
/// One weighted branch of a randcase. The weight is always kept as text, while the parsed Weight
/// and the Body stay null until assigned.
/// </summary>
internal sealed class RandCaseBranchSyntax
{
    public string WeightText { get; }
    public ExpressionSyntax? Weight { get; internal set; }
    public StatementSyntax? Body { get; internal set; }
    public int Line { get; }
    public int Column { get; }

    public RandCaseBranchSyntax(string weightText, int line, int column)
    {
        WeightText = weightText;
        Line = line;
        Column = column;
    }
}

internal sealed class RandCaseStatementSyntax : StatementSyntax
{
    public List<RandCaseBranchSyntax> Branches { get; } = new();

    public RandCaseStatementSyntax(int line, int col) : base(line, col) { }
}

/// <summary>
/// Does not store productions or a body. It records only the start production name, whether the
/// construct was closed, and its end line. StartProduction starts empty.
/// </summary>
internal sealed class RandSequenceStatementSyntax : StatementSyntax
{
    public string StartProduction { get; internal set; } = "";
    public bool IsClosed { get; internal set; }
    public int EndLine { get; internal set; }

    /// <summary>
    /// Seeds EndLine with the start line, as ProceduralBlockSyntax does, so an unclosed construct
    /// still reports a usable line.
    /// </summary>
    public RandSequenceStatementSyntax(int line, int col) : base(line, col) { EndLine = line; }
}

/// <summary>
/// Kind is set after construction and holds the enum's default value until then. Branch statements
/// are appended to Statements in order.
/// </summary>
internal sealed class ForkJoinStatementSyntax : StatementSyntax
{
    public ForkJoinKind Kind { get; internal set; }
    public List<StatementSyntax> Statements { get; } = new();

    public ForkJoinStatementSyntax(int line, int col) : base(line, col) { }
}

/// <summary>
/// A named constraint block whose body is kept only as raw text. EndLine is 0 until set.
/// </summary>
internal sealed class ConstraintBlockSyntax
{
    public string Name { get; }
    public string BodyText { get; }
    public int Line { get; }
    public int Column { get; }
    public int EndLine { get; internal set; }

    public ConstraintBlockSyntax(string name, string bodyText, int line, int column)
    {
        Name = name;
        BodyText = bodyText;
        Line = line;
        Column = column;
    }
}

/// <summary>
/// A method defined inside a class, with modifiers, parameters and body statements in source order.
/// EndLine and IsPureVirtual are filled in after construction.
/// </summary>
internal sealed class ClassMethodSyntax
{
    public bool IsFunction { get; }
    public string Name { get; }
    /// <summary>
    /// An exact, case-sensitive comparison, so only a method named "new" counts as a constructor
    /// and "New" does not.
    /// </summary>
    public bool IsConstructor => Name == "new";
    public List<string> Modifiers { get; } = new();
    public List<PortDeclarationSyntax> Parameters { get; } = new();
    public List<StatementSyntax> Body { get; } = new();
    /// <summary>Raw text of the function's return type, captured between the keyword and the method name. Empty when unknown. Preserves source-style casing ("real", "bit [7:0]").</summary>
    public string ReturnTypeText { get; internal set; } = "";
    public int Line { get; }
    public int Column { get; }
    public int EndLine { get; internal set; }
    public bool IsPureVirtual { get; internal set; }

    public ClassMethodSyntax(bool isFunction, string name, int line, int column)
    {
        IsFunction = isFunction;
        Name = name;
        Line = line;
        Column = column;
    }
}

/// <summary>
/// One class, with its members split into per-kind lists. EnclosingClass starts null, and nothing
/// here links it with the parent's NestedClasses list, so each side must be set on its own to keep
/// them consistent.
/// </summary>
internal sealed class ClassDeclarationSyntax
{
    public string Name { get; }
    public bool IsVirtual { get; }
    public string ParameterListText { get; }
    public string BaseClassName { get; }
    public bool IsInterfaceClass { get; internal set; }
    public ClassDeclarationSyntax? EnclosingClass { get; internal set; }
    public List<HdlAttributeSyntax> Attributes { get; set; } = new();
    public List<DeclarationSyntax> Properties { get; } = new();
    public List<ClassMethodSyntax> Methods { get; } = new();
    public List<ConstraintBlockSyntax> Constraints { get; } = new();
    public List<ConstraintDeclarationSyntax> ConstraintDeclarations { get; } = new();
    public List<CovergroupDeclarationSyntax> Covergroups { get; } = new();
    public List<ClassParameterSyntax> Parameters { get; } = new();
    public List<ClassSpecializationArgSyntax> BaseArguments { get; } = new();
    public List<NameReferenceSyntax> ImplementsNames { get; } = new();
    public List<ClassDeclarationSyntax> NestedClasses { get; } = new();
    public List<ExternMethodPrototypeSyntax> ExternPrototypes { get; } = new();
    public List<ForwardTypedefSyntax> ForwardTypedefs { get; } = new();
    public int Line { get; }
    public int Column { get; }
    public int EndLine { get; internal set; }
    /// <summary>
    /// The column of the class name itself, separate from Column, which marks where the declaration
    /// starts. It is 0 until set.
    /// </summary>
    public int NameColumn { get; internal set; }

    public ClassDeclarationSyntax(string name, bool isVirtual, string parameterListText, string baseClassName, int line, int column)
    {
        Name = name;
        IsVirtual = isVirtual;
        ParameterListText = parameterListText;
        BaseClassName = baseClassName;
        Line = line;
        Column = column;
    }
}

internal sealed class ClassParameterSyntax
{
    public string Name { get; }
    public bool IsTypeParameter { get; }
    public string DefaultText { get; }
    public ExpressionSyntax? DefaultExpression { get; internal set; }
    public int Line { get; }
    public int Column { get; }
    /// <summary>
    /// Tests only the length of the text. An empty DefaultText means no default, while
    /// whitespace-only text such as " " still counts as having one.
    /// </summary>
    public bool HasDefault => DefaultText.Length > 0;

    public ClassParameterSyntax(string name, bool isTypeParameter, string defaultText, int line, int column)
    {
        Name = name;
        IsTypeParameter = isTypeParameter;
        DefaultText = defaultText;
        Line = line;
        Column = column;
    }
}

internal sealed class ClassSpecializationArgSyntax
{
    public string? Name { get; }
    public string ArgText { get; }
    public ExpressionSyntax? Expression { get; internal set; }
    public int Line { get; }
    public int Column { get; }
    /// <summary>
    /// Only a null name makes an argument positional. An empty string still counts as named.
    /// </summary>
    public bool IsNamed => Name != null;

    public ClassSpecializationArgSyntax(string? name, string argText, int line, int column)
    {
        Name = name;
        ArgText = argText;
        Line = line;
        Column = column;
    }
}

internal sealed class NameReferenceSyntax
{
    public string Name { get; }
    public int Line { get; }
    public int Column { get; }

    public NameReferenceSyntax(string name, int line, int column)
    {
        Name = name;
        Line = line;
        Column = column;
    }
}

/// <summary>
/// A method prototype with no body. IsPureVirtual and IsExtern are independent flags, both false
/// until set.
/// </summary>
internal sealed class ExternMethodPrototypeSyntax
{
    public bool IsFunction { get; }
    public string Name { get; }
    public bool IsConstructor => Name == "new";
    public string ReturnTypeText { get; internal set; } = "";
    public List<string> Modifiers { get; } = new();
    public List<PortDeclarationSyntax> Parameters { get; } = new();
    public bool IsPureVirtual { get; internal set; }
    public bool IsExtern { get; internal set; }
    public int Line { get; }
    public int Column { get; }
    public int EndLine { get; internal set; }

    public ExternMethodPrototypeSyntax(bool isFunction, string name, int line, int column)
    {
        IsFunction = isFunction;
        Name = name;
        Line = line;
        Column = column;
    }
}

/// <summary>
/// A class method defined outside its class. It is keyed by separate class and method names, with
/// any class specialization arguments kept in ClassArguments.
/// </summary>
internal sealed class OutOfBlockMethodDefinitionSyntax
{
    public string ClassName { get; }
    public string MethodName { get; }
    public bool IsFunction { get; }
    /// <summary>
    /// Compares the method name exactly with "new", so the constructor check is case-sensitive.
    /// </summary>
    public bool IsConstructor => MethodName == "new";
    public List<ClassSpecializationArgSyntax> ClassArguments { get; } = new();
    public string ReturnTypeText { get; internal set; } = "";
    public List<string> Modifiers { get; } = new();
    public List<PortDeclarationSyntax> Parameters { get; } = new();
    public List<StatementSyntax> Body { get; } = new();
    public int Line { get; }
    public int Column { get; }
    public int EndLine { get; internal set; }

    public OutOfBlockMethodDefinitionSyntax(string className, string methodName, bool isFunction, int line, int column)
    {
        ClassName = className;
        MethodName = methodName;
        IsFunction = isFunction;
        Line = line;
        Column = column;
    }
}

/// <summary>
/// A forward type declaration. Kind is a free-form string stored as given, together with the
/// declared name and its position.
/// </summary>
internal sealed class ForwardTypedefSyntax
{
    public string Kind { get; }
    public string Name { get; }
    public int Line { get; }
    public int Column { get; }

    public ForwardTypedefSyntax(string kind, string name, int line, int column)
    {
        Kind = kind;
        Name = name;
        Line = line;
        Column = column;
    }
}

/// <summary>
/// A coverpoint with its raw expression text. The parsed Expression stays null until assigned.
/// </summary>
internal sealed class CoverpointSyntax
{
    public string Label { get; }
    public string ExprText { get; }
    public ExpressionSyntax? Expression { get; internal set; }
    public int Line { get; }
    public int Column { get; }

    public CoverpointSyntax(string label, string exprText, int line, int column)
    {
        Label = label;
        ExprText = exprText;
        Line = line;
        Column = column;
    }
}

/// <summary>
/// A cross whose items are plain name strings added in order, not links to CoverpointSyntax nodes.
/// </summary>
internal sealed class CoverCrossSyntax
{
    public string Label { get; }
    public List<string> ItemNames { get; } = new();
    public int Line { get; }
    public int Column { get; }

    public CoverCrossSyntax(string label, int line, int column)
    {
        Label = label;
        Line = line;
        Column = column;
    }
}

/// <summary>
/// NameLine and NameColumn locate the covergroup's name separately from Line and Column, which mark
/// the start of the declaration. SamplingEvent and SampleMethod are independent nullable slots,
/// both null until set.
/// </summary>
internal sealed class CovergroupDeclarationSyntax
{
    public string Name { get; }
    public string EventText { get; }
    public List<CoverpointSyntax> Coverpoints { get; } = new();
    public List<CoverCrossSyntax> Crosses { get; } = new();
    public List<CovergroupFormalSyntax> Formals { get; } = new();
    public List<CoverageItemSyntax> Items { get; } = new();
    public List<CoverageOptionAssignmentSyntax> Options { get; } = new();
    public CovergroupSamplingEventSyntax? SamplingEvent { get; internal set; }
    public CovergroupSampleMethodSyntax? SampleMethod { get; internal set; }
    public int NameLine { get; internal set; }
    public int NameColumn { get; internal set; }
    public int Line { get; }
    public int Column { get; }
    public int EndLine { get; internal set; }

    public CovergroupDeclarationSyntax(string name, string eventText, int line, int column)
    {
        Name = name;
        EventText = eventText;
        Line = line;
        Column = column;
    }
}
