/*
 * Finds sensitivity-list problems in always blocks with an explicit list and returns them as
 * diagnostics. Analyze goes through every module that has a module scope and every procedural
 * block in it that has a body. AnalyzeBlock reports a mixed edge/level list at once, and for a
 * purely level-sensitive list it hands over to ComputeDependencies. ComputeDependencies walks the
 * reachable references and adds what called tasks and functions read outside themselves. It
 * removes signals the block covers locally, then compares the reads with the resolved list
 * entries. A per-module cache of callee summaries is shared by all blocks of that module, and the
 * results become a Warning for missing entries and an Info for unnecessary ones, with the rule ID
 * picked by language.
 */
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.RuleEngine;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.HdlEngine.Analysis;

/// <summary>
/// Flags sensitivity-list problems on explicit always blocks, staying silent on <c>always @*</c>/<c>always_comb</c>:
/// <list type="bullet">
///   <item><description><b>Missing entry</b> — a runtime signal read by the block (directly, or transitively through
///   function and task calls) that is not in the explicit sensitivity list and is not locally written by the block
///   before being read.</description></item>
///   <item><description><b>Unnecessary entry</b> — a signal listed explicitly that is not among the block's runtime
///   reads.</description></item>
///   <item><description><b>Mixed list</b> — a list that combines edge-sensitive and level-sensitive entries.</description></item>
/// </list>
/// </summary>
internal static class HdlSensitivityListAnalyzer
{
    /// <summary>
    /// True for wires, regs, internal nets and integers: values whose changes matter at simulation time.
    /// </summary>
    private static bool IsRuntimeKind(HdlSymbolKind kind) =>
        kind is HdlSymbolKind.Net or HdlSymbolKind.Variable or HdlSymbolKind.Integer;

    /// <summary>
    /// Returns one flat list for all modules; cancellation is checked once per module, not per
    /// block.
    /// </summary>
    public static List<HdlSyntaxError> Analyze(
        ParseResult parse,
        SymbolTableResult symbols,
        string filePath,
        RtlLanguage language,
        CancellationToken cancellationToken = default)
    {
        List<HdlSyntaxError> diagnostics = [];

        foreach (ModuleDeclarationSyntax module in parse.Modules)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A module with no entry in ModuleScopes, or a null one, is skipped without any
            // diagnostic.
            if (!symbols.ModuleScopes.TryGetValue(module.Name, out HdlScope? moduleScope) || moduleScope is null)
                continue;

            // Callee summaries are keyed by syntax node and live for one module, so every block of
            // that module reuses them.
            Dictionary<TaskOrFunctionSyntax, HashSet<HdlSymbol>> functionSummaryCache = [];

            foreach (ProceduralBlockSyntax block in module.ProceduralBlocks)
            {
                // The dependency walk later dereferences Body with the null-forgiving operator, so
                // blocks without a body must stop here.
                if (block.Body is null)
                    continue;

                AnalyzeBlock(block, module, moduleScope, symbols, functionSummaryCache, filePath, language, diagnostics);
            }
        }

        return diagnostics;
    }

    /// <summary>
    /// Applies the filters in order: not always, star list, empty list, mixed list, purely edge
    /// list; only a purely level-sensitive list reaches the dependency check.
    /// </summary>
    private static void AnalyzeBlock(
        ProceduralBlockSyntax block,
        ModuleDeclarationSyntax module,
        HdlScope moduleScope,
        SymbolTableResult symbols,
        Dictionary<TaskOrFunctionSyntax, HashSet<HdlSymbol>> functionSummaryCache,
        string filePath,
        RtlLanguage language,
        List<HdlSyntaxError> diagnostics)
    {
        if (block.Kind != ProceduralBlockKind.Always)
            return; // sensitivity-list analysis only applies to always blocks

        if (block.IsStarSensitivity)
            return; // always @*/always_comb: every dependency is implied

        if (block.SensitivityEntries.Count == 0)
            return; // no explicit list to check

        // For @(posedge clk or rst), hasEdge is true from clk and hasLevel is true from rst, so
        // the block is reported as mixed and its dependencies are never computed.
        bool hasEdge = block.SensitivityEntries.Any(e => e.EdgeKind != HdlSensitivityEdgeKind.None);
        bool hasLevel = block.SensitivityEntries.Any(e => e.EdgeKind == HdlSensitivityEdgeKind.None);

        if (hasEdge && hasLevel)
        {
            EmitMixed(block, module, filePath, language, diagnostics);
            return;
        }

        if (hasEdge)
            return; // purely edge-sensitive: not a combinational dependency analysis target

        AnalyzeCombinationalBlock(block, module, moduleScope, symbols, functionSummaryCache, filePath, language, diagnostics);
    }

    /// <summary>
    /// True for an always block with a non-empty explicit sensitivity list made only of level-sensitive entries.
    /// </summary>
    internal static bool IsExplicitLevelSensitiveAlways(ProceduralBlockSyntax block)
    {
        // Uses the same conditions as AnalyzeBlock, so it holds for exactly the blocks that reach
        // AnalyzeCombinationalBlock.
        if (block.Kind == ProceduralBlockKind.Always && !block.IsStarSensitivity && block.SensitivityEntries.Count > 0)
            return block.SensitivityEntries.All(e => e.EdgeKind == HdlSensitivityEdgeKind.None);

        return false;
    }

    /// <summary>
    /// Computes the block's dependency sets without emitting any diagnostic. Missing = runtime signals the block
    /// (or functions it calls, transitively) reads, minus signals the block locally declares or writes before reading,
    /// minus signals already listed. Unnecessary = resolved sensitivity entries that are not among those runtime reads.
    /// </summary>
    internal static SensitivityDependencies ComputeDependencies(
        ProceduralBlockSyntax block,
        ModuleDeclarationSyntax module,
        HdlScope moduleScope,
        SymbolTableResult symbols,
        Dictionary<TaskOrFunctionSyntax, HashSet<HdlSymbol>>? functionSummaryCache = null)
    {
        // Walk only the reachable refs: a signal read only under a branch that can never run is not a dependency.
        List<HdlReference> refs = [];
        // Precondition: block.Body must be non-null.
        WalkReachable(block.Body!, moduleScope, symbols, refs);

        // Symbols declared inside the block, plus signals it directly assigns without reading them on the right-hand side.
        HashSet<HdlSymbol> locallyCovered = ComputeLocallyExcludedSymbols(block, moduleScope, symbols);

        // The list keeps first-seen order for the message text; the set drops duplicates, so a
        // signal read five times is reported once.
        List<HdlSymbol> reads = [];
        HashSet<HdlSymbol> readsSeen = new();
        foreach (HdlReference r in refs)
        {
            // Writes, calls and references that resolve to no symbol do not count as reads.
            if (r.Kind != HdlReferenceKind.Read || r.ResolvedSymbol is null)
                continue;

            if (!IsRuntimeKind(r.ResolvedSymbol.Kind))
                continue;

            if (locallyCovered.Contains(r.ResolvedSymbol))
                continue;

            if (readsSeen.Add(r.ResolvedSymbol))
                reads.Add(r.ResolvedSymbol);
        }

        // A second pass over the same references adds what called tasks and functions read, after
        // all direct reads, so direct reads come first in the message.
        foreach (HdlReference r in refs)
        {
            if (r.Kind is not (HdlReferenceKind.FunctionCall or HdlReferenceKind.TaskCall))
                continue;

            // Callees are matched by name within this module only, and the first match wins; a
            // call to a name not found here adds nothing.
            TaskOrFunctionSyntax? callee = module.TasksAndFunctions.FirstOrDefault(tf => tf.Name == r.Name);
            if (callee is null)
                continue;

            // Each call gets a fresh visiting set. With no cache passed, a throwaway dictionary is
            // made for each call, so memoization lasts only for that callee's expansion.
            foreach (HdlSymbol sym in ComputeFunctionExternalReads(callee, symbols, module, functionSummaryCache ?? [], []))
            {
                // The local-coverage exclusion also applies to callee reads; the runtime-kind
                // filter has already been applied inside the summary.
                if (locallyCovered.Contains(sym))
                    continue;

                if (readsSeen.Add(sym))
                    reads.Add(sym);
            }
        }

        List<HdlSymbol> listed = [];
        HashSet<HdlSymbol> listedSeen = new();
        foreach (SensitivityEntrySyntax entry in block.SensitivityEntries)
        {
            // Entries that do not resolve in the module scope are dropped, so they are neither
            // counted as listed nor reported as unnecessary; repeated entries collapse to one.
            HdlSymbol? entrySym = HdlTypeResolver.ResolveTypeName(entry.SignalName, moduleScope);
            if (entrySym is not null && listedSeen.Add(entrySym))
                listed.Add(entrySym);
        }

        HashSet<HdlSymbol> sensitivitySet = new(listed);
        HashSet<HdlSymbol> runtimeReadSet = new(reads);

        // Example: reads [a, b, c] and listed [a, d] give missing [b, c] and unnecessary [d].
        // Because reads has already had locally covered symbols removed, a listed signal that is
        // only written before being read is reported as unnecessary.
        List<HdlSymbol> missing = reads.Where(s => !sensitivitySet.Contains(s)).ToList();
        List<HdlSymbol> unused = listed.Where(s => !runtimeReadSet.Contains(s)).ToList();

        return new SensitivityDependencies(missing, unused);
    }

    private static void AnalyzeCombinationalBlock(
        ProceduralBlockSyntax block,
        ModuleDeclarationSyntax module,
        HdlScope moduleScope,
        SymbolTableResult symbols,
        Dictionary<TaskOrFunctionSyntax, HashSet<HdlSymbol>> functionSummaryCache,
        string filePath,
        RtlLanguage language,
        List<HdlSyntaxError> diagnostics)
    {
        SensitivityDependencies deps = ComputeDependencies(block, module, moduleScope, symbols, functionSummaryCache);

        // Each category produces at most one diagnostic per block, naming every affected signal.
        if (deps.Missing.Count > 0)
            diagnostics.Add(BuildMissingDiagnostic(block, deps.Missing.ToList(), filePath, language));

        if (deps.Unnecessary.Count > 0)
            diagnostics.Add(BuildUnnecessaryDiagnostic(block, deps.Unnecessary.ToList(), filePath, language));
    }

    /// <summary>
    /// Walks reachable statement content with constant-gated <see cref="IfStatementSyntax"/>/<see cref="CaseStatementSyntax"/>
    /// branch elision: a branch that can never run contributes no references. Conditions, selectors and case labels are
    /// always walked; anything else falls through to <see cref="HdlReferenceGraphBuilder.WalkStatement"/>.
    /// </summary>
    private static void WalkReachable(StatementSyntax? stmt, HdlScope scope, SymbolTableResult symbols, List<HdlReference> refs)
    {
        switch (stmt)
        {
            case null:
                return;

            case IfStatementSyntax ifStmt:
                // The condition is always recorded as a read, even when it folds to a constant;
                // its non-runtime symbols are filtered out later.
                HdlReferenceGraphBuilder.WalkExpr(ifStmt.ConditionExpression, scope, HdlReferenceKind.Read, refs);

                // Example: if (WIDTH > 8) with WIDTH at 4 evaluates to 0, so only the else branch
                // is walked; any nonzero value takes the then branch. A missing else reaches the
                // null case and adds nothing.
                HdlResolvedValue condValue = HdlConstantEvaluator.Evaluate(ifStmt.ConditionExpression, scope);
                if (condValue.IsKnown)
                {
                    WalkReachable(condValue.Value != 0 ? ifStmt.ThenStatement : ifStmt.ElseStatement, scope, symbols, refs);
                }
                else
                {
                    WalkReachable(ifStmt.ThenStatement, scope, symbols, refs);
                    WalkReachable(ifStmt.ElseStatement, scope, symbols, refs);
                }
                break;

            case CaseStatementSyntax caseStmt:
                HdlReferenceGraphBuilder.WalkExpr(caseStmt.SelectorExpression, scope, HdlReferenceKind.Read, refs);

                // A selector that cannot be evaluated leaves every item reachable.
                HdlResolvedValue selectorValue = HdlConstantEvaluator.Evaluate(caseStmt.SelectorExpression, scope);

                foreach (CaseItemSyntax item in caseStmt.CaseItems)
                {
                    // Labels are walked even for items that are skipped below, so signals used as
                    // labels are still reads.
                    foreach (ExpressionSyntax labelExpr in item.LabelExpressions)
                        HdlReferenceGraphBuilder.WalkExpr(labelExpr, scope, HdlReferenceKind.Read, refs);

                    // An item is skipped when it is not default, the selector is known, it has
                    // labels, and every label evaluates to a known value different from the
                    // selector. Example: selector 2 with labels 1 and 3 is skipped, while labels 1
                    // and an unknown expression keep the item.
                    bool neverMatches = !item.IsDefault
                        && selectorValue.IsKnown
                        && item.LabelExpressions.Count > 0
                        && item.LabelExpressions.All(label =>
                        {
                            HdlResolvedValue labelValue = HdlConstantEvaluator.Evaluate(label, scope);
                            return labelValue.IsKnown && labelValue.Value != selectorValue.Value;
                        });

                    if (!neverMatches)
                        WalkReachable(item.Statement, scope, symbols, refs);
                }
                break;

            // A block statement may open its own inner scope.
            case BlockStatementSyntax block:
                // Statements inside the block resolve in the block's own scope when one was
                // recorded; otherwise they use the enclosing scope.
                HdlScope innerScope = symbols.BlockScopes.TryGetValue(block, out HdlScope? blockScope)
                    ? blockScope
                    : scope;

                foreach (StatementSyntax s in block.Statements)
                {
                    WalkReachable(s, innerScope, symbols, refs);
                }
                break;

            default:
                // Other statement kinds go to the general walker, so constant-gated branches
                // nested under those statements are left to it.
                HdlReferenceGraphBuilder.WalkStatement(stmt, scope, symbols, refs);
                break;
        }
    }

    /// <summary>
    /// Returns the identifier at the start of the text after leading whitespace, for example
    /// "data_q" from "  data_q[3]". Text that does not start with a letter or underscore gives an
    /// empty string.
    /// </summary>
    private static string ExtractLeadingIdentifier(string lhsText)
    {
        string trimmed = lhsText.TrimStart();
        if (trimmed.Length == 0 || (!char.IsLetter(trimmed[0]) && trimmed[0] != '_'))
            return "";

        int i = 1;
        while (i < trimmed.Length && (char.IsLetterOrDigit(trimmed[i]) || trimmed[i] == '_'))
            i++;

        return trimmed[..i];
    }

    /// <summary>
    /// Symbols excluded from the missing-entry computation: every symbol declared anywhere inside the body's own scope
    /// tree, plus targets of direct non-compound procedural assignments whose right-hand side does not read the target.
    /// </summary>
    private static HashSet<HdlSymbol> ComputeLocallyExcludedSymbols(ProceduralBlockSyntax block, HdlScope moduleScope, SymbolTableResult symbols)
    {
        HashSet<HdlSymbol> set = new();

        // Declarations are collected only when the body is a block statement with a recorded
        // scope; a single-statement body adds none.
        if (block.Body is BlockStatementSyntax innerBlock && symbols.BlockScopes.TryGetValue(innerBlock, out HdlScope? bodyScope))
            CollectDeclaredSymbols(bodyScope, set);

        // Reads build up across statements in order and include the current statement's own reads,
        // before its assignment target is checked.
        HashSet<HdlSymbol> readSoFar = new();
        // Each statement is walked in the module scope, not in the body's inner scope, so names
        // resolve as they would at module level.
        foreach (StatementSyntax s in HdlRtlAnalyzer.GetDirectStatements(block.Body))
        {
            List<HdlReference> stmtRefs = [];
            HdlReferenceGraphBuilder.WalkStatement(s, moduleScope, symbols, stmtRefs);
            foreach (HdlReference sr in stmtRefs)
            {
                if (sr.Kind == HdlReferenceKind.Read && sr.ResolvedSymbol is not null)
                    readSoFar.Add(sr.ResolvedSymbol);
            }

            // Compound assignments such as += read their target, so they never make the target
            // locally covered.
            if (s is not ProceduralAssignmentSyntax { IsCompoundAssignment: false } pa)
                continue;

            List<HdlReference> rhsRefs = [];
            HdlReferenceGraphBuilder.WalkExpr(pa.RightExpression, moduleScope, HdlReferenceKind.Read, rhsRefs);

            // Example: t = a; y = t; covers t, so the later read of t is not reported missing. y =
            // y | a; does not cover y, because its own right-hand side reads it.
            foreach (string targetName in HdlRtlAnalyzer.AssignedBaseNames(pa))
            {
                HdlSymbol? sym = HdlTypeResolver.ResolveTypeName(targetName, moduleScope);
                if (sym is null)
                    continue;

                // A target that was already read earlier is not covered: that earlier read sees
                // the value from outside the block.
                if (rhsRefs.Any(rr => ReferenceEquals(rr.ResolvedSymbol, sym)) || readSoFar.Contains(sym))
                    continue;

                set.Add(sym);
            }
        }

        return set;
    }

    /// <summary>
    /// Recurses through child scopes, so declarations in nested begin/end blocks are excluded too.
    /// </summary>
    private static void CollectDeclaredSymbols(HdlScope scope, HashSet<HdlSymbol> into)
    {
        foreach (HdlSymbol sym in scope.Symbols)
            into.Add(sym);

        foreach (HdlScope child in scope.Children)
            CollectDeclaredSymbols(child, into);
    }

    /// <summary>
    /// Runtime reads inside the callee body whose <see cref="HdlSymbol.DeclaringScope"/> lies outside the callee's own
    /// scope tree (parameters and internals are discarded). Recursive for nested calls, guarded by a "currently expanding"
    /// visited set plus a memoization dictionary.
    /// </summary>
    private static HashSet<HdlSymbol> ComputeFunctionExternalReads(
        TaskOrFunctionSyntax callee,
        SymbolTableResult symbols,
        ModuleDeclarationSyntax module,
        Dictionary<TaskOrFunctionSyntax, HashSet<HdlSymbol>> cache,
        HashSet<TaskOrFunctionSyntax> visiting)
    {
        // Each top-level expansion starts with its own cut flag, so a cycle found while expanding
        // one call does not stop caching for other calls.
        bool cycleCut = false;
        return ComputeFunctionExternalReads(callee, symbols, module, cache, visiting, ref cycleCut);
    }

    /// <summary>
    /// Cycle-safe variant: sets <paramref name="cycleCut"/> when a recursive or mutually recursive call chain was cut.
    /// A result computed after any cycle cut is not cached, since it may be incomplete.
    /// </summary>
    private static HashSet<HdlSymbol> ComputeFunctionExternalReads(
        TaskOrFunctionSyntax callee,
        SymbolTableResult symbols,
        ModuleDeclarationSyntax module,
        Dictionary<TaskOrFunctionSyntax, HashSet<HdlSymbol>> cache,
        HashSet<TaskOrFunctionSyntax> visiting,
        ref bool cycleCut)
    {
        // The cache is checked before the cycle guard, so a finished summary is returned at once.
        // Callers only read or copy the returned set.
        if (cache.TryGetValue(callee, out HashSet<HdlSymbol>? cached))
            return cached;

        HashSet<HdlSymbol> result = new();

        // Example: A calls B and B calls A. The inner A returns empty and sets the flag, so
        // neither B nor A is cached. The flag is shared by ref and never cleared, so any callee
        // that finishes later in the same expansion is not cached either.
        if (!visiting.Add(callee))
        {
            // Recursion between function definitions: cut the chain and tell the caller not to memoize.
            cycleCut = true;
            return result;
        }

        // A callee with no recorded scope returns an empty, uncached result and is removed from
        // visiting, so it is looked up again on every call.
        if (!symbols.TaskFunctionScopes.TryGetValue(callee, out HdlScope? calleeScope))
        {
            visiting.Remove(callee);
            return result;
        }

        List<HdlReference> bodyRefs = [];
        foreach (StatementSyntax st in callee.Body)
            HdlReferenceGraphBuilder.WalkStatement(st, calleeScope, symbols, bodyRefs);

        foreach (HdlReference r in bodyRefs)
        {
            // Example: a module-level reg read inside a function has a declaring scope whose
            // parent chain never reaches the callee scope, so it is kept; a parameter or local
            // declared in the callee scope is dropped.
            if (r.Kind == HdlReferenceKind.Read && r.ResolvedSymbol is not null
                && IsRuntimeKind(r.ResolvedSymbol.Kind)
                && !IsDeclaredWithin(r.ResolvedSymbol.DeclaringScope, calleeScope))
            {
                result.Add(r.ResolvedSymbol);
            }
            else if (r.Kind is HdlReferenceKind.FunctionCall or HdlReferenceKind.TaskCall)
            {
                // Nested calls are resolved by name in the same module, like top-level calls.
                TaskOrFunctionSyntax? nested = module.TasksAndFunctions.FirstOrDefault(tf => tf.Name == r.Name);
                if (nested is not null)
                {
                    foreach (HdlSymbol nestedSym in ComputeFunctionExternalReads(nested, symbols, module, cache, visiting, ref cycleCut))
                    {
                        result.Add(nestedSym);
                    }
                }
            }
        }

        // Removing the callee lets a later sibling call to the same function, for example from
        // another branch, be expanded again instead of being taken for recursion.
        visiting.Remove(callee);

        if (!cycleCut)
            cache[callee] = result;

        return result;
    }

    /// <summary>Walks <paramref name="declaringScope"/>'s own parent-scope chain and reports whether it lands in (or equal to) <paramref name="boundaryScope"/>.</summary>
    private static bool IsDeclaredWithin(HdlScope declaringScope, HdlScope boundaryScope)
    {
        // The walk starts at the declaring scope itself, so a symbol declared directly in the
        // boundary scope counts as within; it stops when Parent is null.
        for (HdlScope? current = declaringScope; current is not null; current = current.Parent)
        {
            if (ReferenceEquals(current, boundaryScope))
                return true;
        }

        return false;
    }

    private static void EmitMixed(
        ProceduralBlockSyntax block,
        ModuleDeclarationSyntax module,
        string filePath,
        RtlLanguage language,
        List<HdlSyntaxError> diagnostics)
    {
        // Only the level-sensitive entries are named in the message, using their names as written
        // in the source.
        List<string> levelNames = block.SensitivityEntries
            .Where(e => e.EdgeKind == HdlSensitivityEdgeKind.None)
            .Select(e => e.SignalName)
            .ToList();

        if (levelNames.Count == 0)
            return;

        // Each name is quoted and then joined by the shared formatter into one phrase.
        string joined = HdlCaseCoverageFormatter.JoinWithAnd(levelNames.Select(n => $"'{n}'").ToList());

        string details = $"Sensitivity list mixes level-sensitive entry {joined} with edge-sensitive "
                       + "entries in what otherwise looks like a sequential always block in module "
                       + $"'{module.Name}'.";

        const string suggestion = "Split into a purely edge-sensitive block (sequential logic) and a purely "
                                + "level-sensitive block (combinational logic) - mixing the two in one always "
                                + "block is rarely intentional.";

        // Mixed lists are reported as a Warning under their own rule ID pair, separate from the
        // missing and unnecessary rules.
        diagnostics.Add(BuildDiagnostic(
            block, filePath, language,
            internalId: "HDLR0010",
            verilogRuleId: "V1364_0114",
            systemVerilogRuleId: "SV1800_0127",
            severity: HdlDiagnosticSeverity.Warning,
            details, suggestion));
    }

    /// <summary>
    /// Writes the message for either category from one symbol list, which keeps the order of the
    /// reads or listed entries.
    /// </summary>
    private static void BuildDetailAndSuggestion(
        List<HdlSymbol> symbolList,
        RtlLanguage language,
        bool isMissing,
        out string details,
        out string suggestion)
    {
        List<string> names = symbolList.Select(s => s.Name).ToList();
        string joinedNames = HdlCaseCoverageFormatter.JoinWithAnd(names.Select(n => $"'{n}'").ToList());

        // The fallback suggestion depends on language: always_comb for SystemVerilog, always @(*)
        // otherwise.
        string alwaysAt = language == RtlLanguage.SystemVerilog
            ? "use always_comb for combinational logic"
            : "use always @(*) so the simulator infers the required dependencies";

        if (isMissing)
        {
            // One name gives "this signal", two give "these signals", and three or more switch to
            // the counted form, for example "missing 3 runtime signals".
            details = names.Count <= 2
                ? $"Sensitivity list is missing {joinedNames}. Changes to " +
                  $"{(names.Count == 1 ? "this signal" : "these signals")} may not cause this " +
                  $"combinational block to execute during simulation."
                : $"Sensitivity list is missing {names.Count} runtime signals: {joinedNames}. Changes to " +
                  "these signals may not cause this combinational block to execute during simulation.";

            // The suggestion names the signal only when there is exactly one.
            suggestion = names.Count == 1
                ? $"Add {joinedNames} to the sensitivity list, or {alwaysAt}."
                : $"Add the missing signals to the sensitivity list, or {alwaysAt}.";
        }
        else
        {
            // Noun and verb agree with the count: one entry "is", several entries "are".
            string entryWord = names.Count == 1 ? "entry" : "entries";
            string verb = names.Count == 1 ? "is" : "are";

            details = $"Sensitivity-list {entryWord} {joinedNames} {verb} not read by this block.";

            suggestion = names.Count == 1
                ? $"Remove {joinedNames} from the sensitivity list if it is not intentionally used, or {alwaysAt}."
                : $"Remove the unnecessary entries from the sensitivity list if they are not intentionally used, " +
                  $"or {alwaysAt}.";
        }
    }

    private static HdlSyntaxError BuildMissingDiagnostic(
        ProceduralBlockSyntax block,
        List<HdlSymbol> missing,
        string filePath,
        RtlLanguage language)
    {
        // Missing entries are reported as a Warning.
        BuildDetailAndSuggestion(missing, language, true, out string details, out string suggestion);

        return BuildDiagnostic(
            block, filePath, language,
            internalId: "HDLR0008",
            verilogRuleId: "V1364_0112",
            systemVerilogRuleId: "SV1800_0125",
            severity: HdlDiagnosticSeverity.Warning,
            details, suggestion);
    }

    private static HdlSyntaxError BuildUnnecessaryDiagnostic(
        ProceduralBlockSyntax block,
        List<HdlSymbol> unnecessary,
        string filePath,
        RtlLanguage language)
    {
        // Unnecessary entries are reported as an Info, a lower severity than missing ones.
        BuildDetailAndSuggestion(unnecessary, language, false, out string details, out string suggestion);

        return BuildDiagnostic(
            block, filePath, language,
            internalId: "HDLR0009",
            verilogRuleId: "V1364_0113",
            systemVerilogRuleId: "SV1800_0126",
            severity: HdlDiagnosticSeverity.Info,
            details, suggestion);
    }

    private static HdlSyntaxError BuildDiagnostic(
        ProceduralBlockSyntax block,
        string filePath,
        RtlLanguage language,
        string internalId,
        string verilogRuleId,
        string systemVerilogRuleId,
        HdlDiagnosticSeverity severity,
        string details,
        string suggestion)
    {
        // Any language other than SystemVerilog uses the Verilog rule ID and the "verilog"
        // registry key.
        string selectedRuleId = language == RtlLanguage.SystemVerilog ? systemVerilogRuleId : verilogRuleId;
        string ruleLang = language == RtlLanguage.SystemVerilog ? "systemverilog" : "verilog";

        // When the registry has no rule for the ID, the title, category and standard fields stay
        // null, but the diagnostic is still produced.
        var rule = HdlRuleRegistry.GetRuleById(selectedRuleId, ruleLang);

        // The diagnostic points at the block's start position, not at any single signal, and its
        // message is prefixed with "RTL: [" + internalId + "] ".
        return new HdlSyntaxError(filePath, language, block.Line, block.Column, "RTL: [" + internalId + "] " + details, severity)
        {
            InternalId = internalId,
            RuleId = selectedRuleId,
            RuleTitle = rule?.SafeTitle,
            RuleSuggestion = suggestion,
            RuleCategory = rule?.SafeCategory,
            RuleStandard = rule?.SafeStandard,
            SourceStage = HdlDiagnosticSourceStage.LintAnalyzer,
            Details = details
        };
    }

    /// <summary>
    /// Holds the two results in the same order as the reads and the sensitivity entries they came
    /// from.
    /// </summary>
    internal readonly record struct SensitivityDependencies(
        IReadOnlyList<HdlSymbol> Missing,
        IReadOnlyList<HdlSymbol> Unnecessary);
}
