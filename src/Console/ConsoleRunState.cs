namespace TalnoLor;

/// <summary>
/// Terminal state reported by the active console run.
/// </summary>
internal enum ConsoleRunState
{
    /// <summary>
    /// Running is the only value that does not end a run.
    /// </summary>
    Running,
    Completed,
    Canceled,
    Failed
}
