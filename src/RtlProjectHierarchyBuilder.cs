/*
 * Builds the design hierarchy tree for a project. Build first gets a module index from the index
 * builder and filters its diagnostics, then walks from the project's top module down through the
 * index's per-parent instance lists, creating one node per instantiation. The filtered diagnostics
 * list is passed through the whole recursive walk, which appends project warnings to it: no top
 * module, top module not found, stale top-module path, and cycles. The walk may also rewrite the
 * project's stored top-module path and mark the project dirty. FromCheckResult wraps an existing
 * check result the same way without walking again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using TalnoLor.Analysis;
using TalnoLor.Diagnostics;
using TalnoLor.Project;
using TalnoLor.WorkspaceCache;

namespace TalnoLor;

/// <summary>
/// Result of a hierarchy build: the root node, the hierarchy diagnostics and the module index
/// the tree was built from.
/// </summary>
internal sealed class RtlProjectHierarchyResult
{
    /// <summary>
    /// Null when no top module is set or the top module has no definition in the index.
    /// </summary>
    public RtlProjectHierarchyNode? Root { get; }
    /// <summary>
    /// The filtered index diagnostics, plus any warnings the tree walk added.
    /// </summary>
    public List<HdlSyntaxError> Diagnostics { get; }
    public RtlProjectModuleIndex ModuleIndex { get; }

    /// <summary>
    /// Set by Build only for a declaration-only index built against a workspace cache whose
    /// freshness was judged by file status rather than content; FromCheckResult leaves it false.
    /// </summary>
    public bool IsProvisional { get; init; }

    public RtlProjectHierarchyResult(RtlProjectHierarchyNode? root, List<HdlSyntaxError> diagnostics,
        RtlProjectModuleIndex moduleIndex)
    {
        Root = root;
        Diagnostics = diagnostics;
        ModuleIndex = moduleIndex;
    }
}

/// <summary>
/// Builds hierarchy from the complete module index instead of a sidebar's
/// filtered/search/sorted tree.
/// </summary>
internal static class RtlProjectHierarchyBuilder
{
    /// <summary>Status text of the auto "selection reason" caption below the hierarchy tree.</summary>
    internal const string SelectionReasonText = "Selected because it appears first in project file order.";

    /// <summary>Reason when the active selection was explicitly chosen via the module picker.</summary>
    internal const string ChosenSelectionReasonText = "Selected because you chose this declaration for the active design.";

    /// <summary>The selection reason the hierarchy tree should display for a given selection origin: a ChosenSelectionReasonText caption
    /// marks an explicitly user-chosen declaration, any other selection gets the plain SelectionReasonText caption.</summary>
    internal static string SelectionReasonFor(bool explicitlyChosen) =>
        explicitlyChosen ? ChosenSelectionReasonText : SelectionReasonText;

    /// <summary>
    /// Every argument except project and projectDir only shapes the index build and is forwarded
    /// unchanged; cancellation is checked after indexing and at every node of the walk.
    /// </summary>
    public static RtlProjectHierarchyResult Build(RtlProject project, string projectDir,
        HdlProjectAnalysisCache? cache = null, HdlProjectAnalysisMetrics? metrics = null,
        IReadOnlyDictionary<string, string>? sourceOverrides = null, IAnalysisStageObserver? observer = null,
        CancellationToken cancellationToken = default,
        (List<(string, RtlLanguage, string, string)> languageLoads, List<HdlSyntaxError> openDiagnostics)? preloaded = null,
        RtlSymbolIndexRequest? symbolIndexRequest = null, RtlProjectRunSources? runSources = null,
        RtlProjectIndexMode indexMode = RtlProjectIndexMode.Full,
        WorkspaceCacheStore? workspaceCache = null,
        WorkspaceCacheFreshness freshness = WorkspaceCacheFreshness.Content,
        IReadOnlyList<string>? priorityPaths = null,
        RtlProjectCheckOptions? options = null, bool ipBlackBox = false)
    {
        RtlProjectModuleIndex index = RtlProjectModuleIndexBuilder.Build(project, projectDir, cache, metrics, sourceOverrides, observer, cancellationToken, preloaded, symbolIndexRequest, runSources, indexMode, workspaceCache, freshness, priorityPaths, options, ipBlackBox);
        // Stops before the tree walk if cancellation arrived during indexing.
        cancellationToken.ThrowIfCancellationRequested();
        // FilterHierarchyDiagnostics returns a new list, so warnings the walk adds go into it and
        // not into index.Diagnostics.
        List<HdlSyntaxError> diagnostics = FilterHierarchyDiagnostics(index.Diagnostics);
        observer?.OnStageStarted("Building hierarchy tree");
        var treeWatch = Stopwatch.StartNew();
        RtlProjectHierarchyNode? root = BuildTopModuleNode(project, projectDir, index, diagnostics, cancellationToken);
        // Only the tree walk is timed for this stage; index building is not included.
        metrics?.AddStage("Hierarchy build", treeWatch.ElapsedMilliseconds);
        if (metrics is not null)
        {
            metrics.HierarchyRebuilt = true;
        }
        return new RtlProjectHierarchyResult(root, diagnostics, index)
        {
            IsProvisional = indexMode == RtlProjectIndexMode.Declarations && workspaceCache is not null && freshness == WorkspaceCacheFreshness.StatOnly
        };
    }

    /// <summary>Hierarchy surfaces drop HDLW0045 and the port-connection width findings.</summary>
    internal static List<HdlSyntaxError> FilterHierarchyDiagnostics(IEnumerable<HdlSyntaxError> indexDiagnostics) =>
        indexDiagnostics
            .Where(d => d.InternalId != "HDLW0045")
            .Where(d => d.InternalId is null || !PortConnectionWidthIds.Contains(d.InternalId))
            .ToList();

    /// <summary>
    /// Reuses the check's tree and index without walking again, so only the filtered index
    /// diagnostics are returned and the walk's project warnings are not added.
    /// </summary>
    internal static RtlProjectHierarchyResult FromCheckResult(RtlProjectCheckResult check)
        => new(check.Hierarchy, FilterHierarchyDiagnostics(check.ModuleIndex.Diagnostics), check.ModuleIndex);

    private static RtlProjectHierarchyNode? BuildTopModuleNode(RtlProject project, string projectDir,
        RtlProjectModuleIndex index, List<HdlSyntaxError> diagnostics,
        CancellationToken cancellationToken = default)
    {
        // With no top module chosen, the warning is raised only when at least one analyzable HDL
        // file exists, so an empty project or one holding only support files gets none.
        if (string.IsNullOrEmpty(project.TopModuleName))
        {
            if (RtlProjectFilePolicy.CountAnalyzableHdlFiles(project.RtlFiles) > 0)
            {
                diagnostics.Add(RtlProjectModuleIndexBuilder.MakeDiagnostic("", RtlLanguage.Verilog, 0,
                    "No top module is selected for this project.", "PROJ0006", "No top module selected",
                    HdlDiagnosticSeverity.Warning));
            }
            return null;
        }

        RtlProjectModuleDefinition? topDef = index.GetPrimaryDefinition(project.TopModuleName);
        if (topDef is null)
        {
            // PROJ0007 points at the recorded top-module file when one is stored, and at an empty
            // path otherwise.
            string? expectedFile = project.TopModuleFilePath is null
                ? null
                : RtlProjectModuleIndexBuilder.NormalizePath(RtlProjectFileStore.ResolvePath(projectDir, project.TopModuleFilePath));
            diagnostics.Add(RtlProjectModuleIndexBuilder.MakeDiagnostic(expectedFile ?? "", RtlLanguage.Verilog, 0,
                $"Top module '{project.TopModuleName}' was not found in any project file.",
                "PROJ0007", "Top module not found", HdlDiagnosticSeverity.Warning));
            return null;
        }

        // The stored path is resolved and normalized before comparing with the found definition,
        // ignoring case; a mismatch rewrites the stored path to the file where the module was
        // actually found.
        if (project.TopModuleFilePath is not null &&
            !string.Equals(RtlProjectModuleIndexBuilder.NormalizePath(
                    RtlProjectFileStore.ResolvePath(projectDir, project.TopModuleFilePath)),
                topDef.FilePath, StringComparison.OrdinalIgnoreCase))
        {
            diagnostics.Add(RtlProjectModuleIndexBuilder.MakeDiagnostic(topDef.FilePath, topDef.Language, topDef.Line,
                $"Top module '{project.TopModuleName}' is now declared in " +
                $"'{Path.GetFileName(topDef.FilePath)}', not the file previously recorded for it. " +
                "The project's stored top-module path has been updated to match.",
                "PROJ0008", "Top module file path was stale",
                HdlDiagnosticSeverity.Warning));
            project.TopModuleFilePath = ProjectPathPolicy.ToStoredPath(projectDir, topDef.FilePath);
            // Marks that building the tree changed the project, so the caller can see it needs
            // saving.
            project.IsDirty = true;
        }

        // path keeps ancestor order for the cycle text, ancestorSet gives quick membership tests,
        // and loggedCycles is shared by the whole walk so each distinct cycle string is reported
        // once.
        var path = new List<string>();
        var ancestorSet = new HashSet<string>(StringComparer.Ordinal);
        var loggedCycles = new HashSet<string>(StringComparer.Ordinal);
        return BuildNode(project.TopModuleName, instanceName: null, instanceRef: null, path, ancestorSet,
            index, diagnostics, loggedCycles, cancellationToken);
    }

    /// <summary>
    /// Returns the node for one instantiation of moduleName and recurses into its children;
    /// enclosingIp carries the IP context down the tree.
    /// </summary>
    private static RtlProjectHierarchyNode BuildNode(string moduleName, string? instanceName,
        RtlProjectInstanceReference? instanceRef, List<string> path, HashSet<string> ancestorSet,
        RtlProjectModuleIndex index, List<HdlSyntaxError> diagnostics, HashSet<string> loggedCycles,
        CancellationToken cancellationToken = default,
        string? enclosingIp = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Keeps the caller's IP context before it is replaced by this module's, because the
        // unresolved case below needs the parent's context.
        string? parentEnclosingIp = enclosingIp;
        enclosingIp = RtlIpComponentBoundary.EnclosingIp(enclosingIp, moduleName, index.IpComponentModules);
        // The cycle test runs before any lookup: if top instantiates a and a instantiates top, the
        // inner call sees path [top, a] and reports "top -> a -> top"; the circular node has no
        // children, which ends the recursion.
        if (ancestorSet.Contains(moduleName))
        {
            string cycle = string.Join(" -> ", path.Append(moduleName));
            // Add returns false for a cycle string already reported, so reaching the same loop
            // through another instance adds no second warning.
            if (loggedCycles.Add(cycle))
            {
                diagnostics.Add(RtlProjectModuleIndexBuilder.MakeDiagnostic("", RtlLanguage.Verilog, 0,
                    $"Circular module hierarchy detected: {cycle}.", "PROJ0004",
                    "Circular module hierarchy", HdlDiagnosticSeverity.Warning));
            }
            var circularNode = new RtlProjectHierarchyNode
            {
                ModuleName = moduleName,
                InstanceName = instanceName,
                IsCircular = true,
                EnclosingIpComponent = enclosingIp
            };
            ApplyInstanceLocation(circularNode, instanceRef);
            return circularNode;
        }

        // Classification is taken even when no definition exists, so an IP component without a
        // definition is shown as IP rather than unresolved.
        RtlModuleClassification classification = index.ClassifyModule(moduleName);
        RtlProjectModuleDefinition? definition = index.GetPrimaryDefinition(moduleName);
        if (definition is null)
        {
            var unresolvedNode = new RtlProjectHierarchyNode
            {
                ModuleName = moduleName,
                InstanceName = instanceName,
                EnclosingIpComponent = enclosingIp
            };
            bool ip = classification == RtlModuleClassification.IpComponent;
            // An undefined module is not flagged unresolved when the caller was inside an IP
            // context and the instantiating parent is a black-boxed IP module.
            bool ignoredIpConsumer = parentEnclosingIp is not null && instanceRef?.ParentModuleName is { } ipParent &&
                index.IpBlackBoxModules.Contains(ipParent);
            unresolvedNode.IsUnresolved = !ip && !ignoredIpConsumer;
            unresolvedNode.IsIpComponent = ip;
            unresolvedNode.Classification = ip ? RtlModuleClassification.IpComponent : RtlModuleClassification.Unresolved;
            ApplyInstanceLocation(unresolvedNode, instanceRef);
            return unresolvedNode;
        }

        var node = new RtlProjectHierarchyNode
        {
            ModuleName = moduleName,
            InstanceName = instanceName,
            EnclosingIpComponent = enclosingIp,
            FilePath = definition.FilePath,
            Line = definition.Line,
            Column = definition.Column,
            IsIpComponent = classification == RtlModuleClassification.IpComponent,
            Classification = classification
        };
        ApplyInstanceLocation(node, instanceRef);
        // allDeclarations stays in scope and is used to filter children below.
        if (index.DefinitionsByName.TryGetValue(moduleName, out List<RtlProjectModuleDefinition>? allDeclarations))
        {
            node.AllDefinitions = allDeclarations;
            // The selection caption is set only for names declared more than once.
            if (allDeclarations.Count > 1)
            {
                node.SelectionWasExplicit = index.ExplicitlySelectedModules.Contains(moduleName);
                node.SelectionReason = SelectionReasonFor(node.SelectionWasExplicit);
            }
        }

        // Each child branch gets its own copies, so sibling subtrees never see each other's
        // ancestors; a module instantiated twice is therefore expanded twice.
        var childPath = new List<string>(path) { moduleName };
        var childAncestorSet = new HashSet<string>(ancestorSet, StringComparer.Ordinal) { moduleName };
        if (index.InstancesByParentModule.TryGetValue(moduleName, out List<RtlProjectInstanceReference>? instances))
        {
            foreach (RtlProjectInstanceReference instance in instances)
            {
                // For a name with several declarations, only instances located in the selected
                // definition's file become children: with fifo declared in a.v and b.v and a.v
                // selected, instances found in b.v are skipped.
                if (allDeclarations is not null && allDeclarations.Count > 1 &&
                    !RtlProjectFilePolicy.AreSameFile(instance.FilePath, definition.FilePath))
                {
                    continue;
                }
                // Children inherit this node's IP context, not the caller's.
                node.Children.Add(BuildNode(instance.InstanceType, instance.DisplayName, instance, childPath,
                    childAncestorSet, index, diagnostics, loggedCycles, cancellationToken, enclosingIp));
            }
        }
        return node;
    }

    /// <summary>
    /// The top node has no instantiation site, so its instance location stays unset.
    /// </summary>
    private static void ApplyInstanceLocation(RtlProjectHierarchyNode node, RtlProjectInstanceReference? instanceRef)
    {
        if (instanceRef is null) return;
        node.InstanceFilePath = instanceRef.FilePath;
        node.InstanceLine = instanceRef.Line;
        node.InstanceColumn = instanceRef.Column;
    }

    /// <summary>Port-connection width diagnostic ids, filtered out of hierarchy surfaces.</summary>
    private static readonly HashSet<string> PortConnectionWidthIds = new(StringComparer.Ordinal)
    {
        "HDLW0047", "HDLW0048",
        "HDLW0049", "HDLW0050"
    };
}
