namespace TalnoLor;

/// <summary>
/// Kind of content a validated startup argument refers to.
/// </summary>
internal enum StartupOpenKind
{
    /// <summary>
    /// No file or folder argument was present.
    /// </summary>
    None,

    /// <summary>
    /// A project file or an existing folder.
    /// </summary>
    Project,

    /// <summary>
    /// A supported source or text file.
    /// </summary>
    EditorFile,

    /// <summary>
    /// A file of a type the application does not interpret.
    /// </summary>
    Unsupported
}
