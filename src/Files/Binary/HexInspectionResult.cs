namespace TalnoLor.Files.Binary
{
    /// <summary>
    /// The values the Binary Inspector's Values panel binds to.
    /// </summary>
    internal sealed record HexInspectionResult(
        string Hex,
        string Binary,
        string Byte8,
        HexEndianValues UInt16,
        HexEndianValues Int16,
        HexEndianValues UInt32,
        HexEndianValues Int32,
        HexEndianValues UInt64,
        HexEndianValues Int64,
        string Ascii,
        string Utf8);
}
