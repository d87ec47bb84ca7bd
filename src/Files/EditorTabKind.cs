namespace TalnoLor;

/// <summary>
/// Kind of content shown in a document tab.
/// </summary>
internal enum EditorTabKind
{
    /// <summary>
    /// An editable text document.
    /// </summary>
    Text,

    /// <summary>
    /// The application welcome and empty-state document.
    /// </summary>
    Welcome,

    /// <summary>
    /// A read-only hexadecimal view of a binary file.
    /// </summary>
    Hex
}
