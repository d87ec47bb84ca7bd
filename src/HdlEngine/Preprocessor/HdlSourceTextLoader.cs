using System.Text;

namespace TalnoLor.HdlEngine.Preprocessor;

/// <summary>Reads an HDL source file under a size limit and decodes it by its byte-order mark, UTF-8 when it has none.</summary>
internal static class HdlSourceTextLoader
{
    /// <summary>Reads and decodes the file; a file over <paramref name="maxBytes"/> or one that cannot be read is reported, not thrown.</summary>
    public static HdlSourceLoadOutcome TryLoad(string path, long maxBytes = HdlSourceSizeLimit.MaxSourceBytes,
        CancellationToken cancellationToken = default)
    {
        byte[] bytes;
        try
        {
            bytes = ReadBounded(path, maxBytes, cancellationToken, out bool tooLarge, out long length);
            if (tooLarge) return HdlSourceLoadOutcome.TooLarge(length);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Cancellation is not in the filter, so it propagates to the caller.
            return HdlSourceLoadOutcome.Unavailable(ex.Message);
        }
        return HdlSourceLoadOutcome.Loaded(Decode(bytes), bytes.Length);
    }

    /// <summary>Reads and decodes the file; throws when it cannot be read or is over <paramref name="maxBytes"/>.</summary>
    public static HdlSourceLoadResult Load(string path, long maxBytes = HdlSourceSizeLimit.MaxSourceBytes)
    {
        byte[] bytes = ReadBounded(path, maxBytes, CancellationToken.None, out bool tooLarge, out long length);
        if (tooLarge) throw new HdlSourceTooLargeException(path, length);
        return Decode(bytes);
    }

    /// <summary>The file's bytes, or none with <paramref name="tooLarge"/> set when it is longer than <paramref name="maxBytes"/>.</summary>
    public static byte[] ReadBounded(string path, long maxBytes, CancellationToken cancellationToken, out bool tooLarge, out long length)
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        length = stream.Length;
        tooLarge = length > maxBytes;
        if (tooLarge) return [];
        byte[] buffer = new byte[length];
        int read = 0;
        while (read < buffer.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Reading at most 1 MiB (1 << 20 = 1,048,576 bytes) per call lets cancellation be
            // checked between chunks.
            int n = stream.Read(buffer, read, Math.Min(1 << 20, buffer.Length - read));
            // Other processes may write to the file, so it can shrink while being read; stop at
            // end of stream and trim below.
            if (n == 0) break;
            read += n;
        }
        if (read < buffer.Length) Array.Resize(ref buffer, read);
        return buffer;
    }

    /// <summary>Decodes by byte-order mark (UTF-8, UTF-16 and UTF-32, either order), else as UTF-8.</summary>
    public static HdlSourceLoadResult Decode(byte[] bytes)
    {
        (Encoding encoding, int bomLength, string name) = Detect(bytes);
        string text;
        string? problem = null;
        try
        {
            // Decoding starts after the byte-order mark so the mark never appears in the text.
            text = Strict(encoding).GetString(bytes, bomLength, bytes.Length - bomLength);
        }
        catch (DecoderFallbackException)
        {
            // The detected encoding uses replacement fallback, so this second pass always yields
            // text and the problem is recorded instead.
            text = encoding.GetString(bytes, bomLength, bytes.Length - bomLength);
            problem = $"is not valid {name}: bytes that could not be decoded were replaced with U+FFFD";
        }
        return new HdlSourceLoadResult(text, text.Contains('\0'), name, problem);
    }

    private static (Encoding Encoding, int BomLength, string Name) Detect(byte[] b)
    {
        // The UTF-32 LE mark must be checked before UTF-16 LE, because FF FE 00 00 also begins
        // with the UTF-16 LE mark FF FE. An empty or one-byte file falls through to plain UTF-8.
        if (b.Length >= 4 && b[0] == 0xFF && b[1] == 0xFE && b[2] == 0 && b[3] == 0)
            return (new UTF32Encoding(bigEndian: false, byteOrderMark: true), 4, "UTF-32 LE");
        if (b.Length >= 4 && b[0] == 0 && b[1] == 0 && b[2] == 0xFE && b[3] == 0xFF)
            return (new UTF32Encoding(bigEndian: true, byteOrderMark: true), 4, "UTF-32 BE");
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
            return (new UTF8Encoding(true), 3, "UTF-8 with BOM");
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE)
            return (new UnicodeEncoding(bigEndian: false, byteOrderMark: true), 2, "UTF-16 LE");
        if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF)
            return (new UnicodeEncoding(bigEndian: true, byteOrderMark: true), 2, "UTF-16 BE");
        return (new UTF8Encoding(false), 0, "UTF-8");
    }

    /// <summary>
    /// Rebuilding the encoding from its code page with exception fallbacks makes invalid bytes
    /// throw instead of silently becoming U+FFFD.
    /// </summary>
    private static Encoding Strict(Encoding encoding) =>
        Encoding.GetEncoding(encoding.CodePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
}
