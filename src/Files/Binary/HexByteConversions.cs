namespace TalnoLor.Files.Binary;

/// <summary>The same bytes read in both byte orders.</summary>
internal sealed record HexEndianValues(string LittleEndian, string BigEndian);
