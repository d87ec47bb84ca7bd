/*
 * Checks bind directives and hierarchical references against the project-wide module index, since
 * their targets can sit in other files, and appends every warning to the index's shared
 * Diagnostics list. ResolveBinds checks each bind's root name and its listed instances, then walks
 * any dotted instance path. It hands the module it reaches to CheckBindChecker, which runs the
 * usual instantiation port checks on the checker, compares elaborated port widths and confirms
 * that every identifier in the connections resolves in the target. ResolveHierarchicalReferences
 * gathers member-access chains from each module's assignments, skips chains whose root is a local
 * name, walks the instance path and then checks the final member. Both public methods read the
 * index and expect it to be filled in already.
 */
using TalnoLor.HdlEngine;
using TalnoLor.HdlEngine.Analysis;
using TalnoLor.HdlEngine.Ast;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor;

/// <summary>Phase-2 cross-file resolution: binds and hierarchical references, using the index.</summary>
internal static class RtlProjectCrossFileResolver
{
    /// <summary>For each top-level bind, resolves its target module against the index (it may live in
    /// another file) and reports PROJ0032/PROJ0033 for an explicit-path target that resolves to nothing.</summary>
    public static void ResolveBinds(RtlProjectModuleIndex index,
        IReadOnlyList<(string FilePath, RtlLanguage Lang, BindDirectiveSyntax Bind, HdlModuleInstantiationNode CheckerNode)> binds,
        System.Threading.CancellationToken cancellationToken = default)
    {
        foreach ((string filePath, RtlLanguage lang, BindDirectiveSyntax bind, HdlModuleInstantiationNode checkerNode) in binds)
        {
            // Cancellation is checked once per bind, so a long list stops between binds and never
            // partway through one.
            cancellationToken.ThrowIfCancellationRequested();

            // A null target is treated as empty, so a bind with a missing or blank target is
            // skipped without any diagnostic.
            string targetText = (bind.TargetText ?? "").Trim();
            if (targetText.Length == 0)
                continue;

            // Empty pieces are dropped, so "top..u_mid" gives ["top", "u_mid"] and "." gives
            // nothing, which the next check skips. For "top.u_mid" the root is "top" and one path
            // segment remains.
            string[] pathSegments = targetText.Split('.', StringSplitOptions.RemoveEmptyEntries);
            if (pathSegments.Length == 0)
                continue;

            string rootName = pathSegments[0];
            // The root can name either a module definition or an interface; only a module root can
            // be walked further or used for checker checks below.
            bool rootIsModule = index.HasDefinition(rootName);
            bool rootIsInterface = index.InterfaceNames.Contains(rootName);

            // Roots classified as IP components are not checked at all, so neither a missing
            // definition nor a missing instance is reported for them.
            if (index.ClassifyModule(rootName) == RtlModuleClassification.IpComponent)
                continue;

            if (!rootIsModule && !rootIsInterface)
            {
                // The PROJ0032 underline starts at the target column and covers only the root
                // name, e.g. 3 characters for "top".
                index.Diagnostics.Add(RtlProjectModuleIndexBuilder.MakeDiagnostic(
                    filePath, lang, bind.TargetLine,
                    $"Bind target '{targetText}' names module/interface '{rootName}', which does not exist in any project file.",
                    "PROJ0032", "Bind target module not found",
                    HdlDiagnosticSeverity.Warning,
                    bind.TargetColumn, rootName.Length));
                // Skipping here keeps a missing target from also producing PROJ0033 or checker
                // diagnostics for the same bind.
                continue;
            }

            foreach (string targetInstanceName in bind.TargetInstanceNames)
            {
                // An instance matches on its type name and instance name only, searched across
                // every parent module's instance list. This is a full scan for each listed name.
                bool instanceExists = index.InstancesByParentModule.Values
                    .SelectMany(list => list)
                    .Any(inst => inst.InstanceType == rootName && inst.InstanceName == targetInstanceName);

                // A missing instance is reported, but the loop goes on and the checker checks
                // below still run for this bind.
                if (!instanceExists)
                {
                    index.Diagnostics.Add(RtlProjectModuleIndexBuilder.MakeDiagnostic(
                        filePath, lang, bind.Line,
                        $"Bind target '{targetText} : {targetInstanceName}' names an instance of '{rootName}' " +
                        $"that does not exist anywhere in the project.",
                        "PROJ0033", "Bind target instance path not found",
                        HdlDiagnosticSeverity.Warning,
                        bind.Column));
                }
            }

            // A multi-segment bind target like "top.u_mid" names a nested instance path: resolve each
            // dotted segment after the root to the next instantiated child module rather than stopping
            // at the root, so the checker connections below are checked against the instance's own
            // (deeper) elaborated port widths.
            RtlProjectModuleDefinition? targetDef = rootIsModule
                ? index.GetPrimaryDefinition(rootName)
                : null;
            // Only module roots are walked. A bind rooted at an interface keeps targetDef null, so
            // it gets no checker check.
            if (pathSegments.Length > 1 && rootIsModule)
            {
                // The target text carries no positions for its segments, so every segment reuses
                // the bind target's line and column.
                List<HdlHierSegment> subSegments = pathSegments
                    .Skip(1)
                    .Select(s => HdlHierSegment.Plain(s, bind.TargetLine, bind.TargetColumn))
                    .ToList();

                HdlHierResolutionResult resolution = HdlHierarchicalSymbolResolver.ResolveInstancePath(
                    index, rootName, subSegments, cancellationToken);
                if (!resolution.Success)
                {
                    // An unsupported construct drops the bind silently, with no PROJ0033 and no
                    // checker check.
                    if (resolution.Failure == HdlHierResolutionFailure.UnsupportedConstruct)
                        continue;
                    // Any other failure reports the segment that failed and the deepest module the
                    // walk reached before it.
                    index.Diagnostics.Add(RtlProjectModuleIndexBuilder.MakeDiagnostic(
                        filePath, lang, bind.Line,
                        $"Bind target '{targetText}' has no instance named '{resolution.FailedSegment}' " +
                        $"in module '{resolution.ClosestValidParentModule.Name}'.",
                        "PROJ0033", "Bind target instance path not found",
                        HdlDiagnosticSeverity.Warning,
                        bind.Column));
                    continue;
                }
                // On success the checker checks run against the module instantiated at the end of
                // the path. For "top.u_mid" that is u_mid's module type inside top, not top
                // itself.
                targetDef = resolution.FinalModule;
            }

            // Checker resolution and port-connection check: only when an actual module target is known.
            if (targetDef != null)
                CheckBindChecker(index, filePath, lang, bind, checkerNode, targetDef);
        }
    }

    /// <summary>Resolves the bind's checker module and checks its port connections against the
    /// already-resolved bind target module using the same checks as a normal instantiation.</summary>
    private static void CheckBindChecker(RtlProjectModuleIndex index, string filePath, RtlLanguage lang,
        BindDirectiveSyntax bind, HdlModuleInstantiationNode? checkerNode,
        RtlProjectModuleDefinition targetDef)
    {
        string checkerType = bind.CheckerModuleType;
        // Without a checker type name or a parsed instantiation there is nothing to check.
        if (string.IsNullOrEmpty(checkerType) || checkerNode == null)
            return;

        RtlProjectModuleDefinition? checkerDef = index.GetPrimaryDefinition(checkerType);
        if (checkerDef == null)
        {
            // Checkers are modules, but an IP-provided module counts here too.
            if (index.CheckersByName.ContainsKey(checkerType))
                return;
            if (index.ClassifyModule(checkerType) == RtlModuleClassification.IpComponent)
                return;

            // PROJ0050 also points to where the target module is declared, so the user can see
            // which bind it belongs to.
            HdlSyntaxError missingChecker = RtlProjectModuleIndexBuilder.MakeDiagnostic(
                filePath, lang, bind.Line,
                $"Bind statement's checker module '{checkerType}' does not exist in any project file.",
                "PROJ0050", "Bind checker module not found",
                HdlDiagnosticSeverity.Warning,
                bind.Column);
            missingChecker.RelatedLocations.Add(new HdlRelatedLocation("bindTarget",
                targetDef.FilePath, targetDef.Line, targetDef.Column,
                $"Bind target module '{targetDef.Name}' declared here."));
            index.Diagnostics.Add(missingChecker);
            return;
        }

        // Only the first module instance under the checker's instantiation node is checked; any
        // further instances are ignored.
        HdlModuleInstanceNode? checkerInstance = checkerNode.Children
            .OfType<HdlModuleInstanceNode>()
            .FirstOrDefault();
        if (checkerInstance == null)
            return;

        // This reference makes the checker look like an instance placed inside the target module,
        // located at the bind, so the shared analyzer checks can run on it unchanged.
        var instRef = new RtlProjectInstanceReference
        {
            ParentModuleName = targetDef.Name,
            InstanceType = checkerType,
            InstanceName = checkerInstance.InstanceName,
            FilePath = filePath,
            Line = bind.Line,
            Column = bind.Column,
            InstantiationNode = checkerNode
        };

        // Binds sit at module top level, whose block scope is the target module's own scope.
        index.ScopeByDefinition.TryGetValue(targetDef, out HdlScope? blockScope);
        // TryGetValue leaves blockScope null when the target has no recorded scope. Every later
        // check uses the connection list returned here rather than the raw children of
        // checkerNode.
        System.Collections.Generic.List<HdlPortConnectionNode> connections =
            RtlProjectWildcardConnections.Effective(checkerNode, checkerInstance, checkerDef, blockScope, instRef, index.Diagnostics);

        RtlProjectSemanticAnalyzer.CheckNamedPortsExist(instRef, checkerDef, connections, false, index.Diagnostics,
                "checkerModuleDefinition", "bindTarget");
        RtlProjectSemanticAnalyzer.CheckOrderedPortCount(instRef, checkerDef, connections, index.Diagnostics,
            "checkerModuleDefinition");
        RtlProjectSemanticAnalyzer.CheckPortDirectionMisuse(instRef, checkerDef, connections, index.Diagnostics);
        RtlProjectSemanticAnalyzer.CheckEmptyInputConnection(instRef, checkerDef, connections, lang, index.Diagnostics,
                "checkerModuleDefinition", "bindTarget");
        RtlProjectSemanticAnalyzer.CheckOmittedPorts(index, instRef, checkerDef, connections, lang, index.Diagnostics,
            null, "checkerModuleDefinition", "bindTarget");

        // The target's defaults give context for the bind's parameter overrides. The checker's own
        // defaults are copied into a new ordinal dictionary, so ApplyOverrides changes only that
        // copy.
        IReadOnlyDictionary<string, long?> targetDefaults = RtlProjectElaborationService.GetOwnDefaults(targetDef, index);
        Dictionary<string, long?> checkerParams = new Dictionary<string, long?>(
            RtlProjectElaborationService.GetOwnDefaults(checkerDef, index), StringComparer.Ordinal);
        RtlProjectElaborationService.ApplyOverrides(checkerNode, checkerDef, targetDefaults, checkerParams);

        // Positional connections take ports in declaration order, and posIndex counts only unnamed
        // connections. With (a), .x(b), (c), a goes to port 0, b to x, and c to port 1.
        List<string> orderedPortNames = checkerDef.Ports.Select(p => p.Name).ToList();
        int posIndex = 0;
        foreach (HdlPortConnectionNode conn in connections)
        {
            string? portName = conn.FormalName;
            if (portName == null)
            {
                // Positional connections beyond the port count have no port and are skipped, so
                // they get no width check.
                if (posIndex >= orderedPortNames.Count)
                {
                    posIndex++;
                    continue;
                }
                portName = orderedPortNames[posIndex++];
            }

            RtlProjectPortDeclaration? port = checkerDef.Ports.FirstOrDefault(p => p.Name == portName);
            // A named connection to a port the checker lacks gets no width check here;
            // CheckNamedPortsExist has already run on these connections.
            if (port == null)
                continue;

            // The expected width uses the checker's overridden parameters. If it cannot be
            // computed, no comparison is made.
            long? expected = RtlProjectWidthCalculator.ComputePortTypeWidth(port, checkerParams, index, checkerDef);
            if (expected == null)
                continue;

            // Bind connections reference nets of the *target* module, so resolve against the
            // target's own ports/signals/parameters. An expression that does not resolve stays null.
            long? actual = RtlProjectWidthCalculator.ComputeConnectedSignalWidth(conn.Expression, targetDef, targetDefaults);
            // A mismatch is reported only when both widths are known and differ. For example, an
            // 8-bit checker port on a 4-bit target signal gives PROJ0005.
            if (actual == null || actual.Value == expected.Value)
                continue;

            // A connection with no usable start line falls back to the bind's line.
            int line = conn.Span.StartLine > 0 ? conn.Span.StartLine : bind.Line;
            HdlSyntaxError diag = RtlProjectModuleIndexBuilder.MakeDiagnostic(
                filePath, lang, line,
                $"Bind checker '{checkerInstance.InstanceName}' (module '{checkerType}') - port '{portName}' is " +
                $"effectively {expected.Value}-bit, but the connected signal '{conn.ActualText}' in target " +
                $"module '{targetDef.Name}' is {actual.Value}-bit.",
                "PROJ0005", "Elaborated port width mismatch",
                HdlDiagnosticSeverity.Warning);
            diag.RelatedLocations.Add(new HdlRelatedLocation(
                "portDefinition", checkerDef.FilePath, port.Line, port.Column,
                $"Port '{portName}' declared here."));
            diag.RelatedLocations.Add(new HdlRelatedLocation(
                "bindTarget", targetDef.FilePath, targetDef.Line, targetDef.Column,
                $"Bind target module '{targetDef.Name}' declared here."));
            index.Diagnostics.Add(diag);
        }

        // Every identifier used in a checker connection must resolve against the target module.
        foreach (HdlPortConnectionNode conn in connections)
        {
            // Every identifier leaf in a connection must name a target port, signal or parameter,
            // including identifiers inside indexes and concatenations. Each occurrence is reported
            // on its own, so an unknown name used twice gives two PROJ0051 warnings.
            foreach (string identifier in CollectPlainIdentifiers(conn.Expression))
            {
                bool resolves = targetDef.Ports.Any(p => p.Name == identifier)
                    || targetDef.Signals.Any(s => s.Name == identifier)
                    || targetDef.ParameterNames.Contains(identifier);
                if (resolves)
                    continue;

                int line = conn.Span.StartLine > 0 ? conn.Span.StartLine : bind.Line;
                HdlSyntaxError invalidRef = RtlProjectModuleIndexBuilder.MakeDiagnostic(
                    filePath, lang, line,
                    $"Bind checker '{checkerInstance.InstanceName}' port connection '{conn.ActualText}' references " +
                    $"'{identifier}', which is not a port, signal, or parameter of target module '{targetDef.Name}'.",
                    "PROJ0051", "Bind port connection references unknown target signal",
                    HdlDiagnosticSeverity.Warning,
                    conn.Span.StartColumn);
                invalidRef.RelatedLocations.Add(new HdlRelatedLocation(
                    "bindTarget", targetDef.FilePath, targetDef.Line, targetDef.Column,
                    $"Bind target module '{targetDef.Name}' declared here."));
                index.Diagnostics.Add(invalidRef);
            }
        }
    }

    /// <summary>Flattens a port-connection expression into its plain identifier leaves.</summary>
    private static IEnumerable<string> CollectPlainIdentifiers(HdlExpressionAstNode? expr)
    {
        // A missing expression yields no names.
        if (expr == null)
            yield break;

        // An identifier is a leaf, so its children are not visited.
        if (expr is HdlIdentifierExpressionNode id)
        {
            yield return id.Name;
            yield break;
        }

        // Any other node recurses into its expression-typed children only. Nodes with no such
        // children, such as literals, yield nothing.
        foreach (HdlExpressionAstNode child in expr.Children.OfType<HdlExpressionAstNode>())
            foreach (string name in CollectPlainIdentifiers(child))
                yield return name;
    }

    /// <summary>Validates every hierarchical reference rooted at a project module (not a variable).
    /// Reports PROJ0034 (no instance by that name), PROJ0035 (member not declared in the final module)
    /// and PROJ0062 (generated index not declared); a variable-rooted reference or an unsupported
    /// construct is skipped.</summary>
    public static void ResolveHierarchicalReferences(RtlProjectModuleIndex index,
        IReadOnlyList<(string FilePath, RtlLanguage Lang, ModuleDeclarationSyntax Module, HdlScope Scope)> modules,
        System.Threading.CancellationToken cancellationToken = default)
    {
        foreach ((string filePath, RtlLanguage lang, ModuleDeclarationSyntax module, HdlScope scope) in modules)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A new chain list is built for each module, so chains never cross module boundaries.
            var chains = new List<MemberChain>();
            CollectHierarchyChainsInModule(module, chains);

            foreach (MemberChain c in chains)
            {
                // A root that resolves in the module's own scope is a local name, not a module.
                // With a null scope no root counts as local.
                if (scope?.Resolve(c.Root) != null)
                    continue; // variable-rooted
                // The root must be a project module definition, and the chain needs at least one
                // segment after it.
                if (!index.HasDefinition(c.Root) || c.Segments.Count == 0)
                    continue;

                // Split into instance-walk segments plus the final member (a port/signal name).
                List<HdlHierSegment> instanceSegments = c.Segments.Take(c.Segments.Count - 1).ToList();
                // For "top.u_a.u_b.sig" the instance segments are [u_a, u_b] and the member is
                // sig. For "top.sig" the instance segment list is empty.
                HdlHierSegment finalMember = c.Segments[^1];
                // The full path is rebuilt from the segment text only for use in messages.
                string fullPath = c.Root + "." + string.Join(".", c.Segments.Select(s => s.Text));

                HdlHierResolutionResult resolution = HdlHierarchicalSymbolResolver.ResolveInstancePath(
                    index, c.Root, instanceSegments, cancellationToken);
                // Any Failure value not listed here, including the value on success, falls through
                // to the member check on FinalModule.
                switch (resolution.Failure)
                {
                    case HdlHierResolutionFailure.UnknownRoot:
                    case HdlHierResolutionFailure.UnsupportedConstruct:
                        // In C#, continue inside this switch moves on to the next chain in the
                        // enclosing foreach.
                        continue;

                    case HdlHierResolutionFailure.UnknownChildInstance:
                    {
                        HdlSyntaxError noInst = RtlProjectModuleIndexBuilder.MakeDiagnostic(
                            filePath, lang, c.Line,
                            $"Hierarchical reference '{fullPath}' has no instance named '{resolution.FailedSegment}' " +
                            $"in module '{resolution.ClosestValidParentModule.Name}'.",
                            "PROJ0034", "Invalid hierarchical reference path",
                            HdlDiagnosticSeverity.Warning,
                            c.Column);
                        AddParentRelatedLocation(noInst, resolution.ClosestValidParentModule);
                        index.Diagnostics.Add(noInst);
                        continue;
                    }

                    case HdlHierResolutionFailure.InvalidGenerateIndex:
                    {
                        HdlSyntaxError badIdx = RtlProjectModuleIndexBuilder.MakeDiagnostic(
                            filePath, lang, c.Line,
                            $"Hierarchical reference '{fullPath}' - generated index '{resolution.FailedSegment}' " +
                            $"was not generated in module '{resolution.ClosestValidParentModule.Name}' " +
                            $"(generated indices: {FormatIndices(resolution.AvailableGenerateIndices)}).",
                            "PROJ0062", "Invalid generated instance index",
                            HdlDiagnosticSeverity.Warning,
                            c.Column);
                        AddParentRelatedLocation(badIdx, resolution.ClosestValidParentModule);
                        index.Diagnostics.Add(badIdx);
                        continue;
                    }
                }

                RtlProjectModuleDefinition finalModule = resolution.FinalModule;
                // The member is matched by its base name against ports, signals and port names.
                // Parameters do not count as valid members here.
                bool memberOk = finalModule.Ports.Any(p => p.Name == finalMember.BaseName)
                    || finalModule.Signals.Any(s => s.Name == finalMember.BaseName)
                    || finalModule.PortNames.Contains(finalMember.BaseName);

                if (!memberOk)
                {
                    HdlSyntaxError badMember = RtlProjectModuleIndexBuilder.MakeDiagnostic(
                        filePath, lang, c.Line,
                        $"Hierarchical reference '{fullPath}' - '{finalMember.BaseName}' is not a port or signal " +
                        $"declared in module '{finalModule.Name}'.",
                        "PROJ0035", "Invalid hierarchical reference member",
                        HdlDiagnosticSeverity.Warning,
                        c.Column);
                    badMember.RelatedLocations.Add(new HdlRelatedLocation(
                        "moduleDefinition", finalModule.FilePath, finalModule.Line, finalModule.Column,
                        $"Module '{finalModule.Name}' declared here."));
                    index.Diagnostics.Add(badMember);
                }
            }
        }
    }

    /// <summary>Adds the "Parent module 'X' declared here." related location used by every
    /// hierarchical-reference structure diagnostic.</summary>
    private static void AddParentRelatedLocation(HdlSyntaxError diag, RtlProjectModuleDefinition parent)
    {
        // The kind "moduleDefinition" and the "Parent module" wording are shared by PROJ0034 and
        // PROJ0062.
        diag.RelatedLocations.Add(new HdlRelatedLocation(
            "moduleDefinition", parent.FilePath, parent.Line, parent.Column,
            $"Parent module '{parent.Name}' declared here."));
    }

    /// <summary>Formats the closest parent's generated indices for PROJ0062 messages ("none" if
    /// there are none).</summary>
    private static string FormatIndices(IReadOnlyList<long> indices)
    {
        // Indices [0, 1, 3] format as "0, 1, 3", and an empty list formats as "none".
        return indices.Count == 0 ? "none" : string.Join(", ", indices);
    }

    /// <summary>Collects every member-access chain rooted at an identifier appearing anywhere in the
    /// module body (continuous assigns + procedural assignments, walking nested statements).</summary>
    private static void CollectHierarchyChainsInModule(ModuleDeclarationSyntax module, List<MemberChain> chains)
    {
        // Only continuous assignments and procedural assignments are scanned for chains; both
        // sides of each are scanned.
        foreach (AssignmentSyntax assign in module.Assignments)
        {
            CollectChainsInExpr(assign.LhsExpression, chains);
            CollectChainsInExpr(assign.RhsExpression, chains);
        }

        foreach (ProceduralBlockSyntax pb in module.ProceduralBlocks)
        {
            // Procedural blocks with no body have no assignments to scan.
            if (pb.Body == null)
                continue;
            // CollectAssignments supplies the assignments nested within the block body, so chains
            // inside nested statements are found too.
            foreach (ProceduralAssignmentSyntax p in HdlRtlAnalyzer.CollectAssignments(pb.Body))
            {
                CollectChainsInExpr(p.LeftExpression, chains);
                CollectChainsInExpr(p.RightExpression, chains);
            }
        }
    }

    /// <summary>Walks an expression tree, collecting every maximal member-access chain rooted at an
    /// identifier (sub-chains nested inside a longer chain's Base are skipped).</summary>
    private static void CollectChainsInExpr(ExpressionSyntax? expr, List<MemberChain> chains)
    {
        if (expr == null)
            return;

        switch (expr)
        {
            // The whole member access becomes one chain and its base is not recursed into, so a
            // shorter sub-chain of the same access is never added as well.
            case MemberAccessExpressionSyntax m:
            {
                // A member access whose root is not a plain identifier yields no chain and adds
                // nothing.
                MemberChain? chain = TryGetMemberChain(m);
                if (chain is { } c)
                    chains.Add(c);
                break;
            }
            case UnaryExpressionSyntax u:
                CollectChainsInExpr(u.Operand, chains);
                break;
            case BinaryExpressionSyntax b:
                CollectChainsInExpr(b.Left, chains);
                CollectChainsInExpr(b.Right, chains);
                break;
            case ConditionalExpressionSyntax c:
                CollectChainsInExpr(c.Condition, chains);
                CollectChainsInExpr(c.TrueExpression, chains);
                CollectChainsInExpr(c.FalseExpression, chains);
                break;
            case ConcatenationExpressionSyntax c:
                foreach (ExpressionSyntax item in c.Items)
                    CollectChainsInExpr(item, chains);
                break;
            case ReplicationExpressionSyntax r:
                CollectChainsInExpr(r.Count, chains);
                CollectChainsInExpr(r.Body, chains);
                break;
            case CastExpressionSyntax c:
                CollectChainsInExpr(c.Operand, chains);
                break;
            case StreamingConcatenationExpressionSyntax s:
                CollectChainsInExpr(s.Items, chains);
                break;
            case BitSelectExpressionSyntax b:
                CollectChainsInExpr(b.Target, chains);
                CollectChainsInExpr(b.Index, chains);
                break;
            case PartSelectExpressionSyntax p:
                CollectChainsInExpr(p.Target, chains);
                CollectChainsInExpr(p.Msb, chains);
                CollectChainsInExpr(p.Lsb, chains);
                break;
            case IndexedPartSelectExpressionSyntax ips:
                CollectChainsInExpr(ips.Target, chains);
                CollectChainsInExpr(ips.Base, chains);
                CollectChainsInExpr(ips.Width, chains);
                break;
            case ParenthesizedExpressionSyntax pe:
                CollectChainsInExpr(pe.Inner, chains);
                break;
            case CallExpressionSyntax c:
                foreach (ExpressionSyntax arg in c.Arguments)
                    CollectChainsInExpr(arg, chains);
                break;
        }
    }

    /// <summary>Builds a MemberChain from a MemberAccessExpressionSyntax, or null if the root is not a
    /// plain identifier.</summary>
    private static MemberChain? TryGetMemberChain(MemberAccessExpressionSyntax m)
    {
        (string, List<HdlHierSegment>)? chain = HdlHierarchicalSymbolResolver.TryGetChain(m);
        // The chain takes its line and column from the member access node, and every diagnostic
        // for that chain is placed there.
        return chain is { } c ? new MemberChain(c.Item1, c.Item2, m.Line, m.Column) : null;
    }

    /// <summary>
    /// Root is the first identifier, and Segments are the dotted parts after it, the last one being
    /// the accessed member.
    /// </summary>
    private readonly record struct MemberChain(string Root, List<HdlHierSegment> Segments, int Line, int Column);
}
