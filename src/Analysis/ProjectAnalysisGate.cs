using TalnoLor.WorkspaceCache;

namespace TalnoLor.Analysis;

/// <summary>
/// The one way into a project analysis: builds the context of a check, a hierarchy refresh or a
/// module-index build (scope, stages, inputs), and runs a hierarchy or index build from it.
/// </summary>
internal static class ProjectAnalysisGate
{
    /// <summary>A whole-project check, scoped by the policy to the active design of the current design index.</summary>
    public static ProjectAnalysisContext ForCheck(
        AnalysisPolicy policy,
        RtlProject project,
        string projectDirectory,
        RtlProjectModuleIndex? designIndex,
        bool designIndexIsStale,
        HdlProjectAnalysisCache? cache,
        IReadOnlyDictionary<string, string>? sourceOverrides,
        RtlSymbolIndexRequest? symbolIndex = null,
        RtlProjectCheckOptions? syntaxOptions = null) => new()
    {
        Mode = ProjectAnalysisMode.Check,
        Policy = policy,
        Scope = RtlProjectAnalysisScope.Resolve(policy, project, projectDirectory, designIndex, designIndexIsStale),
        Stages = ProjectAnalysisStages.ModuleIndex | ProjectAnalysisStages.Hierarchy | ProjectAnalysisStages.Diagnostics,
        Project = project,
        ProjectDirectory = projectDirectory,
        Cache = cache,
        SourceOverrides = sourceOverrides,
        SymbolIndexRequest = symbolIndex,
        CheckOptions = syntaxOptions,
        IndexMode = RtlProjectIndexMode.Full,
        PriorityPaths = Array.Empty<string>(),
    };

    /// <summary>A hierarchy refresh over the whole project; with <paramref name="snapshotProject"/> it runs on a copy of the project.</summary>
    public static ProjectAnalysisContext ForHierarchy(
        AnalysisPolicy policy,
        RtlProject project,
        string projectDirectory,
        HdlProjectAnalysisCache? cache,
        RtlProjectIndexMode indexMode,
        WorkspaceCacheStore? workspaceCache = null,
        WorkspaceCacheFreshness freshness = WorkspaceCacheFreshness.Content,
        IReadOnlyList<string>? priorityPaths = null,
        bool snapshotProject = false) => new()
    {
        Mode = ProjectAnalysisMode.Hierarchy,
        Policy = policy,
        Scope = ProjectAnalysisScopeSnapshot.Unrestricted(ProjectAnalysisScopeReason.WholeProjectRequired),
        Stages = ProjectAnalysisStages.ModuleIndex | ProjectAnalysisStages.Hierarchy,
        Project = snapshotProject ? RtlProjectFileStore.Clone(project) : project,
        ProjectDirectory = projectDirectory,
        Cache = cache,
        IndexMode = indexMode,
        WorkspaceCache = workspaceCache,
        Freshness = freshness,
        PriorityPaths = priorityPaths ?? Array.Empty<string>(),
    };

    /// <summary>A module-index build over the whole project, for pickers that need the declared modules.</summary>
    public static ProjectAnalysisContext ForModuleIndex(
        AnalysisPolicy policy,
        RtlProject project,
        string projectDirectory,
        HdlProjectAnalysisCache? cache,
        IReadOnlyDictionary<string, string>? sourceOverrides,
        RtlProjectIndexMode indexMode,
        WorkspaceCacheStore? workspaceCache) => new()
    {
        Mode = ProjectAnalysisMode.ModuleIndex,
        Policy = policy,
        Scope = ProjectAnalysisScopeSnapshot.Unrestricted(ProjectAnalysisScopeReason.WholeProjectRequired),
        Stages = ProjectAnalysisStages.ModuleIndex,
        Project = project,
        ProjectDirectory = projectDirectory,
        Cache = cache,
        SourceOverrides = sourceOverrides,
        IndexMode = indexMode,
        WorkspaceCache = workspaceCache,
        PriorityPaths = Array.Empty<string>(),
    };

    /// <summary>Builds the hierarchy the context describes.</summary>
    public static RtlProjectHierarchyResult RunHierarchy(
        ProjectAnalysisContext context, IAnalysisStageObserver? observer, CancellationToken cancellationToken) =>
        RtlProjectHierarchyBuilder.Build(
            context.Project, context.ProjectDirectory, context.Cache, null, context.SourceOverrides, observer,
            cancellationToken, null, context.SymbolIndexRequest, null, context.IndexMode, context.WorkspaceCache,
            context.Freshness, context.PriorityPaths, context.CheckOptions);

    /// <summary>Builds the module index the context describes.</summary>
    public static RtlProjectModuleIndex RunModuleIndex(ProjectAnalysisContext context, CancellationToken cancellationToken) =>
        RtlProjectModuleIndexBuilder.Build(
            context.Project, context.ProjectDirectory, context.Cache, null, context.SourceOverrides, null,
            cancellationToken, null, null, null, context.IndexMode, context.WorkspaceCache, context.Freshness,
            context.PriorityPaths, context.CheckOptions);
}
