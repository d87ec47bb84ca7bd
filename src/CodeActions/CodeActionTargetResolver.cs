using TalnoLor.HdlEngine.Parser;

namespace TalnoLor.CodeActions;

/// <summary>Finds what a diagnostic is about in an analysis, and where that stands in the document.</summary>
internal static class CodeActionTargetResolver
{
    /// <summary>The modules of the analysed parse, in source order.</summary>
    public static IReadOnlyList<ModuleDeclarationSyntax> Modules(CodeActionContext context) => context.Parse.Modules;

    /// <summary>The document position of an analysis position of <paramref name="context"/>.</summary>
    public static MappedPosition MapToDocument(CodeActionContext context, int line, int column) =>
        CodeActionSourceMapper.Map(context.SourceMap, line, column);

    /// <summary>
    /// True when the analysis position lands exactly on the diagnostic's line and column. Otherwise
    /// <paramref name="refusal"/> says why the position could not be compared, or None when it simply differs.
    /// </summary>
    public static bool MatchesDiagnostic(CodeActionContext context, int line, int column, HdlSyntaxError diagnostic,
        out CodeActionRefusal refusal)
    {
        MappedPosition mapped = MapToDocument(context, line, column);
        if (!mapped.IsUsable)
        {
            refusal = mapped.Refusal;
            return false;
        }
        refusal = CodeActionRefusal.None;
        return mapped.Line == diagnostic.Line && mapped.Column == diagnostic.Column;
    }

    /// <summary>A stable id for the construct an action targets.</summary>
    public static string SemanticId(string kind, string name, int line, int column) =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{kind}:{name}@{line}:{column}");

    /// <summary>The first single-quoted name in the diagnostic's message, or empty.</summary>
    public static string QuotedSubjectOf(HdlSyntaxError diagnostic)
    {
        string message = diagnostic.Message ?? "";
        int open = message.IndexOf('\'');
        if (open < 0) return "";
        int close = message.IndexOf('\'', open + 1);
        return close > open + 1 ? message.Substring(open + 1, close - open - 1) : "";
    }
}
