namespace TalnoLor.Files;

/// <summary>One match in a file: 1-based line and column, the matched text, and the line's preview with the match's place in it.</summary>
internal sealed record ContentMatch(
    int Line,
    int Column,
    int MatchLength,
    string MatchedText,
    string Preview,
    int PreviewMatchStart,
    int PreviewMatchLength);
