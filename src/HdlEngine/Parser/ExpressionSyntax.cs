using System.Collections.Generic;
using TalnoLor.HdlEngine.Lexer;

namespace TalnoLor.HdlEngine.Parser;

// IEEE 1800-2017 §11.4 expression grammar — best-effort structural model.
//
// Every node carries `Line` / `Column` of its first token so linter
// legality rules still land at the right editor location.

/// <summary>
/// One slot in an <see cref="AssignmentPatternExpressionSyntax"/>.
/// The keys for each entry are kept as raw token text so the
/// elaborator can resolve them against different backing types
/// (struct fields, enum names, array index literals, …) without
/// re-lexing.
/// </summary>
internal sealed class AssignmentPatternEntrySyntax
{
    /// <summary>
    /// keyKind defaults to Positional, so a caller building a named entry must pass the kind
    /// explicitly, or the entry is tagged positional even with a non-empty KeyText.
    /// </summary>
    public AssignmentPatternEntrySyntax(string keyText, ExpressionSyntax value, int line, int column, AssignmentPatternKeyKind keyKind = AssignmentPatternKeyKind.Positional)
    {
        KeyText = keyText;
        Value = value;
        Line = line;
        Column = column;
        KeyKind = keyKind;
    }

    /// <summary>
    /// Tag describing which qualifier slot the entry belongs to.
    /// Lets the linter subtype illegal-key diagnostics
    /// (`type_name`, `N`) by kind instead of by raw text.
    /// </summary>
    public AssignmentPatternKeyKind KeyKind { get; }

    /// <summary>
    /// Raw key text exactly as it appeared in source: an enum
    /// member name, an identifier, or a numeric literal (e.g.
    /// `default`, `a`, `5`, `99`, `m_uniqueName`, `5'b10000`).
    /// Empty when the assignment pattern is positional (no key).
    /// </summary>
    public string KeyText { get; }

    public ExpressionSyntax Value { get; }

    public int Line { get; }

    public int Column { get; }
}

/// <summary>
/// IEEE 1800-2017 §11.9.2 assignment pattern.  The optional
/// <see cref="TypeName"/> is present when the pattern was prefixed with
/// an explicit type — `my_struct_type'{...}`.
/// </summary>
internal sealed class AssignmentPatternExpressionSyntax : ExpressionSyntax
{
    /// <summary>
    /// Pass an empty string, not null, for an unprefixed pattern.
    /// </summary>
    public AssignmentPatternExpressionSyntax(string typeName, int line, int column)
        : base(line, column)
    {
        TypeName = typeName;
    }

    /// <summary>
    /// Type prefix as it appeared in source.  Empty for an
    /// unprefixed `'{...}` literal — in that case the target is
    /// resolved from context (left-hand declaration).
    /// </summary>
    public string TypeName { get; }

    /// <summary>
    /// Comma-separated entries in source order.  Each entry either
    /// has a non-empty <see cref="AssignmentPatternEntrySyntax.KeyText"/>
    /// (named) or carries an empty key (positional).
    /// </summary>
    public List<AssignmentPatternEntrySyntax> Entries { get; } = new();
}

/// <summary>
/// Base class for expression-model nodes.
/// <para>
/// Every node carries (<see cref="Line"/>, <see cref="Column"/>) of its
/// leftmost token so a downstream emit can produce a stable diagnostic
/// anchor — even when a coverage / constraint pass discards the
/// surrounding context.</para>
/// </summary>
internal abstract class ExpressionSyntax
{
    /// <summary>
    /// Base for all expression nodes; the position is fixed at construction and cannot change
    /// afterwards.
    /// </summary>
    protected ExpressionSyntax(int line, int column)
    {
        Line = line;
        Column = column;
    }

    public int Line { get; }

    public int Column { get; }
}

/// <summary>Decimal / sized / scientific / string / time / based literal.</summary>
internal sealed class LiteralExpressionSyntax : ExpressionSyntax
{
    /// <summary>
    /// The position comes from the token itself, so the node and its token always agree on
    /// location.
    /// </summary>
    public LiteralExpressionSyntax(Token token)
        : base(token.Line, token.Column)
    {
        Token = token;
    }

    public Token Token { get; }
}

/// <summary>
/// Identifier reference.  <c>IsEscaped</c>
/// is true for IEEE 1800 escaped identifiers (<c>\abc def </c>).
/// </summary>
internal sealed class IdentifierExpressionSyntax : ExpressionSyntax
{
    public IdentifierExpressionSyntax(string name, bool isEscaped, int line, int column)
        : base(line, column)
    {
        Name = name;
        IsEscaped = isEscaped;
    }

    public string Name { get; }

    public bool IsEscaped { get; }
}

/// <summary>
/// Prefix unary expression (<c>!x</c>, <c>~x</c>, <c>-x</c>, <c>&amp;x</c>,
/// <c>|x</c>, <c>^x</c>).  The operator token is preserved as its source
/// text so emit can echo it verbatim.
/// </summary>
internal sealed class UnaryExpressionSyntax : ExpressionSyntax
{
    /// <summary>
    /// Op is the canonical kind and OpText keeps the spelling, so two nodes with the same Op can
    /// differ in OpText.
    /// </summary>
    public UnaryExpressionSyntax(TokenKind op, string opText, ExpressionSyntax operand, int line, int column)
        : base(line, column)
    {
        Op = op;
        OpText = opText;
        Operand = operand;
    }

    public TokenKind Op { get; }

    public string OpText { get; }

    public ExpressionSyntax Operand { get; }
}

/// <summary>
/// Binary expression.  <see cref="OpText"/> carries the source-text of the
/// operator alongside the canonical <see cref="Op"/> kind.
/// </summary>
internal sealed class BinaryExpressionSyntax : ExpressionSyntax
{
    public BinaryExpressionSyntax(
        ExpressionSyntax left,
        TokenKind op,
        string opText,
        ExpressionSyntax right,
        int line,
        int column)
        : base(line, column)
    {
        Left = left;
        Op = op;
        OpText = opText;
        Right = right;
    }

    public ExpressionSyntax Left { get; }

    public TokenKind Op { get; }

    public string OpText { get; }

    public ExpressionSyntax Right { get; }
}

/// <summary>
/// <c>cond ? thenE : elseE</c> (§11.2 conditional_expression).
/// </summary>
internal sealed class ConditionalExpressionSyntax : ExpressionSyntax
{
    public ConditionalExpressionSyntax(
        ExpressionSyntax cond,
        ExpressionSyntax trueExpr,
        ExpressionSyntax falseExpr,
        int line,
        int column)
        : base(line, column)
    {
        Condition = cond;
        TrueExpression = trueExpr;
        FalseExpression = falseExpr;
    }

    public ExpressionSyntax Condition { get; }

    public ExpressionSyntax TrueExpression { get; }

    public ExpressionSyntax FalseExpression { get; }
}

/// <summary>
/// <c>{a, b, c}</c> concatenation (§11.4.5).
/// </summary>
internal sealed class ConcatenationExpressionSyntax : ExpressionSyntax
{
    /// <summary>
    /// The list is stored as given, not copied, so later changes through the caller's reference
    /// show up in Items.
    /// </summary>
    public ConcatenationExpressionSyntax(List<ExpressionSyntax> items, int line, int column)
        : base(line, column)
    {
        Items = items;
    }

    public List<ExpressionSyntax> Items { get; }
}

/// <summary>
/// <c>{n{a, b}}</c> replication (§11.4.12.1).
/// </summary>
internal sealed class ReplicationExpressionSyntax : ExpressionSyntax
{
    /// <summary>
    /// Body is typed as a concatenation, so the inner braces stay their own node. For {3{a, b}}
    /// Count is 3 and Body holds a and b.
    /// </summary>
    public ReplicationExpressionSyntax(ExpressionSyntax count, ConcatenationExpressionSyntax body, int line, int column)
        : base(line, column)
    {
        Count = count;
        Body = body;
    }

    public ExpressionSyntax Count { get; }

    public ConcatenationExpressionSyntax Body { get; }
}

/// <summary>
/// <c>target[index]</c> bit / element select (§11.5.1).
/// </summary>
internal sealed class BitSelectExpressionSyntax : ExpressionSyntax
{
    /// <summary>
    /// Index is a single expression; ranged selects use the part-select nodes instead.
    /// </summary>
    public BitSelectExpressionSyntax(ExpressionSyntax target, ExpressionSyntax index, int line, int column)
        : base(line, column)
    {
        Target = target;
        Index = index;
    }

    public ExpressionSyntax Target { get; }

    public ExpressionSyntax Index { get; }
}

/// <summary>
/// <c>target[msb:lsb]</c> part-select with constant bounds (§11.5.1).
/// </summary>
internal sealed class PartSelectExpressionSyntax : ExpressionSyntax
{
    /// <summary>
    /// Bounds are kept in source order with no check, so x[0:7] has Msb 0 and Lsb 7.
    /// </summary>
    public PartSelectExpressionSyntax(ExpressionSyntax target, ExpressionSyntax msb, ExpressionSyntax lsb, int line, int column)
        : base(line, column)
    {
        Target = target;
        Msb = msb;
        Lsb = lsb;
    }

    public ExpressionSyntax Target { get; }

    public ExpressionSyntax Msb { get; }

    public ExpressionSyntax Lsb { get; }
}

/// <summary>
/// <c>target[base +: width]</c> indexed part-select (§11.5.1).
/// </summary>
internal sealed class IndexedPartSelectExpressionSyntax : ExpressionSyntax
{
    public IndexedPartSelectExpressionSyntax(
        ExpressionSyntax target,
        ExpressionSyntax @base,
        ExpressionSyntax width,
        bool isPlus,
        int line,
        int column)
        : base(line, column)
    {
        Target = target;
        Base = @base;
        Width = width;
        IsPlus = isPlus;
    }

    public ExpressionSyntax Target { get; }

    public ExpressionSyntax Base { get; }

    public ExpressionSyntax Width { get; }

    /// <summary>True for <c>+:</c>; false for <c>-:</c>.</summary>
    public bool IsPlus { get; }
}

/// <summary>
/// <c>target.member</c> member access (struct field, enum member).
/// </summary>
internal sealed class MemberAccessExpressionSyntax : ExpressionSyntax
{
    /// <summary>
    /// MemberName is plain text; the node does not record whether it names a struct field or an
    /// enum member.
    /// </summary>
    public MemberAccessExpressionSyntax(ExpressionSyntax target, string memberName, int line, int column)
        : base(line, column)
    {
        Target = target;
        MemberName = memberName;
    }

    public ExpressionSyntax Target { get; }

    public string MemberName { get; }
}

/// <summary>
/// Bare function or system-function call expression.  Used by
/// <c>$onehot(...)</c>, <c>$onehot0(...)</c>, <c>$countones(...)</c>,
/// <c>$isunknown(...)</c>, <c>$bits(...)</c>, and user functions.
/// Method calls (<c>obj.method(...)</c>) are modelled by
/// <see cref="MethodCallExpressionSyntax"/>.
/// </summary>
internal sealed class CallExpressionSyntax : ExpressionSyntax
{
    /// <summary>
    /// Name keeps the leading $, so IsSystemCall and the name prefix carry the same fact; keep them
    /// consistent when building nodes.
    /// </summary>
    public CallExpressionSyntax(string name, List<ExpressionSyntax> arguments, bool isSystemCall, int line, int column)
        : base(line, column)
    {
        Name = name;
        Arguments = arguments;
        IsSystemCall = isSystemCall;
    }

    /// <summary>
    /// Callee name including the leading <c>$</c> for system functions.
    /// </summary>
    public string Name { get; }

    public List<ExpressionSyntax> Arguments { get; }

    public bool IsSystemCall { get; }
}

/// <summary>
/// IEEE 1800-2023 §8.8 <c>new[size](init?)</c> dynamic-array /
/// queue constructor expression.  The <see cref="Arguments"/>
/// list captures the size and initialiser values as opaque
/// expression subtrees.  Class-object <c>new(args)</c> is also
/// accepted by the same node shape.
/// </summary>
internal sealed class NewExpressionSyntax : ExpressionSyntax
{
    /// <summary>
    /// Size and initialiser share one Arguments list with no separate field for either, and the
    /// list is stored without copying.
    /// </summary>
    public NewExpressionSyntax(List<ExpressionSyntax> arguments, int line, int column)
        : base(line, column)
    {
        Arguments = arguments;
    }

    public List<ExpressionSyntax> Arguments { get; }
}

/// <summary>
/// IEEE 1800-2023 §8.5: <c>this</c> expression referencing the
/// enclosing class object.
/// </summary>
internal sealed class ThisExpressionSyntax : ExpressionSyntax
{
    public ThisExpressionSyntax(int line, int column)
        : base(line, column)
    {
    }
}

/// <summary>
/// IEEE 1800-2023 §8.17: <c>super</c> expression that refers to
/// the immediate parent class of the enclosing class declaration.
/// </summary>
internal sealed class SuperExpressionSyntax : ExpressionSyntax
{
    public SuperExpressionSyntax(int line, int column)
        : base(line, column)
    {
    }
}

/// <summary>
/// IEEE 1800-2023 §8.19 / §7.10 / §7.8: <c>a::b</c> or
/// <c>a::b::c</c> scoped-name expression (constraint
/// <c>x == pkg::E1</c>, dist weight references, module-param default
/// <c>parameter int P = pkg::DEFAULT;</c>, etc.).
/// </summary>
internal sealed class ScopedNameSyntax : ExpressionSyntax
{
    /// <summary>
    /// The qualifier list is stored as given, not copied.
    /// </summary>
    public ScopedNameSyntax(List<string> qualifiers, string name, int line, int column)
        : base(line, column)
    {
        Qualifiers = qualifiers;
        Name = name;
    }

    /// <summary>Qualifier chain in source order — the leftmost
    /// identifier first.  When empty, <see cref="FullName"/> is just
    /// <see cref="Name"/>.</summary>
    public List<string> Qualifiers { get; }

    /// <summary>The trailing identifier after the last <c>::</c>.</summary>
    public string Name { get; }

    /// <summary>Source text representation: <c>qual::qual::name</c>
    /// (no surrounding whitespace).</summary>
    public string FullName
    {
        // Built on every read. Qualifiers ["pkg", "sub"] with Name "E1" gives "pkg::sub::E1"; with
        // no qualifiers it gives "E1".
        get
        {
            if (Qualifiers.Count == 0) return Name;
            return string.Join("::", Qualifiers) + "::" + Name;
        }
    }
}

/// <summary>
/// <c>target.method(iterator[, expr])</c> — the iterator-clause form used
/// by <c>arr.unique(x)</c>, <c>arr.with(x, expr)</c>, etc.  Plain
/// method calls without an iterator are also modelled here.
/// </summary>
internal sealed class MethodCallExpressionSyntax : ExpressionSyntax
{
    public MethodCallExpressionSyntax(ExpressionSyntax target, string methodName, List<ExpressionSyntax> arguments, int line, int column)
        : base(line, column)
    {
        Target = target;
        MethodName = methodName;
        Arguments = arguments;
    }

    public ExpressionSyntax Target { get; }

    public string MethodName { get; }

    public List<ExpressionSyntax> Arguments { get; }

    /// <summary>
    /// <c>(idx, canonical_expr)</c> shape used by
    /// <c>arr.unique(x) with (x % 2)</c>.  Iterator carries the bound
    /// variable name; <see cref="WithExpression"/> carries the comparator
    /// expression.  Both are null for the simple <c>target.method()</c>
    /// shape.
    /// </summary>
    public string? WithIterator { get; internal set; }

    public ExpressionSyntax? WithExpression { get; internal set; }

    public int WithLine { get; internal set; }

    public int WithColumn { get; internal set; }

    /// <summary>
    /// Depends on WithExpression only: a node with WithIterator set but no WithExpression reports
    /// no with clause. WithLine and WithColumn stay 0 unless set.
    /// </summary>
    public bool HasWithClause => WithExpression != null;
}
