using TalnoLor.HdlEngine.Ast;

namespace TalnoLor;

/// <summary>
/// Top-level instance enumeration and generate-construct expansion, split from
/// the main builder. Covers module/primitive enumeration, non-generate
/// instance-array expansion, scoped <see cref="RtlProjectInstanceReference"/>
/// management, generate restructuring (for/if/case/nested), iteration-limit /
/// non-progress diagnostics, duplicate generated-path detection, and
/// scoped-defparam collection.
/// </summary>
internal static partial class RtlProjectModuleIndexBuilder
{
    /// <summary>
    /// One cap shared by generate-for iteration counts and instance-array element counts. A loop is
    /// stopped after this many iterations; an array larger than this is not expanded at all.
    /// </summary>
    private const int MaxGenerateIterations = 4096;

    /// <summary>
    /// Sorts a scope's nested generate constructs into source order (by their
    /// condition/label expression's span, falling back to the construct's own
    /// span when that expression has no meaningful span) and then expands
    /// each one in turn, so that auto-generated <c>genblk&lt;N&gt;</c> names
    /// follow the order in which the constructs appear in the source.
    /// </summary>
    private static void ExpandNestedGenerateConstructsInSourceOrder(
        IEnumerable<HdlGenerateForNode> forLoops,
        IEnumerable<HdlGenerateIfNode> conditionals,
        IEnumerable<HdlGenerateCaseNode> cases,
        string moduleName,
        RtlProjectModuleDefinition def,
        IReadOnlyDictionary<string, long?> paramValues,
        List<RtlProjectInstanceReference> target,
        List<HdlSyntaxError>? iterationLimitDiagnostics,
        string? scopePath,
        GenblkCounter counter,
        CancellationToken cancellationToken,
        List<RtlProjectDefparamDirective>? scopedDefparams)
    {
        var ordered = new List<(int Line, int Col, HdlAstNode Node)>();
        foreach (var n in forLoops)
        {
            var key = GenerateSourceOrderKey(n);
            ordered.Add((key.Line, key.Col, n));
        }
        foreach (var n in conditionals)
        {
            var key = GenerateSourceOrderKey(n);
            ordered.Add((key.Line, key.Col, n));
        }
        foreach (var n in cases)
        {
            var key = GenerateSourceOrderKey(n);
            ordered.Add((key.Line, key.Col, n));
        }
        // LINQ OrderBy is stable. Constructs sharing a start position keep the insertion order:
        // for loops, then conditionals, then cases.
        var inSourceOrder = ordered.Count <= 1
            ? ordered.AsEnumerable()
            : ordered.OrderBy(e => e.Line).ThenBy(e => e.Col);
        foreach (var e in inSourceOrder)
        {
            switch (e.Node)
            {
                case HdlGenerateForNode genFor:
                    ExpandGenerateFor(genFor, moduleName, def, paramValues, target, iterationLimitDiagnostics, scopePath, counter, cancellationToken, scopedDefparams);
                    break;
                case HdlGenerateIfNode genIf:
                    ExpandGenerateIf(genIf, moduleName, def, paramValues, target, iterationLimitDiagnostics, scopePath, counter, cancellationToken, scopedDefparams);
                    break;
                case HdlGenerateCaseNode genCase:
                    ExpandGenerateCase(genCase, moduleName, def, paramValues, target, iterationLimitDiagnostics, scopePath, counter, cancellationToken, scopedDefparams);
                    break;
            }
        }
    }

    /// <summary>
    /// The coordinate a generate construct is sorted by: its
    /// condition/label expression's span when that exists (falling back to
    /// the construct's own span when it has no meaningful expression or
    /// that expression itself has no span).
    /// </summary>
    private static (int Line, int Col) GenerateSourceOrderKey(HdlAstNode node)
    {
        // A generate-for is keyed by its init expression rather than the for keyword.
        var conditionExpr = node switch
        {
            HdlGenerateIfNode genIf => genIf.Condition,
            HdlGenerateCaseNode genCase => genCase.CaseExpression,
            HdlGenerateForNode genFor => genFor.InitValue,
            _ => null,
        };
        // A start line of 0 or less is treated as "no span", and the construct's own span is used
        // instead.
        if (conditionExpr is not null && conditionExpr.Span.StartLine > 0)
        {
            return (conditionExpr.Span.StartLine, conditionExpr.Span.StartColumn);
        }

        return (node.Span.StartLine, node.Span.StartColumn);
    }

    /// <summary>
    /// Collects a generate-construct-nested <c>defparam</c> statement's
    /// assignments, prefixing each target path with the enclosing generate
    /// scope's hierarchical path
    /// (<see cref="RtlProjectDefparamDirective.ScopeSegments"/>) and
    /// pre-evaluating its value with the scope's parameter values. No-op when
    /// <paramref name="sink"/> is null.
    /// </summary>
    private static void CollectScopedDefparams(
        IEnumerable<HdlDefparamNode> nodes,
        string? scopePath,
        RtlProjectModuleDefinition def,
        IReadOnlyDictionary<string, long?> paramValues,
        List<RtlProjectDefparamDirective>? sink)
    {
        if (sink is null)
        {
            return;
        }

        // A null scope gives no prefix. Brackets stay inside a segment: "outer[0].genblk2" gives
        // "outer[0]" and "genblk2".
        var scopeSegments = (scopePath ?? "").Split('.', StringSplitOptions.RemoveEmptyEntries);
        foreach (var node in nodes)
        {
            foreach (var assignment in node.Assignments)
            {
                // An assignment with no path segments produces no directive.
                if (assignment.PathSegments.Count == 0)
                {
                    continue;
                }

                var fullSegments = new List<string>(scopeSegments);
                fullSegments.AddRange(assignment.PathSegments);
                // The value is evaluated with the scope's parameters, so a genvar's current
                // iteration value is captured here. HasPreEvaluatedValue is set even when the
                // result is null.
                var preEvaluated = RtlProjectConstantEvaluator.Evaluate(
                    assignment.ValueExpression, paramValues, def.ConstantFunctions);
                sink.Add(new RtlProjectDefparamDirective(
                    fullSegments,
                    assignment.TargetText,
                    assignment.ValueExpression,
                    def.FilePath,
                    assignment.Line,
                    assignment.Column)
                {
                    PreEvaluatedValue = preEvaluated,
                    HasPreEvaluatedValue = true,
                });
            }
        }
    }

    /// <summary>
    /// Builds a <see cref="RtlProjectInstanceReference"/> for one
    /// instance-level occurrence from an
    /// <see cref="HdlModuleInstantiationNode"/> and the parent definition
    /// it was written in.
    /// </summary>
    internal static RtlProjectInstanceReference MakeInstanceReference(
        HdlModuleInstantiationNode inst,
        string parentModuleName,
        RtlProjectModuleDefinition parentDef,
        string? instanceNameOverride = null,
        string? generatedScopePath = null,
        IReadOnlyDictionary<string, long?>? localParamContext = null)
    {
        // An explicit name (for example an instance-array element's
        // "name[i]") wins over the node's first declared instance name.
        var instanceName = instanceNameOverride
            ?? inst.Children.OfType<HdlModuleInstanceNode>().FirstOrDefault()?.InstanceName
            ?? "";
        // LocalParamContext holds whatever dictionary the caller passed. For generate-for
        // iterations that is the per-iteration copy.
        return new RtlProjectInstanceReference
        {
            ParentModuleName = parentModuleName,
            InstanceType = inst.ModuleType,
            InstanceName = instanceName,
            GeneratedScopePath = generatedScopePath,
            LocalParamContext = localParamContext,
            FilePath = parentDef.FilePath,
            Line = inst.Span.StartLine,
            Column = inst.Span.StartColumn,
            TypeLine = inst.TypeNameLine,
            TypeColumn = inst.TypeNameColumn,
            InstantiationNode = inst,
        };
    }

    /// <summary>
    /// Appends a generate scope's segment to its parent's dotted path --
    /// e.g. <c>outer[0].genblk2</c> for an auto-named block inside an
    /// iteration of a loop labeled <c>outer</c>. Returns the segment alone
    /// when there is no parent scope.
    /// </summary>
    private static string? CombineScopePath(string? parentScopePath, string segment)
    {
        return parentScopePath is null ? segment : parentScopePath + "." + segment;
    }

    /// <summary>
    /// True when every identifier in <paramref name="expr"/> (or a null
    /// expression) names a value present in <paramref name="paramValues"/>.
    /// Used to report an unresolvable generate-loop bound only when the
    /// expression does not depend on names that are simply not known here.
    /// </summary>
    private static bool ReferencesOnlyKnownNames(
        HdlExpressionAstNode? expr,
        IReadOnlyDictionary<string, long?> paramValues)
    {
        if (expr is null)
        {
            return true;
        }

        // ContainsKey means a name present with a null value counts as known. A bound on a
        // parameter that failed to evaluate is therefore reported.
        if (expr is HdlIdentifierExpressionNode ident)
        {
            return paramValues.ContainsKey(ident.Name);
        }

        // A node with no expression children, such as a literal, yields true because All over an
        // empty sequence is true.
        return expr.Children.OfType<HdlExpressionAstNode>().All(
            c => ReferencesOnlyKnownNames(c, paramValues));
    }

    /// <summary>
    /// Adds an instance-level statement's occurrence(s) to
    /// <paramref name="target"/>: exactly one occurrence for a non-array
    /// instance, or one per index for an instance-array (<c>Mod u[0:3](...)</c>),
    /// with the bounds evaluated against <paramref name="paramValues"/>.
    /// Primitive gates are skipped; an array whose bounds cannot be evaluated
    /// yields no occurrence, and one larger than the expansion limit is
    /// reported and not expanded.
    /// </summary>
    private static void AddInstanceOrArray(
        HdlModuleInstantiationNode inst,
        string moduleName,
        RtlProjectModuleDefinition def,
        IReadOnlyDictionary<string, long?> paramValues,
        string? scopePath,
        List<RtlProjectInstanceReference> target,
        List<HdlSyntaxError>? diagnostics)
    {
        // Primitive gates never produce a reference, whether arrayed or not.
        if (PrimitiveGateTypes.Contains(inst.ModuleType))
        {
            return;
        }

        // Falls back to an empty name when the node has no instance child.
        var instanceBaseName = inst.Children.OfType<HdlModuleInstanceNode>().FirstOrDefault()?.InstanceName ?? "";
        if (inst.ArrayRange is null)
        {
            target.Add(MakeInstanceReference(inst, moduleName, def, instanceBaseName, scopePath, paramValues));
            return;
        }

        var msb = RtlProjectConstantEvaluator.Evaluate(inst.ArrayRange.Msb, paramValues, def.ConstantFunctions);
        // A missing LSB makes a one-element range, msb..msb.
        var lsb = inst.ArrayRange.Lsb is null
            ? msb
            : RtlProjectConstantEvaluator.Evaluate(inst.ArrayRange.Lsb, paramValues, def.ConstantFunctions);
        // An unevaluable bound drops the array without a diagnostic.
        if (!msb.HasValue || !lsb.HasValue)
        {
            return;
        }

        // Both directions are normalised to ascending indices. Both [3:0] and [0:3] give
        // u[0]..u[3], so count is 4.
        var low = Math.Min(msb.Value, lsb.Value);
        var high = Math.Max(msb.Value, lsb.Value);
        var count = high - low + 1;
        if (count > MaxGenerateIterations)
        {
            diagnostics?.Add(MakeDiagnostic(def.FilePath, RtlLanguage.Verilog,
                inst.Span.StartLine,
                $"Instance array '{instanceBaseName}' in module '{moduleName}' would expand to {count} " +
                $"elements, exceeding the {MaxGenerateIterations}-element expansion limit; it was not expanded.",
                "PROJ0042", "Instance array iteration limit exceeded"));
            return;
        }

        for (var i = low; i <= high; i++)
        {
            target.Add(MakeInstanceReference(inst, moduleName, def, $"{instanceBaseName}[{i}]", scopePath, paramValues));
        }
    }

    /// <summary>
    /// Flags any instance path (<see cref="RtlProjectInstanceReference.DisplayName"/>)
    /// occurring more than once in the same module's occurrence list,
    /// listing the file and line of every instantiation that produces it.
    /// </summary>
    private static void DetectDuplicateGeneratedNames(
        string moduleName,
        List<RtlProjectInstanceReference> target,
        RtlProjectModuleIndex index)
    {
        // Nothing is reported for black-box modules, even if their lists contain repeats.
        if (index.IpBlackBoxModules.Contains(moduleName))
        {
            // Black-box modules are not checked for duplicate paths.
            return;
        }

        // Paths are compared ordinally, so names differing only in case are distinct. The
        // diagnostic points at the first occurrence in list order.
        foreach (var group in target.GroupBy(i => i.DisplayName, StringComparer.Ordinal))
        {
            if (group.Count() > 1)
            {
                var members = group.ToList();
                var locations = string.Join(", ", members.Select(m => $"{Path.GetFileName(m.FilePath)}:{m.Line}"));
                index.Diagnostics.Add(MakeDiagnostic(members[0].FilePath, RtlLanguage.Verilog,
                    members[0].Line,
                    $"Instance path '{group.Key}' in module '{moduleName}' is produced by {members.Count} " +
                    $"different instantiations: {locations}.",
                    "PROJ0041", "Duplicate generated instance path"));
            }
        }
    }

    /// <summary>
    /// Appends expanded occurrences in place to InstancesByParentModule for every module with a
    /// primary definition and an AST. Every such module must already have a list there.
    /// </summary>
    private static void ExpandGenerateInstances(RtlProjectModuleIndex index, CancellationToken cancellationToken = default)
    {
        // Iterate a snapshot of the module names.
        foreach (var moduleName in index.DefinitionsByName.Keys.ToList())
        {
            cancellationToken.ThrowIfCancellationRequested();
            var def = index.GetPrimaryDefinition(moduleName);
            if (def is null || !index.AstByDefinition.TryGetValue(def, out var ast))
            {
                continue;
            }

            var genBlocks = ast.Children.OfType<HdlGenerateBlockNode>().ToList();
            var arrayInstances = HdlAstQuery.FindInstances(ast).Where(i => i.ArrayRange != null).ToList();
            // The duplicate check still runs on modules with nothing to expand.
            if (genBlocks.Count == 0 && arrayInstances.Count == 0)
            {
                // Nothing to expand; still check the module's existing
                // instance list for duplicate paths.
                DetectDuplicateGeneratedNames(
                    moduleName, index.InstancesByParentModule[moduleName], index);
                continue;
            }

            // Expansion uses the module's own parameter defaults.
            var ownDefaults = RtlProjectElaborationService.GetOwnDefaults(def, index);
            var target = index.InstancesByParentModule[moduleName];
            foreach (var inst in arrayInstances)
            {
                // This pass passes null diagnostics, a null scope and null defparam sinks.
                // Oversized arrays, unresolvable loops and scoped defparams are neither reported
                // nor collected here.
                AddInstanceOrArray(inst, moduleName, def, ownDefaults, null, target, null);
            }
            // One counter spans all of the module's generate regions, so auto numbering continues
            // from one region to the next.
            var counter = new GenblkCounter();
            foreach (var genBlock in genBlocks)
            {
                // The block's direct instantiations first, then its nested
                // generate constructs in source order.
                foreach (var inst in genBlock.Instantiations)
                {
                    AddInstanceOrArray(inst, moduleName, def, ownDefaults, null, target, null);
                }

                ExpandNestedGenerateConstructsInSourceOrder(
                    genBlock.NestedForLoops, genBlock.NestedConditionals, genBlock.NestedCases,
                    moduleName, def, ownDefaults, target, null, null, counter, cancellationToken,
                    scopedDefparams: null);
            }

            DetectDuplicateGeneratedNames(moduleName, target, index);
        }
    }

    /// <summary>
    /// Expands a generate-for loop: evaluates its init/bound/step and adds
    /// every iteration's instances under a <c>label[value]</c> scope with the
    /// genvar bound to the iteration's value. An unresolvable loop, a zero
    /// step, a step running away from the bound, and a loop exceeding the
    /// iteration limit are reported.
    /// </summary>
    internal static void ExpandGenerateFor(
        HdlGenerateForNode forNode,
        string moduleName,
        RtlProjectModuleDefinition def,
        IReadOnlyDictionary<string, long?> paramValues,
        List<RtlProjectInstanceReference> target,
        List<HdlSyntaxError>? iterationLimitDiagnostics,
        string? parentScopePath,
        GenblkCounter counter,
        CancellationToken cancellationToken = default,
        List<RtlProjectDefparamDirective>? scopedDefparams = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The genblk number is taken before anything is evaluated. A loop that turns out to be
        // unresolvable or non-progressing still uses up its number, so the auto names of later
        // siblings depend only on source position.
        var genblkIndex = counter.Next++;
        var label = forNode.BlockLabel ?? $"genblk{genblkIndex}";
        var init = RtlProjectConstantEvaluator.Evaluate(forNode.InitValue, paramValues, def.ConstantFunctions);
        var bound = RtlProjectConstantEvaluator.Evaluate(forNode.BoundValue, paramValues, def.ConstantFunctions);
        var step = RtlProjectConstantEvaluator.Evaluate(forNode.StepValue, paramValues, def.ConstantFunctions);
        if (!init.HasValue || !bound.HasValue || !step.HasValue)
        {
            // The loop is reported only when every name in init/bound/step is present in
            // paramValues. Expressions naming anything unknown here are skipped silently.
            if (ReferencesOnlyKnownNames(forNode.InitValue, paramValues)
                && ReferencesOnlyKnownNames(forNode.BoundValue, paramValues)
                && ReferencesOnlyKnownNames(forNode.StepValue, paramValues))
            {
                // The location is the module's line, not the loop's.
                iterationLimitDiagnostics?.Add(MakeDiagnostic(def.FilePath, RtlLanguage.Verilog,
                    def.Line,
                    $"Generate-for loop in module '{moduleName}' (genvar '{forNode.GenVar}') has an " +
                    "init/bound/step expression that could not be resolved to a constant with the available parameter values; this loop was not expanded.",
                    "PROJ0039", "Generate loop bound not statically resolvable"));
            }
            return;
        }

        // Tested on the unsigned step before the sign is applied. A zero step would otherwise spin
        // until the iteration cap.
        if (step.Value == 0)
        {
            iterationLimitDiagnostics?.Add(MakeDiagnostic(def.FilePath, RtlLanguage.Verilog,
                def.Line,
                $"Generate-for loop in module '{moduleName}' (genvar '{forNode.GenVar}') has a step " +
                "of 0 and never progresses; this loop was not expanded.",
                "PROJ0040", "Non-progressing generate loop"));
            return;
        }

        // Only a "-" step operator negates the step; every other operator is treated as an
        // increment.
        var signedStep = forNode.StepOp == "-" ? -step.Value : step.Value;
        // A step going the wrong way is only reported when the comparison already holds at init.
        // For example, i=0; i<4; i=i-1 is reported. But i=5; i<4; i=i-1 runs zero times and is
        // silent.
        var stepsAwayFromBound =
            ((forNode.CompareOp == "<" || forNode.CompareOp == "<=") && signedStep < 0)
            || ((forNode.CompareOp == ">" || forNode.CompareOp == ">=") && signedStep > 0);
        if (stepsAwayFromBound
            && RtlProjectConstantEvaluator.CompareLong(forNode.CompareOp, init.Value, bound.Value).GetValueOrDefault())
        {
            iterationLimitDiagnostics?.Add(MakeDiagnostic(def.FilePath, RtlLanguage.Verilog,
                def.Line,
                $"Generate-for loop in module '{moduleName}' (genvar '{forNode.GenVar}') steps away " +
                "from its bound and never terminates; this loop was not expanded.",
                "PROJ0040", "Non-progressing generate loop"));
            return;
        }

        var iterations = 0;
        // A comparison that cannot be evaluated ends the loop, because a null result counts as
        // false.
        for (var value = init.Value;
             RtlProjectConstantEvaluator.CompareLong(forNode.CompareOp, value, bound.Value).GetValueOrDefault();
             value += signedStep)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The check comes before the iteration's work, so exactly MaxGenerateIterations
            // iterations are expanded before the diagnostic. For example, 0..4999 step 1 adds
            // values 0..4095 and then stops. References already added stay in the target, so the
            // result is partial.
            if (iterations++ >= MaxGenerateIterations)
            {
                iterationLimitDiagnostics?.Add(MakeDiagnostic(def.FilePath, RtlLanguage.Verilog,
                    def.Line,
                    $"Generate-for loop in module '{moduleName}' (genvar '{forNode.GenVar}') exceeded " +
                    $"the {MaxGenerateIterations}-iteration expansion limit and was stopped early; " +
                    "the project hierarchy for this loop may be incomplete.",
                    "PROJ0013", "Generate loop iteration limit exceeded"));
                return;
            }

            // Each iteration gets its own copy of the parameters with the genvar bound to it. The
            // binding never leaks into the caller's dictionary or into other iterations.
            // References built below keep this copy as their LocalParamContext.
            var iterationParams = paramValues.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
            iterationParams[forNode.GenVar] = value;
            var scopePath = CombineScopePath(parentScopePath, $"{label}[{value}]");
            foreach (var inst in forNode.Instantiations)
            {
                AddInstanceOrArray(inst, moduleName, def, iterationParams, scopePath, target, iterationLimitDiagnostics);
            }

            // Numbering restarts in every iteration scope. Inner auto blocks get the same genblk
            // names in each iteration and are told apart by the label[value] prefix.
            var nestedCounter = new GenblkCounter();
            ExpandNestedGenerateConstructsInSourceOrder(
                forNode.NestedForLoops, forNode.NestedConditionals, forNode.NestedCases,
                moduleName, def, iterationParams, target, iterationLimitDiagnostics, scopePath, nestedCounter,
                cancellationToken, scopedDefparams);
            // Defparams are collected once per iteration, after the iteration's nested constructs.
            CollectScopedDefparams(forNode.Defparams, scopePath, def, iterationParams, scopedDefparams);
        }
    }

    /// <summary>
    /// Expands a generate-if: evaluates its condition and adds the chosen
    /// branch's instances, nested constructs and defparams under the branch
    /// label (or an auto-generated <c>genblk&lt;N&gt;</c>). Nothing is added
    /// when the condition cannot be evaluated.
    /// </summary>
    internal static void ExpandGenerateIf(
        HdlGenerateIfNode ifNode,
        string moduleName,
        RtlProjectModuleDefinition def,
        IReadOnlyDictionary<string, long?> paramValues,
        List<RtlProjectInstanceReference> target,
        List<HdlSyntaxError>? iterationLimitDiagnostics,
        string? parentScopePath,
        GenblkCounter counter,
        CancellationToken cancellationToken = default,
        List<RtlProjectDefparamDirective>? scopedDefparams = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The number is consumed even when the condition is unresolved. Both branches share this
        // one index.
        var genblkIndex = counter.Next++;
        var condition = RtlProjectConstantEvaluator.EvaluateCondition(ifNode.Condition, paramValues, def.ConstantFunctions);
        // An unresolved condition takes neither branch; the else branch is not a fallback.
        if (!condition.HasValue)
        {
            return;
        }

        var taken = condition.Value;
        var instantiations = taken ? ifNode.ThenInstantiations : ifNode.ElseInstantiations;
        var nestedForLoops = taken ? ifNode.ThenNestedForLoops : ifNode.ElseNestedForLoops;
        var nestedConditionals = taken ? ifNode.ThenNestedConditionals : ifNode.ElseNestedConditionals;
        var nestedCases = taken ? ifNode.ThenNestedCases : ifNode.ElseNestedCases;
        // An unlabeled branch is named after the if's own genblk index, whichever branch is taken.
        var label = (taken ? ifNode.ThenLabel : ifNode.ElseLabel) ?? $"genblk{genblkIndex}";
        var scopePath = CombineScopePath(parentScopePath, label);
        foreach (var inst in instantiations)
        {
            AddInstanceOrArray(inst, moduleName, def, paramValues, scopePath, target, iterationLimitDiagnostics);
        }

        var nestedCounter = new GenblkCounter();
        ExpandNestedGenerateConstructsInSourceOrder(
            nestedForLoops, nestedConditionals, nestedCases,
            moduleName, def, paramValues, target, iterationLimitDiagnostics, scopePath, nestedCounter,
            cancellationToken, scopedDefparams);
        CollectScopedDefparams(taken ? ifNode.ThenDefparams : ifNode.ElseDefparams, scopePath, def, paramValues, scopedDefparams);
    }

    /// <summary>
    /// Expands a generate-case: selects the first item whose label matches
    /// the case expression (wildcard matching for <c>casez</c>/<c>casex</c>),
    /// falling back to the default item, and adds that item's instances,
    /// nested constructs and defparams under its label (or an
    /// auto-generated <c>genblk&lt;N&gt;</c>). Nothing is added when the case
    /// expression or a wildcard match cannot be evaluated.
    /// </summary>
    internal static void ExpandGenerateCase(
        HdlGenerateCaseNode caseNode,
        string moduleName,
        RtlProjectModuleDefinition def,
        IReadOnlyDictionary<string, long?> paramValues,
        List<RtlProjectInstanceReference> target,
        List<HdlSyntaxError>? iterationLimitDiagnostics,
        string? parentScopePath,
        GenblkCounter counter,
        CancellationToken cancellationToken = default,
        List<RtlProjectDefparamDirective>? scopedDefparams = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var genblkIndex = counter.Next++;
        // Any keyword other than exactly "case" is matched by wildcard. In that mode the case
        // expression is never evaluated on its own, and each label comparison is delegated.
        var isWildcard = !string.Equals(caseNode.CaseKeyword, "case", StringComparison.Ordinal);
        long? caseValue = null;
        if (!isWildcard)
        {
            caseValue = RtlProjectConstantEvaluator.Evaluate(caseNode.CaseExpression, paramValues, def.ConstantFunctions);
            if (!caseValue.HasValue)
            {
                return;
            }
        }

        HdlGenerateCaseItemNode? selected = null;
        foreach (var item in caseNode.Items)
        {
            // Defaults are skipped while matching, so a default written before labeled items never
            // pre-empts a later match.
            if (item.IsDefault)
            {
                continue;
            }

            foreach (var itemLabel in item.Labels)
            {
                if (isWildcard)
                {
                    var matches = RtlProjectConstantEvaluator.WildcardMatches(
                        caseNode.CaseExpression, itemLabel, paramValues, def.ConstantFunctions);
                    // One unresolvable wildcard comparison abandons the whole case. No later label
                    // is tried and the default is not used.
                    if (!matches.HasValue)
                    {
                        return;
                    }
                    if (!matches.Value)
                    {
                        continue;
                    }
                    selected = item;
                    break;
                }

                var labelValue = RtlProjectConstantEvaluator.Evaluate(itemLabel, paramValues, def.ConstantFunctions);
                // In plain case mode, a label that cannot be evaluated just fails to match and the
                // search goes on. caseValue is known to be set here.
                if (labelValue.HasValue && labelValue.Value == caseValue.GetValueOrDefault())
                {
                    selected = item;
                    break;
                }
            }

            if (selected is not null)
            {
                break;
            }
        }

        // Only the first default item is ever used.
        selected ??= caseNode.Items.FirstOrDefault(i => i.IsDefault);
        if (selected is null)
        {
            return;
        }

        var blockLabel = selected.BlockLabel ?? $"genblk{genblkIndex}";
        var scopePath = CombineScopePath(parentScopePath, blockLabel);
        foreach (var inst in selected.Instantiations)
        {
            AddInstanceOrArray(inst, moduleName, def, paramValues, scopePath, target, iterationLimitDiagnostics);
        }

        var nestedCounter = new GenblkCounter();
        ExpandNestedGenerateConstructsInSourceOrder(
            selected.NestedForLoops, selected.NestedConditionals, selected.NestedCases,
            moduleName, def, paramValues, target, iterationLimitDiagnostics, scopePath, nestedCounter,
            cancellationToken, scopedDefparams);
        CollectScopedDefparams(selected.Defparams, scopePath, def, paramValues, scopedDefparams);
    }
}
