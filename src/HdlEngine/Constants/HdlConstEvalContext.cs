using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TalnoLor.HdlEngine.Ast;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.HdlEngine.Constants;

/// <summary>
/// State of one constant evaluation: its limits, cancellation, the expression nesting depth,
/// the chain of constants being evaluated (for cycle detection) and the callable functions.
/// </summary>
internal sealed class HdlConstEvalContext
{
    private readonly List<HdlSymbol> _symbolChain = new();
    private int _nodeDepth;

    public HdlConstEvalContext(
        CancellationToken cancellationToken = default,
        HdlConstEvalLimits? limits = null,
        IReadOnlyDictionary<string, HdlFunctionNode>? functions = null)
    {
        CancellationToken = cancellationToken;
        Limits = limits ?? HdlConstEvalLimits.Default;
        Functions = functions;
    }

    public CancellationToken CancellationToken { get; }

    public HdlConstEvalLimits Limits { get; }

    /// <summary>Functions an AST-level call may execute, by name; null when none are known.</summary>
    public IReadOnlyDictionary<string, HdlFunctionNode>? Functions { get; }

    public bool TryEnterNode()
    {
        if (_nodeDepth >= Limits.MaxNodeDepth)
            return false;
        _nodeDepth++;
        return true;
    }

    public void ExitNode() => _nodeDepth--;

    /// <summary>
    /// Enters the evaluation of a constant's declaration. Fails with the cycle's names when the
    /// symbol is already being evaluated, or with a null path when the chain is too deep.
    /// </summary>
    public bool TryEnterSymbol(HdlSymbol symbol, out IReadOnlyList<string>? cyclePath)
    {
        int index = _symbolChain.FindIndex(s => ReferenceEquals(s, symbol));
        if (index >= 0)
        {
            cyclePath = _symbolChain.Skip(index).Select(s => s.Name).Append(symbol.Name).ToList();
            return false;
        }
        cyclePath = null;
        if (_symbolChain.Count >= Limits.MaxSymbolDepth)
            return false;
        _symbolChain.Add(symbol);
        return true;
    }

    public void ExitSymbol(HdlSymbol symbol)
    {
        int index = _symbolChain.FindLastIndex(s => ReferenceEquals(s, symbol));
        if (index >= 0)
            _symbolChain.RemoveAt(index);
    }
}
