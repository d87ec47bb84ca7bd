namespace TalnoLor.ConsoleModel;

/// <summary>Category of a console entry.</summary>
internal enum ConsoleCategory
{
    General,
    Startup,
    Shutdown,
    Analysis,
    Persistence,
    Navigation,
    Import,
    FileSystem,
    Recovery,
    Qualification,
    Validation
}

/// <summary>Kind of a console entry.</summary>
internal enum ConsoleEntryKind
{
    Message,
    RetentionNotice
}

/// <summary>State of a console session.</summary>
internal enum ConsoleSessionState
{
    Active,
    Completed,
    Canceled,
    Failed
}

/// <summary>Type of work a console session reports on.</summary>
internal enum ConsoleSessionType
{
    Application,
    FileAnalysis,
    ProjectAnalysis,
    Recovery,
    FileWatcher,
    Import,
    Qualification
}

/// <summary>Severity of a console entry.</summary>
internal enum ConsoleSeverity
{
    /// <summary>
    /// Declared from least to most severe, so the values rise with severity from Trace (0) to
    /// Critical (5).
    /// </summary>
    Trace,
    Debug,
    Information,
    Warning,
    Error,
    Critical
}

/// <summary>Origin of a console entry.</summary>
internal enum ConsoleSource
{
    Application,
    FileAnalysis,
    ProjectAnalysis,
    /// <summary>
    /// Project exists only here; the other members match ConsoleSessionType name for name.
    /// </summary>
    Project,
    Recovery,
    FileWatcher,
    Import,
    Qualification
}
