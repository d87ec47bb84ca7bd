using System;
using System.Globalization;

namespace TalnoLor.Project;

/// <summary>Texts that report the progress of a project refresh or verify pass (files done of files total).</summary>
internal static class ProjectRefreshProgressText
{
    private const string RefreshingStatus = "Refreshing project...";
    private const string VerifyingStatus = "Verifying project...";

    /// <summary>Whether the toolbar shows a refresh or verify status that progress may overwrite.</summary>
    public static bool IsRefreshStatus(string? text) =>
        text != null &&
        (text.StartsWith(RefreshingStatus, StringComparison.Ordinal) ||
         text.StartsWith(VerifyingStatus, StringComparison.Ordinal));

    /// <summary>Toolbar text of a refresh pass.</summary>
    public static string Toolbar(int current, int total) => RefreshingStatus + " " + Count(current, total);

    /// <summary>Toolbar text of a verify pass.</summary>
    public static string VerifyingToolbar(int current, int total) => VerifyingStatus + " " + Count(current, total);

    /// <summary>Section header word of a refresh pass.</summary>
    public static string Header(int current, int total) => "refreshing " + Count(current, total);

    /// <summary>Section header word of a verify pass.</summary>
    public static string VerifyingHeader(int current, int total) => "verifying " + Count(current, total);

    /// <summary>Section header description of a refresh pass.</summary>
    public static string Description(int current, int total) =>
        "The project hierarchy is being rebuilt: " + Files(current, total) + " analyzed.";

    /// <summary>Section header description of a verify pass.</summary>
    public static string VerifyingDescription(int current, int total) =>
        "The workspace index is being verified against the files on disk: " + Files(current, total) + " checked.";

    private static string Count(int current, int total) =>
        string.Format(CultureInfo.InvariantCulture, "{0}/{1}", Math.Min(current, total), total);

    private static string Files(int current, int total) =>
        string.Format(CultureInfo.InvariantCulture, "{0} of {1} file{2}", Math.Min(current, total), total, total == 1 ? "" : "s");
}
