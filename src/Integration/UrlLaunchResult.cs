namespace TalnoLor;

/// <summary>
/// Outcome of opening a web address in the default browser.
/// </summary>
internal enum UrlLaunchResult
{
    Success,
    /// <summary>
    /// InvalidUri means the address was not a usable URI.
    /// </summary>
    InvalidUri,
    LaunchFailed
}
