/*
 * Turns a project's configuration into a stable key for an analysis snapshot and defines the
 * records that carry snapshot metadata and contents. SnapshotIdentity normalizes paths, lists and
 * flags into order-independent strings and hashes them all into one short hex key. Build makes the
 * key for project scope and for file scope when a project exists. ForFile without a project fills
 * only the file key, policy and engine fields. SnapshotDescriptor holds the counts and stamps
 * stored next to a snapshot, and ProjectSnapshotPayload holds the analysis results tied to an
 * identity.
 */
using System.Security.Cryptography;
using System.Text;
using TalnoLor.Analysis;
using TalnoLor.HdlEngine.FileStructure;
using TalnoLor.HdlEngine.Symbols;
using TalnoLor.Project;

namespace TalnoLor.Snapshots;

/// <summary>
/// Each member is a plain string or enum, so two identities built from equal inputs are equal as
/// records and give the same Hash.
/// </summary>
internal sealed record SnapshotIdentity
{
    public SnapshotIdentity(
        string ProjectId,
        SnapshotScope Scope,
        string FileKey,
        string TopModuleName,
        string TopModuleFilePath,
        string PolicyKey,
        string IncludeDirectoriesKey,
        string IpComponentsKey,
        string DefinitionPreferencesKey,
        string ConstraintFilesKey,
        string MembershipKey,
        string EngineCompat)
    {
        this.ProjectId = ProjectId;
        this.Scope = Scope;
        this.FileKey = FileKey;
        this.TopModuleName = TopModuleName;
        this.TopModuleFilePath = TopModuleFilePath;
        this.PolicyKey = PolicyKey;
        this.IncludeDirectoriesKey = IncludeDirectoriesKey;
        this.IpComponentsKey = IpComponentsKey;
        this.DefinitionPreferencesKey = DefinitionPreferencesKey;
        this.ConstraintFilesKey = ConstraintFilesKey;
        this.MembershipKey = MembershipKey;
        this.EngineCompat = EngineCompat;
    }

    public string ProjectId { get; init; }
    public SnapshotScope Scope { get; init; }
    public string FileKey { get; init; }
    public string TopModuleName { get; init; }
    public string TopModuleFilePath { get; init; }
    public string PolicyKey { get; init; }
    public string IncludeDirectoriesKey { get; init; }
    public string IpComponentsKey { get; init; }
    public string DefinitionPreferencesKey { get; init; }
    public string ConstraintFilesKey { get; init; }
    public string MembershipKey { get; init; }
    public string EngineCompat { get; init; }

    /// <summary>
    /// Joins all twelve fields with newlines in a fixed order before hashing, so adding, removing
    /// or reordering a field changes every hash made afterwards.
    /// </summary>
    public string Hash => Sha(string.Join("\n", [
        ProjectId,
        Scope.ToString(),
        FileKey,
        TopModuleName,
        TopModuleFilePath,
        PolicyKey,
        IncludeDirectoriesKey,
        IpComponentsKey,
        DefinitionPreferencesKey,
        ConstraintFilesKey,
        MembershipKey,
        EngineCompat]));

    /// <summary>
    /// Project scope uses an empty file key, so every project-scope identity for the same
    /// configuration hashes the same no matter which file triggered it.
    /// </summary>
    public static SnapshotIdentity ForProject(RtlProject project, string projectId,
        AnalysisPolicy policy, string engineCompat)
        => Build(project, projectId, SnapshotScope.Project, fileKey: "", policy, engineCompat);

    public static SnapshotIdentity ForFile(RtlProject? project, string projectId,
        string normalizedFilePath, AnalysisPolicy policy, string engineCompat)
    {
        // Without a project, every project-derived key is empty, so only the file path, policy
        // description and engine compatibility string affect the hash.
        if (project is null)
            return new SnapshotIdentity(
                projectId, SnapshotScope.File, ProjectPathPolicy.ComparisonKey(normalizedFilePath),
                TopModuleName: "", TopModuleFilePath: "", PolicyKey: policy.Describe(),
                IncludeDirectoriesKey: "", IpComponentsKey: "", DefinitionPreferencesKey: "",
                ConstraintFilesKey: "", MembershipKey: "", EngineCompat: engineCompat);
        return Build(project, projectId, SnapshotScope.File,
            ProjectPathPolicy.ComparisonKey(normalizedFilePath), policy, engineCompat);
    }

    private static SnapshotIdentity Build(
        RtlProject project,
        string projectId,
        SnapshotScope scope,
        string fileKey,
        AnalysisPolicy policy,
        string engineCompat)
    {
        // One entry per RTL file with its path key and flags. The test flag has three states: true
        // gives 1, false gives 0 and null gives -1, so an unknown test status hashes differently
        // from a known false.
        var membership = Fold(project.RtlFiles.Select(f =>
            $"{ProjectPathPolicy.ComparisonKey(f.FilePath)};lib={(f.IsLibraryOnly ? 1 : 0)};" +
            $"test={(f.IsTestFile == true ? 1 : f.IsTestFile == false ? 0 : -1)};sup={(f.IsSupportedFile ? 1 : 0)};" +
            $"role={f.CompilationRole ?? ""};lang={f.Language?.ToString() ?? ""}"));

        // A preference with no line number ends in a bare colon, which keeps it distinct from any
        // preference that has a line.
        var definitionPreferences = Fold(project.ModuleDefinitionPreferences.Select(p =>
            $"{p.ModuleName}={ProjectPathPolicy.ComparisonKey(p.FilePath)}:{p.Line?.ToString() ?? ""}"));

        return new SnapshotIdentity(
            projectId,
            scope,
            fileKey,
            project.TopModuleName ?? "",
            string.IsNullOrEmpty(project.TopModuleFilePath)
                ? ""
                : ProjectPathPolicy.ComparisonKey(project.TopModuleFilePath),
            policy.Describe(),
            Fold(project.IncludeDirectories.Select(d => d.Trim())),
            Fold(project.IpComponents),
            definitionPreferences,
            Fold(project.ConstraintsFiles.Select(ProjectPathPolicy.ComparisonKey)),
            membership,
            engineCompat);
    }

    /// <summary>
    /// Drops empty strings, sorts the rest ordinally and joins them with "|", so input order does
    /// not matter. For example, ["b", "", "a"] gives "a|b". Duplicates are kept, so listing an item
    /// twice changes the result.
    /// </summary>
    internal static string Fold(IEnumerable<string> parts) =>
        string.Join("|", parts.Where(p => p.Length > 0).OrderBy(p => p, StringComparer.Ordinal));

    /// <summary>
    /// Hashes the UTF-8 bytes with SHA-256 and keeps the first 32 uppercase hex characters, which
    /// are the first 16 bytes of the 32-byte digest.
    /// </summary>
    internal static string Sha(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).Substring(0, 32);
}

/// <summary>
/// Holds a stored snapshot's row id, scope, file key, creation time, versions, identity hash and
/// counts. It carries the counts but not the analysis data.
/// </summary>
internal sealed record SnapshotDescriptor
{
    public SnapshotDescriptor(
        long Id,
        SnapshotScope Scope,
        string FileKey,
        DateTimeOffset CreatedUtc,
        string AppVersion,
        string EngineCompat,
        string IdentityHash,
        long HierarchyStamp,
        long AnalysisVersion,
        int DiagnosticCount,
        int FileCount,
        int AnalyzedFileCount,
        int ExpectedFileCount)
    {
        this.Id = Id;
        this.Scope = Scope;
        this.FileKey = FileKey;
        this.CreatedUtc = CreatedUtc;
        this.AppVersion = AppVersion;
        this.EngineCompat = EngineCompat;
        this.IdentityHash = IdentityHash;
        this.HierarchyStamp = HierarchyStamp;
        this.AnalysisVersion = AnalysisVersion;
        this.DiagnosticCount = DiagnosticCount;
        this.FileCount = FileCount;
        this.AnalyzedFileCount = AnalyzedFileCount;
        this.ExpectedFileCount = ExpectedFileCount;
    }

    public long Id { get; init; }
    public SnapshotScope Scope { get; init; }
    public string FileKey { get; init; }
    public DateTimeOffset CreatedUtc { get; init; }
    public string AppVersion { get; init; }
    public string EngineCompat { get; init; }
    public string IdentityHash { get; init; }
    public long HierarchyStamp { get; init; }
    public long AnalysisVersion { get; init; }
    public int DiagnosticCount { get; init; }
    public int FileCount { get; init; }
    public int AnalyzedFileCount { get; init; }
    public int ExpectedFileCount { get; init; }
}

/// <summary>
/// Every member except the two file counts is required, so a payload cannot be built without them.
/// AnalyzedFileCount and ExpectedFileCount default to 0 when not set.
/// </summary>
internal sealed class ProjectSnapshotPayload
{
    public required SnapshotIdentity Identity { get; init; }
    public required long HierarchyStamp { get; init; }
    public required long AnalysisVersion { get; init; }
    public required IReadOnlyList<SnapshotFileEntry> Files { get; init; }
    public required IReadOnlyList<HdlSyntaxError> Diagnostics { get; init; }
    /// <summary>
    /// Structure and semantics are keyed by file string, while scopes are keyed by module
    /// definition object, so lookups into ScopeByDefinition depend on how
    /// RtlProjectModuleDefinition defines equality.
    /// </summary>
    public required IReadOnlyDictionary<string, List<HdlStructureItem>> StructureByFile { get; init; }
    public required IReadOnlyDictionary<string, RtlProjectFileSemantics> SemanticsByFile { get; init; }
    public required IReadOnlyDictionary<RtlProjectModuleDefinition, HdlScope> ScopeByDefinition { get; init; }
    public required IReadOnlyList<RtlProjectElaboratedInstance> Instances { get; init; }
    public int AnalyzedFileCount { get; init; }
    public int ExpectedFileCount { get; init; }
}
