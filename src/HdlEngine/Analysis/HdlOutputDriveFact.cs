namespace TalnoLor.HdlEngine.Analysis;

/// <summary>Output-port drive proof carried by one module port.</summary>
internal readonly record struct HdlOutputDriveFact(
    string ModuleName,
    string PortName,
    int Line,
    int Column,
    HdlOutputDriveEvidence Evidence)
{
    /// <summary>True only when this module proves the port is driven.</summary>
    public bool IsProvenDriven => Evidence == HdlOutputDriveEvidence.ProvenDriven;

    /// <summary>True only when this module proves the port is not driven.</summary>
    public bool IsProvenUndriven => Evidence == HdlOutputDriveEvidence.ProvenUndriven;
}
