using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TalnoLor.HdlEngine.Ast;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor;

internal static class RtlProjectElaborationService
{
    /// <summary>
    /// Computes a module definition's <b>own</b> parameter bindings — the
    /// package-constant seed plus its declared parameters evaluated in source
    /// order, where each later parameter's default expression resolves an
    /// earlier sibling. The result is per-definition and independent of any
    /// instance.
    /// </summary>
    internal static RtlProjectParameterBindings GetOwnBindings(RtlProjectModuleDefinition def, RtlProjectModuleIndex index)
    {
        var ownBindings = new RtlProjectParameterBindings();
        // Qualified constants are seeded first and imported bare names second. Declared parameters
        // below overwrite any imported name they share.
        SeedQualifiedPackageConstants(index, ownBindings.Values);
        SeedImportedPackageParameters(def, index, ownBindings.Values);

        // Evaluate each declared value parameter in source order; its default expression
        // may reference earlier sibling parameters. TYPE parameters carry a type default
        // (e.g. Word T = Logic<8>;) rather than a value default, so bind their type text.
        foreach (var declaration in def.Parameters)
        {
            if (declaration.IsTypeParameter)
            {
                ownBindings.TypeValues[declaration.Name] = NormalizeTypeText(declaration.DefaultTypeText);
                continue;
            }

            // Each default evaluates against everything bound so far: package seeds and earlier
            // siblings, but not later ones.
            ownBindings.Values[declaration.Name] =
                RtlProjectConstantEvaluator.Evaluate(
                    declaration.ValueExpression, ownBindings.Values, def.ConstantFunctions);
        }

        return ownBindings;
    }

    /// <summary>
    /// Own-parameter defaults (name-to-value) for one definition, for callers
    /// that need only the default value map. Thin projection over
    /// <see cref="GetOwnBindings"/>.
    /// </summary>
    public static IReadOnlyDictionary<string, long?> GetOwnDefaults(RtlProjectModuleDefinition module, RtlProjectModuleIndex index)
        => GetOwnBindings(module, index).Values;

    private static void SeedQualifiedPackageConstants(RtlProjectModuleIndex index, Dictionary<string, long?> map)
    {
        // The qualified-constant table is a pure function of the index's package
        // definitions, so it is identical for every module being bound. Compute
        // it once per index and copy it in, instead of re-evaluating every
        // qualified package parameter on every GetOwnBindings call.
        if (index.QualifiedPackageConstants is null)
        {
            var qualified = new Dictionary<string, long?>(StringComparer.Ordinal);
            // Two passes so a qualified constant whose default expression uses another
            // package constant binds correctly even when definitions are visited
            // before their dependency.
            for (int pass = 0; pass < 2; pass++)
            {
                // Sorted package order keeps evaluation, and which entries need the retry pass,
                // deterministic.
                foreach (string pn in index.PackagesByName.Keys.OrderBy(k => k, StringComparer.Ordinal))
                {
                    var pkg = index.PackagesByName[pn];
                    foreach (var decl in pkg.Parameters)
                    {
                        // Keys take the form "pkg::NAME", which is distinct from the bare names
                        // that imports bind.
                        string qn = pn + "::" + decl.Name;
                        if (!qualified.TryGetValue(qn, out long? existing) || existing is null)
                            qualified[qn] = RtlProjectConstantEvaluator.Evaluate(decl.ValueExpression, qualified);
                    }
                }
            }

            index.QualifiedPackageConstants = qualified;
        }

        foreach (var (key, value) in index.QualifiedPackageConstants)
            map[key] = value;
    }

    private static void SeedImportedPackageParameters(RtlProjectModuleDefinition def, RtlProjectModuleIndex index, Dictionary<string, long?> map)
    {
        IEnumerable<HdlImportDeclarationNode>? imports;
        if (index.AstByDefinition.TryGetValue(def, out var astModuleNode))
            imports = astModuleNode.Children.OfType<HdlImportDeclarationNode>();
        else if (index.AstByInterfaceDefinition.TryGetValue(def, out var astInterfaceNode))
            imports = astInterfaceNode.Children.OfType<HdlImportDeclarationNode>();
        else return;

        foreach (var import in imports)
        {
            foreach (var (packageName, importedName) in import.Imports)
            {
                // An import from an unknown package binds nothing and reports nothing.
                if (!index.PackagesByName.TryGetValue(packageName, out var pkg)) continue;
                // A wildcard binds every parameter of the package, each evaluated against the map
                // as it grows. A later import overwrites an earlier binding with the same name.
                if (importedName == "*")
                {
                    foreach (var decl in pkg.Parameters)
                        map[decl.Name] = RtlProjectConstantEvaluator.Evaluate(decl.ValueExpression, map);
                    continue;
                }
                // A named import that is not a parameter of the package binds nothing.
                var importedParameter = pkg.Parameters.FirstOrDefault(pp => pp.Name == importedName);
                if (importedParameter is not null)
                    map[importedParameter.Name] = RtlProjectConstantEvaluator.Evaluate(importedParameter.ValueExpression, map);
            }
        }
    }

    /// <summary>
    /// Normalizes a captured type-expression text for comparison / binding: collapses
    /// all whitespace runs to single spaces and trims.
    /// </summary>
    internal static string NormalizeTypeText(string text)
        => string.Join(" ", text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Elaborates the module-instantiation graph ONE branch at a time with an
    /// ancestor chain. Each path leads to a single definition whose ports/parameters
    /// are evaluated in the inherited parameter scope; nothing is merged across
    /// occurrences of a module name.
    /// </summary>
    public static RtlProjectElaborationResult Elaborate(RtlProjectModuleIndex index, CancellationToken cancellationToken = default)
    {
        var result = new RtlProjectElaborationResult();
        // Port-shape cache keyed by elaboration-context signature.
        var shapeCache = new Dictionary<string, ElaboratedShape?>(StringComparer.Ordinal);
        var everVisited = new HashSet<string>(StringComparer.Ordinal);
        // Run-wide defparam bookkeeping for the orphan rule: a defparam is orphaned exactly
        // when it is collected from its origin context but never consumed by a matched
        // child instantiation at any depth.
        var tracking = new DefparamTracking();

        foreach (var rootName in RtlProjectModuleIndexBuilder.FindRootModules(index))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var rootDef = index.GetPrimaryDefinition(rootName);
            if (rootDef == null) continue;

            // Bind the root's own declared parameter defaults so nested
            // parameter-dependent widths (and the width-mismatch check) evaluate.
            var rootBindings = GetOwnBindings(rootDef, index);
            var context = new RtlProjectElaborationContext(
                rootName, rootDef, rootBindings.Values,
                rootBindings.TypeValues, null, 0, RtlIpComponentBoundary.EnclosingIp(null, rootName, index.IpComponentModules));
            ElaborateRecursive(context, new HashSet<string>(StringComparer.Ordinal), index, shapeCache, everVisited, result, tracking, cancellationToken);
        }

        // Modules never reached from any root: elaborate each once as its own root so
        // their instance graph still lands in the result.
        foreach (string name in index.DefinitionsByName.Keys.ToList())
        {
            // Keyed by name, so a module reached under any parameterization is skipped here.
            if (everVisited.Contains(name))
                continue;
            var def = index.GetPrimaryDefinition(name);
            if (def == null) continue;
            var bindings = GetOwnBindings(def, index);
            var context = new RtlProjectElaborationContext(
                name, def, bindings.Values,
                bindings.TypeValues, null, 0, RtlIpComponentBoundary.EnclosingIp(null, name, index.IpComponentModules));
            ElaborateRecursive(context, new HashSet<string>(StringComparer.Ordinal), index, shapeCache, everVisited, result, tracking, cancellationToken);
        }

        // Reported only after every walk, because a defparam may be consumed by any later root or
        // unreached module.
        ReportUnconsumedDefparams(tracking, result.Diagnostics);
        return result;
    }

    private static ElaboratedShape? ElaborateRecursive(
        RtlProjectElaborationContext context,
        HashSet<string> ancestorSet,
        RtlProjectModuleIndex index,
        Dictionary<string, ElaboratedShape?> shapeCache,
        HashSet<string> everVisited,
        RtlProjectElaborationResult result,
        DefparamTracking tracking,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var def = context.Definition;
        // This runs before the cache lookup, so a module reached only through a cache hit still
        // counts as visited and is not elaborated again as a root.
        everVisited.Add(def.Name);

        // A context signature already seen returns its cached shape (null while it is
        // still being expanded or when it could not be expanded).
        var signature = context.Signature;
        // A repeated signature returns its cached shape without walking its children again, so
        // instances below a second identical occurrence are not added to the result. A null
        // placeholder cached for a signature still being expanded stops re-entry here.
        if (shapeCache.TryGetValue(signature, out var hitInCache))
            return hitInCache;

        // TRUE cycle: this definition is already on the ancestor chain.
        if (ancestorSet.Contains(def.Name))
        {
            // The null is cached for this signature, so later lookups of it also return null.
            shapeCache[signature] = null; // placeholder prevents re-entrancy on the same signature.
            return null;
        }

        if (!index.AstByDefinition.TryGetValue(def, out var moduleNode))
        {
            shapeCache[signature] = null;
            return null;
        }

        shapeCache[signature] = null; // placeholder; overwritten with the resolved shape below.

        var effective = new ElaboratedShape();

        // Port widths use this context's bound values and are fixed before any child is expanded,
        // so the cached shape never depends on the recursion below.
        foreach (var port in def.Ports)
        {
            effective.Ports.Add(new RtlProjectElaboratedPort(
                port.Name,
                port.Direction,
                RtlProjectWidthCalculator.ComputePortTypeWidth(port, context.Values, index, def),
                RtlProjectWidthCalculator.ResolveNamedTypeSignedness(port.TypeText, index, def)));
        }

        // Inside a recognized IP component, diagnostics for this module's instances are
        // suppressed and its own defparams are not tracked for the orphan rule.
        bool insideIp = context.EnclosingIpComponent is not null && index.IpBlackBoxModules.Count > 0;
        // A null list suppresses diagnostics for overrides and instance edges. Defparam pins still
        // get the real list, because each pending defparam carries its own InsideIp flag from
        // where it was defined.
        var insideIpDiagnostics = insideIp ? null : result.Diagnostics;
        // Collect this module's OWN defparam directives while building its instance edges;
        // they are turned into pending defparams for this context right after.
        var collectedDefparams = new List<RtlProjectDefparamDirective>();
        var instances = RtlProjectModuleIndexBuilder.BuildInstanceEdgesForModule(
            def, moduleNode, def.Name, context.Values, insideIpDiagnostics, cancellationToken, collectedDefparams);

        var pendingHere = BuildPendingDefparams(context, tracking, collectedDefparams, insideIp);

        // The ancestor chain is copied per level, so sibling branches never see each other's names
        // and only true nesting counts as a cycle.
        var nextAncestors = new HashSet<string>(ancestorSet, StringComparer.Ordinal) { def.Name };

        foreach (var edge in instances)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Edges without an instantiation node are neither resolved nor recorded.
            if (edge.InstantiationNode is null) continue;

            // Match this module's pending defparams to the instance about to be bound. A
            // single remaining segment applies to this instance now; longer remainders pass
            // through to its children.
            var matched = MatchPendingDefparams(pendingHere, edge);
            var localDefparams = matched.Local;
            var passThroughDefparams = matched.PassThrough;

            var targetDef = index.GetPrimaryDefinition(edge.InstanceType);
            // A type that is neither a module nor an interface stays unresolved and gets no
            // instance record.
            if (targetDef is null)
            {
                // Not a module — may be an interface instantiation; record it as resolved so it
                // is never reported as an unresolved module and still appears in the instance
                // graph.
                if (index.InterfaceDefinitionsByName.TryGetValue(edge.InstanceType, out var iface))
                {
                    edge.IsResolved = true;
                    edge.ResolvedDefinition = iface;
                    var ifaceBindings = GetOwnBindings(iface, index);
                    // Overrides evaluate in the edge's own parameter context when it has one,
                    // otherwise in the parent's values.
                    BindParameters(edge, iface, edge.LocalParamContext ?? context.Values, ifaceBindings, localDefparams, index, insideIpDiagnostics, result.Diagnostics, tracking, context.Definition.ConstantFunctions);
                    string ifacePath = context.InstancePath + "." + edge.DisplayName;
                    // The interface is recorded but not recursed into. Its context exists only for
                    // its signature.
                    var ifaceContext = new RtlProjectElaborationContext(
                        ifacePath, iface, ifaceBindings.Values, ifaceBindings.TypeValues, passThroughDefparams,
                        context.Depth + 1, context.EnclosingIpComponent);
                    result.Instances.Add(new RtlProjectElaboratedInstance(
                        edge, ifaceBindings.Values, ifacePath, ifaceBindings.TypeValues, ifaceContext.Signature)
                    { EnclosingIpComponent = context.EnclosingIpComponent });
                }
                continue;
            }

            edge.IsResolved = true;
            edge.ResolvedDefinition = targetDef;
            // Fresh bindings per edge are needed because BindParameters mutates them, and the
            // child context then captures the result.
            var targetBindings = GetOwnBindings(targetDef, index);
            BindParameters(edge, targetDef, edge.LocalParamContext ?? context.Values, targetBindings, localDefparams, index, insideIpDiagnostics, result.Diagnostics, tracking, context.Definition.ConstantFunctions);

            string instancePath = context.InstancePath + "." + edge.DisplayName;
            var nextContext = new RtlProjectElaborationContext(
                instancePath,
                targetDef,
                targetBindings.Values,
                targetBindings.TypeValues,
                passThroughDefparams,
                context.Depth + 1,
                RtlIpComponentBoundary.EnclosingIp(context.EnclosingIpComponent, targetDef.Name, index.IpComponentModules));

            var childShape = ElaborateRecursive(nextContext, nextAncestors, index, shapeCache, everVisited, result, tracking, cancellationToken);

            var record = new RtlProjectElaboratedInstance(
                edge, targetBindings.Values, instancePath, targetBindings.TypeValues, nextContext.Signature)
            { EnclosingIpComponent = nextContext.EnclosingIpComponent };

            // A null shape, from a cycle or a missing syntax node, leaves the record without ports
            // and skips the width check.
            if (childShape != null)
            {
                record.Ports.AddRange(childShape.Ports);
            }

            // The record is added after the child's subtree has been walked, so descendants come
            // before their parent in the instance list.
            result.Instances.Add(record);

            if (childShape != null && insideIpDiagnostics != null)
            {
                CheckPortWidths(edge, childShape, context.Values, def, instancePath, insideIpDiagnostics, index);
            }
        }

        // This definition has now fully expanded; replace the placeholder with the resolved shape.
        shapeCache[signature] = effective;
        return effective;
    }

    /// <summary>
    /// Applies an instantiation's parameter-value assignment (`#(...)`) to the
    /// <paramref name="effective"/> value map: overrides are evaluated in
    /// <paramref name="parentEffectiveParams"/>, unpinned defaults are then
    /// re-evaluated, and the resulting values are copied back. No diagnostics are
    /// reported.
    /// </summary>
    internal static void ApplyOverrides(
        HdlModuleInstantiationNode instNode,
        RtlProjectModuleDefinition targetDef,
        IReadOnlyDictionary<string, long?> parentEffectiveParams,
        Dictionary<string, long?> effective)
    {
        // Seed a bindings view over the caller's effective dictionary, bind, then copy
        // the result back.
        var bindings = new RtlProjectParameterBindings();
        foreach (var kv in effective)
            bindings.Values[kv.Key] = kv.Value;
        // Seed each TYPE formal with its own declared type default.
        foreach (var p in targetDef.Parameters)
            if (p.IsTypeParameter)
                bindings.TypeValues[p.Name] = NormalizeTypeText(p.DefaultTypeText);

        // Same shared bind as BindParameters, without diagnostics.
        BindOverrides(instNode, targetDef, parentEffectiveParams, bindings, diagnostics: null, edge: null);
        // A null index skips the package re-seed. Passing true forces recomputation even when no
        // override applied.
        ReEvaluateUnpinned(targetDef, bindings, index: null, anyPinApplied: true);

        // Only value bindings are copied back; type bindings made here are discarded.
        effective.Clear();
        foreach (var kv in bindings.Values)
            effective[kv.Key] = kv.Value;
    }

    private static void BindParameters(
        RtlProjectInstanceReference edge,
        RtlProjectModuleDefinition targetDef,
        IReadOnlyDictionary<string, long?> evalScope,
        RtlProjectParameterBindings bindings,
        List<RtlProjectPendingDefparam> pins,
        RtlProjectModuleIndex index,
        List<HdlSyntaxError>? diagnostics,
        List<HdlSyntaxError>? pinDiagnostics,
        DefparamTracking tracking,
        IReadOnlyDictionary<string, HdlFunctionNode>? parentFunctions = null)
    {
        // 1) The `#(...)` overrides: named and ordered, value overrides re-evaluated in
        //    `evalScope`, type overrides bound as normalized text.
        bool anyOverrideApplied = BindOverrides(
            edge.InstantiationNode, targetDef, evalScope, bindings, diagnostics, edge, parentFunctions);

        // 2) defparam pins, with values already evaluated in their defining scope.
        anyOverrideApplied |= ApplyDefparamPins(pins, targetDef, bindings, pinDiagnostics, tracking);

        // 3) Re-evaluate unpinned parameters so defaults that reference a pinned parameter
        //    produce the derived value instead of the stale default computed before the pins.
        ReEvaluateUnpinned(targetDef, bindings, index, anyOverrideApplied);
    }

    /// <summary>
    /// Binds an instantiation's named and ordered `#(...)` overrides onto
    /// <paramref name="bindings"/>. Value overrides are evaluated in
    /// <paramref name="evalScope"/>; type overrides bind as normalized text. Each
    /// applied override pins its parameter. Unknown, localparam, duplicate, mixed,
    /// surplus and type/value-mismatched overrides are reported when
    /// <paramref name="diagnostics"/> is non-null. Returns whether any override was applied.
    /// </summary>
    private static bool BindOverrides(
        HdlModuleInstantiationNode instNode,
        RtlProjectModuleDefinition targetDef,
        IReadOnlyDictionary<string, long?> evalScope,
        RtlProjectParameterBindings bindings,
        List<HdlSyntaxError>? diagnostics,
        RtlProjectInstanceReference? edge,
        IReadOnlyDictionary<string, HdlFunctionNode>? parentFunctions = null)
    {
        var formalsByName = new Dictionary<string, RtlProjectParameterDeclaration>(StringComparer.Ordinal);
        foreach (var p in targetDef.Parameters)
        {
            // When a name is declared more than once, the first declaration is the one that named
            // overrides bind to.
            if (!formalsByName.ContainsKey(p.Name))
                formalsByName[p.Name] = p;
        }

        // Positional overrides skip localparams. With A, localparam B, C, the override #(1, 2)
        // binds A=1 and C=2.
        var overrideable = targetDef.Parameters.Where(p => !p.IsLocalparam).ToList();
        bool anyApplied = false;
        bool sawNamed = false;
        bool mixedReported = false;
        var namedSeen = new HashSet<string>(StringComparer.Ordinal);
        var firstNamedSite = new Dictionary<string, (int Line, int Column)>(StringComparer.Ordinal);
        int positionalIndex = 0;

        for (int i = 0; i < instNode.ParameterOverrideExpressions.Count; i++)
        {
            // These parallel lists may be shorter than the expression list. A missing name means
            // positional, a missing flag means value, and missing text means empty.
            string? name = i < instNode.ParameterOverrideNames.Count ? instNode.ParameterOverrideNames[i] : null;
            bool isType = i < instNode.ParameterOverrideIsType.Count && instNode.ParameterOverrideIsType[i];
            string raw = i < instNode.ParameterOverrideRawTexts.Count ? instNode.ParameterOverrideRawTexts[i] : "";
            var (line, column) = OverrideSite(instNode, i, edge);

            RtlProjectParameterDeclaration? formal;
            if (name is not null)
            {
                sawNamed = true;
                if (!formalsByName.TryGetValue(name, out formal))
                {
                    Report(diagnostics, edge, line, column,
                        $"Named parameter override '.{name}(...)' does not match any parameter of {TargetNoun(targetDef)} '{targetDef.Name}'; it was not applied.",
                        "PROJ0055", "Unknown parameter override", HdlDiagnosticSeverity.Warning,
                        new[] { targetDef.Name, name }, ModuleDefinitionLocation(targetDef));
                    continue;
                }

                if (formal.IsLocalparam)
                {
                    Report(diagnostics, edge, line, column,
                        $"'{name}' is a localparam of {TargetNoun(targetDef)} '{targetDef.Name}' and cannot " +
                        "be overridden by an instance parameter value assignment; the override was not applied.",
                        "V1364_0037", "localparam cannot be directly overridden", HdlDiagnosticSeverity.Error,
                        new[] { targetDef.Name, name }, DeclarationLocation(targetDef, formal, "Localparam"));
                    continue;
                }

                // A duplicate is reported but still applied below, so the last occurrence wins.
                if (!namedSeen.Add(name))
                {
                    var first = firstNamedSite[name];
                    Report(diagnostics, edge, line, column,
                        "Parameter '" + name + "' is overridden more than once in this instantiation; the last occurrence wins.",
                        "PROJ0056", "Duplicate parameter override", HdlDiagnosticSeverity.Warning,
                        new[] { targetDef.Name, name },
                        edge is null ? null : new HdlRelatedLocation(
                            "overrideSource", edge.FilePath, first.Line, first.Column,
                            "'" + name + "' first overridden here."));
                }
                else
                {
                    firstNamedSite[name] = (line, column);
                }
            }
            else
            {
                if (sawNamed)
                {
                    if (!mixedReported)
                    {
                        Report(diagnostics, edge, line, column,
                            "Positional parameter override follows a named override in this instantiation " +
                            $"of {TargetNoun(targetDef)} '{targetDef.Name}'; positional entries after a named " +
                            "entry were not applied.",
                            "PROJ0061", "Mixed ordered and named parameter overrides", HdlDiagnosticSeverity.Warning,
                            new[] { targetDef.Name }, ModuleDefinitionLocation(targetDef));
                        mixedReported = true;
                    }
                    positionalIndex++;
                    continue;
                }

                if (positionalIndex >= overrideable.Count)
                {
                    Report(diagnostics, edge, line, column,
                        $"Positional parameter override #{positionalIndex + 1} has no matching overrideable " +
                        $"parameter on {TargetNoun(targetDef)} '{targetDef.Name}' " +
                        $"({overrideable.Count} declared); it was not applied.",
                        "PROJ0057", "Too many positional parameter overrides", HdlDiagnosticSeverity.Warning,
                        new[] { targetDef.Name, (positionalIndex + 1).ToString() }, ModuleDefinitionLocation(targetDef));
                    positionalIndex++;
                    continue;
                }

                formal = overrideable[positionalIndex++];
            }

            // An empty named override `.P()` keeps the parameter's default.
            if (name is not null && !isType && raw.Length == 0
                && instNode.ParameterOverrideExpressions[i] is HdlEmptyExpressionNode)
                continue;

            if (formal.IsTypeParameter != isType)
            {
                // A bare identifier supplied to a TYPE formal may name a typedef.
                if (!formal.IsTypeParameter || !RawIsBareIdentifier(raw))
                {
                    Report(diagnostics, edge, line, column,
                        formal.IsTypeParameter
                            ? $"Parameter '{formal.Name}' of {TargetNoun(targetDef)} '{targetDef.Name}' is a TYPE " +
                              $"parameter, but a value expression '{raw}' was supplied; the override was not applied."
                            : $"Parameter '{formal.Name}' of {TargetNoun(targetDef)} '{targetDef.Name}' is a VALUE " +
                              $"parameter, but a type '{raw}' was supplied; the override was not applied.",
                        "PROJ0058", "Type/value parameter override mismatch", HdlDiagnosticSeverity.Warning,
                        new[] { targetDef.Name, formal.Name }, DeclarationLocation(targetDef, formal, "Parameter"));
                    continue;
                }
            }

            if (formal.IsTypeParameter)
                bindings.TypeValues[formal.Name] = NormalizeTypeText(raw);
            else
                bindings.Values[formal.Name] = RtlProjectConstantEvaluator.Evaluate(
                    instNode.ParameterOverrideExpressions[i], evalScope, parentFunctions);

            // Pinning keeps ReEvaluateUnpinned from recomputing this parameter from its default.
            bindings.Pinned.Add(formal.Name);
            anyApplied = true;
        }

        return anyApplied;
    }

    /// <summary>
    /// A raw type-override text that is a single bare identifier (e.g. <c>WORD</c> in
    /// <c>#(.FOO(WORD))</c>) — the case the typedef scope can supply; anything else
    /// (<c>Logic&lt;8&gt;</c>, fragments) is not a typedef name.
    /// </summary>
    private static bool RawIsBareIdentifier(string rawText)
    {
        string raw = rawText.Trim();
        if (raw.Length == 0)
            return false;
        // start [::identifier]* — a bare (possibly package-qualified) name
        // still passes; selects/signal refs, whitespace and expressions don't.
        foreach (var part in raw.Split("::", StringSplitOptions.None))
        {
            string p = part.Trim();
            if (p.Length == 0)
                return false;
            if (!char.IsLetter(p[0]) && p[0] != '_')
                return false;
            if (!p.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '$'))
                return false;
        }
        return true;
    }

    private static string TargetNoun(RtlProjectModuleDefinition def)
        => def.IsInterface ? "interface" : "module";

    private static (int Line, int Column) OverrideSite(HdlModuleInstantiationNode instNode, int i, RtlProjectInstanceReference? edge)
    {
        var span = i < instNode.ParameterOverrideExpressions.Count
            ? instNode.ParameterOverrideExpressions[i].Span
            : HdlAstSourceSpan.Unknown;
        // A span with no line falls back to the instance's location, and to (0, 0) without an
        // edge.
        if (span.StartLine > 0)
            return (span.StartLine, span.StartColumn);
        return edge is null ? (0, 0) : (edge.Line, edge.Column);
    }

    private static HdlRelatedLocation ModuleDefinitionLocation(RtlProjectModuleDefinition targetDef)
        => new HdlRelatedLocation(
            "moduleDefinition", targetDef.FilePath, targetDef.Line, targetDef.Column,
            "'" + targetDef.Name + "' declared here.");

    private static HdlRelatedLocation DeclarationLocation(RtlProjectModuleDefinition targetDef, RtlProjectParameterDeclaration formal, string noun)
        => new HdlRelatedLocation(
            "declaration", targetDef.FilePath, formal.Line, formal.Column,
            noun + " '" + formal.Name + "' declared here.");

    private static void Report(
        List<HdlSyntaxError>? diagnostics, RtlProjectInstanceReference? edge, int line, int column,
        string message, string ruleId, string ruleTitle,
        HdlDiagnosticSeverity severity = HdlDiagnosticSeverity.Warning, string[]? stableArgs = null,
        HdlRelatedLocation? related = null)
    {
        // Diagnostics are optional: library-only consumers pass a null list and the
        // binding still applies.
        if (diagnostics is null || edge is null)
            return;
        var d = RtlProjectModuleIndexBuilder.MakeDiagnostic(
            edge.FilePath, RtlLanguage.Verilog, line > 0 ? line : edge.Line,
            message, ruleId, ruleTitle, severity, column);
        if (stableArgs is not null)
            d.StableArguments = stableArgs;
        if (related is not null)
            d.RelatedLocations.Add(related);
        d.RelatedLocations.Add(new HdlRelatedLocation(
            "overrideSource", edge.FilePath, edge.Line, edge.Column,
            "Instance '" + edge.DisplayName + "' instantiated here."));
        diagnostics.Add(d);
    }

    private static readonly List<RtlProjectPendingDefparam> EmptyPendingList = [];

    /// <summary>
    /// Builds the defparams pending at this context: those passed down from ancestors
    /// plus this definition's own directives, each evaluated in this scope. Own
    /// directives are recorded for the orphan rule unless inside an IP component.
    /// </summary>
    private static List<RtlProjectPendingDefparam> BuildPendingDefparams(
        RtlProjectElaborationContext context,
        DefparamTracking tracking,
        IReadOnlyList<RtlProjectDefparamDirective>? scopedDefparams = null,
        bool insideIp = false)
    {
        int scopedCount = scopedDefparams?.Count ?? 0;
        // The shared empty list is returned here and from the matcher, so callers must never add
        // to these lists.
        if (context.PendingDefparams.Count == 0 && context.Definition.Defparams.Count == 0 && scopedCount == 0)
            return EmptyPendingList;

        // The inherited list is copied so this context's own directives never leak into the
        // ancestor's list.
        var pending = new List<RtlProjectPendingDefparam>(context.PendingDefparams);
        var own = scopedCount == 0
            ? (IEnumerable<RtlProjectDefparamDirective>)context.Definition.Defparams
            : context.Definition.Defparams.Concat(scopedDefparams!);
        foreach (var directive in own)
        {
            // Recording happens before the segment check, so directives aimed at the own module
            // still reach the orphan report.
            if (!insideIp)
                tracking.RecordDirective(directive);

            // A leading segment may name the defining module itself; it is stripped.
            var segments = directive.PathSegments;
            // For example, "top.u1.W" written inside module top becomes ["u1", "W"].
            if (segments.Count >= 2 && segments[0] == context.Definition.Name)
                segments = segments.Skip(1).ToList();

            // One segment left means the parameter belongs to the defining module itself. Such a
            // directive is never made pending, stays unconsumed, and is reported at the end with
            // this detail.
            if (segments.Count < 2)
            {
                if (!insideIp)
                    tracking.RecordFailure(directive, "a defparam targeting a parameter of its own module is not applied this version");
                continue;
            }

            // The value is fixed once in the defining scope. Descendants receive the number, not
            // the expression.
            long? constant = directive.HasPreEvaluatedValue
                ? directive.PreEvaluatedValue
                : RtlProjectConstantEvaluator.Evaluate(directive.ValueExpression, context.Values);
            pending.Add(new RtlProjectPendingDefparam(directive, segments, constant) { InsideIp = insideIp });
        }

        return pending;
    }

    /// <summary>
    /// Pairs this module's pending defparams against the instance about to be bound.
    /// Each pending defparam's remaining path segments are matched against the
    /// instance's written path split on '.'.
    /// </summary>
    private static (List<RtlProjectPendingDefparam> Local, List<RtlProjectPendingDefparam> PassThrough) MatchPendingDefparams(
        List<RtlProjectPendingDefparam> pendingHere,
        RtlProjectInstanceReference edge)
    {
        if (pendingHere.Count == 0)
            return (EmptyPendingList, EmptyPendingList);

        // Both lists are created lazily on an actual match, since most instances are unmatched.
        // The prefix test compares exact, case-sensitive segments.
        List<RtlProjectPendingDefparam>? local = null;
        List<RtlProjectPendingDefparam>? passThrough = null;
        // A written path such as "g.u1" yields two segments that must all prefix the pending path.
        var instSegments = edge.DisplayName.Split('.');
        foreach (var pending in pendingHere)
        {
            var segs = pending.RemainingSegments;
            // The pending path needs at least one segment beyond the instance path, because its
            // last segment names the parameter.
            if (segs.Count <= instSegments.Length)
                continue;
            bool prefix = true;
            for (int s = 0; s < instSegments.Length; s++)
            {
                if (!string.Equals(segs[s], instSegments[s], StringComparison.Ordinal))
                {
                    prefix = false;
                    break;
                }
            }

            if (!prefix)
                continue;
            var remaining = segs.Skip(instSegments.Length).ToList();
            // For example, pending ["u1", "sub", "W"] against instance "u1" passes ["sub", "W"]
            // down, and it becomes local ["W"] at instance "sub". A defparam matching no edge here
            // is never passed further and ends unconsumed.
            if (remaining.Count == 1)
                (local ??= []).Add(new RtlProjectPendingDefparam(pending.Source, remaining, pending.Value) { InsideIp = pending.InsideIp });
            else
                (passThrough ??= []).Add(new RtlProjectPendingDefparam(pending.Source, remaining, pending.Value) { InsideIp = pending.InsideIp });
        }

        return (local ?? EmptyPendingList, passThrough ?? EmptyPendingList);
    }

    /// <summary>
    /// Applies the instance's defparam pins over its own (`#(...)`-overridden) effective scope.
    /// A pin must name a value PARAMETER of the target definition (localparam or type-parameter
    /// targets get their diagnostic and are never assigned), and the LAST assignment in source
    /// order wins (a conflicting re-assignment warns). Values were pre-evaluated by the defining
    /// scope at registration. Returns whether any defparam applied.
    /// </summary>
    private static bool ApplyDefparamPins(
        List<RtlProjectPendingDefparam> pins,
        RtlProjectModuleDefinition targetDef,
        RtlProjectParameterBindings bindings,
        List<HdlSyntaxError>? diagnostics,
        DefparamTracking tracking)
    {
        if (pins.Count == 0)
            return false;

        bool applied = false;
        // Conflicting-assignment tracking per parameter name: the last assignment in source order wins, an
        // earlier different value warns (related to that earlier directive).
        var lastPerParam = new Dictionary<string, RtlProjectPendingDefparam>(StringComparer.Ordinal);
        // Apply in source order (file, then line/column) so the last-wins rule is deterministic
        // regardless of enumeration order.
        foreach (var pin in pins
            .OrderBy(p => p.Source.FilePath, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.Source.Line)
            .ThenBy(p => p.Source.Column))
        {
            var remaining = pin.RemainingSegments;
            // Matching leaves exactly one segment for local pins: the parameter name.
            string paramName = remaining[^1];

            RtlProjectParameterDeclaration? formal = targetDef.Parameters.FirstOrDefault(p => p.Name == paramName);

            // This is not marked consumed, so it is reported at the end with this detail unless
            // another context consumes it.
            if (formal is null)
            {
                tracking.RecordFailure(pin.Source,
                    $"instance path resolves, but '{paramName}' is not a parameter of {TargetNoun(targetDef)} '{targetDef.Name}'");
                continue;
            }

            // A defparam may name ONLY a parameter whose value can be overridden: a localparam is fixed
            // and a TYPE parameter carries a type, not a value.
            if (formal.IsLocalparam)
            {
                var locd = RtlProjectModuleIndexBuilder.MakeDiagnostic(pin.Source.FilePath, targetDef.Language, pin.Source.Line,
                    $"defparam target '{pin.Source.TargetText}' is a localparam of {TargetNoun(targetDef)} '{targetDef.Name}' and cannot be overridden.",
                    "V1364_0037", "localparam cannot be directly overridden", HdlDiagnosticSeverity.Error, pin.Source.Column);
                locd.StableArguments = new[] { pin.Source.TargetText };
                locd.RelatedLocations.Add(new HdlRelatedLocation("declaration", targetDef.FilePath, formal.Line, formal.Column,
                    "Localparam '" + paramName + "' declared here."));
                if (!pin.InsideIp)
                    diagnostics?.Add(locd);
                // Consumed even though nothing is assigned, so a defparam aimed at a localparam
                // gets this error and no orphan report.
                tracking.MarkConsumed(pin.Source);
                continue;
            }

            if (formal.IsTypeParameter)
            {
                var typed = RtlProjectModuleIndexBuilder.MakeDiagnostic(pin.Source.FilePath, targetDef.Language, pin.Source.Line,
                    "defparam target '" + pin.Source.TargetText + "' is a TYPE parameter; defparam can only assign value parameters.",
                    "PROJ0058", "Type/value parameter override mismatch", HdlDiagnosticSeverity.Warning, pin.Source.Column);
                typed.StableArguments = new[] { pin.Source.TargetText };
                if (!pin.InsideIp)
                    diagnostics?.Add(typed);
                tracking.MarkConsumed(pin.Source);
                continue;
            }

            if (lastPerParam.TryGetValue(paramName, out var prior))
            {
                // A repeated assignment with the same value is accepted silently.
                if (prior.Value != pin.Value)
                {
                    var conflict = RtlProjectModuleIndexBuilder.MakeDiagnostic(pin.Source.FilePath, targetDef.Language, pin.Source.Line,
                        "defparam target '" + pin.Source.TargetText + "' is assigned more than once with different values; this " +
                        "assignment (latest in source order) wins.", "PROJ0060", "Conflicting defparam assignments",
                        HdlDiagnosticSeverity.Warning, pin.Source.Column);
                    conflict.StableArguments = new[] { pin.Source.TargetText };
                    conflict.RelatedLocations.Add(new HdlRelatedLocation("overrideSource", prior.Source.FilePath, prior.Source.Line, prior.Source.Column,
                        "Earlier conflicting defparam here."));
                    if (!pin.InsideIp)
                        diagnostics?.Add(conflict);
                }
            }

            // Pins run after the `#(...)` overrides, so a defparam overwrites an instance override
            // of the same parameter.
            bindings.Values[paramName] = pin.Value; // pre-evaluated in the DEFINING scope at registration
            bindings.Pinned.Add(paramName);
            lastPerParam[paramName] = pin;
            tracking.MarkConsumed(pin.Source);
            applied = true;
        }

        return applied;
    }

    /// <summary>
    /// Re-evaluates a target's unpinned value defaults after any override or defparam pin
    /// applied, so defaults keyed on a pinned name bind against the pinned value. No-op when
    /// nothing applied.
    /// </summary>
    private static void ReEvaluateUnpinned(RtlProjectModuleDefinition targetDef, RtlProjectParameterBindings bindings, RtlProjectModuleIndex? index, bool anyPinApplied)
    {
        // Without any applied override or pin, the defaults from GetOwnBindings are already
        // current.
        if (!anyPinApplied)
            return;
        // Imported package constants are re-seeded over the bindings BEFORE unpinned
        // defaults evaluate, so the recomputed defaults see them.
        if (index is not null)
        {
            // Re-seeding goes into a copy, and only unpinned keys are copied back, so package
            // values never clobber an override or pin.
            var seeded = new Dictionary<string, long?>(bindings.Values, StringComparer.Ordinal);
            SeedImportedPackageParameters(targetDef, index!, seeded);
            foreach (var (key, value) in seeded)
                if (!bindings.Pinned.Contains(key))
                    bindings.Values[key] = value;
        }
        // Source order lets a recomputed default see already-recomputed earlier siblings. Type
        // parameters are never recomputed.
        foreach (var p in targetDef.Parameters)
        {
            if (p.IsTypeParameter || bindings.Pinned.Contains(p.Name))
                continue;
            bindings.Values[p.Name] = RtlProjectConstantEvaluator.Evaluate(
                p.ValueExpression, bindings.Values, targetDef.ConstantFunctions);
        }
    }

    /// <summary>
    /// Reports defparam directives that were never consumed by a matched instance anywhere in the
    /// elaborated hierarchy. Each is reported exactly once, with its recorded failure detail when
    /// one exists.
    /// </summary>
    private static void ReportUnconsumedDefparams(
        DefparamTracking tracking,
        List<HdlSyntaxError>? diagnostics)
    {
        // A directive consumed in any context is skipped, even if another context recorded a
        // failure for it. Sorting makes the report order deterministic.
        foreach (var directive in tracking.AllCollected
            .Where(d => !tracking.IsConsumed(d))
            .OrderBy(d => d.FilePath, StringComparer.OrdinalIgnoreCase)
            .ThenBy(d => d.Line)
            .ThenBy(d => d.Column))
        {
            string? detail = tracking.FailureDetail(directive);
            string message = detail is not null
                ? $"defparam target '{directive.TargetText}' was not applied: {detail}."
                : "defparam target '" + directive.TargetText + "' does not resolve to an instance parameter anywhere in the elaborated hierarchy; it was not applied.";
            var d = RtlProjectModuleIndexBuilder.MakeDiagnostic(directive.FilePath, RtlLanguage.Verilog, directive.Line, message,
                "PROJ0059", "Unresolved defparam target", HdlDiagnosticSeverity.Warning, directive.Column);
            d.StableArguments = new[] { directive.TargetText };
            diagnostics?.Add(d);
        }
    }

    private static void CheckPortWidths(
        RtlProjectInstanceReference edge,
        ElaboratedShape childShape,
        IReadOnlyDictionary<string, long?> parentEffectiveParams,
        RtlProjectModuleDefinition parentDef,
        string instancePath,
        List<HdlSyntaxError> diagnostics,
        RtlProjectModuleIndex index)
    {
        // Only the first instance node of the instantiation is width-checked.
        var instNode = edge.InstantiationNode!.Children.OfType<HdlModuleInstanceNode>().FirstOrDefault();
        if (instNode is null)
            return;

        var portNames = childShape.Ports.Select(p => p.Name).ToList();
        int positionalIndex = 0;

        // Unnamed connections bind to the child's ports in declaration order.
        var matches = RtlProjectWildcardConnections.Effective(
            edge.InstantiationNode!, instNode, edge.ResolvedDefinition ?? parentDef, index.ScopeByDefinition.GetValueOrDefault(parentDef), edge, null);
        foreach (var connection in matches)
        {
            string? formalName = connection.FormalName;
            if (formalName is null)
            {
                // Surplus positional connections are skipped but still advance the index.
                if (positionalIndex >= portNames.Count)
                {
                    positionalIndex++;
                    continue;
                }
                formalName = portNames[positionalIndex++];
            }

            var port = childShape.Ports.FirstOrDefault(p => p.Name == formalName);
            // A port of unknown width, or a name not on the child, is not checked.
            if (port is null || port.Width is null)
                continue;

            // The child port width comes from the child's bound values, while the connected signal
            // is sized with the parent's values.
            var actualWidth = RtlProjectWidthCalculator.ComputeConnectedSignalWidth(connection.Expression, parentDef, parentEffectiveParams);
            if (actualWidth is null) continue;

            if (actualWidth.Value != port.Width.Value)
            {
                var seg = connection.Span;
                // A connection without a line is reported at the instance's line.
                int line = seg.StartLine > 0 ? seg.StartLine : edge.Line;
                var diagnostic = RtlProjectModuleIndexBuilder.MakeDiagnostic(
                    edge.FilePath,
                    RtlLanguage.Verilog,
                    line,
                    $"Port width mismatch at instance '{instancePath}' (module '{edge.InstanceType}') - " +
                    $"port '{formalName}' is effectively {port.Width.Value}-bit, but the connected " +
                    $"signal '{connection.ActualText}' is {actualWidth.Value}-bit.",
                    "PROJ0005",
                    "Elaborated port width mismatch");
                diagnostic.StableArguments = new[] { instancePath, formalName };

                var definition = edge.ResolvedDefinition;
                if (definition is not null)
                {
                    diagnostic.RelatedLocations.Add(new HdlRelatedLocation(
                        "moduleDefinition",
                        definition.FilePath,
                        definition.Line,
                        definition.Column,
                        $"Module '{edge.InstanceType}' declared here."));

                    var portDecl = definition.Ports.FirstOrDefault(
                        p => p.Name == formalName);

                    if (portDecl is not null)
                    {
                        diagnostic.RelatedLocations.Add(new HdlRelatedLocation(
                            "portDefinition",
                            definition.FilePath,
                            portDecl.Line,
                            portDecl.Column,
                            $"Port '{formalName}' declared here."));
                    }
                }

                diagnostic.RelatedLocations.Add(new HdlRelatedLocation(
                    "instance",
                    edge.FilePath,
                    edge.Line,
                    edge.Column,
                    $"Instance '{instancePath}' declared here."));

                diagnostics.Add(diagnostic);
            }
        }
    }

    /// <summary>
    /// Value bindings, type bindings and the set of parameters pinned by an
    /// override or defparam for one definition or instance.
    /// </summary>
    internal sealed class RtlProjectParameterBindings
    {
        public Dictionary<string, long?> Values { get; } = new(StringComparer.Ordinal);

        public Dictionary<string, string> TypeValues { get; } = new(StringComparer.Ordinal);

        public HashSet<string> Pinned { get; } = new(StringComparer.Ordinal);
    }

    private sealed class ElaboratedShape
    {
        public List<RtlProjectElaboratedPort> Ports { get; } = new();
    }

    /// <summary>
    /// Run-wide record of collected, consumed and failed defparam directives, keyed by
    /// each directive's source key.
    /// </summary>
    private sealed class DefparamTracking
    {
        private readonly HashSet<string> _consumed = new(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _failureDetail = new(StringComparer.Ordinal);
        private readonly HashSet<string> _seen = new(StringComparer.Ordinal);

        public List<RtlProjectDefparamDirective> AllCollected { get; } = new();

        public void RecordDirective(RtlProjectDefparamDirective directive)
        {
            // The same directive collected from several contexts is listed once.
            if (_seen.Add(directive.SourceKey))
                AllCollected.Add(directive);
        }

        public void MarkConsumed(RtlProjectDefparamDirective directive)
            => _consumed.Add(directive.SourceKey);

        // The first recorded failure detail is kept.
        public void RecordFailure(RtlProjectDefparamDirective directive, string detail)
        {
            if (!_failureDetail.ContainsKey(directive.SourceKey))
                _failureDetail[directive.SourceKey] = detail;
        }

        public bool IsConsumed(RtlProjectDefparamDirective directive)
            => _consumed.Contains(directive.SourceKey);

        public string? FailureDetail(RtlProjectDefparamDirective directive)
            => _failureDetail.TryGetValue(directive.SourceKey, out var detail) ? detail : null;
    }
}
