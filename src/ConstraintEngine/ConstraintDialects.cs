/*
 * Maps a file path to its constraint dialect by extension, ignoring case; a null or empty path or
 * any other extension gives null.
 */
using System;
using System.IO;

namespace TalnoLor.ConstraintEngine;

/// <summary>Recognizes constraint files by extension: <c>.xdc</c> (Xilinx) and <c>.sdc</c> (Synopsys).</summary>
internal static class ConstraintDialects
{
    public static ConstraintDialect? FromPath(string? path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        string extension = Path.GetExtension(path);
        if (string.Equals(extension, ".xdc", StringComparison.OrdinalIgnoreCase)) return ConstraintDialect.Xdc;
        if (string.Equals(extension, ".sdc", StringComparison.OrdinalIgnoreCase)) return ConstraintDialect.Sdc;
        return null;
    }

    /// <summary>
    /// True for paths such as "top.XDC" or "clocks.sdc"; false for null, empty or other paths.
    /// </summary>
    public static bool IsParsable(string? path) => FromPath(path).HasValue;
}
