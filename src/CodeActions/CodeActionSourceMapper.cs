using TalnoLor.HdlEngine.Preprocessor;

namespace TalnoLor.CodeActions;

/// <summary>
/// Carries positions of the preprocessed text an analysis ran on back to the document the user edits,
/// refusing text that came from an included file or a macro expansion, which the document does not hold.
/// </summary>
internal static class CodeActionSourceMapper
{
    /// <summary>The document line and column of a 1-based analysis position. Without a source map the two are the same.</summary>
    public static MappedPosition Map(HdlSourceMap? sourceMap, int line, int column)
    {
        if (line < 1 || column < 1) return MappedPosition.Refused(CodeActionRefusal.TargetNotFound);
        if (sourceMap is null || sourceMap.Count == 0) return new MappedPosition(line, column, CodeActionRefusal.None);
        if (line > sourceMap.Count) return MappedPosition.Refused(CodeActionRefusal.TargetNotFound);

        HdlPreprocessedLineMapping mapping = sourceMap.Resolve(line, column);
        CodeActionRefusal refusal = Classify(mapping);
        return refusal == CodeActionRefusal.None
            ? new MappedPosition(mapping.OriginalLine, column, CodeActionRefusal.None)
            : MappedPosition.Refused(refusal);
    }

    /// <summary>
    /// Whether every analysis line from <paramref name="startLine"/> to <paramref name="endLine"/> stands in the
    /// document as it is, one after another; the first reason it does not, or <see cref="CodeActionRefusal.None"/>.
    /// </summary>
    public static CodeActionRefusal ValidateRange(HdlSourceMap? sourceMap, int startLine, int endLine)
    {
        if (startLine < 1 || endLine < startLine) return CodeActionRefusal.TargetNotFound;
        if (sourceMap is null || sourceMap.Count == 0) return CodeActionRefusal.None;
        if (endLine > sourceMap.Count) return CodeActionRefusal.TargetNotFound;

        int previous = 0;
        for (int line = startLine; line <= endLine; line++)
        {
            HdlPreprocessedLineMapping mapping = sourceMap.Resolve(line);
            CodeActionRefusal refusal = Classify(mapping);
            if (refusal != CodeActionRefusal.None) return refusal;
            if (previous != 0 && mapping.OriginalLine != previous + 1) return CodeActionRefusal.MacroExpandedSource;
            previous = mapping.OriginalLine;
        }
        return CodeActionRefusal.None;
    }

    private static CodeActionRefusal Classify(HdlPreprocessedLineMapping mapping)
    {
        if (mapping.IsFromInclude) return CodeActionRefusal.IncludedSource;
        if (mapping.ExpandedMacroName is not null || !mapping.ColumnsReliable) return CodeActionRefusal.MacroExpandedSource;
        return CodeActionRefusal.None;
    }
}
