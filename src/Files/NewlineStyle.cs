namespace TalnoLor.Files;

/// <summary>
/// The line-break convention recorded for a text document.
/// </summary>
internal enum NewlineStyle
{
    None,
    Lf,
    CrLf,
    Cr,
    /// <summary>
    /// Mixed records more than one line-break convention in the same text.
    /// </summary>
    Mixed
}
