namespace TalnoLor.Files;

/// <summary>Dirty baseline ownership for the distinct views of one path.</summary>
internal enum DocumentViewKind
{
    /// <summary>
    /// Text and hex views of one path each keep their own dirty baseline.
    /// </summary>
    Text,
    Hex
}
