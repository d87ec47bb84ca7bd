namespace TalnoLor;

/// <summary>
/// Project-view classification of a file.
/// </summary>
internal enum RtlProjectFileRole
{
    /// <summary>
    /// Source and header roles are split per language; VHDL has only a source role.
    /// </summary>
    VerilogSource,
    VerilogHeader,
    SystemVerilogSource,
    SystemVerilogHeader,
    VhdlSource,
    ProjectMetadata,
    ConstraintFile,
    Unsupported,
    /// <summary>Vendor tool script file.</summary>
    ToolScript,
    /// <summary>Vendor IDE project config.</summary>
    VendorProjectConfig,
    /// <summary>Packaged-IP metadata.</summary>
    IpMetadata,
    /// <summary>Firmware/bitstream images.</summary>
    FirmwareImage,
    /// <summary>Memory-initialization data.</summary>
    MemoryInitialization,
    /// <summary>Binary data files.</summary>
    BinaryImage,
    /// <summary>Vendor task/function source files.</summary>
    VerilogTaskFile
}
