namespace TalnoLor.Files;

/// <summary>
/// High-level category for a file's path, classified by extension alone.
/// </summary>
internal enum FileTypeCategory
{
    /// <summary>
    /// An extension that is not recognized.
    /// </summary>
    Unsupported,

    /// <summary>HDL sources and headers, including package/include forms.</summary>
    Hdl,

    /// <summary>Project metadata and constraint files which are not HDL sources.</summary>
    ProjectFile,

    /// <summary>Script, vendor configuration, IP metadata, and tool data files.</summary>
    FpgaSupport,

    /// <summary>Plain text such as Markdown, JSON, YAML, logs, and tabular text.</summary>
    Text,

    /// <summary>Human-readable firmware images.</summary>
    FirmwareText,

    /// <summary>Memory initialization files.</summary>
    MemoryInitialization,

    /// <summary>Binary image/data files opened through hex only.</summary>
    Binary
}
