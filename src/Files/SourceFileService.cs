using TalnoLor.HdlEngine.Preprocessor;

namespace TalnoLor.Files;

/// <summary>Opens text files for the editor: bounded read, encoding by byte-order mark, and what could not be decoded.</summary>
internal static class SourceFileService
{
    /// <summary>Reads and decodes the file; throws <see cref="IOException"/> (also for a file over the size limit).</summary>
    public static SourceFileLoadResult Load(string path, IEditorFileSystem? fileSystem = null)
    {
        byte[] bytes = (fileSystem ?? new RealEditorFileSystem()).ReadAllBytes(path);
        HdlSourceLoadResult decoded = HdlSourceTextLoader.Decode(bytes);
        return new SourceFileLoadResult(
            decoded.Text,
            new SourceTextEncoding(KindOf(decoded.EncodingName)),
            !decoded.HadDecodingErrors,
            decoded.HadDecodingErrors,
            decoded.ContainedNul,
            decoded.ProblemDescription,
            NewlineStyleDetector.Detect(decoded.Text));
    }

    /// <summary>What to tell the user about a file that does not round-trip, or null when it does.</summary>
    public static string? DescribeLoadProblem(string fileName, in SourceFileLoadResult loaded)
    {
        if (loaded.IsSafeToRoundTrip)
            return null;
        var parts = new List<string>();
        if (loaded.ProblemDescription != null)
            parts.Add($"'{fileName}' {loaded.ProblemDescription}.");
        if (loaded.ContainsNul)
            parts.Add($"'{fileName}' contains NUL characters, so it may be a binary file rather than text.");
        parts.Add("Saving it from the editor would not reproduce the original bytes; use Save As to keep the original.");
        return string.Join(" ", parts);
    }

    private static HdlSourceEncodingKind KindOf(string encodingName) => encodingName switch
    {
        "UTF-8 with BOM" => HdlSourceEncodingKind.Utf8Bom,
        "UTF-16 LE" => HdlSourceEncodingKind.Utf16Le,
        "UTF-16 BE" => HdlSourceEncodingKind.Utf16Be,
        "UTF-32 LE" => HdlSourceEncodingKind.Utf32Le,
        "UTF-32 BE" => HdlSourceEncodingKind.Utf32Be,
        _ => HdlSourceEncodingKind.Utf8NoBom,
    };
}
