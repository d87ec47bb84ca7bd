namespace TalnoLor.HdlEngine.Ast;

/// <summary>One segment of a hierarchical path such as <c>top.g[2].u_leaf</c>: its text, base name and generate index.</summary>
internal sealed record HdlHierSegment(string Text, string BaseName, string? IndexText, int Line, int Column)
{
    /// <summary>A segment that is a bare name, with no index.</summary>
    public static HdlHierSegment Plain(string name, int line, int column) => new(name, name, null, line, column);
}
