using TalnoLor.HdlEngine.Preprocessor;

namespace TalnoLor.Files;

/// <summary>The byte encoding a source file was read in and is saved back in.</summary>
internal sealed record SourceTextEncoding(HdlSourceEncodingKind Kind)
{
    /// <summary>UTF-8 without a byte-order mark, for new files and files that have none.</summary>
    public static SourceTextEncoding Default { get; } = new(HdlSourceEncodingKind.Utf8NoBom);

    public string DisplayName => Kind switch
    {
        HdlSourceEncodingKind.Utf8Bom => "UTF-8 with BOM",
        HdlSourceEncodingKind.Utf16Le => "UTF-16 LE",
        HdlSourceEncodingKind.Utf16Be => "UTF-16 BE",
        HdlSourceEncodingKind.Utf32Le => "UTF-32 LE",
        HdlSourceEncodingKind.Utf32Be => "UTF-32 BE",
        _ => "UTF-8",
    };
}
