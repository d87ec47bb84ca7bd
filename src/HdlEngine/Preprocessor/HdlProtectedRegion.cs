namespace TalnoLor.HdlEngine.Preprocessor;

/// <summary>
/// An `pragma protect` … `pragma protect end_protected` source
/// range (IEEE 1800-2017 §41).
/// </summary>
internal sealed record HdlProtectedRegion(string FilePath, int StartLine, int EndLine);
