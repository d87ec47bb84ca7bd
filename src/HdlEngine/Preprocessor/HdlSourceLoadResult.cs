namespace TalnoLor.HdlEngine.Preprocessor;

/// <summary>Decoded text of an HDL source file, the encoding it was read in, and what went wrong decoding it (null when nothing).</summary>
internal sealed record HdlSourceLoadResult(
    string Text,
    bool ContainedNul,
    string EncodingName,
    string? ProblemDescription)
{
    /// <summary>True when bytes could not be decoded and were replaced with U+FFFD.</summary>
    public bool HadDecodingErrors => ProblemDescription != null;
}
