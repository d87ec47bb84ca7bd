/*
 * Decides whether a file on disk holds only top-level functions and tasks. It tokenizes the file
 * and scans the keywords, caching the answer per path until the file's length or last write time
 * changes. Any design-unit keyword at top level rejects the file, while keywords inside a function
 * or task body are ignored.
 */
using System.Collections.Concurrent;
using TalnoLor.HdlEngine;
using TalnoLor.HdlEngine.Lexer;
using TalnoLor.HdlEngine.Preprocessor;

namespace TalnoLor;

/// <summary>Recognises a Verilog source that holds only function and task declarations, which compiles as include material.</summary>
internal static class RtlSubroutineOnlySource
{
    private static readonly HashSet<string> DesignUnitKeywords = new(StringComparer.Ordinal)
    {
        "module", "macromodule", "primitive", "interface", "package", "program", "checker", "config", "class",
    };

    /// <summary>
    /// Paths are compared case-insensitively. An entry is reused only when both the size and the
    /// timestamp match, and a fresh result overwrites it.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (long Length, long Ticks, bool Result)> Known =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether the file declares at least one function or task at its top level and no design unit; false when it cannot be read.</summary>
    public static bool IsSubroutineOnlyFile(string path)
    {
        FileInfo info;
        try
        {
            info = new FileInfo(path);
            if (!info.Exists)
                return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }

        long ticks = info.LastWriteTimeUtc.Ticks;
        if (Known.TryGetValue(path, out var known) && known.Length == info.Length && known.Ticks == ticks)
            return known.Result;

        HdlSourceLoadOutcome loaded = HdlSourceTextLoader.TryLoad(path);
        // A file that fails to load is cached as false too.
        bool result = loaded.IsLoaded && HoldsOnlySubroutines(HdlAnalysisService.Tokenize(loaded.Result!.Text).Tokens);
        Known[path] = (info.Length, ticks, result);
        return result;
    }

    private static bool HoldsOnlySubroutines(IReadOnlyList<Token> tokens)
    {
        // depth counts open function and task bodies. foreign holds from an import or export to
        // the next semicolon, so an imported or exported function or task opens no body that would
        // wait for an end keyword.
        int depth = 0;
        bool sawSubroutine = false;
        bool foreign = false;
        foreach (Token token in tokens)
        {
            if (token.Text == ";")
                foreign = false;
            else if (token.Text is "import" or "export")
                foreign = true; // a Verilog-lexed file has them as identifiers
            if (token.Kind != TokenKind.Keyword)
                continue;
            switch (token.Text)
            {
                case "function":
                case "task":
                    if (depth == 0)
                        sawSubroutine = true;
                    if (!foreign)
                        depth++;
                    break;
                case "endfunction":
                case "endtask":
                    // End keywords with no open body are ignored, so depth never goes below zero.
                    if (depth > 0)
                        depth--;
                    break;
                default:
                    if (depth == 0 && DesignUnitKeywords.Contains(token.Text))
                        return false;
                    break;
            }
        }
        // A file with no function or task at all, an empty one included, gives false.
        return sawSubroutine;
    }
}
