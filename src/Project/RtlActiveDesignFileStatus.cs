namespace TalnoLor;

/// <summary>Per-file designation in the Files and Status Indicator column.</summary>
internal enum RtlActiveDesignFileStatus
{
    /// <summary>
    /// Neutral is the zero value and means no designation is shown.
    /// </summary>
    Neutral,
    Active,
    LibraryOnly,
    TestFile,
    Inactive,
    /// <summary>Recognized non-simulation/toolchain file.</summary>
    Supported
}
