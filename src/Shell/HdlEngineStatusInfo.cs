namespace TalnoLor;

/// <summary>
/// Read-only engine status: the analysis profile of each language and the engine version.
/// </summary>
internal static class HdlEngineStatusInfo
{
    public const string VerilogProfile =
        "IEEE 1364-2005 - design-time syntax & semantic checks";

    public const string SystemVerilogProfile =
        "IEEE 1800-2023 - design-time syntax & semantic checks";

    public const string VhdlProfile =
        "Limited structural checks only (no VHDL semantic analysis)";

    public const string ConstraintProfile =
        "XDC/SDC command structure only (no Tcl interpretation, no constraint validation)";

    /// <summary>
    /// As a property rather than a const, its value is read at run time instead of being compiled
    /// into calling assemblies.
    /// </summary>
    public static string EngineVersion => "1.0.74";
}
