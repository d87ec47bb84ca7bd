namespace TalnoLor.HdlEngine.Ast;

using System.Collections.Generic;
using TalnoLor.HdlEngine.Parser;

/// <summary>
/// Case-generate item. Holds generated module items and default branch.
/// </summary>
internal sealed class HdlGenerateCaseItemNode : HdlAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.GenerateCaseItem;

    // Whether it is default branch or not
    public bool IsDefault { get; }

    // Label of item. Blank if default item.
    public string BlockLabel { get; }

    /// <summary>
    /// Create case-generate item.
    /// </summary>
    /// <param name="isDefault">Whether it is default branch or not.</param>
    /// <param name="blockLabel">Block label. Set blank if default.</param>
    public HdlGenerateCaseItemNode(bool isDefault, string blockLabel)
    {
        // The constructor does not check that a default item has a blank label, or that a labelled
        // item is not marked default. Callers keep these two in step.
        IsDefault = isDefault;
        BlockLabel = blockLabel;
    }

    // Branch labels
    public List<HdlExpressionAstNode> Labels { get; } = [];

    // Nested instantiations
    public List<HdlModuleInstantiationNode> Instantiations { get; } = [];

    // Nested declarations
    public List<HdlAstNode> Declarations { get; } = [];

    // Nested assignments.
    public List<HdlContinuousAssignmentNode> Assignments { get; } = [];

    // Nested procedural blocks
    public List<HdlAstNode> ProceduralBlocks { get; } = [];

    // Nested defparams
    public List<HdlDefparamNode> Defparams { get; } = [];

    // Nested for-generate
    public List<HdlGenerateForNode> NestedForLoops { get; } = [];

    // Nested if-generate
    public List<HdlGenerateIfNode> NestedConditionals { get; } = [];

    // Nested case-generate
    public List<HdlGenerateCaseNode> NestedCases { get; } = [];

    /// <summary>
    /// Each Add method stores the node in its typed list and also passes it to AddChild. The typed
    /// lists group children by kind, while the AddChild order follows the order of calls across all
    /// kinds. The lists are public and mutable, so adding to one directly skips AddChild and the
    /// two views no longer match.
    /// </summary>
    public void AddLabel(HdlExpressionAstNode node)
    {
        Labels.Add(node);
        AddChild(node);
    }

    public void AddInstantiation(HdlModuleInstantiationNode node)
    {
        Instantiations.Add(node);
        AddChild(node);
    }

    /// <summary>
    /// Declarations take the base node type, so any node kind is accepted here without a check.
    /// </summary>
    public void AddDeclaration(HdlAstNode node)
    {
        Declarations.Add(node);
        AddChild(node);
    }

    public void AddAssignment(HdlContinuousAssignmentNode node)
    {
        Assignments.Add(node);
        AddChild(node);
    }

    /// <summary>
    /// Procedural blocks also take the base node type and are not checked.
    /// </summary>
    public void AddProceduralBlock(HdlAstNode node)
    {
        ProceduralBlocks.Add(node);
        AddChild(node);
    }

    public void AddDefparam(HdlDefparamNode node)
    {
        Defparams.Add(node);
        AddChild(node);
    }

    public void AddNestedForLoop(HdlGenerateForNode node)
    {
        NestedForLoops.Add(node);
        AddChild(node);
    }

    public void AddNestedConditional(HdlGenerateIfNode node)
    {
        NestedConditionals.Add(node);
        AddChild(node);
    }

    public void AddNestedCase(HdlGenerateCaseNode node)
    {
        NestedCases.Add(node);
        AddChild(node);
    }
}

/// <summary>
/// Task call statement.
/// </summary>
internal sealed class HdlTaskCallStatementNode : HdlAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.TaskCallStatement;

    // Task name to call
    public string Name { get; }

    /// <summary>
    /// Create task-call statement.
    /// </summary>
    /// <param name="name">Task name to call.</param>
    public HdlTaskCallStatementNode(string name)
    {
        // Only the name is stored; this node has no argument list.
        Name = name;
    }
}

/// <summary>
/// Control expression with leading '@' statement.
/// </summary>
internal sealed class HdlEventControlStatementNode : HdlAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.EventControlStatement;

    // Whether sensitivity is '*' or not
    public bool IsStarSensitivity { get; }

    // Sensitivity entries
    public IReadOnlyList<SensitivityEntrySyntax> SensitivityEntries { get; }

    // Body statement of control expression
    public HdlAstNode? Statement { get; private set; }

    /// <summary>
    /// Create event-control statement.
    /// </summary>
    /// <param name="isStarSensitivity">Whether sensitivity is '*'.</param>
    /// <param name="sensitivityEntries">Sensitivity entries.</param>
    public HdlEventControlStatementNode(bool isStarSensitivity, IReadOnlyList<SensitivityEntrySyntax> sensitivityEntries)
    {
        IsStarSensitivity = isStarSensitivity;
        // The sensitivity list is kept by reference, not copied, so a caller that changes it later
        // also changes this node. Nothing here requires the list to be empty when
        // IsStarSensitivity is true.
        SensitivityEntries = sensitivityEntries;
    }

    /// <summary>
    /// Set body statement of control expression.
    /// </summary>
    /// <param name="node">Body statement.</param>
    public void SetStatement(HdlAstNode node)
    {
        // Statement stays null until this runs. The same instance also goes to AddChild.
        Statement = node;
        AddChild(node);
    }
}

/// <summary>
/// Wait statement.
/// </summary>
internal sealed class HdlWaitStatementNode : HdlAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.WaitStatement;

    // Text of condition expression
    public string ConditionText { get; }

    // ASTs of condition expression
    public HdlExpressionAstNode? ConditionExpression { get; private set; }

    // Body statement of wait statement
    public HdlAstNode? Body { get; private set; }

    /// <summary>
    /// Create wait statement.
    /// </summary>
    /// <param name="conditionText">Text of condition expression.</param>
    public HdlWaitStatementNode(string conditionText)
    {
        // Only the raw text is set here. ConditionExpression and Body stay null until their
        // setters run, so readers must handle a wait that has text but no AST.
        ConditionText = conditionText;
    }

    /// <summary>
    /// Set condition expression AST.
    /// </summary>
    /// <param name="node">Condition expression AST.</param>
    public void SetConditionExpression(HdlExpressionAstNode node)
    {
        ConditionExpression = node;
        AddChild(node);
    }

    /// <summary>
    /// Set body statement of wait statement.
    /// </summary>
    /// <param name="node">Body statement.</param>
    public void SetBody(HdlAstNode node)
    {
        Body = node;
        AddChild(node);
    }
}

/// <summary>
/// Disable statement.
/// </summary>
internal sealed class HdlDisableStatementNode : HdlAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.DisableStatement;

    // Disable target name
    public string TargetName { get; }

    // Whether it is disable fork or not
    public bool IsFork { get; }

    /// <summary>
    /// Create disable statement.
    /// </summary>
    /// <param name="targetName">Disable target name.</param>
    /// <param name="isFork">Whether it is disable fork or not.</param>
    public HdlDisableStatementNode(string targetName, bool isFork)
    {
        TargetName = targetName;
        // TargetName and IsFork are stored independently, and nothing here ties one to the other.
        IsFork = isFork;
    }
}

/// <summary>
/// Event trigger statement.
/// </summary>
internal sealed class HdlEventTriggerStatementNode : HdlAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.EventTriggerStatement;

    // Text of trigger target
    public string TargetText { get; }

    // Whether it is nonblocking trigger or not
    public bool IsNonBlocking { get; }

    // Trigger target expression AST
    public HdlExpressionAstNode? Target { get; private set; }

    /// <summary>
    /// Create event trigger statement.
    /// </summary>
    /// <param name="targetText">Text of trigger target.</param>
    /// <param name="isNonBlocking">Whether it is nonblocking trigger or not.</param>
    public HdlEventTriggerStatementNode(string targetText, bool isNonBlocking)
    {
        TargetText = targetText;
        // TargetText holds the raw target. Target stays null until SetTarget runs.
        IsNonBlocking = isNonBlocking;
    }

    /// <summary>
    /// Set target expression AST for trigger statement.
    /// </summary>
    /// <param name="node">Target expression AST.</param>
    public void SetTarget(HdlExpressionAstNode node)
    {
        Target = node;
        AddChild(node);
    }
}

/// <summary>
/// Break statement.
/// </summary>
internal sealed class HdlBreakStatementNode : HdlAstNode
{
    /// <summary>
    /// This node carries no data beyond Kind.
    /// </summary>
    public override HdlAstNodeKind Kind => HdlAstNodeKind.BreakStatement;
}

/// <summary>
/// Continue statement.
/// </summary>
internal sealed class HdlContinueStatementNode : HdlAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.ContinueStatement;
}

/// <summary>
/// fork/join statement.
/// </summary>
internal sealed class HdlForkJoinStatementNode : HdlAstNode
{
    /// <summary>
    /// JoinKindText starts as "join" and has a public setter, so a node whose join keyword is never
    /// set reads as a plain join.
    /// </summary>
    public override HdlAstNodeKind Kind => HdlAstNodeKind.ForkJoinStatement;

    // Join-type text
    public string JoinKindText { get; set; } = "join";

    // Body statements of fork/join
    public List<HdlAstNode> Statements { get; } = [];

    /// <summary>
    /// Add body statement of fork/join.
    /// </summary>
    /// <param name="node">Body statement.</param>
    public void AddStatement(HdlAstNode node)
    {
        // Statements keep their call order. Adding to the public list directly skips AddChild.
        Statements.Add(node);
        AddChild(node);
    }
}
