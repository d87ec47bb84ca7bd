namespace TalnoLor;

/// <summary>
/// One named divider position in the page context menu's order definition.
/// Neighboring items of different groups get a separator between them;
/// neighbors of the same group get none.
/// </summary>
internal enum ProjectMenuGroup
{
    Open = 10,
    Project = 20,
    FileSystem = 30,
    Classification = 40,
    Copy = 50,
    /// <summary>
    /// The destructive groups, at 1000 and 1100, come after every other group.
    /// </summary>
    Destructive = 1000,
    DestructiveBulk = 1100
}
