namespace TalnoLor;

/// <summary>
/// The project file to record in the session at shutdown: the project open
/// right now, or, with nothing open, the recorded one unless the last
/// project is to be reopened.
/// </summary>
internal static class ProjectSessionPointer
{
    /// <summary>
    /// An open project wins; with none open, reopening yields null whatever was recorded.
    /// </summary>
    internal static string? AtShutdown(string? openProjectFile, bool reopenLastProject, string? recorded) =>
        openProjectFile ?? (reopenLastProject ? null : recorded);
}
