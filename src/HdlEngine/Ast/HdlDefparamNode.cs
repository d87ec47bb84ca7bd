/*
 * Collects the hierarchical assignments of one defparam statement in an internal list exposed
 * read-only, and registers each assignment's value expression as a child of the node.
 */
namespace TalnoLor.HdlEngine.Ast;

/// <summary>A defparam statement with its hierarchical assignments.</summary>
internal sealed class HdlDefparamNode : HdlAstNode
{
    private readonly List<HdlDefparamAssignment> _assignments = [];

    public override HdlAstNodeKind Kind => HdlAstNodeKind.DefparamStatement;

    public IReadOnlyList<HdlDefparamAssignment> Assignments => _assignments;

    public void AddAssignment(HdlDefparamAssignment assignment)
    {
        _assignments.Add(assignment);
        // An assignment without a value expression is still listed but adds no child.
        if (assignment.ValueExpression != null) AddChild(assignment.ValueExpression);
    }
}
