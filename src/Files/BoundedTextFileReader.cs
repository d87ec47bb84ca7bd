using System.Text;

namespace TalnoLor.Files;

/// <summary>Reads a whole text file, refusing one larger than a limit before reading it.</summary>
internal static class BoundedTextFileReader
{
    /// <summary>The default limit for a text file.</summary>
    public const long DefaultMaxBytes = 16L * 1024 * 1024;

    /// <summary>The limit for a metadata file such as a project file.</summary>
    public const long MetadataMaxBytes = 4L * 1024 * 1024;

    /// <summary>Reads the text (BOM detected, else <paramref name="encoding"/> or UTF-8); throws <see cref="IOException"/> past the limit.</summary>
    public static string ReadAllText(string path, long maxBytes = DefaultMaxBytes, Encoding? encoding = null)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (stream.Length > maxBytes)
            throw new IOException($"'{Path.GetFileName(path)}' is {stream.Length:N0} bytes, more than the {maxBytes:N0}-byte limit.");
        using var reader = new StreamReader(stream, encoding ?? new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    /// <summary>Reads a metadata file within <see cref="MetadataMaxBytes"/>.</summary>
    public static string ReadMetadata(string path) => ReadAllText(path, MetadataMaxBytes);
}
