using System.Threading;
using TalnoLor.Analysis;
using TalnoLor.Constraints;

namespace TalnoLor.Project;

/// <summary>
/// Whether the hierarchy being shown is the result of a full elaboration or a structural fallback.
/// </summary>
internal enum ProjectHierarchyState
{
    /// <summary>No analysis has been attempted (no project open, or project unavailable).</summary>
    NoAnalysis,
    /// <summary>Only the structural analysis is available; parameters are not elaborated.</summary>
    StructuralFallback,
    /// <summary>A full analysis is running; the previous hierarchy is shown while it runs.</summary>
    Elaborating,
    /// <summary>Full elaboration completed; parameters are resolved and generates are expanded.</summary>
    Elaborated,
    /// <summary>Elaboration was attempted but failed; the structural tree is shown instead.</summary>
    ElaborationFailedWithFallback,
    /// <summary>Source present but no module resolution is possible.</summary>
    Unavailable,
}

/// <summary>
/// An immutable view of a project's structural hierarchy together with its provenance.
///
/// The tree and the index always describe the same <see cref="Revision"/> of the workspace.
/// A snapshot is authoritative only when <see cref="State"/> is <see cref="ProjectHierarchyState.Elaborated"/>:
/// a standalone elaboration diagnostic must not be presented as hierarchy.
/// </summary>
internal sealed record ProjectHierarchySnapshot(
    long Revision,
    ProjectHierarchyState State,
    RtlProjectHierarchyNode? Root,
    RtlProjectModuleIndex? ModuleIndex,
    RtlProjectElaborationResult? Elaboration,
    ConstraintDesignIndex? Constraints = null,
    long AnalysisStamp = 0,
    bool IsProvisional = false,
    ProjectAnalysisScopeSnapshot? Scope = null,
    bool IsSnapshotBacked = false,
    bool IsRestored = false)
{
    /// <summary>
    /// Every other state ranks above NoAnalysis, so any snapshot of the same revision replaces this
    /// one.
    /// </summary>
    internal static ProjectHierarchySnapshot None(long revision) =>
        new(revision, ProjectHierarchyState.NoAnalysis, null, null, null);

    /// <summary>
    /// A missing root is reported as Unavailable rather than StructuralFallback, so HasTree and the
    /// state always agree. The stamp is fixed at 0, so two such snapshots of one revision never
    /// displace each other.
    /// </summary>
    internal static ProjectHierarchySnapshot Structural(long revision, RtlProjectHierarchyNode? root, RtlProjectModuleIndex? index,
        ProjectAnalysisScopeSnapshot? scope = null) =>
        new(revision, root is null ? ProjectHierarchyState.Unavailable : ProjectHierarchyState.StructuralFallback,
            root, index, null, AnalysisStamp: 0, IsProvisional: false, Scope: scope);

    internal static ProjectHierarchySnapshot FromElaboration(long revision, RtlProjectHierarchyNode? root, RtlProjectModuleIndex? index,
        RtlProjectElaborationResult? elaboration, ConstraintDesignIndex? constraints = null, long analysisStamp = 0,
        ProjectAnalysisScopeSnapshot? scope = null)
    {
        // The missing root is checked first. An elaboration result without a tree yields
        // Unavailable, never Elaborated, so IsAuthoritative stays false and the elaboration and
        // constraints are dropped.
        if (root is null)
        {
            return new ProjectHierarchySnapshot(revision, ProjectHierarchyState.Unavailable, null, index, null, null, analysisStamp,
                IsProvisional: false, scope);
        }

        if (elaboration is not null)
        {
            // Only this path carries constraints. Every other state stores null even when the
            // caller passed some.
            return new ProjectHierarchySnapshot(revision, ProjectHierarchyState.Elaborated, root, index, elaboration, constraints,
                analysisStamp, IsProvisional: false, scope);
        }

        // No elaboration result means the attempt failed. The tree is kept for display, but the
        // state marks it non-authoritative.
        return new ProjectHierarchySnapshot(revision, ProjectHierarchyState.ElaborationFailedWithFallback, root, index, null, null,
            analysisStamp, IsProvisional: false, scope);
    }

    /// <summary>True only for a completed elaboration, which is the sole valid input for semantic extraction.</summary>
    public bool IsAuthoritative => State == ProjectHierarchyState.Elaborated;

    /// <summary>True when a tree is available for display regardless of provenance.</summary>
    public bool HasTree => Root is not null;

    /// <summary>
    /// Whether this candidate should replace the current snapshot.
    ///
    /// Snapshots within one revision are ordered; a later revision always wins. This is what stops
    /// a slow structural analysis of revision 5 from overwriting an elaboration of revision 6.
    /// </summary>
    public bool ShouldBeReplacedBy(ProjectHierarchySnapshot candidate)
    {
        // Revision is compared before anything else. An Elaborated snapshot of an older revision
        // never replaces even a NoAnalysis snapshot of a newer one.
        if (candidate.Revision != Revision)
        {
            return candidate.Revision > Revision;
        }

        // Rank decides within a revision. For example, Elaborated (5) minus StructuralFallback (3)
        // is 2, so it replaces. Elaborating (2) arriving after StructuralFallback (3) gives -1, so
        // the structural tree is kept.
        var rank = Rank(candidate.State) - Rank(State);
        if (rank != 0)
        {
            return rank > 0;
        }

        if (IsProvisional != candidate.IsProvisional)
        {
            // Returning the current flag means a provisional current yields to a verified
            // candidate, and a verified current refuses a provisional one.
            return IsProvisional; // a verified snapshot supersedes a provisional one of the same revision
        }

        // A strictly greater stamp is required. Equal stamps, including the default 0, keep the
        // current snapshot, so a repeated delivery does not cause a swap.
        return candidate.AnalysisStamp > AnalysisStamp;
    }

    /// <summary>
    /// Displacement order within one revision. A cache-backed snapshot is only ever the most
    /// provisional kind, so a fresh full analysis always displaces it.
    /// </summary>
    private static int Rank(ProjectHierarchyState state) => state switch
    {
        ProjectHierarchyState.NoAnalysis => 0,
        ProjectHierarchyState.Unavailable => 1,
        ProjectHierarchyState.Elaborating => 2,
        ProjectHierarchyState.StructuralFallback => 3,
        ProjectHierarchyState.ElaborationFailedWithFallback => 4,
        ProjectHierarchyState.Elaborated => 5,
        _ => 0,
    };

    /// <summary>
    /// The fixed part of the hierarchy header for this state.
    ///
    /// The verbose descriptive text lives in <see cref="DescribeState"/> and is shown as a hint, not
    /// as header content: the panel is narrow in tree-only mode and the tree's horizontal space may
    /// be undersized in simulation mode.
    /// </summary>
    public string HeaderSuffix => State switch
    {
        ProjectHierarchyState.StructuralFallback => " - structural",
        ProjectHierarchyState.Elaborating => " - analyzing",
        ProjectHierarchyState.ElaborationFailedWithFallback => " - structural (analysis failed)",
        _ => "",
    };

    /// <summary>Provenance word for the hierarchy, shown on the header's second line.</summary>
    public string? HeaderStatusWord => State switch
    {
        ProjectHierarchyState.Elaborated when IsRestored => "restored",
        ProjectHierarchyState.StructuralFallback => IsProvisional ? "verifying" : "structural",
        ProjectHierarchyState.Elaborating => "analyzing",
        ProjectHierarchyState.ElaborationFailedWithFallback => "structural (analysis failed)",
        _ => null,
    };

    /// <summary>Hint text describing what the hierarchy means; for the header's tooltip.</summary>
    public string DescribeState => State switch
    {
        ProjectHierarchyState.NoAnalysis => "No analysis has run yet.",
        ProjectHierarchyState.StructuralFallback when IsProvisional =>
            "Structural view from the workspace cache: modules and instances are shown as they were " +
            "last indexed while the files on disk are being verified. Parameters are not yet elaborated " +
            "and generate blocks are not expanded.",
        ProjectHierarchyState.StructuralFallback =>
            "Structural view: modules and instances are resolved, but parameters are not yet elaborated " +
            "and generate blocks are not expanded. Run Check Project for the full hierarchy.",
        ProjectHierarchyState.Elaborating => "A full analysis is running. This is the previous hierarchy.",
        ProjectHierarchyState.Elaborated when IsRestored =>
            "Elaborated hierarchy restored from the last Check Project: parameters are resolved and " +
            "generate blocks are expanded. Files that changed since are marked stale; run Check Project " +
            "to refresh.",
        ProjectHierarchyState.Elaborated => "Elaborated hierarchy: parameters are resolved and generate blocks are expanded.",
        ProjectHierarchyState.ElaborationFailedWithFallback =>
            "The full analysis did not complete, so this is the structural view. Parameters are not resolved.",
        ProjectHierarchyState.Unavailable =>
            "No hierarchy is available. Check that a top module is selected and its file exists.",
        _ => ""
    };
}

/// <summary>
/// A revision clock for one project session.
///
/// Threading: <see cref="Bump"/> and <see cref="Current"/> are interlocked-safe so a background
/// extraction can capture a revision without taking the lock that guards structure replacement.
/// </summary>
internal sealed class ProjectHierarchyRevision
{
    /// <summary>
    /// Starts at 0, so the first Bump returns 1.
    /// </summary>
    private long _current;

    /// <summary>
    /// Interlocked.Read keeps the 64-bit read atomic even on 32-bit platforms, where a plain long
    /// read can tear.
    /// </summary>
    public long Current => Interlocked.Read(ref _current);

    /// <summary>
    /// Returns the incremented value. Callers should tag snapshots with this result rather than
    /// re-reading Current, which another thread may already have advanced.
    /// </summary>
    public long Bump() => Interlocked.Increment(ref _current);

    /// <summary>True when the snapshot still describes the current workspace state.</summary>
    public bool IsCurrent(ProjectHierarchySnapshot snapshot) => snapshot.Revision == Current;
}
