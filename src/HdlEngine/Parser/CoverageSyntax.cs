using System.Collections.Generic;

namespace TalnoLor.HdlEngine.Parser;

/// <summary>
/// Common base for coverage items. Line and Column are set at construction; EndLine is assigned
/// later and reads 0 until then.
/// </summary>
internal abstract class CoverageItemSyntax
{
    protected CoverageItemSyntax(int line, int column)
    {
        Line = line;
        Column = column;
    }

    public int Line { get; }

    public int Column { get; }

    public int EndLine { get; internal set; }
}

internal sealed class CovergroupFormalSyntax
{
    public CovergroupFormalSyntax(string name, int line, int column)
    {
        Name = name;
        Line = line;
        Column = column;
    }

    /// <summary>
    /// Optional direction qualifier (<c>input</c>, <c>output</c>,
    /// <c>ref</c>, <c>inout</c>) preceding the type and name.
    /// Captured opaquely as a string.
    /// </summary>
    public string Direction { get; internal set; } = "";

    /// <summary>
    /// Type expression — captured as best-effort token text.  Type
    /// resolution is the elaborator's job.
    /// </summary>
    public string TypeText { get; internal set; } = "";

    /// <summary>
    /// Name is required at construction, while Direction and TypeText default to empty strings, so
    /// an empty string, never null, means that part was not written.
    /// </summary>
    public string Name { get; }

    public int Line { get; }

    public int Column { get; }

    /// <summary>
    /// Default value expression.  Captured opaquely.
    /// </summary>
    public ExpressionSyntax? DefaultValue { get; internal set; }
}

internal sealed class CovergroupSamplingEventSyntax
{
    public CovergroupSamplingEventSyntax(string text, int line, int column)
    {
        Text = text;
        Line = line;
        Column = column;
    }

    /// <summary>
    /// Text is required when the node is built; EdgeKeyword and Expression are filled in
    /// afterwards.
    /// </summary>
    public string Text { get; }

    public int Line { get; }

    public int Column { get; }

    /// <summary>
    /// IEEE 1800-2017 §19.3: when the event is supplied as
    /// <c>@(posedge clk)</c> / <c>@(negedge clk)</c>, the edge
    /// sense keyword is captured here and <see cref="Expression"/>
    /// carries the trigger expression attached to that edge.  Empty
    /// for the bare-expression form <c>@(observed_var)</c>.
    /// </summary>
    public string EdgeKeyword { get; internal set; } = "";

    /// <summary>
    /// Structural expression tree for the bound event.
    /// </summary>
    public ExpressionSyntax? Expression { get; internal set; }
}

internal sealed class CovergroupSampleMethodSyntax
{
    public CovergroupSampleMethodSyntax(int line, int column)
    {
        Line = line;
        Column = column;
    }

    public int Line { get; }

    public int Column { get; }

    public List<CovergroupFormalSyntax> Formals { get; } = new();
}

internal sealed class CoverageIffClauseSyntax
{
    public CoverageIffClauseSyntax(int line, int column)
    {
        Line = line;
        Column = column;
    }

    /// <summary>
    /// Null until assigned, so an iff clause can exist without a parsed condition.
    /// </summary>
    public ExpressionSyntax? Condition { get; internal set; }

    public int Line { get; }

    public int Column { get; }
}

internal sealed class CoverageWithClauseSyntax
{
    public CoverageWithClauseSyntax(int line, int column)
    {
        Line = line;
        Column = column;
    }

    public ExpressionSyntax? Expression { get; internal set; }

    public int Line { get; }

    public int Column { get; }
}

internal sealed class CoverageValueSetSyntax
{
    public CoverageValueSetSyntax(int line, int column)
    {
        Line = line;
        Column = column;
    }

    public List<ExpressionSyntax> Items { get; } = new();

    public int Line { get; }

    public int Column { get; }
}

internal sealed class CoverageBinSyntax : CoverageItemSyntax
{
    public CoverageBinSyntax(CoverageBinKind kind, int line, int column)
        : base(line, column)
    {
        Kind = kind;
    }

    public CoverageBinKind Kind { get; }

    public string Name { get; internal set; } = "";

    public bool IsWildcard { get; internal set; }

    public int NameLine { get; internal set; }

    public int NameColumn { get; internal set; }

    /// <summary>
    /// ArraySize is nullable, so an array form can be recorded without an explicit size expression.
    /// </summary>
    public CoverageBinArrayKind ArrayKind { get; internal set; }

    public ExpressionSyntax? ArraySize { get; internal set; }

    public CoverageValueSetSyntax? ValueSet { get; internal set; }

    /// <summary>
    /// IsDefault and IsDefaultSequence are separate flags and both start false.
    /// </summary>
    public bool IsDefault { get; internal set; }

    public bool IsDefaultSequence { get; internal set; }

    /// <summary>
    /// Starts empty and is independent of ValueSet; consumers must check both to know how a bin was
    /// described.
    /// </summary>
    public List<CoverageTransitionSyntax> Transitions { get; } = new();

    public CoverageWithClauseSyntax? With { get; internal set; }

    public CoverageIffClauseSyntax? Iff { get; internal set; }
}

internal sealed class CoverageTransitionRepetitionSyntax
{
    public CoverageTransitionRepetitionSyntax(CoverageRepetitionKind kind, int line, int column)
    {
        Kind = kind;
        Line = line;
        Column = column;
    }

    public CoverageRepetitionKind Kind { get; }

    public ExpressionSyntax? Min { get; internal set; }

    public ExpressionSyntax? Max { get; internal set; }

    public int Line { get; }

    public int Column { get; }

    /// <summary>
    /// Only Max decides: a repetition with Max set is a range even if Min is null, and one with
    /// only Min is a single count.
    /// </summary>
    public bool IsRange => Max != null;
}

internal sealed class CoverageTransitionItemSyntax
{
    public CoverageTransitionItemSyntax(int line, int column)
    {
        Line = line;
        Column = column;
    }

    /// <summary>
    /// Value and ValueSet are both nullable and nothing here forces exactly one to be set, so check
    /// each.
    /// </summary>
    public ExpressionSyntax? Value { get; internal set; }

    public CoverageValueSetSyntax? ValueSet { get; internal set; }

    public CoverageTransitionRepetitionSyntax? Repetition { get; internal set; }

    public int Line { get; }

    public int Column { get; }
}

internal sealed class CoverageTransitionSyntax
{
    public CoverageTransitionSyntax(int line, int column)
    {
        Line = line;
        Column = column;
    }

    /// <summary>
    /// With items a =&gt; b =&gt; c there are three Items and two ArrowSpans, so ArrowSpans[i] is
    /// the arrow between Items[i] and Items[i+1].
    /// </summary>
    public List<CoverageTransitionItemSyntax> Items { get; } = new();

    /// <summary>Source span (line, column) of each <c>=&gt;</c> arrow
    /// between adjacent transition items.</summary>
    public List<(int Line, int Column)> ArrowSpans { get; } = new();

    public int Line { get; }

    public int Column { get; }
}

internal sealed class CoverpointDeclarationSyntax : CoverageItemSyntax
{
    public CoverpointDeclarationSyntax(int line, int column)
        : base(line, column)
    {
    }

    /// <summary>
    /// Null for an unlabelled coverpoint; LabelLine and LabelColumn then keep their default 0.
    /// </summary>
    public string? Label { get; internal set; }

    public int LabelLine { get; internal set; }

    public int LabelColumn { get; internal set; }

    /// <summary>
    /// Structural expression tree for the coverpoint expression.
    /// </summary>
    public ExpressionSyntax? Expression { get; internal set; }

    /// <summary>
    /// Verbatim source text of the coverpoint expression, preserved
    /// alongside the structural tree.  Set empty when the
    /// coverpoint uses an automatic-bins form (no <c>=</c> expression).
    /// </summary>
    public string ExpressionText { get; internal set; } = "";

    public CoverageIffClauseSyntax? Iff { get; internal set; }

    public List<CoverageBinSyntax> Bins { get; } = new();

    public List<CoverageOptionAssignmentSyntax> Options { get; } = new();

    /// <summary>
    /// Derived from the bin count only: any explicit bin of any Kind turns this off, and a
    /// coverpoint with an empty Bins list reads as using automatic bins.
    /// </summary>
    public bool UsesAutomaticBins => Bins.Count == 0;
}

internal sealed class CrossItemReferenceSyntax
{
    public CrossItemReferenceSyntax(string name, int line, int column)
    {
        Name = name;
        Line = line;
        Column = column;
    }

    public string Name { get; }

    public int Line { get; }

    public int Column { get; }
}

internal sealed class CrossDeclarationSyntax : CoverageItemSyntax
{
    public CrossDeclarationSyntax(int line, int column)
        : base(line, column)
    {
    }

    public string? Label { get; internal set; }

    public int LabelLine { get; internal set; }

    public int LabelColumn { get; internal set; }

    /// <summary>
    /// Cross members are held by name only; no link to the declared coverpoint is stored on this
    /// node.
    /// </summary>
    public List<CrossItemReferenceSyntax> Items { get; } = new();

    public CoverageIffClauseSyntax? Iff { get; internal set; }

    public List<CrossBinSyntax> CrossBins { get; } = new();

    public List<CoverageOptionAssignmentSyntax> Options { get; } = new();
}

/// <summary>
/// IEEE 1800-2017 §19.6.1.2: every binsof / intersect / with expression
/// participating in a cross_body is a <c>cross_select_expression</c>.
/// Modelled as a small family of node classes — one per production in
/// the LRM grammar (binsof, unary, binary, paren, item-reference, with).
/// </summary>
internal abstract class CrossSelectExpressionSyntax
{
    protected CrossSelectExpressionSyntax(int line, int column)
    {
        Line = line;
        Column = column;
    }

    public int Line { get; }

    public int Column { get; }
}

/// <summary>
/// <c>binsof(coverpoint_identifier) ( intersect { value_set } )?</c>
/// (§19.6.1.2).  The optional <c>intersect</c> clause restricts the
/// referenced bin's value range to a literal set.
/// </summary>
internal sealed class BinsofExpressionSyntax : CrossSelectExpressionSyntax
{
    public BinsofExpressionSyntax(int line, int column)
        : base(line, column)
    {
    }

    /// <summary>
    /// Empty until assigned rather than null.
    /// </summary>
    public string CoverpointName { get; internal set; } = "";

    public int CoverpointLine { get; internal set; }

    public int CoverpointColumn { get; internal set; }

    /// <summary>Named bin reference inside the coverpoint
    /// (<c>binsof(cp.bin)</c>) when present, <c>null</c> for the
    /// bare <c>binsof(cp)</c> form.</summary>
    public string? BinName { get; internal set; }

    public int BinLine { get; internal set; }

    public int BinColumn { get; internal set; }

    /// <summary>Optional <c>intersect { value_set }</c> restriction.
    /// Reuses <see cref="CoverageValueSetSyntax"/> for the literal list.</summary>
    public CoverageValueSetSyntax? Intersect { get; internal set; }

    public int IntersectLine { get; internal set; }

    public int IntersectColumn { get; internal set; }
}

/// <summary>
/// Binary boolean combinator inside a cross_body iff:
/// <c>left (and|&amp;&amp;|or|||) right</c>.  The operator's source text
/// is preserved so emit / lint can subtype on the alias when needed.
/// </summary>
internal sealed class CrossSelectBinarySyntax : CrossSelectExpressionSyntax
{
    public CrossSelectBinarySyntax(int line, int column)
        : base(line, column)
    {
    }

    /// <summary>
    /// Left and Right are nullable, so a binary node may lack either operand; check both before
    /// walking the tree.
    /// </summary>
    public CrossSelectExpressionSyntax? Left { get; internal set; }

    public CrossSelectExpressionSyntax? Right { get; internal set; }

    /// <summary>
    /// Empty until assigned, so an empty string means no operator text was recorded.
    /// </summary>
    public string OperatorText { get; internal set; } = "";

    public int OperatorLine { get; internal set; }

    public int OperatorColumn { get; internal set; }
}

internal sealed class CrossSelectUnarySyntax : CrossSelectExpressionSyntax
{
    public CrossSelectUnarySyntax(int line, int column)
        : base(line, column)
    {
    }

    public CrossSelectExpressionSyntax? Operand { get; internal set; }
}

internal sealed class CrossSelectParenSyntax : CrossSelectExpressionSyntax
{
    public CrossSelectParenSyntax(int line, int column)
        : base(line, column)
    {
    }

    public CrossSelectExpressionSyntax? Inner { get; internal set; }
}

/// <summary>
/// Bare reference to a coverpoint or cross inside a cross body
/// <c>cp_a &amp;&amp; cp_b</c> (§19.6.1.2 cross_set_expression).
/// </summary>
internal sealed class CrossSelectItemReferenceSyntax : CrossSelectExpressionSyntax
{
    public CrossSelectItemReferenceSyntax(string name, int line, int column)
        : base(line, column)
    {
        Name = name;
    }

    public string Name { get; }
}

/// <summary>
/// <c>cross_select_expression with ( ... )</c> filter (§19.6.1.3).
/// The target and the filter expression are both kept structural,
/// with the filter's line/column for range-check linting.
/// </summary>
internal sealed class CrossSelectWithSyntax : CrossSelectExpressionSyntax
{
    public CrossSelectWithSyntax(int line, int column)
        : base(line, column)
    {
    }

    public CrossSelectExpressionSyntax? Target { get; internal set; }

    /// <summary>Expression inside the parentheses.</summary>
    public ExpressionSyntax? WithExpression { get; internal set; }

    public int WithLine { get; internal set; }

    public int WithColumn { get; internal set; }

    /// <summary>LRM <c>matches</c> filter form (§19.6.1.3) carries an
    /// <c>expression_or_dist</c> clause here instead of a single value.</summary>
    public bool HasMatches { get; internal set; }

    public ExpressionSyntax? MatchesExpression { get; internal set; }

    public int MatchesLine { get; internal set; }

    public int MatchesColumn { get; internal set; }
}

internal sealed class CrossBinSyntax : CoverageItemSyntax
{
    public CrossBinSyntax(CoverageBinKind kind, int line, int column)
        : base(line, column)
    {
        Kind = kind;
    }

    public CoverageBinKind Kind { get; }

    public string Name { get; internal set; } = "";

    public int NameLine { get; internal set; }

    public int NameColumn { get; internal set; }

    /// <summary>
    /// Null until assigned, so a cross bin can exist without a selection expression.
    /// </summary>
    public CrossSelectExpressionSyntax? Selection { get; internal set; }

    public bool IsDefault { get; internal set; }
}

internal sealed class CoverageOptionAssignmentSyntax : CoverageItemSyntax
{
    public CoverageOptionAssignmentSyntax(bool isTypeOption, int line, int column)
        : base(line, column)
    {
        IsTypeOption = isTypeOption;
    }

    public bool IsTypeOption { get; }

    public string OptionName { get; internal set; } = "";

    public int NameLine { get; internal set; }

    public int NameColumn { get; internal set; }

    /// <summary>
    /// ValueText keeps the value as text while Value holds the parsed tree and may be null; the two
    /// are read independently.
    /// </summary>
    public string ValueText { get; internal set; } = "";

    public int AssignLine { get; internal set; }

    public int AssignColumn { get; internal set; }

    public ExpressionSyntax? Value { get; internal set; }

    /// <summary>
    /// Built on each read. With IsTypeOption true and OptionName "weight" this gives
    /// "type_option.weight"; with an empty OptionName it gives just "option." or "type_option.".
    /// </summary>
    public string QualifiedName => (IsTypeOption ? "type_option." : "option.") + OptionName;
}
