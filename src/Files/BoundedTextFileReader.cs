using System.IO;
using System.Text;

namespace TalnoLor.Files;

/// <summary>Reads a whole text file, refusing one larger than a byte limit instead of loading it.</summary>
internal static class BoundedTextFileReader
{
    /// <summary>The default limit for a text file: 16 MB.</summary>
    internal const long DefaultMaxBytes = 16L * 1024 * 1024;

    /// <summary>The limit for a small metadata file (project descriptor, settings): 4 MB.</summary>
    internal const long MaxMetadataBytes = 4L * 1024 * 1024;

    /// <summary>Reads a metadata file such as an .rtlstation project.</summary>
    internal static string ReadMetadata(string path) => ReadAllText(path, MaxMetadataBytes, null);

    /// <summary>Reads the file as text; a null encoding means UTF-8 unless a byte order mark says otherwise.
    /// Throws <see cref="IOException"/> when the file is larger than <paramref name="maxBytes"/>.</summary>
    internal static string ReadAllText(string path, long maxBytes = DefaultMaxBytes, Encoding? encoding = null)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (stream.Length > maxBytes)
        {
            throw new IOException($"'{Path.GetFileName(path)}' is {stream.Length:N0} bytes, more than the {maxBytes:N0}-byte limit.");
        }

        using var reader = new StreamReader(stream, encoding ?? new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }
}
