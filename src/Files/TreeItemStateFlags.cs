using System;

namespace TalnoLor.Files;

/// <summary>
/// Display-state flags of one project-tree item.
/// </summary>
[Flags]
internal enum TreeItemStateFlags
{
    /// <summary>
    /// No state overlay.
    /// </summary>
    None = 0,

    /// <summary>
    /// The file currently open in the active editor tab.
    /// </summary>
    Active = 1 << 0,

    /// <summary>
    /// The file has unsaved changes.
    /// </summary>
    Dirty = 1 << 1,

    /// <summary>
    /// The file no longer exists on disk.
    /// </summary>
    Missing = 1 << 2,

    /// <summary>
    /// The file's current on-disk stamp differs from the last-known
    /// identity this open document was read or saved against.
    /// </summary>
    ExternallyChanged = 1 << 3
}
