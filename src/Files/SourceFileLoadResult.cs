namespace TalnoLor.Files;

/// <summary>A text file as the editor opens it: the text, the encoding it is saved back in, and what decoding found.</summary>
internal readonly record struct SourceFileLoadResult(
    string Text,
    SourceTextEncoding Encoding,
    bool DecodedExactly,
    bool DecoderIntroducedReplacements,
    bool ContainsNul,
    string? ProblemDescription,
    NewlineStyle Newline)
{
    /// <summary>Whether saving the text back reproduces the file's bytes (nothing was replaced on decoding, no NUL).</summary>
    public bool IsSafeToRoundTrip => DecodedExactly && !ContainsNul;
}
