/*
 * Builds a documentation file name from a source path's base name: "rtl/top.sv" with html false
 * gives "top_Documentation.md".
 */
using System.IO;

namespace TalnoLor.Documentation;

internal static class HdlDocumentationFileName
{
    public const string Suffix = "_Documentation";

    public static string For(string sourceFilePath, bool html)
        => Path.GetFileNameWithoutExtension(sourceFilePath) + Suffix + (html ? ".html" : ".md");
}
