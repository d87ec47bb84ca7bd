/*
 * Wraps the constant evaluation engine for callers that want plain nullable long or bool results
 * from HDL expression trees. Every call builds a fresh context that cannot be cancelled and
 * carries the optional function table, so no state is kept between calls.
 */
using System.Collections.Generic;
using System.Threading;
using TalnoLor.HdlEngine.Ast;
using TalnoLor.HdlEngine.Constants;

namespace TalnoLor;

/// <summary>
/// Bounded constant operations over HDL expression ASTs.
/// </summary>
internal static class RtlProjectConstantEvaluator
{
    public static long? Evaluate(
        HdlExpressionAstNode node,
        IReadOnlyDictionary<string, long?> paramValues,
        IReadOnlyDictionary<string, HdlFunctionNode> functions = null)
    {
        return HdlConstEvaluationEngine.EvaluateAst(node, paramValues, NewContext(functions))
            .ToNullableInt64();
    }

    public static bool? EvaluateCondition(
        HdlExpressionAstNode node,
        IReadOnlyDictionary<string, long?> paramValues,
        IReadOnlyDictionary<string, HdlFunctionNode> functions = null)
    {
        return HdlConstEvaluationEngine.EvaluateAst(node, paramValues, NewContext(functions))
            .ToCondition();
    }

    public static bool? CompareLong(string op, long left, long right)
    {
        // Only the six relational operator texts are accepted. Any other text, arithmetic
        // included, returns null without evaluating anything.
        var binary = HdlConstOperatorMap.BinaryFromText(op);
        if (binary is not (HdlConstBinaryOp.Equal or HdlConstBinaryOp.NotEqual
            or HdlConstBinaryOp.Less or HdlConstBinaryOp.Greater
            or HdlConstBinaryOp.LessEqual or HdlConstBinaryOp.GreaterEqual))
        {
            return null;
        }

        // Both operands are wrapped as 64-bit engine values and compared under the default limits,
        // so the result follows the engine's relational semantics rather than C#'s.
        return HdlConstOperatorSemantics.Binary(
                binary.Value,
                HdlConstValue.FromInt64(left),
                HdlConstValue.FromInt64(right),
                HdlConstEvalLimits.Default)
            .ToCondition();
    }

    /// <summary>Matches a selector against a label using wildcard equality
    /// rather than plain equality.</summary>
    public static bool? WildcardMatches(
        HdlExpressionAstNode selector,
        HdlExpressionAstNode label,
        IReadOnlyDictionary<string, long?> paramValues,
        IReadOnlyDictionary<string, HdlFunctionNode> functions = null)
    {
        // The selector is evaluated first. If it fails, null is returned and the label is never
        // evaluated.
        var left = HdlConstEvaluationEngine.EvaluateAst(
            selector,
            paramValues,
            NewContext(functions));
        if (!left.Success) return null;
        var right = HdlConstEvaluationEngine.EvaluateAst(
            label,
            paramValues,
            NewContext(functions));
        if (!right.Success) return null;
        // Both sides must succeed before the engine's WildcardEqual is applied, and its result is
        // converted to a nullable condition.
        return HdlConstOperatorSemantics.Binary(
                HdlConstBinaryOp.WildcardEqual,
                left.Value,
                right.Value,
                HdlConstEvalLimits.Default)
            .ToCondition();
    }

    private static HdlConstEvalContext NewContext(
        IReadOnlyDictionary<string, HdlFunctionNode> functions = null)
    {
        // CancellationToken.None means an evaluation cannot be cancelled from here. The second
        // argument is passed as null.
        return new HdlConstEvalContext(CancellationToken.None, null, functions);
    }
}
