using System.Collections.Generic;
using TalnoLor.HdlEngine.Lexer;

namespace TalnoLor.HdlEngine.Parser;

/// <summary>
/// Common base for every constraint item. Line and Column are fixed when the node is created;
/// EndLine is assigned later and reads 0 until then.
/// </summary>
internal abstract class ConstraintItemSyntax
{
    protected ConstraintItemSyntax(int line, int column)
    {
        Line = line;
        Column = column;
    }

    public int Line { get; }

    public int Column { get; }

    public int EndLine { get; internal set; }
}

internal sealed class ConstraintSetSyntax : ConstraintItemSyntax
{
    public ConstraintSetSyntax(int line, int column)
        : base(line, column)
    {
    }

    /// <summary>
    /// False unless set, so a set that was never marked reads as unbraced.
    /// </summary>
    public bool IsBraced { get; internal set; }

    /// <summary>
    /// Starts empty rather than null, and items keep the order in which they were added.
    /// </summary>
    public List<ConstraintItemSyntax> Items { get; } = new();
}

internal sealed class ExpressionConstraintSyntax : ConstraintItemSyntax
{
    public ExpressionConstraintSyntax(ExpressionSyntax expression, int line, int column)
        : base(line, column)
    {
        Expression = expression;
    }

    public ExpressionSyntax Expression { get; }

    /// <summary>
    /// AssignmentLine and AssignmentColumn only carry a position when this flag is true; otherwise
    /// they keep their default 0.
    /// </summary>
    public bool HasIllegalAssignment { get; internal set; }

    public int AssignmentLine { get; internal set; }

    public int AssignmentColumn { get; internal set; }
}

internal sealed class SoftConstraintSyntax : ConstraintItemSyntax
{
    public SoftConstraintSyntax(ExpressionSyntax expression, int line, int column)
        : base(line, column)
    {
        Expression = expression;
    }

    public ExpressionSyntax Expression { get; }
}

internal sealed class DisableSoftConstraintSyntax : ConstraintItemSyntax
{
    public DisableSoftConstraintSyntax(ExpressionSyntax target, int line, int column)
        : base(line, column)
    {
        Target = target;
    }

    public ExpressionSyntax Target { get; }
}

internal sealed class DistributionItemSyntax
{
    public DistributionItemSyntax(ExpressionSyntax value, int line, int column)
    {
        Value = value;
        Line = line;
        Column = column;
    }

    /// <summary>
    /// What this item matches: either a single value expression
    /// (`5`, `some_enum_value`) or a `[lo:hi]` range
    /// (`[0:3]`, `[low_bound:high_bound]`).
    /// </summary>
    public ExpressionSyntax Value { get; }

    public DistWeightKind WeightKind { get; internal set; }

    /// <summary>
    /// Weight expression — present for `:=` (per-item weight) and
    /// `:/` (per-range weight).  Absent for `WeightKind.None`
    /// (items equally weighted).
    /// </summary>
    public ExpressionSyntax? WeightExpression { get; internal set; }

    /// <summary>
    /// The weight operator position stays 0 unless assigned, so read it together with WeightKind
    /// rather than on its own.
    /// </summary>
    public int WeightOperatorLine { get; internal set; }

    public int WeightOperatorColumn { get; internal set; }

    public int Line { get; }

    public int Column { get; }

    /// <summary>
    /// Derived from the node type of Value rather than stored, so an item counts as a range only
    /// when Value is a ValueRangeExpressionSyntax.
    /// </summary>
    public bool IsRange => Value is ValueRangeExpressionSyntax;
}

internal sealed class DistributionConstraintSyntax : ConstraintItemSyntax
{
    public DistributionConstraintSyntax(ExpressionSyntax target, int line, int column)
        : base(line, column)
    {
        Target = target;
    }

    public ExpressionSyntax Target { get; }

    /// <summary>
    /// The constraint's Line and Column anchor at the target; the opening brace of the item list
    /// has its own position here.
    /// </summary>
    public int OpenBraceLine { get; internal set; }

    public int OpenBraceColumn { get; internal set; }

    public List<DistributionItemSyntax> Items { get; } = new();
}

internal sealed class SolveBeforeConstraintSyntax : ConstraintItemSyntax
{
    public SolveBeforeConstraintSyntax(int line, int column)
        : base(line, column)
    {
    }

    public List<ExpressionSyntax> SolveTargets { get; } = new();

    /// <summary>
    /// Position of the before keyword, which separates SolveTargets from BeforeTargets.
    /// </summary>
    public int BeforeLine { get; internal set; }

    public int BeforeColumn { get; internal set; }

    public List<ExpressionSyntax> BeforeTargets { get; } = new();
}

internal sealed class ImplicationConstraintSyntax : ConstraintItemSyntax
{
    public ImplicationConstraintSyntax(ExpressionSyntax condition, int line, int column)
        : base(line, column)
    {
        Condition = condition;
    }

    public ExpressionSyntax Condition { get; }

    /// <summary>
    /// Null until assigned, so consumers must handle an implication whose consequent is missing.
    /// </summary>
    public ConstraintItemSyntax? Consequent { get; internal set; }

    public int ArrowLine { get; internal set; }

    public int ArrowColumn { get; internal set; }
}

internal sealed class ConditionalConstraintSyntax : ConstraintItemSyntax
{
    public ConditionalConstraintSyntax(int line, int column)
        : base(line, column)
    {
    }

    public ExpressionSyntax? Condition { get; internal set; }

    public ConstraintItemSyntax? Then { get; internal set; }

    public ConstraintItemSyntax? Else { get; internal set; }

    /// <summary>
    /// Else is null when no else branch is attached; ElseLine and ElseColumn then stay 0 unless
    /// set.
    /// </summary>
    public int ElseLine { get; internal set; }

    public int ElseColumn { get; internal set; }
}

/// <summary>
/// One `foreach`-iterator index slot in
/// <c>arr.foreach(i,j,...)</c>.  May be omitted (rendered as a
/// bare comma in source) — represented by <see cref="Name"/> ==
/// <c>null</c> + the position of the comma.
/// </summary>
internal sealed class ForeachIndexSyntax
{
    public ForeachIndexSyntax(string? name, int line, int column)
    {
        Name = name;
        Line = line;
        Column = column;
    }

    /// <summary>The index name; <c>null</c> when the slot is
    /// omitted (e.g. <c>arr.foreach(,j)</c>).</summary>
    public string? Name { get; }

    public int Line { get; }

    public int Column { get; }

    /// <summary>
    /// Only null counts as omitted; an empty string name is treated as present.
    /// </summary>
    public bool IsOmitted => Name == null;
}

/// <summary>
/// A `foreach(arr[i])` / `arr.foreach(i, j, ...) sub_constraint`
/// site (IEEE 1800-2017 §18.5.5).
/// </summary>
internal sealed class ForeachConstraintSyntax : ConstraintItemSyntax
{
    public ForeachConstraintSyntax(int line, int column)
        : base(line, column)
    {
    }

    /// <summary>
    /// The iterated expression — typically an
    /// <see cref="IdentifierExpressionSyntax"/> naming the
    /// array, but any expression that resolves to an
    /// array-like value (queue, dynamic array, associative
    /// array) is accepted at parse time and the elaborator
    /// validates the shape.
    /// </summary>
    public ExpressionSyntax? Target { get; internal set; }

    /// <summary>
    /// Comma-separated index slots.  Methodic-form
    /// <c>arr.foreach(i) body</c> gets one
    /// <see cref="ForeachIndexSyntax"/>; multi-dim
    /// <c>arr.foreach(i, j) body</c> gets two; omitted opening
    /// indices appear as a slot whose <see cref="ForeachIndexSyntax.IsOmitted"/>
    /// is true.
    /// </summary>
    public List<ForeachIndexSyntax> Indices { get; } = new();

    /// <summary>The constraint body attached to the loop.  Either
    /// a single <see cref="ConstraintItemSyntax"/> (typical for
    /// the methodic form) or a <see cref="ConstraintSetSyntax"/>
    /// wrapping a `{ ... }` block.</summary>
    public ConstraintItemSyntax? Body { get; internal set; }
}

internal sealed class UniquenessConstraintSyntax : ConstraintItemSyntax
{
    public UniquenessConstraintSyntax(int line, int column)
        : base(line, column)
    {
    }

    public List<ExpressionSyntax> Items { get; } = new();

    /// <summary>
    /// Position of the opening brace, separate from the constraint's own Line and Column.
    /// </summary>
    public int OpenBraceLine { get; internal set; }

    public int OpenBraceColumn { get; internal set; }
}

/// <summary>
/// A `constraint c { ... }` declaration (IEEE 1800-2017 §18.5).
/// Carries the name + body in one node so the symbol table can bind
/// "Constraint" with that name to the declaration site.
/// </summary>
internal sealed class ConstraintDeclarationSyntax : ConstraintItemSyntax
{
    public ConstraintDeclarationSyntax(string name, int line, int column)
        : base(line, column)
    {
        Name = name;
    }

    public string Name { get; }

    public bool IsStatic { get; internal set; }

    public bool IsExtern { get; internal set; }

    /// <summary>
    /// Derived from Body alone: any declaration without a body reads as a prototype, whatever
    /// IsExtern says.
    /// </summary>
    public bool IsPrototype => Body == null;

    /// <summary>
    /// Null when no owner class is recorded; OwnerLine and OwnerColumn locate it when it is.
    /// </summary>
    public string? OwnerClassName { get; internal set; }

    public int OwnerLine { get; internal set; }

    public int OwnerColumn { get; internal set; }

    public int NameLine { get; internal set; }

    public int NameColumn { get; internal set; }

    public ConstraintSetSyntax? Body { get; internal set; }
}

/// <summary>
/// Trailing <c>with { ... }</c> constraint on a <c>randomize</c>
/// call.  Only the body + the brace positions are stored.
/// </summary>
internal sealed class InlineConstraintClauseSyntax
{
    public InlineConstraintClauseSyntax(ConstraintSetSyntax body, int line, int column)
    {
        Body = body;
        Line = line;
        Column = column;
    }

    public ConstraintSetSyntax Body { get; }

    public int Line { get; }

    public int Column { get; }
}

/// <summary>
/// A `randomize()` / `obj.randomize()` / `randomize(scope_variable)`
/// invocation (IEEE 1800-2017 §18.6.1, §18.11.1).  Carries the form
/// discriminator (implicit-this / member / scope-variable) so the
/// elaborator can route the receiver appropriately, plus the
/// optional trailing <c>with</c> clause.
/// </summary>
internal sealed class RandomizeCallSyntax
{
    /// <summary>
    /// Receiver may be null; Form says how the call is to be read, so check Form before
    /// dereferencing Receiver.
    /// </summary>
    public RandomizeCallSyntax(RandomizeCallForm form, ExpressionSyntax? receiver, int line, int column)
    {
        Form = form;
        Receiver = receiver;
        Line = line;
        Column = column;
    }

    public RandomizeCallForm Form { get; }

    public ExpressionSyntax? Receiver { get; }

    /// <summary>
    /// Starts empty, so a call with no arguments keeps an empty list rather than null.
    /// </summary>
    public List<ExpressionSyntax> Arguments { get; } = new();

    public InlineConstraintClauseSyntax? With { get; internal set; }

    public int Line { get; }

    public int Column { get; }
}
