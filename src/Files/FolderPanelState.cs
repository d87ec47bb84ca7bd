namespace TalnoLor.Files;

/// <summary>
/// Display state for the explorer panel.
/// </summary>
internal enum FolderPanelState
{
    /// <summary>
    /// Tree is the zero value and the normal populated view.
    /// </summary>
    Tree,
    NoFolderOpen,
    FolderEmpty,
    FolderUnavailable,
    SearchingNames,
    SearchingContents,
    NoNameResults,
    NoContentResults,
    SearchCanceled,
    SearchError
}
