using System.Globalization;
using System.Runtime.InteropServices;
using TalnoLor.Logging;

namespace TalnoLor;

/// <summary>What the Report a Problem window offers: the support address, and the version and diagnostic text a report carries.</summary>
internal static class SupportInfo
{
    /// <summary>The address problem reports go to; empty when the build has no support contact.</summary>
    internal const string SupportAddress = "support@rtlstation.example";

    internal static bool HasSupportContact => !string.IsNullOrWhiteSpace(SupportAddress);

    /// <summary>How to reach support, as the first sentence of the window.</summary>
    internal static string SupportChannelSentence => HasSupportContact
        ? $"To report a problem with {AppInfo.ProductName}, email {SupportAddress}."
        : $"To report a problem with {AppInfo.ProductName}, attach the log file and the information below to your report.";

    /// <summary>A mailto address that opens a new message to support with the product in the subject.</summary>
    internal static string SupportMailto =>
        "mailto:" + SupportAddress + "?subject=" + Uri.EscapeDataString(AppInfo.FullDisplayName + " problem report");

    /// <summary>The file name of the log this session writes, or empty when there is none.</summary>
    internal static string CurrentLogFileName()
    {
        try
        {
            string path = AppLog.Logger.CurrentLogPath;
            return string.IsNullOrEmpty(path) ? string.Empty : Path.GetFileName(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }

    /// <summary>Product, version and platform, one fact a line.</summary>
    internal static string BuildVersionInformation() => string.Join(Environment.NewLine, new[]
    {
        AppInfo.FullDisplayName,
        "Edition: " + AppInfo.Edition,
        "Released: " + AppInfo.ReleaseDate,
        "Runtime: " + RuntimeInformation.FrameworkDescription,
        "OS: " + RuntimeInformation.OSDescription + " (" + RuntimeInformation.OSArchitecture + ")",
    });

    /// <summary>The version information plus the process, culture and log facts support needs.</summary>
    internal static string BuildDiagnosticInformation()
    {
        string log = CurrentLogFileName();
        return string.Join(Environment.NewLine, new[]
        {
            BuildVersionInformation(),
            "Process: " + RuntimeInformation.ProcessArchitecture + (Environment.Is64BitProcess ? ", 64-bit" : ", 32-bit"),
            "Culture: " + CultureInfo.CurrentCulture.Name + " / UI " + CultureInfo.CurrentUICulture.Name,
            "Processors: " + Environment.ProcessorCount.ToString(CultureInfo.InvariantCulture),
            "Log folder: " + AppLog.Logger.LogDirectory,
            "Log file: " + (log.Length > 0 ? log : "(none)"),
        });
    }
}
