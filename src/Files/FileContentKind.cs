namespace TalnoLor.Files;

/// <summary>
/// High-level classification of a file's content as text or opaque binary data.
/// </summary>
internal enum FileContentKind
{
    /// <summary>
    /// Text content.
    /// </summary>
    Text,

    /// <summary>
    /// Opaque binary data.
    /// </summary>
    Binary
}
