using System;
using System.Globalization;
using System.IO;

namespace TalnoLor.HdlEngine.Preprocessor;

/// <summary>
/// Ceiling on the byte size of an HDL source file the app will open or analyse.
/// </summary>
internal static class HdlSourceSizeLimit
{
    /// <summary>Hard ceiling on any configurable limit — 256 MB. A stored value above this is clamped.</summary>
    public const long MaxConfigurableBytes = 256L * 1024 * 1024;

    /// <summary>Smallest configurable limit — 64 KB, so the option can never make every file unopenable.</summary>
    public const long MinConfigurableBytes = 64L * 1024;

    /// <summary>The default maximum source size — 16 MB.</summary>
    public const long MaxSourceBytes = 16L * 1024 * 1024;

    /// <summary>
    /// Clamp a configured value into the floor/ceiling range.
    /// </summary>
    public static long Clamp(long proposedBytes)
        => Math.Clamp(proposedBytes, MinConfigurableBytes, MaxConfigurableBytes);

    /// <summary>
    /// Human-readable size for status-bar messages and dialog text (e.g. "16 bytes", "100 MB").
    /// </summary>
    public static string DescribeSize(long bytes)
    {
        // Sizes below 1 MB print as exact bytes, so 1048575 gives "1048575 bytes". From 1 MB up,
        // "0.##" drops trailing zeros: 1572864 gives "1.5 MB" and 16777216 gives "16 MB".
        // Invariant culture keeps the decimal point a dot in every locale.
        const double mb = 1024.0 * 1024.0;
        return bytes >= (long)mb
            ? $"{(bytes / mb).ToString("0.##", CultureInfo.InvariantCulture)} MB"
            : $"{bytes.ToString(CultureInfo.InvariantCulture)} bytes";
    }
}

/// <summary>
/// Thrown when an HDL source file's byte size exceeds the limit. Carries the observed size so the
/// UI can name it without a second <c>FileInfo.Length</c> call. Derives from <see cref="IOException"/>
/// so IO failure handlers can report it.
/// </summary>
internal sealed class HdlSourceTooLargeException : IOException
{
    public string Path { get; }
    public long   ObservedBytes { get; }

    /// <summary>
    /// The limit quoted in the message is always the MaxSourceBytes constant, described through
    /// DescribeSize.
    /// </summary>
    public HdlSourceTooLargeException(string path, long observedBytes)
        : base($"'{path}' is {HdlSourceSizeLimit.DescribeSize(observedBytes)}, which exceeds the " +
               $"safe analysis limit of {HdlSourceSizeLimit.DescribeSize(HdlSourceSizeLimit.MaxSourceBytes)}.")
    {
        Path          = path;
        ObservedBytes = observedBytes;
    }
}
