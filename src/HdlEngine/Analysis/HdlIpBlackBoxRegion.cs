/*
 * Records which lines of one source file fall inside an IP black-box module body, and answers
 * whether a given path and 1-based line is one of them.
 */
using TalnoLor.HdlEngine.Analysis;

namespace TalnoLor.HdlEngine.Analysis;

/// <summary>Line−set for IP black box module interior (path + 1-based line numbers).</summary>
internal sealed record HdlIpBlackBoxRegion(
    string ModuleName,
    string FilePath,
    int StartLine,
    int EndLine,
    System.Collections.Generic.IReadOnlySet<string> RemovedLines,
    System.Collections.Generic.IReadOnlySet<string> InterfaceLines)
{
    public static string LineKey(string path, int line)
    {
        return RtlDiagnosticKeyBuilder.NormalizePath(path) + "|" + line;
    }

    public bool IsBodyLine(string path, int line)
    {
        if (string.IsNullOrEmpty(path) || line < 1)
        {
            return false;
        }

        string key = LineKey(path, line);
        // A removed-line key counts as body without the path or range checks below.
        if (RemovedLines.Contains(key))
        {
            return true;
        }

        return line > StartLine && line < EndLine && !InterfaceLines.Contains(key)
            && string.Equals(RtlDiagnosticKeyBuilder.NormalizePath(path), FilePath,
                System.StringComparison.OrdinalIgnoreCase);
    }
}
