namespace TalnoLor.Constraints;

/// <summary>A top-level port a constraint query resolved to, with its declaration place and the selected bit.</summary>
internal sealed record ConstraintPortMatch(
    string PortName,
    string Direction,
    string FilePath,
    int Line,
    int Column,
    long? BitIndex);
