namespace TalnoLor;

/// <summary>
/// Outcome of asking Windows Explorer to reveal a path.
/// </summary>
internal enum FileExplorerResult
{
    /// <summary>
    /// Explorer was asked to select the requested existing file.
    /// </summary>
    Success,

    /// <summary>
    /// The requested file did not exist.
    /// </summary>
    FileNotFound,

    /// <summary>
    /// The requested path was empty, malformed, or did not name a file.
    /// </summary>
    InvalidPath,

    /// <summary>
    /// The Explorer launch could not start or could not complete.
    /// </summary>
    LaunchFailed
}
