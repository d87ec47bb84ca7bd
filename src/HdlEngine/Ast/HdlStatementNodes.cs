/*
 * Defines the statement and block nodes of the syntax tree: continuous, procedural and
 * procedural-continuous assignments, void casts, assertions, always and initial blocks, begin/end
 * blocks, case statements, if/else chains and loops. Most nodes receive the statement's source
 * text at construction and gain parsed expression nodes later through Set methods. Those methods
 * also register each node as a child, so the parsed parts stay null until set. Bodies, branches
 * and case items hang off their node as children, and case items are kept in a typed list as well.
 */
using System;
using System.Collections.Generic;
using TalnoLor.HdlEngine.Parser;

namespace TalnoLor.HdlEngine.Ast;

/// <summary>
/// LhsText and RhsText are fixed at construction; LeftExpression and RightExpression are the parsed
/// forms and can be null while the text is present.
/// </summary>
internal sealed class HdlContinuousAssignmentNode(string lhsText, string rhsText) : HdlAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.ContinuousAssignment;
    public string LhsText { get; } = lhsText;
    public string RhsText { get; } = rhsText;

    public HdlExpressionAstNode? LeftExpression { get; private set; }
    public HdlExpressionAstNode? RightExpression { get; private set; }

    public void SetLeftExpression(HdlExpressionAstNode node) { LeftExpression = node; AddChild(node); }
    public void SetRightExpression(HdlExpressionAstNode node) { RightExpression = node; AddChild(node); }
}

internal sealed class HdlProceduralAssignmentNode(string operatorText, string lhsText, string rhsText) : HdlAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.ProceduralAssignment;
    public string OperatorText { get; } = operatorText;
    public string LhsText { get; } = lhsText;
    public string RhsText { get; } = rhsText;

    /// <summary>
    /// Empty by default, which marks a plain assignment; any non-empty text, such as "+=", makes
    /// IsCompoundAssignment true.
    /// </summary>
    public string CompoundOperatorText { get; init; } = "";
    public bool IsCompoundAssignment => CompoundOperatorText.Length > 0;

    public HdlExpressionAstNode? LeftExpression { get; private set; }
    public HdlExpressionAstNode? RightExpression { get; private set; }

    public void SetLeftExpression(HdlExpressionAstNode node) { LeftExpression = node; AddChild(node); }
    public void SetRightExpression(HdlExpressionAstNode node) { RightExpression = node; AddChild(node); }
}

internal sealed class HdlProceduralContinuousAssignmentNode(string kindText, string lhsText, string rhsText) : HdlAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.ProceduralContinuousAssignment;
    public string KindText { get; } = kindText;
    public string LhsText { get; } = lhsText;
    public string RhsText { get; } = rhsText;
    /// <summary>
    /// True only when KindText is exactly "assign" or "force"; the match is case-sensitive, so
    /// "Assign" or any other keyword gives false.
    /// </summary>
    public bool AppliesValue => KindText is "assign" or "force";

    public HdlExpressionAstNode? LeftExpression { get; private set; }
    public HdlExpressionAstNode? RightExpression { get; private set; }

    public void SetLeftExpression(HdlExpressionAstNode node) { LeftExpression = node; AddChild(node); }
    public void SetRightExpression(HdlExpressionAstNode node) { RightExpression = node; AddChild(node); }
}

internal sealed class HdlVoidCastStatementNode(string expressionText) : HdlAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.VoidCastStatement;
    public string ExpressionText { get; } = expressionText;

    public HdlExpressionAstNode? Expression { get; private set; }
    public void SetExpression(HdlExpressionAstNode node) { Expression = node; AddChild(node); }
}

internal sealed class HdlAssertStatementNode(string kindText) : HdlAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.AssertStatement;
    public string KindText { get; } = kindText;

    public HdlExpressionAstNode? Condition { get; private set; }
    public void SetCondition(HdlExpressionAstNode node) { Condition = node; AddChild(node); }
}

internal sealed class HdlAlwaysBlockNode(
    string alwaysKindText,
    string sensitivityText,
    bool isStarSensitivity = false,
    IReadOnlyList<SensitivityEntrySyntax>? sensitivityEntries = null) : HdlAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.AlwaysBlock;
    public string AlwaysKindText { get; } = alwaysKindText;
    public string SensitivityText { get; } = sensitivityText;
    public bool IsStarSensitivity { get; } = isStarSensitivity;

    /// <summary>
    /// A null entries argument becomes an empty array, so SensitivityEntries is never null, e.g.
    /// constructing with only the two text arguments yields zero entries and IsStarSensitivity
    /// false.
    /// </summary>
    public IReadOnlyList<SensitivityEntrySyntax> SensitivityEntries { get; } =
        sensitivityEntries ?? Array.Empty<SensitivityEntrySyntax>();
}

/// <summary>
/// An <c>initial</c> block. <c>initial begin … end</c> carries its statements as
/// children (via <see cref="HdlAstNode.AddChild"/>), the same way an always block's
/// body does.
/// </summary>
internal sealed class HdlInitialBlockNode : HdlAstNode
{
    /// <summary>
    /// Adds no members of its own; the block's statements are reachable only through the general
    /// child list.
    /// </summary>
    public override HdlAstNodeKind Kind => HdlAstNodeKind.InitialBlock;
}

/// <summary>
/// A <c>begin … end</c> block reached as a statement (nested inside an
/// always/initial body, a case item, or an if/else).
/// </summary>
internal sealed class HdlBlockStatementNode : HdlAstNode
{
    /// <summary>
    /// BlockName below has no initializer, so it stays null until assigned.
    /// </summary>
    public override HdlAstNodeKind Kind => HdlAstNodeKind.BeginEndBlock;
    /// <summary>Optional block label (<c>begin : block_name … end</c>).</summary>
    public string BlockName { set; get; }
}

/// <summary>
/// A <c>case</c>/<c>casex</c>/<c>casez</c> statement. Its selector expression and
/// each item's label expressions and body are child nodes.
/// </summary>
internal sealed class HdlCaseStatementNode(string caseKindText, string selectorText, int caseItemCount, bool hasDefault, string qualifierText = "") : HdlAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.CaseStatement;
    /// <summary><c>case</c>, <c>casex</c>, or <c>casez</c>.</summary>
    public string CaseKindText { get; } = caseKindText;
    public string SelectorText { get; } = selectorText;
    /// <summary>
    /// CaseItemCount and HasDefault come from the constructor, and AddItem does not update them, so
    /// they can differ from Items; e.g. a node built with a count of 3 and no items added still
    /// reports 3.
    /// </summary>
    public int CaseItemCount { get; } = caseItemCount;
    public bool HasDefault { get; } = hasDefault;
    /// <summary><c>unique</c>, <c>unique0</c>, <c>priority</c>, or empty for a plain case.</summary>
    public string QualifierText { get; } = qualifierText;

    /// <summary>
    /// SelectorExpression is null until SetSelectorExpression runs, and it enters the child list at
    /// the point of that call.
    /// </summary>
    public HdlExpressionAstNode? SelectorExpression { get; private set; }
    public void SetSelectorExpression(HdlExpressionAstNode node) { SelectorExpression = node; AddChild(node); }

    public List<HdlCaseItemNode> Items { get; } = [];
    public void AddItem(HdlCaseItemNode node) { Items.Add(node); AddChild(node); }
}

internal sealed class HdlCaseItemNode(bool isDefault) : HdlAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.CaseItem;
    /// <summary>
    /// IsDefault is fixed at construction, and AddLabelExpression does not check it, so the flag
    /// and the label list are independent.
    /// </summary>
    public bool IsDefault { get; } = isDefault;

    public List<HdlExpressionAstNode> LabelExpressions { get; } = [];
    public void AddLabelExpression(HdlExpressionAstNode node) { LabelExpressions.Add(node); AddChild(node); }

    /// <summary>The item body — a single statement, or a <see cref="HdlBlockStatementNode"/>.</summary>
    public HdlAstNode? Body { get; private set; }
    /// <summary>
    /// Labels and body share one child list, so child order reflects the order in which labels and
    /// the body were added.
    /// </summary>
    public void SetBody(HdlAstNode node) { Body = node; AddChild(node); }
}

/// <summary>
/// An <c>if</c>/<c>else</c> chain. The condition expression is a child node and
/// the then/else branches are dedicated children.
/// </summary>
internal sealed class HdlIfStatementNode : HdlAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.IfStatement;
    /// <summary>
    /// ConditionText is the only value fixed at creation; the parsed condition and both branches
    /// are attached afterwards.
    /// </summary>
    public string ConditionText { get; }

    public HdlExpressionAstNode? ConditionExpression { get; private set; }
    public void SetConditionExpression(HdlExpressionAstNode node) { ConditionExpression = node; AddChild(node); }

    public HdlAstNode? Then { get; private set; }
    /// <summary>
    /// Else stays null until SetElse runs; because it accepts any HdlAstNode, an else-if chain can
    /// hold another HdlIfStatementNode here.
    /// </summary>
    public HdlAstNode? Else { get; private set; }

    public HdlIfStatementNode(string conditionText) { ConditionText = conditionText; }

    public void SetThen(HdlAstNode node) { Then = node; AddChild(node); }
    public void SetElse(HdlAstNode node) { Else = node; AddChild(node); }
}

internal sealed class HdlLoopStatementNode(string loopKindText, string controlText) : HdlAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.LoopStatement;
    public string LoopKindText { get; } = loopKindText;
    /// <summary>
    /// LoopKindText and ControlText are kept as source text; ConditionExpression is the only parsed
    /// part and stays null until set.
    /// </summary>
    public string ControlText { get; } = controlText;

    /// <summary>
    /// The parsed loop condition expression (e.g. "i &lt; 16"); null until set.
    /// </summary>
    public HdlExpressionAstNode? ConditionExpression { get; private set; }
    public void SetConditionExpression(HdlExpressionAstNode node) { ConditionExpression = node; AddChild(node); }
}
