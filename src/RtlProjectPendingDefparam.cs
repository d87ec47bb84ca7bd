namespace TalnoLor;

/// <summary>A defparam on its way down the hierarchy: the statement, the path segments still to match, and its value.</summary>
internal sealed record RtlProjectPendingDefparam(RtlProjectDefparamDirective Source, IReadOnlyList<string> RemainingSegments, long? Value)
{
    /// <summary>True when the defparam was written inside an IP component, whose findings are not reported.</summary>
    public bool InsideIp { get; init; }
}
