namespace TalnoLor;

/// <summary>The outcome of walking a hierarchical instance path: the module reached, or where and why the walk stopped.</summary>
internal sealed record HdlHierResolutionResult(
    HdlHierResolutionFailure Failure,
    RtlProjectModuleDefinition? FinalModule,
    RtlProjectModuleDefinition? ClosestValidParentModule,
    string? FailedSegment,
    IReadOnlyList<long> AvailableGenerateIndices)
{
    /// <summary>Whether the whole path resolved to a module.</summary>
    public bool Success => Failure == HdlHierResolutionFailure.None;
}
