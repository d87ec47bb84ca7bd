namespace TalnoLor.ConsoleModel;

/// <summary>The words the console shows for severities and sources, and the severity of a legacy message type.</summary>
internal static class ConsoleText
{
    /// <summary>The severity of a <see cref="ConsoleMessageType"/>.</summary>
    public static ConsoleSeverity FromMessageType(ConsoleMessageType type) => type switch
    {
        ConsoleMessageType.Warning => ConsoleSeverity.Warning,
        ConsoleMessageType.Error => ConsoleSeverity.Error,
        _ => ConsoleSeverity.Information,
    };

    /// <summary>
    /// Information shows as Info. Every other severity shows its enum name.
    /// </summary>
    public static string SeverityLabel(ConsoleSeverity severity) => severity switch
    {
        ConsoleSeverity.Information => "Info",
        _ => severity.ToString(),
    };

    /// <summary>
    /// Multiword sources get spaced labels. Any other source shows its enum name unchanged.
    /// </summary>
    public static string SourceLabel(ConsoleSource source) => source switch
    {
        ConsoleSource.FileAnalysis => "File Analysis",
        ConsoleSource.ProjectAnalysis => "Project Analysis",
        ConsoleSource.FileWatcher => "File Watcher",
        _ => source.ToString(),
    };
}
