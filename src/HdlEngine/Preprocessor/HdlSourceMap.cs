using System;
using System.Collections.Generic;

namespace TalnoLor.HdlEngine.Preprocessor;

/// <summary>Maps a preprocessed-text line back to the original source location.</summary>
internal readonly record struct HdlPreprocessedLineMapping(
    string OriginalFilePath,
    int    OriginalLine,
    bool   IsFromInclude,
    bool   ColumnsReliable,
    // Provenance detail — optional, populated for macro-expanded/include lines.
    IReadOnlyList<(int PreprocessedCol, int OriginalLine)>? ArgumentSegments = null,
    string? ExpandedMacroName          = null,
    string? MacroDefFilePath           = null,
    int?    MacroDefLine               = null,
    int     UndefinedMacroColumn       = 0);
/// <summary>
/// Holds one entry per preprocessed line, in output order, so preprocessed line N lives at index
/// N-1.
/// </summary>
internal sealed class HdlSourceMap
{
    private readonly List<HdlPreprocessedLineMapping> _lines = new();

    public void Append(HdlPreprocessedLineMapping mapping) => _lines.Add(mapping);

    public int Count => _lines.Count;

    public IReadOnlyList<HdlPreprocessedLineMapping> Lines => _lines;

    /// <summary>Resolve a 1-based line number in the preprocessed text.</summary>
    public HdlPreprocessedLineMapping Resolve(int preprocessedLine)
    {
        // An empty map yields a placeholder with an empty path, the requested line (at least 1)
        // and reliable columns.
        if (_lines.Count == 0)
            return new(string.Empty, Math.Max(preprocessedLine, 1), false, true);
        int index = preprocessedLine - 1;
        if (index < 0) index = 0; else if (index >= _lines.Count) index = _lines.Count - 1;
        return _lines[index];
    }

    /// <summary>
    /// Like <see cref="Resolve(int)"/> but also resolves the column within a macro argument segment.
    /// When <paramref name="column"/> (1-based) falls inside an argument segment, the returned
    /// mapping has <see cref="HdlPreprocessedLineMapping.OriginalLine"/> pointing to the caller's
    /// line rather than the macro body line.
    /// </summary>
    public HdlPreprocessedLineMapping Resolve(int preprocessedLine, int column)
    {
        var basic = Resolve(preprocessedLine);
        // With no argument segments, or a non-positive column, only the line-level mapping is
        // returned.
        if (basic.ArgumentSegments is not { Count: > 0 } || column <= 0)
            return basic;

        int callerLine = basic.OriginalLine;
        foreach (var (segCol, segLine) in basic.ArgumentSegments)
        {
            if (segCol > column - 1) break;
            callerLine = segLine;
        }
        return basic with { OriginalLine = callerLine };
    }
}
