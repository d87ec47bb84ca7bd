using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using TalnoLor.Logging;

namespace TalnoLor;

/// <summary>The report-a-problem texts: where to write, and the version and diagnostic information to attach.</summary>
internal static class SupportInfo
{
    /// <summary>The support address; empty when the build has none.</summary>
    public const string SupportAddress = "support@rtlstation.example";

    public static bool HasSupportContact => SupportAddress.Length > 0;

    public static string SupportMailto =>
        "mailto:" + SupportAddress + "?subject=" + Uri.EscapeDataString($"{AppInfo.DisplayName} problem report (v{AppInfo.Version})");

    public static string SupportChannelSentence => HasSupportContact
        ? $"Report problems by email to {SupportAddress}."
        : "Report problems to the person or team who gave you RTLStation.";

    /// <summary>The name of the log file this session is writing, or empty when there is none yet.</summary>
    public static string CurrentLogFileName()
    {
        string path = AppLog.Logger.CurrentLogPath;
        return File.Exists(path) ? Path.GetFileName(path) : "";
    }

    public static string BuildVersionInformation() => new StringBuilder()
        .AppendLine(AppInfo.FullDisplayName)
        .AppendLine($"Edition: {AppInfo.Edition}, released {AppInfo.ReleaseDate}")
        .AppendLine($"Operating system: {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})")
        .Append($".NET: {RuntimeInformation.FrameworkDescription} ({RuntimeInformation.ProcessArchitecture})")
        .ToString();

    /// <summary>Version information plus the folders, log and process facts support asks for. No file contents.</summary>
    public static string BuildDiagnosticInformation()
    {
        using var process = System.Diagnostics.Process.GetCurrentProcess();
        var uptime = DateTime.Now - process.StartTime;
        return new StringBuilder(BuildVersionInformation()).AppendLine()
            .AppendLine($"Data folder: {AppDataLocation.RootDirectory}")
            .AppendLine($"Log folder: {AppLog.Logger.LogDirectory}")
            .AppendLine($"Current log: {CurrentLogFileName()}")
            .AppendLine(string.Create(CultureInfo.InvariantCulture, $"Running for: {(int)uptime.TotalMinutes} min"))
            .AppendLine(string.Create(CultureInfo.InvariantCulture, $"Memory: {process.WorkingSet64 / (1024 * 1024)} MB working set"))
            .Append($"Culture: {CultureInfo.CurrentCulture.Name}, UI {CultureInfo.CurrentUICulture.Name}")
            .ToString();
    }
}
