namespace TalnoLor.Files;

/// <summary>
/// Search mode of the explorer panel.
/// </summary>
internal enum PanelSearchMode
{
    /// <summary>Matching on a project file's name.</summary>
    FileName,

    /// <summary>Search across project file contents.</summary>
    FileContents
}
