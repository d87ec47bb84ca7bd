namespace TalnoLor.Files;

/// <summary>
/// Destination a file is opened in.
/// </summary>
internal enum FileOpenRoute
{
    /// <summary>
    /// None means the file has no route to open in.
    /// </summary>
    None,
    TextEditor,
    HexViewer,
    Project
}
