namespace TalnoLor;

/// <summary>
/// Kind of one item dropped onto the application.
/// </summary>
internal enum DroppedItemKind
{
    Project,
    Folder,
    EditorFile,
    /// <summary>
    /// Unsupported covers any dropped item of none of the other kinds.
    /// </summary>
    Unsupported
}
