/*
 * Defines the tree nodes for generate constructs: a region root, for loops, if/else conditionals
 * and case blocks, which nest inside one another through their typed nested lists. Every Add and
 * Set method stores the node in a typed list or property and also passes it to AddChild. Each
 * sub-node is therefore reachable both by category and through the general child list, in call
 * order. Loop bounds, conditions and case selectors are parsed expression nodes that stay null
 * until their setter runs, while loop operators and branch labels are kept only as source text.
 */
using TalnoLor.HdlEngine.Ast;
using System.Collections.Generic;

namespace TalnoLor.HdlEngine.Ast;

/// <summary>
/// Root node for a generate region. Holds sub-nodes for each generate-for and
/// generate-if block found within the region.
/// </summary>
internal sealed class HdlGenerateBlockNode : HdlAstNode
{
    /// <summary>
    /// The lists below should be filled through the matching Add methods; calling Add on a list
    /// directly skips AddChild, so the node would be missing from the general child list.
    /// </summary>
    public override HdlAstNodeKind Kind => HdlAstNodeKind.GenerateBlock;

    // Sub-nodes grouped by type
    public List<HdlAstNode> Declarations { get; } = [];
    public List<HdlContinuousAssignmentNode> Assignments { get; } = [];
    public List<HdlAstNode> ProceduralBlocks { get; } = [];
    public List<HdlModuleInstantiationNode> Instantiations { get; } = [];
    public List<HdlGenerateForNode> NestedForLoops { get; } = [];
    public List<HdlGenerateIfNode> NestedConditionals { get; } = [];
    /// <summary>
    /// Unlike the for node and both branches of the if node, the region root has no defparam list.
    /// </summary>
    public List<HdlGenerateCaseNode> NestedCases { get; } = [];

    /// <summary>
    /// Each Add appends to one typed list and to the child list, so the child list interleaves all
    /// categories in insertion order, e.g. a declaration, then an assignment, then another
    /// declaration appear as three children in that order while Declarations holds two.
    /// </summary>
    public void AddDeclaration(HdlAstNode node) { Declarations.Add(node); AddChild(node); }
    public void AddAssignment(HdlContinuousAssignmentNode node) { Assignments.Add(node); AddChild(node); }
    public void AddProceduralBlock(HdlAstNode node) { ProceduralBlocks.Add(node); AddChild(node); }
    public void AddInstantiation(HdlModuleInstantiationNode node) { Instantiations.Add(node); AddChild(node); }
    public void AddNestedForLoop(HdlGenerateForNode node) { NestedForLoops.Add(node); AddChild(node); }
    public void AddNestedConditional(HdlGenerateIfNode node) { NestedConditionals.Add(node); AddChild(node); }
    public void AddNestedCase(HdlGenerateCaseNode node) { NestedCases.Add(node); AddChild(node); }
}

/// <summary>
/// A generate-for loop node with all loop parameters as dedicated fields.
/// </summary>
internal sealed class HdlGenerateForNode(
    string genVar,
    string compareOp,
    string stepOp,
    string blockLabel) : HdlAstNode
{
    /// <summary>
    /// GenVar, CompareOp and StepOp are stored as source text; nothing in this class evaluates them
    /// or checks them against the expressions below.
    /// </summary>
    public override HdlAstNodeKind Kind => HdlAstNodeKind.GenerateFor;
    public string GenVar { get; } = genVar;
    public string CompareOp { get; } = compareOp;
    public string StepOp { get; } = stepOp;
    public string BlockLabel { get; } = blockLabel; // e.g. "gen_col"

    /// <summary>
    /// Init, bound and step expressions are each null until their setter runs, so a reader has to
    /// handle a loop node with any of them absent.
    /// </summary>
    public HdlExpressionAstNode? InitValue { get; private set; }
    public HdlExpressionAstNode? BoundValue { get; private set; }
    public HdlExpressionAstNode? StepValue { get; private set; }

    /// <summary>
    /// Besides setting the property, each setter calls AddChild, so the three expressions sit in
    /// the child list wherever their setter calls fell relative to the body items' Add calls.
    /// </summary>
    public void SetInitValue(HdlExpressionAstNode node) { InitValue = node; AddChild(node); }
    public void SetBoundValue(HdlExpressionAstNode node) { BoundValue = node; AddChild(node); }
    public void SetStepValue(HdlExpressionAstNode node) { StepValue = node; AddChild(node); }

    // Sub-nodes grouped by type
    public List<HdlModuleInstantiationNode> Instantiations { get; } = [];
    public List<HdlAstNode> Declarations { get; } = [];
    public List<HdlContinuousAssignmentNode> Assignments { get; } = [];
    public List<HdlAstNode> ProceduralBlocks { get; } = [];
    public List<HdlDefparamNode> Defparams { get; } = [];
    public List<HdlGenerateForNode> NestedForLoops { get; } = [];
    public List<HdlGenerateIfNode> NestedConditionals { get; } = [];
    public List<HdlGenerateCaseNode> NestedCases { get; } = [];

    /// <summary>
    /// Body items follow the same rule as on the region root: one typed list plus the shared child
    /// list, in call order.
    /// </summary>
    public void AddInstantiation(HdlModuleInstantiationNode node) { Instantiations.Add(node); AddChild(node); }
    public void AddDeclaration(HdlAstNode node) { Declarations.Add(node); AddChild(node); }
    public void AddAssignment(HdlContinuousAssignmentNode node) { Assignments.Add(node); AddChild(node); }
    public void AddProceduralBlock(HdlAstNode node) { ProceduralBlocks.Add(node); AddChild(node); }
    public void AddDefparam(HdlDefparamNode node) { Defparams.Add(node); AddChild(node); }
    public void AddNestedForLoop(HdlGenerateForNode node) { NestedForLoops.Add(node); AddChild(node); }
    public void AddNestedConditional(HdlGenerateIfNode node) { NestedConditionals.Add(node); AddChild(node); }
    public void AddNestedCase(HdlGenerateCaseNode node) { NestedCases.Add(node); AddChild(node); }
}

/// <summary>
/// A generate-if node with condition and branch label names.
/// </summary>
internal sealed class HdlGenerateIfNode(string thenLabel, string elseLabel) : HdlAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.GenerateIf;
    public string ThenLabel { get; } = thenLabel;
    public string ElseLabel { get; } = elseLabel;

    /// <summary>
    /// Condition is null until SetCondition runs and, once set, shares the child list with the
    /// items of both branches.
    /// </summary>
    public HdlExpressionAstNode? Condition { get; private set; }
    public void SetCondition(HdlExpressionAstNode node) { Condition = node; AddChild(node); }

    // Sub-nodes. Then-branch and else-branch items are tracked separately.
    public List<HdlModuleInstantiationNode> ThenInstantiations { get; } = [];
    public List<HdlModuleInstantiationNode> ElseInstantiations { get; } = [];
    public List<HdlAstNode> ThenDeclarations { get; } = [];
    public List<HdlAstNode> ElseDeclarations { get; } = [];
    public List<HdlContinuousAssignmentNode> ThenAssignments { get; } = [];
    public List<HdlContinuousAssignmentNode> ElseAssignments { get; } = [];
    public List<HdlAstNode> ThenProceduralBlocks { get; } = [];
    public List<HdlAstNode> ElseProceduralBlocks { get; } = [];
    public List<HdlDefparamNode> ThenDefparams { get; } = [];
    public List<HdlDefparamNode> ElseDefparams { get; } = [];
    public List<HdlGenerateForNode> ThenNestedForLoops { get; } = [];
    public List<HdlGenerateIfNode> ThenNestedConditionals { get; } = [];
    public List<HdlGenerateCaseNode> ThenNestedCases { get; } = [];
    public List<HdlGenerateForNode> ElseNestedForLoops { get; } = [];
    public List<HdlGenerateIfNode> ElseNestedConditionals { get; } = [];
    public List<HdlGenerateCaseNode> ElseNestedCases { get; } = [];

    /// <summary>
    /// Then and else adders feed one shared child list, so which branch a child belongs to is known
    /// only from the typed list holding it, e.g. a node in ElseAssignments belongs to the else
    /// branch even though it sits among the then items as a child.
    /// </summary>
    public void AddThenInstantiation(HdlModuleInstantiationNode node) { ThenInstantiations.Add(node); AddChild(node); }
    public void AddElseInstantiation(HdlModuleInstantiationNode node) { ElseInstantiations.Add(node); AddChild(node); }
    public void AddThenDeclaration(HdlAstNode node) { ThenDeclarations.Add(node); AddChild(node); }
    public void AddElseDeclaration(HdlAstNode node) { ElseDeclarations.Add(node); AddChild(node); }
    public void AddThenAssignment(HdlContinuousAssignmentNode node) { ThenAssignments.Add(node); AddChild(node); }
    public void AddElseAssignment(HdlContinuousAssignmentNode node) { ElseAssignments.Add(node); AddChild(node); }
    public void AddThenProceduralBlock(HdlAstNode node) { ThenProceduralBlocks.Add(node); AddChild(node); }
    public void AddElseProceduralBlock(HdlAstNode node) { ElseProceduralBlocks.Add(node); AddChild(node); }
    public void AddThenDefparam(HdlDefparamNode node) { ThenDefparams.Add(node); AddChild(node); }
    public void AddElseDefparam(HdlDefparamNode node) { ElseDefparams.Add(node); AddChild(node); }
    public void AddThenNestedForLoop(HdlGenerateForNode node) { ThenNestedForLoops.Add(node); AddChild(node); }
    public void AddThenNestedConditional(HdlGenerateIfNode node) { ThenNestedConditionals.Add(node); AddChild(node); }
    public void AddThenNestedCase(HdlGenerateCaseNode node) { ThenNestedCases.Add(node); AddChild(node); }
    public void AddElseNestedForLoop(HdlGenerateForNode node) { ElseNestedForLoops.Add(node); AddChild(node); }
    public void AddElseNestedConditional(HdlGenerateIfNode node) { ElseNestedConditionals.Add(node); AddChild(node); }
    public void AddElseNestedCase(HdlGenerateCaseNode node) { ElseNestedCases.Add(node); AddChild(node); }
}

/// <summary>
/// A generate-case node: a case expression with label items, each of which carries
/// its own per-item assignment tree.
/// </summary>
internal sealed class HdlGenerateCaseNode : HdlAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.GenerateCase;

    /// <summary>"case", "unique case", "casex", or "casez" — the spelling the
    /// source used. Defaults to plain "case" for synthetically-constructed nodes.</summary>
    public string CaseKeyword { get; init; } = "case";

    /// <summary>
    /// CaseExpression is null until SetCaseExpression runs.
    /// </summary>
    public HdlExpressionAstNode? CaseExpression { get; private set; }
    public void SetCaseExpression(HdlExpressionAstNode node) { CaseExpression = node; AddChild(node); }

    /// <summary>
    /// Items keep the order of AddItem calls; in the child list they follow the case expression
    /// only if SetCaseExpression was called before the first AddItem.
    /// </summary>
    public List<HdlGenerateCaseItemNode> Items { get; } = [];
    public void AddItem(HdlGenerateCaseItemNode node) { Items.Add(node); AddChild(node); }
}
