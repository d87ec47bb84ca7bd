namespace TalnoLor;

/// <summary>
/// Panel shown in the left area of the main window.
/// </summary>
public enum LeftPanel
{
    /// <summary>
    /// None is the zero value and means no left panel is shown.
    /// </summary>
    None,
    Folder,
    Project
}
