namespace TalnoLor.Files;

/// <summary>
/// Outcome of validating one proposed file name or relative path.
/// </summary>
internal enum NameRejection
{
    /// <summary>
    /// None means the name passed validation.
    /// </summary>
    None,
    Empty,
    InvalidCharacters,
    ReservedDeviceName,
    TrailingDotOrSpace,
    AlreadyExists
}
