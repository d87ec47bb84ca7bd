namespace TalnoLor;

/// <summary>
/// Language of one project file in the static hierarchy.
/// </summary>
internal enum RtlLanguage
{
    Verilog,
    SystemVerilog,
    Vhdl,
    /// <summary>
    /// Unlike HdlLanguage, this separates SystemVerilog and includes Constraint.
    /// </summary>
    Constraint
}
