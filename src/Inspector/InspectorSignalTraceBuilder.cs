using TalnoLor.Analysis;
using TalnoLor.Constraints;
using TalnoLor.HdlEngine.Analysis;
using TalnoLor.HdlEngine.Ast;
using TalnoLor.HdlEngine.SymbolInfo;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.Inspector;

/// <summary>
/// Builds the hierarchical model that answers "which pin is this signal
/// driving, and where does it come from" for the selected item.
///
/// A port mapping <c>.data(cntr)</c> inside instance <c>mux</c> of module
/// <c>top</c> relates the names <c>data</c>, <c>cntr</c> and <c>mux</c>; within
/// the analysis tables they are one connection, described separately from each
/// side. Neither side is a child of the other, so the model is a tree whose
/// crossing nodes each hold the node on the far side of the connection.
///
/// The builder never reads a file or performs analysis. Every fact it uses was
/// already in memory. Where the analysis stops resolving a name it does not
/// guess; it emits an honest node and does not descend.
/// </summary>
internal static class InspectorSignalTraceBuilder
{
    /// <summary>Maximum number of boundary crossings on one path from a root.</summary>
    internal const int MaxDepth = 12;

    /// <summary>
    /// Cap on the nodes discovery collects and on the trace nodes emitted.
    /// </summary>
    internal const int MaxSteps = 200;

    /// <summary>Maximum number of write or read rows listed for one signal.</summary>
    internal const int MaxReferenceSteps = 32;

    /// <summary>
    /// One budget is shared by every node and row of one trace. It is created once per Walk and
    /// never refilled.
    /// </summary>
    private sealed class TraceBudget
    {
        public bool LimitHit;

        public int Remaining = MaxSteps;

        public bool TryTake()
        {
            // LimitHit is set only when a take is refused, not when the last unit is taken. Once
            // Remaining is 0, every later call fails.
            if (Remaining <= 0)
            {
                LimitHit = true;
                return false;
            }

            Remaining--;
            return true;
        }
    }

    /// <summary>
    /// One signal of one module definition, with the instantiation the walk
    /// entered that definition through, if any.
    /// </summary>
    private readonly record struct TraceNode(
        RtlProjectModuleDefinition Definition,
        string Name,
        RtlProjectInstanceReference EnteredVia = null);

    /// <summary>
    /// Builds the trace.
    ///
    /// <paramref name="targetIdentity"/> and <paramref name="hierarchyStamp"/>
    /// identify one selection and one project revision, exactly as they do for
    /// the upstream view.
    /// </summary>
    public static InspectorSignalTrace Build(
        HdlSymbolInfo symbol,
        RtlProjectModuleIndex moduleIndex,
        ConstraintDesignIndex constraints = null,
        string targetIdentity = "",
        long hierarchyStamp = -1,
        ProjectAnalysisScopeSnapshot scope = null)
    {
        InspectorSignalTrace trace = BuildUnstamped(symbol, moduleIndex, constraints, scope);
        // With both left at their defaults the trace stays unstamped. Otherwise the trace and its
        // hierarchy get the same identity and stamp, so a consumer comparing either one sees the
        // same selection.
        if (targetIdentity.Length == 0 && hierarchyStamp < 0)
        {
            return trace;
        }

        return trace with
        {
            TargetIdentity = targetIdentity,
            HierarchyStamp = hierarchyStamp,
            Hierarchy = trace.Hierarchy with
            {
                TargetIdentity = targetIdentity,
                HierarchyStamp = hierarchyStamp
            }
        };
    }

    private static InspectorSignalTrace BuildUnstamped(
        HdlSymbolInfo symbol,
        RtlProjectModuleIndex moduleIndex,
        ConstraintDesignIndex constraints,
        ProjectAnalysisScopeSnapshot scope)
    {
        // These are the same signal-like kinds SymbolKeyFor accepts when it matches index entries.
        if (symbol.Kind is not (HdlSymbolKind.Net or HdlSymbolKind.Variable
            or HdlSymbolKind.Port or HdlSymbolKind.Integer))
        {
            return Unavailable(
                "The Trace view follows signals and ports. It does not apply to this item.");
        }

        if (moduleIndex == null)
        {
            return Unavailable(
                "The project analysis does not include this signal. "
                + "Run Check Project (Shift+F7), then select the signal again.");
        }

        // A signal declared inside a procedural block is reported as a
        // module-level name by the flat index but cannot be connected across a
        // boundary. Refuse rather than trace the wrong declaration.
        if (symbol.ScopePath.Contains('›', StringComparison.Ordinal))
        {
            return Unavailable(
                "This signal is declared in an inner scope. The trace follows module-level "
                + "signals and ports.");
        }

        // A file outside the design is left out of the source set, so its module
        // never reaches the index and the component search below would fail to
        // match it for a reason that has nothing to do with the selection. Say the
        // reason directly rather than reporting a stale analysis.
        if (scope?.ExcludedPaths is { Count: > 0 } && scope.ExcludedPaths.Contains(
                RtlProjectModuleIndexBuilder.NormalizePath(symbol.FilePath)))
        {
            return Unavailable(
                "This signal is declared in a file outside the active design, so the trace does not follow it. "
                + "Change the top module, or enable \"Analyze files outside the active design\" in Settings, "
                + "then run Check Project (Shift+F7).");
        }

        RtlProjectModuleDefinition owningDefinition = FindOwningDefinition(symbol, moduleIndex);
        if (owningDefinition == null)
        {
            return Unavailable(
                "The project analysis does not include this signal. "
                + "Run Check Project (Shift+F7), then select the signal again.");
        }

        // A module may declare a port and an internal signal with the same name,
        // which is a compile error but common during editing. Make sure the
        // selected symbol is the module-level declaration.
        if (!DeclaresAtModuleLevel(owningDefinition, symbol.Name, moduleIndex))
        {
            return Unavailable(
                "The project analysis does not include this signal. "
                + "Run Check Project (Shift+F7), then select the signal again.");
        }

        // The definition found may be in the declaration's file rather than the selection's own
        // file (see FindOwningDefinition), so its file is checked here in addition to the check
        // above.
        if (!InScope(owningDefinition, scope))
        {
            return Unavailable(
                "This signal is declared in a file outside the active design, so the trace does not follow it. "
                + "Change the top module, or enable \"Analyze files outside the active design\" in Settings, "
                + "then run Check Project (Shift+F7).");
        }

        // This uses the same key format as the component and Visited, so IsSelected can be decided
        // by comparing strings.
        string selectedKey = Key(owningDefinition, symbol.Name);

        // 1. Discover everything reachable across port connections in either
        //    direction. Decisions made here feed the shape of what is shown, so
        //    the walk completes before rendering.
        var component = new Dictionary<string, TraceNode>(StringComparer.Ordinal);

        // Nodes recorded as driven by a neighbour. A node not in this set is
        // driven by nothing the analysis recorded and is shown as a root.
        var hasSource = new HashSet<string>(StringComparer.Ordinal);

        bool budgetHitDuringDiscovery = Discover(
            new TraceNode(owningDefinition, symbol.Name),
            moduleIndex, scope, component, hasSource);

        // 2. Roots: the nodes nothing in the component drives, in a stable order.
        //    Nodes the roots do not reach are emitted afterwards.
        List<TraceNode> roots = component
            .Where(entry => !hasSource.Contains(entry.Key))
            .Select(entry => entry.Value)
            .OrderBy(node => node.Definition.FilePath, StringComparer.OrdinalIgnoreCase)
            .ThenBy(node => node.Definition.Line)
            .ThenBy(node => node.Name, StringComparer.Ordinal)
            .ToList();

        // 3. Emit from each root, then from every component node not yet shown.
        var walk = new Walk(moduleIndex, symbol.FilePath, selectedKey, constraints, scope, component);

        var rootNodes = new List<InspectorTraceNode>();
        for (int i = 0; i < roots.Count; i++)
        {
            TraceNode root = roots[i];
            // The key uses rootNodes.Count rather than i, so keys stay dense when a root yields
            // null. The sweep below continues the same numbering.
            InspectorTraceNode node = walk.EmitNode(
                root.Definition,
                root.Name,
                $"root#{rootNodes.Count}",
                Array.Empty<InspectorTracePathStep>(),
                root.EnteredVia);

            if (node == null)
            {
                continue;
            }

            // Only nodes nothing in the component drives are flagged as origins. Nodes the sweep
            // emits later are not.
            rootNodes.Add(node with { IsOrigin = true });
        }

        // The discovery result is merged only after the roots are emitted, so the roots appear
        // regardless. From here on it stops the sweep below and makes the limit note appear.
        walk.Budget.LimitHit |= budgetHitDuringDiscovery;

        // Each pass emits the ordinally smallest key not yet visited, so the order does not depend
        // on dictionary order. EmitNode marks that key visited on its first call, even when it
        // returns null, so every pass makes progress. Because the component holds at most MaxSteps
        // keys, the linear scan per pass stays small.
        while (!walk.Budget.LimitHit && walk.Budget.Remaining > 0)
        {
            string nextKey = null;
            foreach (var key in component.Keys)
            {
                if (walk.Visited.Contains(key)) continue;
                if (nextKey == null || string.CompareOrdinal(key, nextKey) < 0)
                    nextKey = key;
            }
            if (nextKey == null)
            {
                break;
            }

            TraceNode node = component[nextKey];
            InspectorTraceNode child = walk.EmitNode(
                node.Definition,
                node.Name,
                $"root#{rootNodes.Count}",
                Array.Empty<InspectorTracePathStep>(),
                node.EnteredVia);

            if (child == null)
            {
                continue;
            }

            rootNodes.Add(child with { IsOrigin = false });
        }

        var hierarchy = new InspectorTraceHierarchy
        {
            Origin = new InspectorTraceOrigin(
                symbol.SymbolKey,
                symbol.Name,
                ScopeOf(owningDefinition),
                symbol.Kind,
                SignalLink(owningDefinition, symbol.Name, moduleIndex, symbol.FilePath)),
            Roots = rootNodes,
            Notes = new[]
            {
                "Each step is an instance port mapping or a signal reference the project "
                + "analysis recorded. Established by static analysis; not a simulation, and "
                + "not a statement about behaviour at run time."
            }
        };

        // This is flattened before the limit note is added, so the check below can tell whether
        // the selected signal made it into the emitted steps.
        List<InspectorTraceStep> steps = InspectorTraceStepProjection.Flatten(hierarchy);

        bool hitLimit = walk.Budget.LimitHit;
        // This is the number of budget units taken. Example: 200 units, all spent, leaves
        // Remaining 0, so the note reads 200.
        string limitNote = hitLimit
            ? $"The trace was stopped after {MaxSteps - walk.Budget.Remaining} steps. What is "
                + "shown is complete up to this point; branches past the limit are not shown."
            : null;

        if (hitLimit && !steps.Any(step => step.IsSelectedSignal))
        {
            limitNote += " The selected signal lies beyond this limit.";
        }

        hierarchy = hierarchy with { LimitNote = limitNote };
        return new InspectorSignalTrace
        {
            Hierarchy = hierarchy,
            Steps = steps,
            LimitNote = limitNote,
            Notes = hierarchy.Notes
        };
    }

    private static InspectorSignalTrace Unavailable(string reason)
    {
        // The reason is set on both the trace and its hierarchy, and there are no roots or steps.
        return new InspectorSignalTrace
        {
            Hierarchy = new InspectorTraceHierarchy { UnavailableReason = reason },
            UnavailableReason = reason
        };
    }

    /// <summary>
    /// Finds the module that declares the selected signal, using the scope the
    /// symbol index records for it.
    /// </summary>
    private static RtlProjectModuleDefinition FindOwningDefinition(
        HdlSymbolInfo symbol,
        RtlProjectModuleIndex moduleIndex)
    {
        // The scope path is expected to end in the module name after the last space. For example,
        // "module top" gives "top". A path with no space, or ending in one after trimming, yields
        // null.
        string scopePath = symbol.ScopePath.Trim();

        int lastSpaceIndex = scopePath.LastIndexOf(' ');
        if (lastSpaceIndex < 0 || lastSpaceIndex == scopePath.Length - 1)
        {
            return null;
        }

        string moduleName = scopePath[(lastSpaceIndex + 1)..];
        if (!moduleIndex.DefinitionsByName.TryGetValue(moduleName, out List<RtlProjectModuleDefinition> byName))
        {
            return null;
        }

        // A module name can be declared in several files, so the match must be in the selection's
        // own file. The declaration's file is the second choice.
        RtlProjectModuleDefinition definition = byName
            .FirstOrDefault(d => RtlProjectFilePolicy.AreSameFile(d.FilePath, symbol.FilePath));

        if (definition == null)
        {
            string declared = symbol.Declaration?.FilePath;
            if (declared is not { Length: > 0 })
            {
                return null;
            }

            definition = byName.FirstOrDefault(d => RtlProjectFilePolicy.AreSameFile(d.FilePath, declared));
        }

        return definition;
    }

    private static bool DeclaresAtModuleLevel(
        RtlProjectModuleDefinition definition,
        string name,
        RtlProjectModuleIndex moduleIndex)
    {
        // Only the module scope's own declarations count, so a same-named declaration in an inner
        // block does not make the name module-level.
        if (moduleIndex.TryGetScope(definition, out HdlScope scope))
        {
            return scope.FindLocal(name) != null;
        }

        // A definition without a built scope still exposes its port and signal
        // lists; use those rather than declaring the lookup unanswerable.
        return definition.Ports.Any(p => string.Equals(p.Name, name, StringComparison.Ordinal))
            || definition.Signals.Any(s => string.Equals(s.Name, name, StringComparison.Ordinal));
    }

    /// <summary>
    /// Breadth-first collection of every node reachable across port connections.
    ///
    /// Breadth-first rather than depth-first so that when the node limit is
    /// reached it is the far end of the design that is missing, not the nearest
    /// part; what the user asked about stays present. The walk is a queue over a
    /// dictionary keyed by node, so every node is examined once and the cost is
    /// bounded by the number of distinct nodes rather than by the number of
    /// paths.
    /// </summary>
    private static bool Discover(
        TraceNode start,
        RtlProjectModuleIndex moduleIndex,
        ProjectAnalysisScopeSnapshot scope,
        Dictionary<string, TraceNode> component,
        HashSet<string> hasSource)
    {
        var queue = new Queue<TraceNode>();
        // The start node is recorded before the loop, so it is in the component even when nothing
        // connects to it.
        component[Key(start.Definition, start.Name)] = start;
        queue.Enqueue(start);

        bool budgetHit = false;

        while (queue.Count > 0)
        {
            TraceNode node = queue.Dequeue();
            string nodeKey = Key(node.Definition, node.Name);

            foreach ((TraceNode neighbour, bool nodeIsSink) in ConnectedNodes(
                node,
                moduleIndex,
                scope))
            {
                string neighbourKey = Key(neighbour.Definition, neighbour.Name);

                // A connection gives information about both of its ends: when
                // node feeds a port, that port is fed by node. Recording it on
                // the side that is not yet visited is what lets the roots be
                // found after the whole component is known, without a second
                // search over the design.
                hasSource.Add(nodeIsSink ? neighbourKey : nodeKey);

                if (component.ContainsKey(neighbourKey))
                {
                    continue;
                }

                // The cap counts the start node as well. Once the component holds MaxSteps nodes,
                // new neighbours are dropped, but their edges have already marked the driven end
                // above. So a node driven only from beyond the cap is still not offered as a root.
                if (component.Count >= MaxSteps)
                {
                    budgetHit = true;
                    // This is continue, not break, so the queue keeps draining and every edge
                    // between nodes already collected is still recorded in hasSource.
                    continue;
                }

                // The first arrival fixes the stored EnteredVia. A port reachable through two
                // instances keeps the instance it was first reached through, and EnteredViaOf
                // later returns that one.
                component[neighbourKey] = neighbour;
                queue.Enqueue(neighbour);
            }
        }

        return budgetHit;
    }

    /// <summary>
    /// Every node one port connection away from <paramref name="node"/>, upward or downward.
    /// Reports whether the node is the driving side of that connection.
    /// Ignores everything inside the node's own body.
    /// </summary>
    private static IEnumerable<(TraceNode Node, bool NodeIsSink)> ConnectedNodes(
        TraceNode node,
        RtlProjectModuleIndex moduleIndex,
        ProjectAnalysisScopeSnapshot scope)
    {
        RtlProjectModuleDefinition definition = node.Definition;
        string name = node.Name;

        // Upward: where this node is an actual, it is also a formal somewhere.
        foreach (RtlProjectInstanceReference reference in InstancesIn(definition, moduleIndex))
        {
            // Unresolved instances, IP components, children outside the active design and names
            // shadowed at the instance's position are not crossed.
            if (!reference.IsResolved)
            {
                continue;
            }

            RtlProjectModuleDefinition child = reference.ResolvedDefinition;
            if (child == null
                || IsIpComponent(reference.InstanceType, moduleIndex)
                || !InScope(child, scope)
                || RedeclaredInInnerScope(definition, name, moduleIndex, reference))
            {
                continue;
            }

            foreach ((string formal, HdlPortConnectionNode connection) in ConnectionsOf(reference, moduleIndex, definition))
            {
                ActualRelation relation = Classify(connection.Expression, name);
                // Only the whole signal or a selection of it crosses. An actual that merely
                // mentions the name in an expression does not join the component.
                if (relation is not (ActualRelation.Whole or ActualRelation.Part))
                {
                    continue;
                }

                RtlProjectPortDeclaration formalPort = child.Ports.FirstOrDefault(
                    p => string.Equals(p.Name, formal, StringComparison.Ordinal));
                if (formalPort == null)
                {
                    continue;
                }

                // Direction text is compared exactly. Any other direction text yields no
                // neighbour.
                if (string.Equals(formalPort.Direction, "input", StringComparison.Ordinal)
                    || string.Equals(formalPort.Direction, "inout", StringComparison.Ordinal))
                {
                    yield return (new TraceNode(child, formal, reference), true);
                }
                else if (string.Equals(formalPort.Direction, "output", StringComparison.Ordinal))
                {
                    yield return (new TraceNode(child, formal, reference), false);
                }
            }
        }

        // Downward: where this node is a formal, the actual in every instantiation.
        RtlProjectPortDeclaration port = definition.Ports.FirstOrDefault(
            p => string.Equals(p.Name, name, StringComparison.Ordinal));
        if (port == null)
        {
            yield break;
        }

        bool outward = string.Equals(port.Direction, "output", StringComparison.Ordinal)
            || string.Equals(port.Direction, "inout", StringComparison.Ordinal);

        bool inward = string.Equals(port.Direction, "input", StringComparison.Ordinal);

        if (!outward && !inward)
        {
            yield break;
        }

        // A node entered through a specific instance only looks back out through that same
        // instance.
        foreach ((RtlProjectModuleDefinition parentDefinition, RtlProjectInstanceReference reference) in SitesOf(definition, moduleIndex, node.EnteredVia))
        {
            if (!InScope(parentDefinition, scope) || IsIpComponent(parentDefinition.Name, moduleIndex))
            {
                continue;
            }

            // When no connection names this formal, FirstOrDefault yields the default tuple, so
            // Item2 is null and the site is skipped. Only the first matching connection is used.
            HdlPortConnectionNode connection = ConnectionsOf(
                    reference,
                    moduleIndex,
                    parentDefinition)
                .FirstOrDefault(c => string.Equals(c.Item1, name, StringComparison.Ordinal))
                .Item2;

            if (connection == null)
            {
                continue;
            }

            string actualName = CrossableActual(connection.Expression).Name;
            if (actualName == null || !DeclaresAtModuleLevel(parentDefinition, actualName, moduleIndex))
            {
                continue;
            }

            // The parent signal is created without EnteredVia, so walking it later considers every
            // instantiation of the parent.
            yield return (new TraceNode(parentDefinition, actualName), outward);
        }
    }

    /// <summary>
    /// Resolves a trace name to the symbol index's own key for it, so that an
    /// expanded row's writers (which the file index finds by key) can be matched.
    /// The module scope's own declaration is used first; otherwise the index entry
    /// with this module's scope path, this name and a signal-like kind, provided
    /// exactly one matches.
    /// </summary>
    private static string SymbolKeyFor(
        RtlProjectModuleDefinition definition,
        string name,
        RtlProjectModuleIndex moduleIndex,
        HdlSymbolInfoIndex index)
    {
        if (moduleIndex.TryGetScope(definition, out HdlScope scope))
        {
            HdlSymbol local = scope.FindLocal(name);
            if (local != null)
            {
                // The references are fetched by this exact string, so it has to follow the key
                // format the symbol index uses.
                return HdlSymbolInfoExtractor.BuildScopePath(scope) + "#" + local.Kind + "#" + local.Name + "@" + local.Line + ":" + local.Column;
            }
        }

        // No scope was built for this definition, so find the entry by the scope
        // path and name the index records.
        string scopePath = "module " + definition.Name;
        string matchingKey = null;
        foreach (string key in index.SymbolKeys)
        {
            HdlSymbolInfo symbol = index.GetSymbol(key);
            if (symbol == null
                || !string.Equals(symbol.Name, name, StringComparison.Ordinal)
                || !string.Equals(symbol.ScopePath, scopePath, StringComparison.Ordinal))
            {
                continue;
            }

            if (symbol.Kind is not (HdlSymbolKind.Net or HdlSymbolKind.Variable or HdlSymbolKind.Port or HdlSymbolKind.Integer))
            {
                continue;
            }

            // Two matching entries are ambiguous. Returning null shows no write or read rows
            // rather than those of the wrong declaration.
            if (matchingKey != null)
            {
                return null;
            }

            matchingKey = key;
        }

        return matchingKey;
    }

    /// <summary>Every instance the analysis recorded as instantiated inside <paramref name="definition"/>'s own file.</summary>
    private static IEnumerable<RtlProjectInstanceReference> InstancesIn(
        RtlProjectModuleDefinition definition,
        RtlProjectModuleIndex moduleIndex)
    {
        if (!moduleIndex.InstancesByParentModule.TryGetValue(definition.Name, out List<RtlProjectInstanceReference> all))
        {
            yield break;
        }

        foreach (RtlProjectInstanceReference reference in all)
        {
            if (!RtlProjectFilePolicy.AreSameFile(reference.FilePath, definition.FilePath))
            {
                continue;
            }

            if (ReferenceEquals(EnclosingNamesake(definition.Name, reference, moduleIndex), definition))
            {
                yield return reference;
            }
        }
    }

    /// <summary>
    /// The namesake an instantiation actually belongs to.
    ///
    /// `InstancesByParentModule` is keyed by module name alone, so a file that
    /// declares the same module name more than once records all their
    /// instantiations under one key. An instantiation belongs to the nearest
    /// preceding declaration of that name in its own file; when none precedes it,
    /// to the first declaration in that file.
    /// </summary>
    internal static RtlProjectModuleDefinition EnclosingNamesake(
        string moduleName,
        RtlProjectInstanceReference reference,
        RtlProjectModuleIndex moduleIndex)
    {
        if (!moduleIndex.DefinitionsByName.TryGetValue(moduleName, out List<RtlProjectModuleDefinition> namesakes))
        {
            return null;
        }

        RtlProjectModuleDefinition enclosing = null;
        foreach (RtlProjectModuleDefinition definition in namesakes)
        {
            if (RtlProjectFilePolicy.AreSameFile(definition.FilePath, reference.FilePath)
                && definition.Line <= reference.Line
                && (enclosing == null || definition.Line > enclosing.Line))
            {
                enclosing = definition;
            }
        }

        // This is null only when no namesake of that name is declared in the reference's file at
        // all.
        return enclosing
            ?? namesakes.FirstOrDefault(c => RtlProjectFilePolicy.AreSameFile(c.FilePath, reference.FilePath));
    }

    /// <summary>All instantiations of <paramref name="definition"/> in the design, each paired with the
    /// namesake it belongs to. A namesake's instantiations are its children; the rest are not.</summary>
    internal static IEnumerable<(RtlProjectModuleDefinition Namesake, RtlProjectInstanceReference Reference)>
        InstantiationSitesOf(RtlProjectModuleDefinition definition, RtlProjectModuleIndex moduleIndex)
    {
        foreach (var (parentName, references) in moduleIndex.InstancesByParentModule)
        {
            foreach (RtlProjectInstanceReference reference in references)
            {
                // The match is by object identity, so instantiations resolved to another namesake
                // with the same name are not counted.
                if (!ReferenceEquals(reference.ResolvedDefinition, definition))
                {
                    continue;
                }

                RtlProjectModuleDefinition parent = EnclosingNamesake(parentName, reference, moduleIndex);
                if (parent != null)
                {
                    yield return (parent, reference);
                }
            }
        }
    }

    /// <summary>
    /// The sites a walk may step through, and the parents one expanded row may offer.
    /// When the path that leads to a definition already ran through one of its instantiations,
    /// only that instantiation is offered, so a port reached through one instance is not
    /// connected back out through another. Crossing into a definition from nothing keeps every site.
    /// </summary>
    private static IEnumerable<(RtlProjectModuleDefinition Namesake, RtlProjectInstanceReference Reference)>
        SitesOf(RtlProjectModuleDefinition definition, RtlProjectModuleIndex moduleIndex, RtlProjectInstanceReference enteredVia)
        => InstantiationSitesOf(definition, moduleIndex)
            .Where(site => enteredVia == null || ReferenceEquals(site.Reference, enteredVia))
            .OrderBy(site => site.Reference.FilePath, StringComparer.OrdinalIgnoreCase)
            .ThenBy(site => site.Reference.Line)
            .ThenBy(site => site.Reference.InstanceName, StringComparer.Ordinal);

    /// <summary>
    /// An instantiation's port connections with each side's name, positional or named.
    ///
    /// The instance is found by name, falling back to the only instance of the
    /// statement; for a positional connection the listed actuals are paired with
    /// the formals in declared order.
    /// </summary>
    internal static IEnumerable<(string Formal, HdlPortConnectionNode Node)> ConnectionsOf(
        RtlProjectInstanceReference reference,
        RtlProjectModuleIndex moduleIndex,
        RtlProjectModuleDefinition parentDefinition)
    {
        HdlModuleInstantiationNode instantiation = reference.InstantiationNode;
        if (instantiation == null)
        {
            yield break;
        }

        List<HdlModuleInstanceNode> instances = instantiation.Children.OfType<HdlModuleInstanceNode>().ToList();
        // One statement can declare several instances. The match is by instance name, and the only
        // instance is used when the name does not match.
        HdlModuleInstanceNode instance = instances
            .FirstOrDefault(n => string.Equals(n.InstanceName, reference.InstanceName, StringComparison.Ordinal))
            ?? (instances.Count == 1 ? instances[0] : null);

        if (instance == null)
        {
            yield break;
        }

        // A wildcard connection expands against the child's own interface; the
        // listed connections alone would leave the implicitly connected ports out.
        List<HdlPortConnectionNode> actuals = instantiation.HasWildcardConnection && reference.ResolvedDefinition != null
            ? RtlProjectWildcardConnections.Effective(
                instantiation,
                instance,
                reference.ResolvedDefinition,
                parentDefinition is { } p && moduleIndex.TryGetScope(p, out HdlScope scope) ? scope : null,
                reference,
                null)
            : instance.Children.OfType<HdlPortConnectionNode>().ToList();

        // Positional pairing is used only when no connection is named. In a mixed list, only the
        // named connections are yielded. Example: "m u(a, b)" with ports x and y yields (x, a) and
        // (y, b). An actual beyond the child's port count is skipped.
        bool anyNamed = actuals.Any(c => c.FormalName is { Length: > 0 });
        int ordinal = 0;
        foreach (HdlPortConnectionNode connection in actuals)
        {
            if (connection.FormalName is { Length: > 0 })
            {
                yield return (connection.FormalName, connection);
            }
            else if (!anyNamed)
            {
                RtlProjectModuleDefinition child = reference.ResolvedDefinition;
                string formalByPosition = child is not null && ordinal < child.Ports.Count
                    ? child.Ports[ordinal].Name
                    : null;
                if (formalByPosition != null)
                {
                    yield return (formalByPosition, connection);
                }
            }

            ordinal++;
        }
    }

    /// <summary>
    /// Classifies the actual expression of a port connection against the traced
    /// name.
    ///
    /// The connection is visible whether the actual is the whole signal, the
    /// whole signal under an ordinary parenthesis, a bit or part selection of it,
    /// or an expression that mentions it.
    /// </summary>
    private enum ActualRelation
    {
        NotRelated,
        Whole,
        Part,
        WithinExpression
    }

    private static ActualRelation Classify(HdlExpressionAstNode expression, string name)
    {
        expression = Unwrap(expression);

        switch (expression)
        {
            case null:
                return ActualRelation.NotRelated;

            case HdlIdentifierExpressionNode identifier:
                return string.Equals(identifier.Name, name, StringComparison.Ordinal)
                    ? ActualRelation.Whole
                    : ActualRelation.NotRelated;

            // The select must target the traced name itself. "other[cntr]" does not match here,
            // but falls through to ContainsIdentifier and is reported as WithinExpression.
            case HdlBitSelectExpressionNode bitSelect
                when Unwrap(bitSelect.Target) is HdlIdentifierExpressionNode bitTarget
                    && string.Equals(bitTarget.Name, name, StringComparison.Ordinal):

            case HdlPartSelectExpressionNode partSelect
                when Unwrap(partSelect.Target) is HdlIdentifierExpressionNode partTarget
                    && string.Equals(partTarget.Name, name, StringComparison.Ordinal):

            case HdlIndexedPartSelectExpressionNode indexedSelect
                when Unwrap(indexedSelect.Target) is HdlIdentifierExpressionNode indexedTarget
                    && string.Equals(indexedTarget.Name, name, StringComparison.Ordinal):

                return ActualRelation.Part;
        }

        // This also matches the name in an index position or any nested operand, since the whole
        // subtree below the unwrapped expression is searched.
        return ContainsIdentifier(expression, name)
            ? ActualRelation.WithinExpression
            : ActualRelation.NotRelated;
    }

    /// <summary>The single identifier a crossing is taken from, whether it is whole, parenthesised, or bit-selected.</summary>
    private static (string Name, bool IsPart) CrossableActual(HdlExpressionAstNode expression)
    {
        // Unlike Classify, no name is compared. The identifier the actual names is returned, and
        // IsPart tells whether only a selection of it is connected.
        switch (Unwrap(expression))
        {
            case HdlIdentifierExpressionNode identifier:
                return (identifier.Name, false);

            case HdlBitSelectExpressionNode bitSelect when Unwrap(bitSelect.Target) is HdlIdentifierExpressionNode target:
                return (target.Name, true);

            case HdlPartSelectExpressionNode partSelect when Unwrap(partSelect.Target) is HdlIdentifierExpressionNode target:
                return (target.Name, true);

            case HdlIndexedPartSelectExpressionNode indexedSelect when Unwrap(indexedSelect.Target) is HdlIdentifierExpressionNode target:
                return (target.Name, true);

            default:
                return (null, false);
        }
    }

    /// <summary>
    /// Strips redundant framing around an expression. Only the ordinary
    /// parenthesised group is a pure identity: it changes neither the value nor
    /// what is connected. Signedness and conversion casts change the value and
    /// are deliberately kept, and are reported in the ordinary way.
    /// </summary>
    private static HdlExpressionAstNode Unwrap(HdlExpressionAstNode expression)
    {
        // This is a loop so that nested groups such as "((cntr))" unwrap fully.
        while (expression is HdlParenthesizedExpressionNode parenthesized)
        {
            expression = parenthesized.Inner;
        }

        return expression;
    }

    private static bool ContainsIdentifier(HdlAstNode node, string name)
    {
        if (node is HdlIdentifierExpressionNode identifier
            && string.Equals(identifier.Name, name, StringComparison.Ordinal))
        {
            return true;
        }

        foreach (HdlAstNode child in node.Children)
        {
            if (ContainsIdentifier(child, name))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// An inner declaration shadows the name inside its own scope, so the outer
    /// symbol described here no longer reaches an instance placed in that scope.
    /// </summary>
    private static bool RedeclaredInInnerScope(
        RtlProjectModuleDefinition definition,
        string name,
        RtlProjectModuleIndex moduleIndex,
        RtlProjectInstanceReference reference)
    {
        string generatedScopePath = reference.GeneratedScopePath;
        // An instance with no generated scope path sits directly in the module scope, where the
        // module-level declaration applies.
        if (generatedScopePath is not { Length: > 0 })
        {
            return false;
        }

        if (!moduleIndex.TryGetScope(definition, out HdlScope moduleScope))
        {
            return false;
        }

        List<HdlScope> instanceScope = ResolveGeneratedScope(moduleScope, generatedScopePath);

        if (instanceScope == null)
        {
            // A scope path that cannot be followed from the module scope is not
            // evidence of anything, so search every scope below it rather than
            // fail to see an inner declaration.
            return AnyDescendantDeclares(moduleScope, name);
        }

        // Scopes are checked outermost first. A declaration anywhere along the path shadows the
        // module-level name for this instance.
        foreach (HdlScope scope in instanceScope)
        {
            if (scope.FindLocal(name) != null)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Follows a generated-scope path (the <c>GeneratedScopePath</c> of an
    /// instance reference, for instance <c>l0.r0.Mux[0]</c>) down from the
    /// module scope and returns every scope it names, outermost first.
    ///
    /// Every component of the path is checked; it is not enough that the path
    /// addresses the module's scope. A deeper component can fail to resolve at
    /// the end even when the cheap outer ones all succeed, and then the answer
    /// (for example "this symbol is not redeclared") must not be given from the
    /// part that did resolve. Returns <c>null</c> when any component cannot be
    /// found, so the caller conservatively searches every descendant scope instead.
    /// </summary>
    private static List<HdlScope> ResolveGeneratedScope(HdlScope moduleScope, string generatedPath)
    {
        var resolved = new List<HdlScope>();
        HdlScope current = moduleScope;

        // The index is dropped from each component. Example: "l0.r0.Mux[0]" is followed as "l0",
        // then "r0", then "Mux". An empty component, such as the one before "[0]" in ".[0]", fails
        // the whole path.
        foreach (string component in generatedPath.Split('.'))
        {
            int bracket = component.IndexOf('[', StringComparison.Ordinal);
            string scopeName = bracket < 0 ? component : component[..bracket];

            if (scopeName.Length == 0)
            {
                return null;
            }

            HdlScope next = FindNamedScope(current, scopeName);
            if (next == null)
            {
                return null;
            }

            resolved.Add(next);
            current = next;
        }

        return resolved.Count > 0 ? resolved : null;
    }

    private static HdlScope FindNamedScope(HdlScope parent, string name)
    {
        foreach (HdlScope child in parent.Children)
        {
            if (string.Equals(child.Name, name, StringComparison.Ordinal))
            {
                return child;
            }
        }

        // An unnamed (procedural) block elaborates into its own nested scope,
        // which a deeper named scope can live under; look through unnamed scopes.
        foreach (HdlScope child in parent.Children)
        {
            if (child.Name.Length == 0)
            {
                HdlScope inner = FindNamedScope(child, name);
                if (inner != null)
                {
                    return inner;
                }
            }
        }

        return null;
    }

    private static bool AnyDescendantDeclares(HdlScope scope, string name)
    {
        foreach (HdlScope child in scope.Children)
        {
            if (child.FindLocal(name) != null || AnyDescendantDeclares(child, name))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Example: "rtl/top.v|top|3|cntr".
    /// </summary>
    private static string Key(RtlProjectModuleDefinition definition, string name)
    {
        // File and line are what distinguishes two files that both declare a
        // module with the same name and the same selected signal.
        return $"{definition.FilePath}|{definition.Name}|{definition.Line}|{name}";
    }

    private static InspectorTraceScope ScopeOf(RtlProjectModuleDefinition definition)
    {
        return new InspectorTraceScope(definition.Name, definition.FilePath ?? "", definition.Line);
    }

    internal static HdlPortDirection ParseDirection(string direction)
    {
        return direction switch
        {
            "input" => HdlPortDirection.Input,
            "output" => HdlPortDirection.Output,
            "inout" => HdlPortDirection.Inout,
            _ => HdlPortDirection.None
        };
    }

    /// <summary>Hierarchy path for a child node, extending the route that led to the parent.</summary>
    private static IReadOnlyList<InspectorTracePathStep> Extend(
        IReadOnlyList<InspectorTracePathStep> path,
        InspectorTraceMove move,
        string instanceDisplayName,
        string moduleName)
    {
        // This builds a new list, so sibling children that share the parent's path are unaffected.
        var next = new List<InspectorTracePathStep>(path.Count + 1);
        next.AddRange(path);
        next.Add(new InspectorTracePathStep(move, instanceDisplayName, moduleName));
        return next;
    }

    private static InspectorTraceNode Notice(
        string key,
        InspectorTraceNoticeKind kind,
        InspectorTraceMove move,
        InspectorTraceRelation relation,
        InspectorTraceScope scope,
        string name,
        IReadOnlyList<InspectorTracePathStep> path,
        InspectorTraceInstance instance,
        InspectorSourceLink link)
    {
        return new InspectorTraceNode
        {
            Key = key,
            Kind = InspectorTraceNodeKind.Notice,
            NoticeKind = kind,
            Resolution = InspectorTraceResolution.Unresolved,
            Move = move,
            Relation = relation,
            Scope = scope,
            Name = name,
            HierarchyPath = path,
            Instance = instance,
            Link = link
        };
    }

    private static InspectorTraceNode Crossing(
        string key,
        InspectorTraceNodeKind kind,
        InspectorTraceMove move,
        InspectorTraceScope scope,
        string name,
        IReadOnlyList<InspectorTracePathStep> path,
        InspectorTraceInstance instance,
        InspectorSourceLink link,
        InspectorTraceNode crossed)
    {
        return new InspectorTraceNode
        {
            Key = key,
            Kind = kind,
            Move = move,
            Relation = InspectorTraceRelation.Destination,
            Resolution = crossed == null ? InspectorTraceResolution.Unresolved : InspectorTraceResolution.Resolved,
            Scope = scope,
            Name = name,
            HierarchyPath = path,
            Instance = instance,
            Link = link,
            Children = crossed == null ? Array.Empty<InspectorTraceNode>() : new[] { crossed }
        };
    }

    private static InspectorSourceLink ConnectionLink(
        RtlProjectInstanceReference reference,
        HdlPortConnectionNode node,
        string selectionFile)
    {
        // When the connection span has no line, the instance's line is used and the column is left
        // at 0.
        int line = node.Span.StartLine > 0 ? node.Span.StartLine : reference.Line;
        int column = node.Span.StartLine > 0 ? node.Span.StartColumn : 0;
        return Link(reference.FilePath, line, column, selectionFile);
    }

    private static InspectorSourceLink SignalLink(
        RtlProjectModuleDefinition definition,
        string name,
        RtlProjectModuleIndex moduleIndex,
        string selectionFile)
    {
        if (moduleIndex.TryGetScope(definition, out HdlScope scope))
        {
            HdlSymbol symbol = scope.FindLocal(name);
            if (symbol != null && symbol.Line > 0)
            {
                // The scope holds lines of the include-expanded text; the file's source map gives its own line.
                if (moduleIndex.ContextArtifactsByFile.TryGetValue(definition.FilePath, out RtlProjectFileContextArtifacts artifacts))
                    return Link(definition.FilePath, artifacts.SourceMap.Resolve(symbol.Line, symbol.Column).OriginalLine, symbol.Column, selectionFile);
                return Link(definition.FilePath, symbol.Line, symbol.Column, selectionFile);
            }
        }

        RtlProjectPortDeclaration port = definition.Ports.FirstOrDefault(
            p => string.Equals(p.Name, name, StringComparison.Ordinal));

        return port == null
            ? null
            : Link(definition.FilePath, port.Line, port.Column, selectionFile);
    }

    private static InspectorSourceLink Link(string filePath, int line, int column, string selectionFile)
    {
        // No file or no positive line gives no link, and callers show the row unlinked.
        if (filePath is not { Length: > 0 } || line <= 0)
        {
            return null;
        }

        return new InspectorSourceLink(
            filePath,
            line,
            column,
            !RtlProjectFilePolicy.AreSameFile(filePath, selectionFile));
    }

    /// <summary>
    /// Whether a definition belongs to the current design scope. A definition
    /// whose file is not in the excluded set always does.
    /// </summary>
    private static bool InScope(RtlProjectModuleDefinition definition, ProjectAnalysisScopeSnapshot scope)
    {
        // Without a snapshot or any excluded path, everything is in scope. A definition with no
        // file path is always in scope.
        if (scope == null || scope.ExcludedPaths.Count == 0 || definition.FilePath is not { Length: > 0 } path)
        {
            return true;
        }

        // The path is normalised the same way as in the excluded-file check in BuildUnstamped, so
        // both checks agree.
        return !scope.ExcludedPaths.Contains(RtlProjectModuleIndexBuilder.NormalizePath(path));
    }

    /// <summary>
    /// Whether a module is a vendor IP component rather than elaborated RTL.
    ///
    /// The walk stops at one: an IP component stands for a body of hardware the
    /// tool does not unfold, so an expandable row there would promise analysis
    /// the tool cannot perform.
    /// </summary>
    private static bool IsIpComponent(string moduleName, RtlProjectModuleIndex moduleIndex)
    {
        // This is called with the instance type when going down and the parent module's name when
        // going up.
        return moduleIndex.ClassifyModule(moduleName) == RtlModuleClassification.IpComponent;
    }

    /// <summary>
    /// Emits the trace tree from the discovered component, depth first, sharing
    /// one step budget and showing every signal in full only once.
    /// </summary>
    private sealed class Walk
    {
        private readonly RtlProjectModuleIndex _moduleIndex;
        private readonly string _selectionFile;
        private readonly string _selectedKey;
        private readonly ConstraintDesignIndex _constraints;
        private readonly ProjectAnalysisScopeSnapshot _analysisScope;
        private readonly IReadOnlyDictionary<string, TraceNode> _component;

        public readonly TraceBudget Budget;
        public readonly HashSet<string> Visited;

        private readonly string _topFilePath;
        private readonly Dictionary<string, string> _firstKeyByType;

        public Walk(
            RtlProjectModuleIndex moduleIndex,
            string selectionFile,
            string selectedKey,
            ConstraintDesignIndex constraints,
            ProjectAnalysisScopeSnapshot analysisScope,
            IReadOnlyDictionary<string, TraceNode> component)
        {
            _moduleIndex = moduleIndex;
            _selectionFile = selectionFile;
            _selectedKey = selectedKey;
            _constraints = constraints;
            _analysisScope = analysisScope;
            _component = component;
            Budget = new TraceBudget();
            Visited = new HashSet<string>(StringComparer.Ordinal);

            string topModuleName = _constraints?.TopModuleName;
            // The top file is known only when the top module name maps to a single definition, or
            // is explicitly selected, in which case the first listed definition is used. Otherwise
            // it stays null.
            _topFilePath = topModuleName is { Length: > 0 }
                && _moduleIndex.DefinitionsByName.TryGetValue(topModuleName, out List<RtlProjectModuleDefinition> tops)
                && (tops.Count == 1 || _moduleIndex.ExplicitlySelectedModules.Contains(topModuleName))
                ? tops[0].FilePath
                : null;

            _firstKeyByType = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        private RtlProjectInstanceReference EnteredViaOf(RtlProjectModuleDefinition definition, string name)
        {
            return _component.TryGetValue(Key(definition, name), out TraceNode node)
                ? node.EnteredVia
                : null;
        }

        public InspectorTraceNode EmitNode(
            RtlProjectModuleDefinition definition,
            string name,
            string key,
            IReadOnlyList<InspectorTracePathStep> path,
            RtlProjectInstanceReference enteredVia)
        {
            string typeKey = Key(definition, name);
            InspectorTraceScope scope = ScopeOf(definition);

            // Visited is marked before anything else, even on an arrival later dropped at the
            // depth check. A second arrival becomes an AlreadyShown notice instead of being
            // expanded again, which also ends cycles such as a port that leads back to its own
            // actual. RepeatsKey is null when the first arrival stopped at the depth check,
            // because _firstKeyByType is only written after that check.
            if (!Visited.Add(typeKey))
            {
                if (!Budget.TryTake())
                {
                    return null;
                }

                return new InspectorTraceNode
                {
                    Key = key,
                    Kind = InspectorTraceNodeKind.Notice,
                    NoticeKind = InspectorTraceNoticeKind.AlreadyShown,
                    Resolution = InspectorTraceResolution.Repeated,
                    Scope = scope,
                    Name = name,
                    HierarchyPath = path,
                    RepeatsKey = _firstKeyByType.GetValueOrDefault(typeKey)
                };
            }

            // path.Count is the number of boundary crossings from the root. Reaching MaxDepth
            // drops the node and marks the trace as limited.
            if (path.Count >= MaxDepth)
            {
                Budget.LimitHit = true;
                return null;
            }

            // This is recorded before any child is emitted, so a repeat met while expanding this
            // node's own descendants can already point back here.
            _firstKeyByType[typeKey] = key;

            RtlProjectPortDeclaration ownPort = definition.Ports.FirstOrDefault(
                p => string.Equals(p.Name, name, StringComparison.Ordinal));
            bool isInput = ownPort != null && string.Equals(ownPort.Direction, "input", StringComparison.Ordinal);

            var children = new List<InspectorTraceNode>();
            int ordinal = 0;

            // All child keys share this one counter. Example: with key "root#0", the first write
            // row is "root#0/write#0" and the next child gets "#1", so keys stay unique whatever
            // the tag.
            string ChildKey(string tag) => $"{key}/{tag}#{ordinal++}";

            // cardEmitted is false when the budget ran out before the node's own card was taken.
            // The node is still returned if it already has source rows, marked IsCardWithheld, so
            // those rows are not lost. With no card and no children it returns null, and the
            // caller drops it.
            InspectorTraceNode Finish(bool cardEmitted)
            {
                if (!cardEmitted && children.Count == 0)
                {
                    return null;
                }

                return new InspectorTraceNode
                {
                    Key = key,
                    Kind = ownPort == null ? InspectorTraceNodeKind.Signal : InspectorTraceNodeKind.Port,
                    Scope = scope,
                    Name = name,
                    PortDirection = ParseDirection(ownPort?.Direction),
                    PortDirectionText = ownPort?.Direction ?? "",
                    HierarchyPath = path,
                    Link = SignalLink(definition, name, _moduleIndex, _selectionFile),
                    IsSelected = cardEmitted && string.Equals(typeKey, _selectedKey, StringComparison.Ordinal),
                    IsCardWithheld = !cardEmitted,
                    Children = children
                };
            }

            // Sources of an input port: what each instantiation connects to it.
            if (isInput)
            {
                // These are the sources of an input port: what each permitted instantiation
                // connects to it.
                foreach ((RtlProjectModuleDefinition parent, RtlProjectInstanceReference site) in SitesOf(definition, _moduleIndex, enteredVia))
                {
                    HdlPortConnectionNode connection = ConnectionsOf(site, _moduleIndex, parent)
                        .FirstOrDefault(c => string.Equals(c.Formal, name, StringComparison.Ordinal))
                        .Node;

                    if (connection == null)
                    {
                        continue;
                    }

                    bool isIp = IsIpComponent(parent.Name, _moduleIndex);
                    if (isIp || !InScope(parent, _analysisScope))
                    {
                        if (!Budget.TryTake())
                        {
                            return Finish(false);
                        }

                        children.Add(Notice(
                            ChildKey(isIp ? "ipboundary" : "outside"),
                            isIp ? InspectorTraceNoticeKind.IpComponentBoundary : InspectorTraceNoticeKind.OutsideActiveDesign,
                            InspectorTraceMove.IntoParent,
                            InspectorTraceRelation.Source,
                            scope,
                            name,
                            path,
                            SiteInstance(site, parent, scope, name, connection, false, _selectionFile),
                            ConnectionLink(site, connection, _selectionFile)));
                    }
                    else
                    {
                        // A plain identifier or selection of a module-level signal adds no row
                        // here. That parent signal is a node of the component in its own right
                        // (discovery recorded it as this port's source) and is emitted on its own.
                        // Only actuals that cannot be crossed get a notice, and an empty actual
                        // gets nothing.
                        string actualName = CrossableActual(connection.Expression).Name;
                        if ((actualName == null || !DeclaresAtModuleLevel(parent, actualName, _moduleIndex))
                            && connection.ActualText.Length != 0)
                        {
                            if (!Budget.TryTake())
                            {
                                return Finish(false);
                            }

                            children.Add(Notice(
                                ChildKey("source-expression"),
                                InspectorTraceNoticeKind.ConnectedThroughExpression,
                                InspectorTraceMove.IntoParent,
                                InspectorTraceRelation.Source,
                                scope,
                                name,
                                path,
                                SiteInstance(site, parent, scope, name, connection, false, _selectionFile),
                                ConnectionLink(site, connection, _selectionFile)));
                        }
                    }
                }
            }

            // Writes made through a port connection are left out. Those are shown as crossings,
            // not as writer rows.
            AppendReferenceNodes(definition, name, true, scope, path, children, ChildKey);

            if (isInput)
            {
                foreach (InspectorTraceNode constraintNode in InspectorConstraintTraceProjection.NodesFor(
                    _constraints, scope, name, ownPort.Direction, key, InspectorTraceRelation.Source, ordinal, path, _topFilePath))
                {
                    if (!Budget.TryTake())
                    {
                        return Finish(false);
                    }

                    children.Add(constraintNode);
                    // The ordinal passed to the constraint projection is advanced once per node it
                    // yields. Any ChildKey made after this therefore continues past those
                    // positions.
                    ordinal++;
                }
            }

            // The signal's own card.
            if (!Budget.TryTake())
            {
                return Finish(false);
            }

            AppendReferenceNodes(definition, name, false, scope, path, children, ChildKey);

            // Destinations inside this module: instances the signal is connected to.
            foreach (RtlProjectInstanceReference reference in InstancesIn(definition, _moduleIndex))
            {
                foreach ((string formal, HdlPortConnectionNode connection) in ConnectionsOf(reference, _moduleIndex, definition))
                {
                    // Unlike discovery, an actual that only mentions the name inside a larger
                    // expression is listed here. It is shown as a notice and never crossed.
                    ActualRelation relation = Classify(connection.Expression, name);
                    if (relation == ActualRelation.NotRelated)
                    {
                        continue;
                    }

                    InspectorSourceLink link = ConnectionLink(reference, connection, _selectionFile);
                    RtlProjectModuleDefinition child = reference.IsResolved ? reference.ResolvedDefinition : null;
                    var instance = new InspectorTraceInstance(
                        reference.InstanceName,
                        reference.DisplayName,
                        reference.GeneratedScopePath,
                        reference.InstanceType,
                        scope,
                        child == null ? null : ScopeOf(child),
                        formal,
                        connection.ActualText,
                        relation == ActualRelation.Part,
                        link);

                    if (relation == ActualRelation.WithinExpression)
                    {
                        if (!Budget.TryTake())
                        {
                            return Finish(true);
                        }

                        children.Add(Notice(ChildKey("expression"), InspectorTraceNoticeKind.ConnectedThroughExpression,
                            InspectorTraceMove.IntoChild, InspectorTraceRelation.Destination, scope, name, path, instance, link));
                    }
                    else if (RedeclaredInInnerScope(definition, name, _moduleIndex, reference))
                    {
                        if (!Budget.TryTake())
                        {
                            return Finish(true);
                        }

                        children.Add(Notice(ChildKey("redeclared"), InspectorTraceNoticeKind.RedeclaredInInnerScope,
                            InspectorTraceMove.IntoChild, InspectorTraceRelation.Destination, scope, name, path, instance, link));
                    }
                    else
                    {
                        bool isIp = IsIpComponent(reference.InstanceType, _moduleIndex);
                        if (child == null || isIp)
                        {
                            if (!Budget.TryTake())
                            {
                                return Finish(true);
                            }

                            children.Add(Notice(
                                ChildKey(isIp ? "ipboundary" : "unresolved"),
                                isIp ? InspectorTraceNoticeKind.IpComponentBoundary : InspectorTraceNoticeKind.UnresolvedModule,
                                InspectorTraceMove.IntoChild, InspectorTraceRelation.Destination, scope, name, path, instance, link));
                        }
                        else if (!InScope(child, _analysisScope))
                        {
                            if (!Budget.TryTake())
                            {
                                return Finish(true);
                            }

                            children.Add(Notice(ChildKey("outside"), InspectorTraceNoticeKind.OutsideActiveDesign,
                                InspectorTraceMove.IntoChild, InspectorTraceRelation.Destination, scope, name, path, instance, link));
                        }
                        else
                        {
                            RtlProjectPortDeclaration formalPort = child.Ports.FirstOrDefault(
                                p => string.Equals(p.Name, formal, StringComparison.Ordinal));

                            if (formalPort == null)
                            {
                                if (!Budget.TryTake())
                                {
                                    return Finish(true);
                                }

                                children.Add(Notice(ChildKey("unknown-port"), InspectorTraceNoticeKind.UnknownPort,
                                    InspectorTraceMove.IntoChild, InspectorTraceRelation.Destination, scope, name, path, instance, link));
                            }
                            else if (string.Equals(formalPort.Direction, "input", StringComparison.Ordinal)
                                || string.Equals(formalPort.Direction, "inout", StringComparison.Ordinal))
                            {
                                if (!Budget.TryTake())
                                {
                                    return Finish(true);
                                }

                                string crossingKey = ChildKey("into:" + reference.DisplayName);
                                IReadOnlyList<InspectorTracePathStep> childPath = Extend(
                                    path, InspectorTraceMove.IntoChild, reference.DisplayName, child.Name);
                                // Entering the child passes this reference as enteredVia, so the
                                // child's own parent-side rows are limited to this one
                                // instantiation. The path grows by one step, which is what
                                // MaxDepth counts.
                                InspectorTraceNode crossed = EmitNode(child, formal, crossingKey + "/node", childPath, reference);
                                children.Add(Crossing(crossingKey, InspectorTraceNodeKind.EnterInstance,
                                    InspectorTraceMove.IntoChild, scope, name, path, instance, link, crossed));

                                // The nested EmitNode may have spent the last of the shared
                                // budget. Stop here rather than start rows that could not be
                                // completed.
                                if (Budget.Remaining <= 0)
                                {
                                    return Finish(true);
                                }
                            }
                        }
                    }
                }
            }

            // Destinations outside this module: what an output port drives in each parent.
            if (ownPort != null
                && (string.Equals(ownPort.Direction, "output", StringComparison.Ordinal)
                    || string.Equals(ownPort.Direction, "inout", StringComparison.Ordinal)))
            {
                foreach ((RtlProjectModuleDefinition parent, RtlProjectInstanceReference site) in SitesOf(definition, _moduleIndex, enteredVia))
                {
                    HdlPortConnectionNode connection = ConnectionsOf(site, _moduleIndex, parent)
                        .FirstOrDefault(c => string.Equals(c.Formal, name, StringComparison.Ordinal))
                        .Node;

                    if (connection == null)
                    {
                        continue;
                    }

                    InspectorSourceLink link = ConnectionLink(site, connection, _selectionFile);
                    (string actualName, bool isPart) = CrossableActual(connection.Expression);
                    InspectorTraceInstance instance = SiteInstance(site, parent, scope, name, connection, isPart, _selectionFile);

                    // An outside or IP parent still gets a notice, so the user sees the output
                    // leaves the traced design there.
                    if (!InScope(parent, _analysisScope) || IsIpComponent(parent.Name, _moduleIndex))
                    {
                        if (!Budget.TryTake())
                        {
                            return Finish(true);
                        }

                        bool isIp = IsIpComponent(parent.Name, _moduleIndex);
                        children.Add(Notice(
                            ChildKey(isIp ? "ipboundary" : "outside"),
                            isIp ? InspectorTraceNoticeKind.IpComponentBoundary : InspectorTraceNoticeKind.OutsideActiveDesign,
                            InspectorTraceMove.IntoParent, InspectorTraceRelation.Destination, scope, name, path, instance, link));
                    }
                    else if (actualName != null && DeclaresAtModuleLevel(parent, actualName, _moduleIndex))
                    {
                        if (!Budget.TryTake())
                        {
                            return Finish(true);
                        }

                        string crossingKey = ChildKey("out:" + site.DisplayName);
                        IReadOnlyList<InspectorTracePathStep> parentPath = Extend(
                            path, InspectorTraceMove.IntoParent, site.DisplayName, parent.Name);
                        InspectorTraceNode crossed = EmitNode(
                            parent, actualName, crossingKey + "/node", parentPath, EnteredViaOf(parent, actualName));
                        children.Add(Crossing(crossingKey, InspectorTraceNodeKind.LeaveInstance,
                            InspectorTraceMove.IntoParent, scope, name, path, instance, link, crossed));

                        if (Budget.Remaining <= 0)
                        {
                            return Finish(true);
                        }
                    }
                    else if (connection.ActualText.Length > 0)
                    {
                        if (!Budget.TryTake())
                        {
                            return Finish(true);
                        }

                        children.Add(Notice(ChildKey("expression"), InspectorTraceNoticeKind.ConnectedThroughExpression,
                            InspectorTraceMove.IntoParent, InspectorTraceRelation.Destination, scope, name, path, instance, link));
                    }
                }
            }

            // Output and inout ports list constraints as destinations. Input ports listed theirs
            // as sources above.
            if (ownPort != null && !isInput)
            {
                foreach (InspectorTraceNode constraintNode in InspectorConstraintTraceProjection.NodesFor(
                    _constraints, scope, name, ownPort.Direction, key, InspectorTraceRelation.Destination, ordinal, path, _topFilePath))
                {
                    if (!Budget.TryTake())
                    {
                        return Finish(true);
                    }

                    children.Add(constraintNode);
                    ordinal++;
                }
            }

            return Finish(true);
        }

        /// <summary>
        /// Adds the writes (or reads) of a signal the file index recorded, in
        /// source order. Procedural writes inside one block share a single row
        /// that counts them; rows beyond <see cref="MaxReferenceSteps"/> are
        /// summarised by one overflow row.
        /// </summary>
        private void AppendReferenceNodes(
            RtlProjectModuleDefinition definition,
            string name,
            bool writes,
            InspectorTraceScope scope,
            IReadOnlyList<InspectorTracePathStep> path,
            List<InspectorTraceNode> children,
            Func<string, string> childKey)
        {
            if (definition.FilePath is not { Length: > 0 } filePath)
            {
                return;
            }

            if (!_moduleIndex.TryGetFileSemantics(filePath, out RtlProjectFileSemantics semantics))
            {
                return;
            }

            string symbolKey = SymbolKeyFor(definition, name, _moduleIndex, semantics.Index);
            if (symbolKey == null)
            {
                return;
            }

            // Rows without a positive line are dropped because they could not be linked. Sorting
            // by file, line and column gives source order.
            List<HdlSymbolReferenceInfo> references = semantics.Index.GetReferences(symbolKey)
                .Where(r => (writes
                        ? r.Kind == HdlReferenceKind.Write && r.Form != HdlReferenceForm.PortConnection
                        : r.Kind == HdlReferenceKind.Read)
                    && r.Location.Line > 0)
                .OrderBy(r => r.Location.FilePath, StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.Location.Line)
                .ThenBy(r => r.Location.Column)
                .ToList();

            if (references.Count == 0)
            {
                return;
            }

            var nodes = new List<ReferenceNode>();
            if (writes)
            {
                // Procedural assignments are grouped by their owning block. Example: three
                // assignments in one always block become one row with Count 3. Other write forms
                // each get a row.
                var byBlock = new Dictionary<string, ReferenceNode>(StringComparer.OrdinalIgnoreCase);
                foreach (HdlSymbolReferenceInfo reference in references)
                {
                    if (reference != null
                        && reference.Form == HdlReferenceForm.ProceduralAssignment
                        && reference.OwnerBlock is HdlSymbolLocation block
                        && block.Line > 0)
                    {
                        string blockKey = $"{block.Line}:{block.Column}:{block.FilePath}";
                        if (byBlock.TryGetValue(blockKey, out ReferenceNode existing))
                        {
                            existing.Count++;
                            continue;
                        }

                        var blockNode = new ReferenceNode(reference, reference.OwnerBlockKeyword);
                        byBlock[blockKey] = blockNode;
                        nodes.Add(blockNode);
                        continue;
                    }

                    nodes.Add(new ReferenceNode(reference, null));
                }
            }
            else
            {
                foreach (HdlSymbolReferenceInfo reference in references)
                {
                    nodes.Add(new ReferenceNode(reference, null));
                }
            }

            InspectorTraceRelation relation = writes ? InspectorTraceRelation.Source : InspectorTraceRelation.Destination;

            // The limit applies to rows, not references. Example: 40 rows give 32 rows and an
            // overflow row of 8.
            foreach (ReferenceNode node in nodes.Take(MaxReferenceSteps))
            {
                if (!Budget.TryTake())
                {
                    return;
                }

                HdlSymbolReferenceInfo first = node.First;
                children.Add(new InspectorTraceNode
                {
                    Key = childKey(writes ? "write" : "read"),
                    Kind = writes ? InspectorTraceNodeKind.Writer : InspectorTraceNodeKind.Read,
                    Relation = relation,
                    Scope = scope,
                    Name = name,
                    HierarchyPath = path,
                    Link = Link(
                        first.Location.FilePath,
                        first.Location.Line,
                        first.Location.ColumnReliable ? first.Location.Column : 0,
                        _selectionFile),
                    WriterForm = writes ? first.Form : (HdlReferenceForm?)null,
                    BlockKeyword = node.BlockKeyword,
                    ReferenceCount = node.Count,
                    ReferenceScopePath = first.ScopePath
                });
            }

            int overflow = nodes.Count - MaxReferenceSteps;
            // The overflow row is only added if the budget still allows one more step.
            if (overflow > 0 && Budget.TryTake())
            {
                children.Add(new InspectorTraceNode
                {
                    Key = childKey(writes ? "more-writes" : "more-reads"),
                    Kind = InspectorTraceNodeKind.Notice,
                    NoticeKind = writes ? InspectorTraceNoticeKind.MoreWrites : InspectorTraceNoticeKind.MoreReads,
                    Resolution = InspectorTraceResolution.Bounded,
                    Relation = relation,
                    Scope = scope,
                    Name = name,
                    HierarchyPath = path,
                    OverflowCount = overflow
                });
            }
        }

        /// <summary>
        /// childScope is the port's own definition, and the parent definition becomes the
        /// instance's outer scope.
        /// </summary>
        private static InspectorTraceInstance SiteInstance(
            RtlProjectInstanceReference reference,
            RtlProjectModuleDefinition parent,
            InspectorTraceScope childScope,
            string formal,
            HdlPortConnectionNode node,
            bool isPart,
            string selectionFile)
        {
            return new InspectorTraceInstance(
                reference.InstanceName,
                reference.DisplayName,
                reference.GeneratedScopePath,
                reference.InstanceType,
                ScopeOf(parent),
                childScope,
                formal,
                node.ActualText,
                isPart,
                ConnectionLink(reference, node, selectionFile));
        }
    }

    /// <summary>One listed write or read, with the number of references it stands for.</summary>
    private sealed class ReferenceNode
    {
        public ReferenceNode(HdlSymbolReferenceInfo first, string blockKeyword)
        {
            First = first;
            BlockKeyword = blockKeyword;
            Count = 1;
        }

        public HdlSymbolReferenceInfo First { get; }

        public string BlockKeyword { get; }

        public int Count { get; set; }
    }
}
