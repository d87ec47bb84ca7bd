namespace TalnoLor;

/// <summary>What elaborating the project from its roots produced: every instance reached and the diagnostics found on the way.</summary>
internal sealed class RtlProjectElaborationResult
{
    /// <summary>
    /// Interface instances are recorded here alongside module instances.
    /// </summary>
    public List<RtlProjectElaboratedInstance> Instances { get; } = [];

    public List<HdlSyntaxError> Diagnostics { get; } = [];
}
