namespace TalnoLor.Files.Binary;

/// <summary>
/// Formats the Hex Viewer supports for copying a selection to the clipboard.
/// </summary>
internal enum HexCopyFormat
{
    /// <summary>Hex dump of the selection.</summary>
    Hexadecimal,
    /// <summary>
    /// Byte values of the selection.
    /// </summary>
    CompactBytes,
    /// <summary>
    /// The selection decoded as text.
    /// </summary>
    DecodedText
}
