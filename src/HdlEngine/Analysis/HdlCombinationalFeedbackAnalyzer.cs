using TalnoLor.HdlEngine.Parser;

namespace TalnoLor.HdlEngine.Analysis;

// Detects "combinational feedback": a signal that is read while its own value is being computed, with no register in
// between.
//
// This is a plain read-depends-on-driven dependency graph. It is built from continuous `assign` statements and from
// the procedural blocks that HdlRtlAnalyzer classifies as combinational. Inside those blocks it follows the recognized
// constructs: if/else, case, for/foreach/while/repeat/forever/do-while, and block nesting.
// Any cycle in the graph is reported as HDLR0011.
internal static class HdlCombinationalFeedbackAnalyzer
{
    public static void Analyze(ModuleDeclarationSyntax module, List<HdlRtlDiagnostic> diags)
    {
        // The key is the driven signal, and each edge names a signal that its value reads.
        var deps = new Dictionary<string, List<FeedbackEdge>>(StringComparer.Ordinal);
        void Record(string driven, string readName, ExpressionSyntax at)
        {
            if (!deps.TryGetValue(driven, out var list))
                deps[driven] = list = new List<FeedbackEdge>();
            // Duplicate edges are kept. Each one is positioned at the whole right-hand expression,
            // not at the identifier that is read.
            list.Add(new FeedbackEdge(readName, at.Line, at.Column));
        }

        foreach (var assignment in module.Assignments)
        {
            if (assignment.RhsExpression is null)
                continue;
            var driven = HdlRtlAnalyzer.ExtractBaseName(assignment.LhsText);
            // An assignment whose left side yields no base name gives no graph node.
            if (string.IsNullOrEmpty(driven))
                continue;
            foreach (var readName in HdlRtlAnalyzer.CollectReadIdentifiers(assignment.RhsExpression))
                Record(driven, readName, assignment.RhsExpression);
        }

        foreach (var block in module.ProceduralBlocks)
        {
            if (block.Body is null || HdlRtlAnalyzer.ClassifyBlock(block) != RtlBlockKind.Combinational)
                continue;

            // Only combinational blocks are walked; a sequential block's reads see the previous cycle's
            // registered value and therefore cannot form a combinational loop.
            Walk(HdlRtlAnalyzer.GetDirectStatements(block.Body), new HashSet<string>(StringComparer.Ordinal), Record);
        }

        Report(module, deps, diags);
    }

    private static void Walk(
        IReadOnlyList<StatementSyntax> statements,
        HashSet<string> definite,
        Action<string, string, ExpressionSyntax> addEdge)
    {
        foreach (var statement in statements)
        {
            switch (statement)
            {
                case ProceduralAssignmentSyntax pa:
                    if (pa.RightExpression is { } right)
                    {
                        // Edges are recorded before the target is marked definite, so "x = x + 1"
                        // with no earlier assignment to x still gives the self-edge x -> x.
                        foreach (var driven in HdlRtlAnalyzer.AssignedBaseNames(pa))
                        {
                            foreach (var readName in HdlRtlAnalyzer.CollectReadIdentifiers(right))
                            {
                                // A name assigned earlier on this path takes that earlier value,
                                // so reading it adds no edge; only reads of values that are not
                                // yet assigned can close a loop.
                                if (!definite.Contains(readName))
                                    addEdge(driven, readName, right);
                            }
                        }
                    }
                    // A blocking assignment ("x = expression") makes its target definitely assigned for every statement
                    // that follows, so a later read of that target no longer closes a loop.
                    if (pa.OperatorText == "=")
                    {
                        foreach (var driven in HdlRtlAnalyzer.AssignedBaseNames(pa))
                            definite.Add(driven);
                    }
                    break;
                case IfStatementSyntax ifStmt:
                    // Only a target assigned on both sides of an if/else is definitely assigned afterwards.
                    var thenDefinite = WalkBranch(ifStmt.ThenStatement, definite, addEdge);
                    // An if without an else may skip the assignment entirely, so it adds nothing
                    // to the definite set.
                    if (ifStmt.ElseStatement is not null)
                    {
                        var elseDefinite = WalkBranch(ifStmt.ElseStatement, definite, addEdge);
                        thenDefinite.IntersectWith(elseDefinite);
                        definite.UnionWith(thenDefinite);
                    }
                    break;
                case CaseStatementSyntax caseStmt:
                    HashSet<string>? caseBranchDefinite = null;
                    foreach (var item in caseStmt.CaseItems)
                    {
                        var itemDefinite = WalkBranch(item.Statement, definite, addEdge);
                        if (caseBranchDefinite is null)
                            caseBranchDefinite = itemDefinite;
                        else
                            caseBranchDefinite.IntersectWith(itemDefinite);
                    }
                    // Without a default item no branch may match, so nothing becomes definite;
                    // with no case items the set stays null and nothing is added either.
                    if (caseBranchDefinite is not null && caseStmt.CaseItems.Any(i => i.IsDefault))
                        definite.UnionWith(caseBranchDefinite);
                    break;
                case BlockStatementSyntax block:
                    // A plain begin/end block is straight-line code of the enclosing body and shares its definite set.
                    Walk(block.Statements, definite, addEdge);
                    break;
                // Loop bodies may run zero times, so their assignments never become definite for the code after them.
                case ForStatementSyntax forStmt:
                    WalkBranch(forStmt.Body, definite, addEdge);
                    break;
                case ForeachStatementSyntax foreachStmt:
                    WalkBranch(foreachStmt.Body, definite, addEdge);
                    break;
                case WhileStatementSyntax whileStmt:
                    WalkBranch(whileStmt.Body, definite, addEdge);
                    break;
                case RepeatStatementSyntax repeatStmt:
                    WalkBranch(repeatStmt.Body, definite, addEdge);
                    break;
                case ForeverStatementSyntax foreverStmt:
                    WalkBranch(foreverStmt.Body, definite, addEdge);
                    break;
                case DoWhileStatementSyntax doWhileStmt:
                    WalkBranch(doWhileStmt.Body, definite, addEdge);
                    break;
            }
        }
    }

    // Walks a branch or loop body on a copy of the enclosing definite set, so the enclosing code's earlier
    // assignments still count, and returns what is definitely assigned at the end of that body.
    private static HashSet<string> WalkBranch(
        StatementSyntax? branch,
        HashSet<string> definite,
        Action<string, string, ExpressionSyntax> addEdge)
    {
        var copy = new HashSet<string>(definite, StringComparer.Ordinal);
        if (branch is not null)
            Walk(HdlRtlAnalyzer.GetDirectStatements(branch), copy, addEdge);
        return copy;
    }

    private static void Report(
        ModuleDeclarationSyntax module,
        Dictionary<string, List<FeedbackEdge>> deps,
        List<HdlRtlDiagnostic> diags)
    {
        // Signals are taken in ordinal order so the diagnostics come out in the same order on
        // every run.
        foreach (var signal in deps.Keys.OrderBy(n => n, StringComparer.Ordinal))
        {
            var cycle = FindCycle(signal, deps);
            if (cycle is null)
                continue;

            // The first edge leaves the reported signal, so the warning points at the expression
            // that computes that signal.
            var loopClose = cycle[0];
            // For start a with edges to b and then back to a, the text is "a -> b -> a".
            var path = string.Join(" -> ", new[] { signal }.Concat(cycle.Select(e => e.ReadName)));
            diags.Add(new HdlRtlDiagnostic(
                "HDLR0011",
                SemanticSeverity.Warning,
                $"Signal '{signal}' is read while computing its own value in module '{module.Name}', and no " +
                $"earlier assignment provides a value on this control-flow path, so the logic feeds back into " +
                $"itself with no register to break the loop. Dependency: {path}.",
                module.Name,
                loopClose.Line,
                loopClose.Column));
        }
    }

    // One recorded read-depends-on-driven edge, with the source position of the expression that reads it.
    private readonly record struct FeedbackEdge(string ReadName, int Line, int Column);

    // Depth-first search for a path from `start` that comes back to `start`. A node already explored from this start
    // is not searched again.
    private static List<FeedbackEdge>? FindCycle(string start, Dictionary<string, List<FeedbackEdge>> deps)
    {
        var visited = new HashSet<string>(StringComparer.Ordinal);
        var path = new List<FeedbackEdge>();

        bool Search(string from)
        {
            if (!deps.TryGetValue(from, out var edges))
                return false;
            foreach (var edge in edges)
            {
                path.Add(edge);
                // The return to start is checked before the visited set, so a self-edge or a
                // revisit of start always ends the search as a cycle.
                if (edge.ReadName == start)
                    return true;
                // The visited set is created for each start, so the search from every start runs
                // on its own, and each signal on a loop gets its own diagnostic. For a -> b -> a,
                // both a and b are reported.
                if (visited.Add(edge.ReadName) && Search(edge.ReadName))
                    return true;
                // Backtrack so that path holds only the edges of the current route from start.
                path.RemoveAt(path.Count - 1);
            }
            return false;
        }

        return Search(start) ? path : null;
    }
}
