namespace TalnoLor.Editor;

/// <summary>
/// The delimiter at the caret and its partner, as source offsets: brackets or keyword pairs
/// such as <c>begin</c>/<c>end</c>. A delimiter without a partner has <see cref="IsMatched"/> false
/// and no second segment.
/// </summary>
internal sealed record DelimiterMatch(int FirstOffset, int FirstLength, int SecondOffset, int SecondLength)
{
    /// <summary>
    /// An unmatched delimiter carries a second segment of length 0 at its own start offset.
    /// </summary>
    public bool IsMatched => SecondLength > 0;
}
