namespace TalnoLor;

/// <summary>One instance in the elaborated hierarchy: its instantiation, hierarchical path, parameter values and ports.</summary>
internal sealed record RtlProjectElaboratedInstance(
    RtlProjectInstanceReference Instance,
    IReadOnlyDictionary<string, long?> ParameterValues,
    string InstancePath,
    IReadOnlyDictionary<string, string> TypeParameterValues,
    string ElaborationSignature)
{
    /// <summary>The IP component the instance belongs to, if any.</summary>
    public string? EnclosingIpComponent { get; init; }

    /// <summary>
    /// Ports is not a constructor parameter; the list starts empty and is filled after
    /// construction.
    /// </summary>
    public List<RtlProjectElaboratedPort> Ports { get; } = [];
}
