using System;
using System.Globalization;
using System.IO;

namespace TalnoLor.Files.Binary;

/// <summary>
/// An immutable snapshot of the on-disk facts the hex viewer displays in its header: the file name, full
/// path, length in bytes, and last-modified time.
///
/// Captured once when read, so the size and timestamp are those of that moment. The numeric properties
/// expose raw values for callers and tests; the *Text properties are the user-facing rendering.
/// </summary>
internal sealed record HexViewerFileInfo(
    string Name,
    string FullPath,
    long Length,
    DateTime LastModifiedLocal)
{
    /// <summary>
    /// Reads file facts from <paramref name="path"/>. Returns null if the file no longer exists or the
    /// stat fails for a transient reason (permissions, etc.) - the caller decides how to surface that.
    /// </summary>
    public static HexViewerFileInfo? TryRead(string path)
    {
        try
        {
            // Constructing FileInfo can throw for malformed or unsupported paths, so it stays
            // inside the try.
            var info = new FileInfo(path);
            if (!info.Exists) return null;
            // Length and time are captured here and never refreshed. LastWriteTime is already
            // local, matching LastModifiedLocal.
            return new HexViewerFileInfo(info.Name, info.FullName, info.Length, info.LastWriteTime);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException
                                                   or ArgumentException or NotSupportedException)
        {
            // Only these I/O and path errors become null; any other exception reaches the caller.
            return null;
        }
    }

    /// <summary>Human-readable size with binary units (1 KB = 1024 bytes), e.g. "1.2 MB".</summary>
    public string SizeText => FormatSize(Length);

    /// <summary>Exact byte count with grouping, e.g. "112,283 bytes".</summary>
    public string ExactSizeText => FormatExactSize(Length);

    /// <summary>Last-modified time in local time, in the current culture's general short format.</summary>
    public string ModifiedText => LastModifiedLocal
        .ToString("g", CultureInfo.CurrentCulture);

    /// <summary>
    /// Binary-unit formatting: 1 KB = 1024 bytes. Up to one decimal place for KB/MB/GB values below 100,
    /// whole numbers from 100 up, and whole bytes below 1 KB.
    /// </summary>
    public static string FormatSize(long bytes)
    {
        // Values of 100 or more drop the decimal: 1,572,864 bytes gives "1.5 MB", but 157,286,400
        // bytes gives "150 MB". "0.#" also drops a trailing zero, so 1024 bytes gives "1 KB".
        static string Scaled(double value, string unit)
            => (value >= 100 ? value.ToString("0", CultureInfo.CurrentCulture)
                             : value.ToString("0.#", CultureInfo.CurrentCulture)) + " " + unit;

        // Under 1 KB the count is exact. Only exactly 1 takes the singular, so 0 gives "0 bytes".
        if (bytes < 1024) return bytes == 1 ? "1 byte" : bytes.ToString(CultureInfo.CurrentCulture) + " bytes";
        if (bytes < 1024L * 1024) return Scaled(bytes / 1024.0, "KB");
        if (bytes < 1024L * 1024 * 1024) return Scaled(bytes / (1024.0 * 1024), "MB");
        // GB is the largest unit, so bigger files keep counting in GB (2 TiB gives "2048 GB").
        return Scaled(bytes / (1024.0 * 1024 * 1024), "GB");
    }

    /// <summary>Exact byte count, e.g. "112,283 bytes" (or "1 byte" for exactly one).</summary>
    public static string FormatExactSize(long bytes)
        => bytes == 1 ? "1 byte" : bytes.ToString("N0", CultureInfo.CurrentCulture) + " bytes";

    /// <summary>
    /// Formats a <see cref="HexSelection"/> as "0x0000005F (95) - 4 bytes", padding the hex offset to
    /// <paramref name="offsetDigits"/> digits.
    /// </summary>
    public static string FormatSelection(HexSelection selection, int offsetDigits)
    {
        if (selection.IsEmpty) return "No selection";
        // Hex uses InvariantCulture, while the decimal form uses the current culture's grouping.
        // offsetDigits is a minimum width: offset 95 with 8 digits gives "0x0000005F", and longer
        // offsets are not truncated.
        var hex = "0x" + selection.Start.ToString("X" + offsetDigits, System.Globalization.CultureInfo.InvariantCulture);
        var dec = selection.Start.ToString("N0", CultureInfo.CurrentCulture);
        var len = selection.Length == 1 ? "1 byte" : selection.Length.ToString("N0", CultureInfo.CurrentCulture) + " bytes";
        return $"{hex} ({dec}) - {len}";
    }

    /// <summary>
    /// Formats an offset as a "0x"-prefixed hex value padded to <paramref name="offsetDigits"/> digits
    /// ("0x0000005F").
    /// </summary>
    public static string FormatOffset(long offset, int offsetDigits)
        => "0x" + offset.ToString("X" + offsetDigits, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Formats a non-empty selection as an offset range ("0x0000005F - 0x0000009F"). A single-byte
    /// selection renders as a bare offset with no dash.
    /// </summary>
    public static string FormatRange(HexSelection selection, int offsetDigits)
    {
        if (selection.IsEmpty) return "No selection";
        // A one-byte selection shows a bare offset instead of a range.
        return selection.Length == 1
            ? FormatOffset(selection.Start, offsetDigits)
            : FormatOffset(selection.Start, offsetDigits) + " - " + FormatOffset(selection.End, offsetDigits);
    }
}
