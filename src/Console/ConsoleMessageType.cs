namespace TalnoLor;

/// <summary>
/// Classification for messages written to the Console panel.
/// </summary>
public enum ConsoleMessageType
{
    /// <summary>Neutral informational message.</summary>
    Info,

    /// <summary>Warning-level message.</summary>
    Warning,

    /// <summary>Error-level message.</summary>
    Error,

    /// <summary>Build/toolchain output message.</summary>
    Build
}
