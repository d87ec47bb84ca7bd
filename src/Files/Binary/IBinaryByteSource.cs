namespace TalnoLor.Files.Binary;

internal interface IBinaryByteSource
{
    /// <summary>
    /// Length is a long, so sources past two gigabytes stay addressable; offsets passed to Read use
    /// the same range.
    /// </summary>
    long Length { get; }
    int Read(long offset, Span<byte> destination);
}

/// <summary>
/// Answers whether one byte offset is pending in the document's edit buffer.
/// The binary layer never sees the buffer itself — this keeps the references
/// acyclic and the hex viewer free of an Editing dependency.
/// </summary>
internal interface IHexModificationMap
{
    bool IsModified(long offset);
}

internal enum HexSearchMode
{
    Hex,
    Text,
}

internal enum HexTextDecoding
{
    /// <summary>Printable ASCII bytes only.</summary>
    Ascii,
}
