/*
 * Returns the fixed user-facing texts for the folder and project panels: state messages, and
 * result and progress summaries with singular and plural wording chosen from the counts.
 */
namespace TalnoLor.Files;

/// <summary>The words the Folder and Project panels show for their states, searches and result counts.</summary>
internal static class FolderPanelMessages
{
    /// <summary>
    /// The query is inserted as given, so a null query shows empty quotes. A state not listed
    /// returns an empty string.
    /// </summary>
    public static string For(FolderPanelState state, string? query = null) => state switch
    {
        FolderPanelState.NoFolderOpen => "No folder is open. Use Open Folder to browse files.",
        FolderPanelState.FolderEmpty => "This folder is empty.",
        FolderPanelState.FolderUnavailable => "The folder is no longer available. It may have been moved, renamed or disconnected.",
        FolderPanelState.SearchingNames => "Searching file names…",
        FolderPanelState.SearchingContents => "Searching file contents…",
        FolderPanelState.NoNameResults => $"No file name contains '{query}'.",
        FolderPanelState.NoContentResults => $"No file contains '{query}'.",
        FolderPanelState.SearchCanceled => "Search canceled.",
        FolderPanelState.SearchError => "The search could not be completed. See the log for details.",
        _ => "",
    };

    /// <summary>
    /// Counts other than 0 and 1, negatives included, take the plural form.
    /// </summary>
    public static string NameResultSummary(int count) => count switch
    {
        0 => "No results",
        1 => "1 result",
        _ => $"{count} results",
    };

    /// <summary>
    /// Zero matches gives "No results" whatever the file count. Traced: 3 files with 1 match gives
    /// "1 match in 3 files".
    /// </summary>
    public static string ContentResultSummary(int files, int matches) => matches == 0
        ? "No results"
        : $"{matches} match{(matches == 1 ? "" : "es")} in {files} file{(files == 1 ? "" : "s")}";

    /// <summary>
    /// Traced: 1 file read with 0 matches gives "… 1 file read, 0 matches so far".
    /// </summary>
    public static string ContentSearchProgressText(int filesScanned, int matchesFound) =>
        $"Searching file contents… {filesScanned} file{(filesScanned == 1 ? "" : "s")} read, {matchesFound} match{(matchesFound == 1 ? "" : "es")} so far";

    /// <summary>The note under results that are incomplete, or null when they are complete.</summary>
    public static string? PartialSummary(ContentSearchReport report) => report.UserMessage;
}
