/*
 * Picks a project's display name: the project file's name without extension, then a non-blank
 * serialized name, then "Untitled Project".
 */
using System.IO;

namespace TalnoLor;

internal static class RtlProjectNaming
{
    public const string FallbackDisplayName = "Untitled Project";

    public static string DisplayName(string? projectFilePath, string? serializedName)
    {
        string? stem = StemOf(projectFilePath);
        if (!string.IsNullOrWhiteSpace(stem))
            return stem;

        return string.IsNullOrWhiteSpace(serializedName) ? FallbackDisplayName : serializedName;
    }

    /// <summary>
    /// Null or blank paths, and any exception from path parsing, yield null; "designs/cpu.proj"
    /// gives "cpu".
    /// </summary>
    private static string? StemOf(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;

        try
        {
            return Path.GetFileNameWithoutExtension(path);
        }
        catch
        {
            return null;
        }
    }
}
