namespace TalnoLor.Files.Binary;

/// <summary>
/// Why a requested hex edit was refused before anything was changed.
/// </summary>
internal enum HexEditRefusal
{
    /// <summary>
    /// None is the zero value and means the edit was not refused.
    /// </summary>
    None,
    /// <summary>The document is read-only.</summary>
    ReadOnly,
    /// <summary>The document holds too many changes.</summary>
    TooManyChanges,
    /// <summary>The edit's first offset or last overwrite was outside the document bounds.</summary>
    OutOfRange,
    /// <summary>The proposed edit was empty or supplied no replacement bytes.</summary>
    NothingToChange
}
