namespace TalnoLor.Files;

/// <summary>
/// Display groups for the open/save dialogs' file filters.
/// </summary>
internal enum FileDialogGroup
{
    /// <summary>
    /// None is the zero value and means no display group.
    /// </summary>
    None,
    Verilog,
    SystemVerilog,
    Vhdl,
    ConstraintAndTool,
    FirmwareAndMemory,
    Binary,
    Text
}
