/*
 * Produces one ordered list of HdlReference records by walking the parser's syntax tree module by
 * module. Each name is resolved against the scope the symbol table built for its position. Build
 * visits module items in a fixed order, and the Walk helpers recurse through generate bodies,
 * statements and expressions, all appending to one shared list. The reference kind comes from
 * context: WalkLhs marks assigned names as writes, while WalkExpr passes its kind down but forces
 * indices, counts and arguments to reads. Several callers note the list length before a walk, then
 * retag only the entries that walk added.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.HdlEngine.Analysis;

/// <summary>
/// Collects every name use of a parsed file (reads, writes, port connection actuals, calls and
/// instantiated module types) with the scope it is used in and the symbol it resolves to.
/// </summary>
internal static class HdlReferenceGraphBuilder
{
    /// <summary>
    /// Modules without a scope in the symbol table add nothing. The loop order below sets the order
    /// of the result: port ranges, declarations, continuous assignments, procedural blocks,
    /// instances, tasks and functions, then generate regions.
    /// </summary>
    public static ReferenceGraphResult Build(
        ParseResult parse,
        SymbolTableResult symbols,
        HdlModulePortIndex? modulePorts = null,
        CancellationToken cancellationToken = default)
    {
        var refs = new List<HdlReference>();
        foreach (var module in parse.Modules)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!symbols.ModuleScopes.TryGetValue(module.Name, out var scope))
                continue;

            foreach (var port in module.Ports)
                WalkRanges(port.RangeExpression, port.PackedDimensions, scope, refs);
            foreach (var decl in module.Declarations)
                WalkDeclaration(decl, scope, refs);
            foreach (var assign in module.Assignments)
                WalkContinuousAssignment(assign, scope, refs);
            foreach (var block in module.ProceduralBlocks)
                WalkProceduralBlock(block, scope, symbols, refs);
            foreach (var inst in module.Instantiations)
                WalkInstantiation(inst, scope, refs);
            foreach (var tf in module.TasksAndFunctions)
                WalkTaskOrFunction(tf, scope, symbols, refs);
            foreach (var region in module.GenerateRegions)
            {
                // A region with no scope of its own has its names resolved in the module scope.
                var regionScope = symbols.GenerateRegionScopes.TryGetValue(region, out var rs) ? rs : scope;
                WalkGenerateBody(region.Body, regionScope, symbols, refs);
            }
        }
        return new ReferenceGraphResult(refs);
    }

    // ── module items ──────────────────────────────────────────────────

    private static void WalkDeclaration(DeclarationSyntax decl, HdlScope scope, List<HdlReference> refs)
    {
        // Packed ranges, unpacked dimensions and the initial value are all reads. The declared
        // name itself is not recorded.
        WalkRanges(decl.RangeExpression, decl.PackedDimensions, scope, refs);
        foreach (var range in decl.AllUnpackedDimensions)
            WalkExpr(range, scope, HdlReferenceKind.Read, refs);
        WalkExpr(decl.ValueExpression, scope, HdlReferenceKind.Read, refs);
    }

    private static void WalkRanges(RangeExpressionSyntax? first, List<RangeExpressionSyntax>? more, HdlScope scope, List<HdlReference> refs)
    {
        WalkExpr(first, scope, HdlReferenceKind.Read, refs);
        if (more == null)
            return;
        foreach (var range in more)
        {
            // The first range may also sit in the extra list. Comparing by reference skips that
            // same object, so it is not walked twice. A distinct range object with equal text is
            // still walked.
            if (!ReferenceEquals(range, first))
                WalkExpr(range, scope, HdlReferenceKind.Read, refs);
        }
    }

    private static void WalkContinuousAssignment(AssignmentSyntax assign, HdlScope scope, List<HdlReference> refs)
    {
        // Noting the count lets the loop tag only what WalkLhs added, which includes index reads
        // inside the target. For assign y[i] = a, both y and i get ContinuousAssignment form, but
        // a does not.
        int start = refs.Count;
        WalkLhs(assign.LhsExpression, scope, refs);
        for (int i = start; i < refs.Count; i++)
            refs[i] = WithForm(refs[i], HdlReferenceForm.ContinuousAssignment);
        WalkExpr(assign.RhsExpression, scope, HdlReferenceKind.Read, refs);
    }

    private static void WalkProceduralBlock(ProceduralBlockSyntax block, HdlScope scope, SymbolTableResult symbols, List<HdlReference> refs)
    {
        foreach (var entry in block.SensitivityEntries)
        {
            if (!string.IsNullOrEmpty(entry.SignalName))
                Add(entry.SignalName, HdlReferenceKind.Read, entry.Line, entry.Column, scope, refs);
        }
        // The count is taken after the sensitivity loop, so sensitivity reads get no owner-block
        // fields. Every reference from the body gets them, including those in nested statements.
        int start = refs.Count;
        WalkStatement(block.Body, scope, symbols, refs);
        // The owner keyword is the enum member name of the block kind, not the source text.
        string keyword = block.Kind.ToString();
        for (int i = start; i < refs.Count; i++)
        {
            // These references are changed in place, while form changes go through WithForm
            // copies.
            refs[i].OwnerBlockKeyword = keyword;
            refs[i].OwnerBlockLine = block.Line;
            refs[i].OwnerBlockColumn = block.Column;
        }
    }

    private static void WalkInstantiation(ModuleInstantiationSyntax inst, HdlScope scope, List<HdlReference> refs)
    {
        if (!string.IsNullOrEmpty(inst.ModuleType))
        {
            // The type reference is placed at the type name when that line is known (positive),
            // otherwise at the instantiation itself.
            refs.Add(new HdlReference(inst.ModuleType, HdlReferenceKind.InstanceReference,
                inst.TypeNameLine > 0 ? inst.TypeNameLine : inst.Line, inst.TypeNameLine > 0 ? inst.TypeNameColumn : inst.Column, scope)
            {
                ConnectedModuleType = inst.ModuleType,
            });
        }
        WalkExpr(inst.ArrayRange, scope, HdlReferenceKind.Read, refs);
        foreach (var param in inst.ParameterOverrides)
        {
            // Type-like parameter values are skipped, so a type argument records no read.
            if (!param.IsTypeLikeValue)
                WalkExpr(param.ValueExpression, scope, HdlReferenceKind.Read, refs);
        }
        foreach (var conn in inst.PortConnections)
        {
            int start = refs.Count;
            // Only entries of kind PortConnectionActual are rebuilt with the module type and
            // PortConnection form. Index reads inside an actual keep their Read kind and no form;
            // for .d(bus[i]), bus is tagged but i is not.
            WalkExpr(conn.ActualExpression, scope, HdlReferenceKind.PortConnectionActual, refs);
            for (int i = start; i < refs.Count; i++)
            {
                var r = refs[i];
                if (r.Kind != HdlReferenceKind.PortConnectionActual)
                    continue;
                refs[i] = new HdlReference(r.Name, r.Kind, r.Line, r.Column, r.OwningScope)
                {
                    ConnectedModuleType = inst.ModuleType,
                    Form = HdlReferenceForm.PortConnection,
                    DriverEvidence = r.DriverEvidence,
                    ResolvedSymbol = r.ResolvedSymbol,
                };
            }
        }
    }

    private static void WalkTaskOrFunction(TaskOrFunctionSyntax tf, HdlScope scope, SymbolTableResult symbols, List<HdlReference> refs)
    {
        // Falls back to the enclosing scope when the table has no scope for this task or function.
        // Body references get no owner-block fields.
        var tfScope = symbols.TaskFunctionScopes.TryGetValue(tf, out var s) ? s : scope;
        foreach (var param in tf.Parameters)
            WalkRanges(param.RangeExpression, param.PackedDimensions, tfScope, refs);
        foreach (var stmt in tf.Body)
            WalkStatement(stmt, tfScope, symbols, refs);
    }

    private static void WalkGenerateBody(GenerateBodySyntax body, HdlScope scope, SymbolTableResult symbols, List<HdlReference> refs)
    {
        foreach (var decl in body.Declarations)
            WalkDeclaration(decl, scope, refs);
        foreach (var assign in body.Assignments)
            WalkContinuousAssignment(assign, scope, refs);
        foreach (var block in body.ProceduralBlocks)
            WalkProceduralBlock(block, scope, symbols, refs);
        foreach (var inst in body.Instantiations)
            WalkInstantiation(inst, scope, refs);
        foreach (var tf in body.TasksAndFunctions)
            WalkTaskOrFunction(tf, scope, symbols, refs);
        foreach (var forGen in body.NestedForLoops)
        {
            var forScope = symbols.GenerateForScopes.TryGetValue(forGen, out var fs) ? fs : scope;
            // The initial value is resolved outside the loop. The bound and step use the loop
            // scope, where the genvar is visible.
            WalkExpr(forGen.InitValue, scope, HdlReferenceKind.Read, refs);
            WalkExpr(forGen.BoundValue, forScope, HdlReferenceKind.Read, refs);
            WalkExpr(forGen.StepValue, forScope, HdlReferenceKind.Read, refs);
            // The loop assigns the genvar declared before it, unless the header declares its own.
            if (!string.IsNullOrEmpty(forGen.GenVar))
                Add(forGen.GenVar, HdlReferenceKind.Write, forGen.GenVarLine, forGen.GenVarColumn,
                    forGen.HasInlineGenvar ? forScope : scope, refs);
            // Each nested body recurses with the inner scope, so generate nesting of any depth is
            // walked.
            WalkGenerateBody(forGen.Body, forScope, symbols, refs);
        }
        foreach (var ifGen in body.NestedConditionals)
        {
            // The condition is resolved in the enclosing scope. Each branch uses its recorded
            // scope when there is one, else the enclosing scope.
            WalkExpr(ifGen.Condition, scope, HdlReferenceKind.Read, refs);
            if (symbols.GenerateIfScopes.TryGetValue(ifGen, out var branches))
            {
                WalkGenerateBody(ifGen.ThenBody, branches.ThenScope ?? scope, symbols, refs);
                WalkGenerateBody(ifGen.ElseBody, branches.ElseScope ?? scope, symbols, refs);
            }
            else
            {
                WalkGenerateBody(ifGen.ThenBody, scope, symbols, refs);
                WalkGenerateBody(ifGen.ElseBody, scope, symbols, refs);
            }
        }
        foreach (var caseGen in body.NestedCases)
        {
            // Selector and labels are resolved in the enclosing scope; each item body uses the
            // item's scope when there is one.
            WalkExpr(caseGen.CaseExpression, scope, HdlReferenceKind.Read, refs);
            foreach (var item in caseGen.Items)
            {
                foreach (var label in item.Labels)
                    WalkExpr(label, scope, HdlReferenceKind.Read, refs);
                var itemScope = symbols.GenerateCaseItemScopes.TryGetValue(item, out var cs) ? cs : scope;
                WalkGenerateBody(item.Body, itemScope, symbols, refs);
            }
        }
    }

    // ── statements ────────────────────────────────────────────────────

    /// <summary>Adds the references of one procedural statement, entering the block and loop scopes the symbol table made for it.</summary>
    public static void WalkStatement(StatementSyntax? stmt, HdlScope scope, SymbolTableResult symbols, List<HdlReference> refs)
    {
        // A null statement, or a kind not listed below, adds no references.
        switch (stmt)
        {
            case null:
                return;
            case BlockStatementSyntax block:
            {
                // A block that has a scope in the table is entered, so its local declarations hide
                // outer names for everything inside.
                var blockScope = symbols.BlockScopes.TryGetValue(block, out var bs) ? bs : scope;
                foreach (var s in block.Statements)
                    WalkStatement(s, blockScope, symbols, refs);
                return;
            }
            case LocalDeclarationStatementSyntax local:
                foreach (var decl in local.Declarations)
                    WalkDeclaration(decl, scope, refs);
                return;
            case ProceduralAssignmentSyntax assignment:
            {
                // The target's writes and index reads get ProceduralAssignment form. With a
                // compound operator the target is walked again as reads after tagging, so those
                // reads get no form. For a[i] += b this adds write a, read i, read a, read i, read
                // b.
                int start = refs.Count;
                WalkLhs(assignment.LeftExpression, scope, refs);
                for (int i = start; i < refs.Count; i++)
                    refs[i] = WithForm(refs[i], HdlReferenceForm.ProceduralAssignment);
                if (!string.IsNullOrEmpty(assignment.CompoundOperatorText))
                    WalkExpr(assignment.LeftExpression, scope, HdlReferenceKind.Read, refs);
                WalkExpr(assignment.RightExpression, scope, HdlReferenceKind.Read, refs);
                return;
            }
            case ProceduralContinuousAssignmentSyntax pca:
            {
                int start = refs.Count;
                WalkLhs(pca.LeftExpression, scope, refs);
                for (int i = start; i < refs.Count; i++)
                    refs[i] = WithForm(refs[i], HdlReferenceForm.ProceduralContinuousAssignment);
                WalkExpr(pca.RightExpression, scope, HdlReferenceKind.Read, refs);
                return;
            }
            case IfStatementSyntax ifStmt:
                WalkExpr(ifStmt.ConditionExpression, scope, HdlReferenceKind.Read, refs);
                WalkStatement(ifStmt.ThenStatement, scope, symbols, refs);
                WalkStatement(ifStmt.ElseStatement, scope, symbols, refs);
                return;
            case CaseStatementSyntax caseStmt:
                WalkExpr(caseStmt.SelectorExpression, scope, HdlReferenceKind.Read, refs);
                foreach (var item in caseStmt.CaseItems)
                {
                    foreach (var label in item.LabelExpressions)
                        WalkExpr(label, scope, HdlReferenceKind.Read, refs);
                    WalkStatement(item.Statement, scope, symbols, refs);
                }
                return;
            case ForStatementSyntax forStmt:
            {
                // LoopScope gives null when the header declares no variables or no matching child
                // scope exists; the enclosing scope is used then.
                var loopScope = LoopScope(scope, forStmt.DeclaredLoopVariableNames(), forStmt.Line) ?? scope;
                // Init and step are raw text, so their writes are placed at the for statement, not
                // at the variable.
                WalkLoopText(forStmt.InitText, loopScope, forStmt.Line, forStmt.Column, refs, isInit: true);
                WalkExpr(forStmt.ConditionExpression, loopScope, HdlReferenceKind.Read, refs);
                WalkLoopText(forStmt.StepText, loopScope, forStmt.Line, forStmt.Column, refs, isInit: false);
                WalkStatement(forStmt.Body, loopScope, symbols, refs);
                return;
            }
            case ForeachStatementSyntax foreachStmt:
            {
                var loopScope = LoopScope(scope, foreachStmt.IteratorNames, foreachStmt.Line) ?? scope;
                // The array name is resolved in the enclosing scope at the foreach position.
                // Iterator names add no reference.
                string arrayName = ArrayNameOf(foreachStmt.ArrayText);
                if (arrayName.Length > 0)
                    Add(arrayName, HdlReferenceKind.Read, foreachStmt.Line, foreachStmt.Column, scope, refs);
                WalkStatement(foreachStmt.Body, loopScope, symbols, refs);
                return;
            }
            case WhileStatementSyntax whileStmt:
                WalkExpr(whileStmt.ConditionExpression, scope, HdlReferenceKind.Read, refs);
                WalkStatement(whileStmt.Body, scope, symbols, refs);
                return;
            // The body is walked before the condition, which keeps the list in source order.
            case DoWhileStatementSyntax doWhile:
                WalkStatement(doWhile.Body, scope, symbols, refs);
                WalkExpr(doWhile.ConditionExpression, scope, HdlReferenceKind.Read, refs);
                return;
            case RepeatStatementSyntax repeat:
                WalkExpr(repeat.CountExpression, scope, HdlReferenceKind.Read, refs);
                WalkStatement(repeat.Body, scope, symbols, refs);
                return;
            case ForeverStatementSyntax forever:
                WalkStatement(forever.Body, scope, symbols, refs);
                return;
            case EventControlStatementSyntax eventControl:
                foreach (var entry in eventControl.SensitivityEntries)
                {
                    if (!string.IsNullOrEmpty(entry.SignalName))
                        Add(entry.SignalName, HdlReferenceKind.Read, entry.Line, entry.Column, scope, refs);
                }
                WalkStatement(eventControl.Statement, scope, symbols, refs);
                return;
            case WaitStatementSyntax wait:
                WalkExpr(wait.ConditionExpression, scope, HdlReferenceKind.Read, refs);
                WalkStatement(wait.Body, scope, symbols, refs);
                return;
            case ForkJoinStatementSyntax fork:
                foreach (var s in fork.Statements)
                    WalkStatement(s, scope, symbols, refs);
                return;
            case TaskCallStatementSyntax call:
                // System and hierarchical calls add no name reference, but their arguments are
                // still walked as reads.
                if (!call.IsSystemCall && !call.IsHierarchical && !string.IsNullOrEmpty(call.Name))
                    Add(call.Name, HdlReferenceKind.TaskCall, call.Line, call.Column, scope, refs);
                foreach (var arg in call.Arguments)
                    WalkExpr(arg, scope, HdlReferenceKind.Read, refs);
                return;
            case VoidCastStatementSyntax voidCast:
                WalkExpr(voidCast.Expression, scope, HdlReferenceKind.Read, refs);
                return;
            case EventTriggerStatementSyntax trigger:
                // The target of an event trigger is recorded as a write.
                WalkExpr(trigger.Target, scope, HdlReferenceKind.Write, refs);
                return;
            case AssertStatementSyntax assert:
                WalkExpr(assert.Condition, scope, HdlReferenceKind.Read, refs);
                return;
            case RandCaseStatementSyntax randCase:
                foreach (var branch in randCase.Branches)
                {
                    WalkExpr(branch.Weight, scope, HdlReferenceKind.Read, refs);
                    WalkStatement(branch.Body, scope, symbols, refs);
                }
                return;
        }
    }

    /// <summary>The scope the symbol table opened for a loop that declares its own variables.</summary>
    private static HdlScope? LoopScope(HdlScope scope, IReadOnlyList<string> names, int line)
    {
        // No declared names means there is no loop scope to look for.
        if (names.Count == 0)
            return null;
        return scope.Children.FirstOrDefault(c => c.Kind == HdlScopeKind.Block && c.Name.Length == 0
            && names.All(n => c.FindLocal(n) is { } s && s.Line == line));
    }

    /// <summary>
    /// The loop variable written by a <c>for</c> header's initialisation or step text (kept as text by the
    /// parser): the name before <c>=</c>, <c>++</c>, <c>--</c> or a compound operator.
    /// </summary>
    private static void WalkLoopText(string text, HdlScope scope, int line, int column, List<HdlReference> refs, bool isInit)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;
        // Each comma-separated part is handled alone, so 'i = 0, j = 1' writes i and j.
        foreach (var segment in text.Split(','))
        {
            string s = segment.Trim();
            // Cutting at the first operator character makes 'i++', 'i += 2' and 'i = 0' all leave
            // 'i'.
            int cut = s.IndexOfAny(new[] { '=', '+', '-', '*', '/', '<', '>', '|', '&', '^' });
            string target = (cut >= 0 ? s[..cut] : s).Trim();
            var words = target.Split((char[]?)null, System.StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                continue;
            // `int i = 0` declares the variable; only a plain `i = 0` or `i++` uses one.
            if (isInit && words.Length > 1)
                continue;
            // In step text the last word is taken. It must pass IsIdentifier, so 'a[i] = 0' gives
            // no write.
            string name = words[^1];
            if (IsIdentifier(name))
                Add(name, HdlReferenceKind.Write, line, column, scope, refs);
        }
    }

    /// <summary>
    /// Keeps the text before the first '[' and returns it only if it is a plain identifier, else
    /// the empty string. 'mem[2]' gives 'mem'; 'pkt.data' and null give ''.
    /// </summary>
    private static string ArrayNameOf(string arrayText)
    {
        string text = (arrayText ?? "").Trim();
        int bracket = text.IndexOf('[');
        if (bracket >= 0) text = text[..bracket];
        return IsIdentifier(text) ? text : "";
    }

    // ── expressions ───────────────────────────────────────────────────

    /// <summary>Adds the references of an assignment target: the assigned names are writes, select indices are reads.</summary>
    private static void WalkLhs(ExpressionSyntax? lhs, HdlScope scope, List<HdlReference> refs)
    {
        switch (lhs)
        {
            case null:
                return;
            // Plain and scoped names are the written objects. A scoped name that does not resolve
            // is recorded as PackageImport, not Write.
            case IdentifierExpressionSyntax or ScopedNameSyntax:
                WalkExpr(lhs, scope, HdlReferenceKind.Write, refs);
                return;
            // For selects only the base is written; index and range expressions are reads.
            case BitSelectExpressionSyntax select:
                WalkLhs(select.Target, scope, refs);
                WalkExpr(select.Index, scope, HdlReferenceKind.Read, refs);
                return;
            case PartSelectExpressionSyntax part:
                WalkLhs(part.Target, scope, refs);
                WalkExpr(part.Msb, scope, HdlReferenceKind.Read, refs);
                WalkExpr(part.Lsb, scope, HdlReferenceKind.Read, refs);
                return;
            case IndexedPartSelectExpressionSyntax indexed:
                WalkLhs(indexed.Target, scope, refs);
                WalkExpr(indexed.Base, scope, HdlReferenceKind.Read, refs);
                WalkExpr(indexed.Width, scope, HdlReferenceKind.Read, refs);
                return;
            case ConcatenationExpressionSyntax concat:
                foreach (var item in concat.Items)
                    WalkLhs(item, scope, refs);
                return;
            case ParenthesizedExpressionSyntax paren:
                WalkLhs(paren.Inner, scope, refs);
                return;
            // A member access writes its base object; the member name adds no reference.
            case MemberAccessExpressionSyntax member:
                WalkLhs(member.Target, scope, refs);
                return;
            // Any other target shape, such as a call or streaming concatenation, is recorded as
            // reads.
            default:
                WalkExpr(lhs, scope, HdlReferenceKind.Read, refs);
                return;
        }
    }

    /// <summary>Adds the references of an expression, each name recorded with the given kind.</summary>
    public static void WalkExpr(ExpressionSyntax? expr, HdlScope scope, HdlReferenceKind kind, List<HdlReference> refs)
    {
        // The given kind passes down to names reached through operators, parentheses,
        // concatenations, select bases, casts and pattern values. A conditional's condition gets
        // it too.
        switch (expr)
        {
            case null:
                return;
            case IdentifierExpressionSyntax id:
                Add(id.Name, kind, id.Line, id.Column, scope, refs);
                return;
            case ScopedNameSyntax scoped:
            {
                // An unresolved scoped name is kept with kind PackageImport instead of the
                // requested kind.
                var symbol = HdlTypeResolver.ResolveTypeName(scoped.FullName, scope);
                refs.Add(new HdlReference(scoped.FullName, symbol == null ? HdlReferenceKind.PackageImport : kind,
                    scoped.Line, scoped.Column, scope) { ResolvedSymbol = symbol });
                return;
            }
            case RangeExpressionSyntax range:
                WalkExpr(range.Msb, scope, kind, refs);
                WalkExpr(range.Lsb, scope, kind, refs);
                return;
            case UnaryExpressionSyntax unary:
                WalkExpr(unary.Operand, scope, kind, refs);
                return;
            case BinaryExpressionSyntax binary:
                WalkExpr(binary.Left, scope, kind, refs);
                WalkExpr(binary.Right, scope, kind, refs);
                return;
            case ConditionalExpressionSyntax conditional:
                WalkExpr(conditional.Condition, scope, kind, refs);
                WalkExpr(conditional.TrueExpression, scope, kind, refs);
                WalkExpr(conditional.FalseExpression, scope, kind, refs);
                return;
            case ParenthesizedExpressionSyntax paren:
                WalkExpr(paren.Inner, scope, kind, refs);
                return;
            case ConcatenationExpressionSyntax concat:
                foreach (var item in concat.Items)
                    WalkExpr(item, scope, kind, refs);
                return;
            case ReplicationExpressionSyntax replication:
                // Counts, indices, widths, cast sizes and slice sizes are always reads, whatever
                // the enclosing kind.
                WalkExpr(replication.Count, scope, HdlReferenceKind.Read, refs);
                WalkExpr(replication.Body, scope, kind, refs);
                return;
            case BitSelectExpressionSyntax select:
                WalkExpr(select.Target, scope, kind, refs);
                WalkExpr(select.Index, scope, HdlReferenceKind.Read, refs);
                return;
            case PartSelectExpressionSyntax part:
                WalkExpr(part.Target, scope, kind, refs);
                WalkExpr(part.Msb, scope, HdlReferenceKind.Read, refs);
                WalkExpr(part.Lsb, scope, HdlReferenceKind.Read, refs);
                return;
            case IndexedPartSelectExpressionSyntax indexed:
                WalkExpr(indexed.Target, scope, kind, refs);
                WalkExpr(indexed.Base, scope, HdlReferenceKind.Read, refs);
                WalkExpr(indexed.Width, scope, HdlReferenceKind.Read, refs);
                return;
            case MemberAccessExpressionSyntax member:
                WalkExpr(member.Target, scope, kind, refs);
                return;
            case CastExpressionSyntax cast:
                WalkExpr(cast.SizeExpr, scope, HdlReferenceKind.Read, refs);
                WalkExpr(cast.Operand, scope, kind, refs);
                return;
            case StreamingConcatenationExpressionSyntax streaming:
                WalkExpr(streaming.SliceSize, scope, HdlReferenceKind.Read, refs);
                WalkExpr(streaming.Items, scope, kind, refs);
                return;
            // A system call adds no function reference; arguments are always reads.
            case CallExpressionSyntax call:
                if (!call.IsSystemCall && !string.IsNullOrEmpty(call.Name))
                    Add(call.Name, HdlReferenceKind.FunctionCall, call.Line, call.Column, scope, refs);
                foreach (var arg in call.Arguments)
                    WalkExpr(arg, scope, HdlReferenceKind.Read, refs);
                return;
            // A method call's target is a read, even in a write context.
            case MethodCallExpressionSyntax method:
                WalkExpr(method.Target, scope, HdlReferenceKind.Read, refs);
                foreach (var arg in method.Arguments)
                    WalkExpr(arg, scope, HdlReferenceKind.Read, refs);
                return;
            case NewExpressionSyntax newExpr:
                foreach (var arg in newExpr.Arguments)
                    WalkExpr(arg, scope, HdlReferenceKind.Read, refs);
                return;
            // Only entry values are walked, with the caller's kind; keys are not.
            case AssignmentPatternExpressionSyntax pattern:
                foreach (var entry in pattern.Entries)
                    WalkExpr(entry.Value, scope, kind, refs);
                return;
            // Literals and other expression shapes add nothing.
            default:
                return;
        }
    }

    /// <summary>
    /// Resolves the name in the scope given at walk time. ResolvedSymbol stays null when Resolve
    /// returns null.
    /// </summary>
    private static void Add(string name, HdlReferenceKind kind, int line, int column, HdlScope scope, List<HdlReference> refs)
    {
        refs.Add(new HdlReference(name, kind, line, column, scope) { ResolvedSymbol = scope.Resolve(name) });
    }

    /// <summary>
    /// Returns the same instance when the form already matches. Otherwise it returns a copy with
    /// every other field, owner-block data included.
    /// </summary>
    private static HdlReference WithForm(HdlReference r, HdlReferenceForm form) =>
        r.Form == form ? r : new HdlReference(r.Name, r.Kind, r.Line, r.Column, r.OwningScope)
        {
            ConnectedModuleType = r.ConnectedModuleType,
            Form = form,
            DriverEvidence = r.DriverEvidence,
            ResolvedSymbol = r.ResolvedSymbol,
            OwnerBlockKeyword = r.OwnerBlockKeyword,
            OwnerBlockLine = r.OwnerBlockLine,
            OwnerBlockColumn = r.OwnerBlockColumn,
        };

    /// <summary>
    /// The first character must be a letter or underscore, the rest letters, digits, '_' or '$'.
    /// char.IsLetter also accepts non-ASCII letters, and a name starting with a backslash fails.
    /// </summary>
    private static bool IsIdentifier(string text) =>
        text.Length > 0 && (char.IsLetter(text[0]) || text[0] == '_') && text.All(c => char.IsLetterOrDigit(c) || c is '_' or '$');
}
