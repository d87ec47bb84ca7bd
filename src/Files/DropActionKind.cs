namespace TalnoLor;

/// <summary>
/// The pure action selected for a completed shell or internal drop.
/// </summary>
internal enum DropActionKind
{
    /// <summary>
    /// None selects no action, unlike Rejected, which refuses the drop.
    /// </summary>
    None,
    OpenFiles,
    OpenFolder,
    OpenProject,
    Rejected
}
