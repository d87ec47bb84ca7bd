namespace TalnoLor.Logging;

/// <summary>Log categories shared by several callers.</summary>
internal static class AppLogCategory
{
    /// <summary>Launching other programs (Explorer, the browser, the mail client).</summary>
    public const string Process = "Process";
}
