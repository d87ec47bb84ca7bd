namespace TalnoLor;

/// <summary>Turns the diagnostics placed on editor lines into the gutter's line marks: true for an error, false for a warning.</summary>
internal static class EditorLineMarkerCalculator
{
    /// <summary>One mark per line; an error on a line outweighs its warnings, and informational notes draw no mark.</summary>
    public static Dictionary<int, bool> BuildLineErrorMap(IEnumerable<(int Line, HdlSyntaxError Diagnostic)> markers)
    {
        var lines = new Dictionary<int, bool>();
        foreach ((int line, HdlSyntaxError diagnostic) in markers)
        {
            if (line < 1 || diagnostic.Severity == HdlDiagnosticSeverity.Info) continue;
            bool isError = diagnostic.Severity == HdlDiagnosticSeverity.Error;
            lines[line] = isError || lines.GetValueOrDefault(line);
        }
        return lines;
    }
}
