/*
 * Colours HDL source in an AvalonEdit view by turning the whole document into one list of coloured
 * spans, then slicing that list for each line as it is drawn. ColorizeLine rebuilds the list only
 * when the document's version object changes. It picks either the hand-written VHDL scanner or the
 * engine's Verilog lexer, then binary-searches for the first span that reaches the line and paints
 * each overlap. Both scanners emit spans in text order without overlap, which the search in
 * FirstSpanEndingAfter relies on.
 */
using System.Collections.Generic;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;
using TalnoLor.HdlEngine.Lexer;
namespace TalnoLor.Editor;

/// <summary>
/// Syntax colours for Verilog, SystemVerilog and VHDL: keywords, comments, strings, numbers and directives.
/// The whole document is scanned once per text version (Verilog through the engine's lexer), so comments
/// and strings that span lines colour correctly.
/// </summary>
internal sealed class HdlHighlighter : DocumentColorizingTransformer
{
    private readonly HdlLanguage _language;
    private readonly HdlHighlightPalette _palette;
    /// <summary>
    /// The document version the cached spans were built from; it is null until the first scan, so
    /// the first ColorizeLine call always scans.
    /// </summary>
    private ITextSourceVersion? _scannedVersion;
    /// <summary>
    /// Spans in ascending, non-overlapping order with an exclusive End, shared by every line of the
    /// scanned version.
    /// </summary>
    private List<(int Start, int End, SolidColorBrush Brush)> _spans = new();

    internal HdlHighlighter(HdlLanguage language, HdlHighlightPalette palette)
    {
        _language = language;
        _palette = palette;
    }

    protected override void ColorizeLine(DocumentLine line)
    {
        var document = CurrentDocument;
        if (document == null)
        {
            return;
        }
        // Compared by reference: a new version object after an edit triggers one full rescan, and
        // the other lines of the same version reuse the spans.
        if (!ReferenceEquals(_scannedVersion, document.Version))
        {
            _spans = _language == HdlLanguage.Vhdl ? ScanVhdl(document.Text) : ScanVerilog(document.Text);
            _scannedVersion = document.Version;
        }
        int first = FirstSpanEndingAfter(line.Offset);
        // A span starting at or after the line's end belongs to later lines, and so do all spans
        // after it, so the loop stops there.
        for (int i = first; i < _spans.Count && _spans[i].Start < line.EndOffset; i++)
        {
            var (start, end, brush) = _spans[i];
            int from = System.Math.Max(start, line.Offset);
            int to = System.Math.Min(end, line.EndOffset);
            if (from < to)
            {
                ChangeLinePart(from, to, element => element.TextRunProperties.SetForegroundBrush(brush));
            }
        }
    }

    /// <summary>
    /// Binary search for the first span whose exclusive End lies past offset; with spans (0,5) and
    /// (10,20), offset 12 gives 1, and offset 25 gives Count, so nothing is painted.
    /// </summary>
    private int FirstSpanEndingAfter(int offset)
    {
        int low = 0, high = _spans.Count;
        while (low < high)
        {
            int mid = (low + high) / 2;
            if (_spans[mid].End <= offset) low = mid + 1;
            else high = mid;
        }
        return low;
    }

    private List<(int, int, SolidColorBrush)> ScanVerilog(string text)
    {
        var spans = new List<(int, int, SolidColorBrush)>();
        // The lexer always runs in SystemVerilog mode, for plain Verilog too.
        foreach (var token in HdlLexer.Lex(text, isSystemVerilog: true).Tokens)
        {
            SolidColorBrush? brush = token.Kind switch
            {
                TokenKind.Keyword => _palette.Keyword,
                TokenKind.LineComment or TokenKind.BlockComment or TokenKind.UnterminatedBlockComment => _palette.Comment,
                TokenKind.StringLiteral or TokenKind.TripleQuotedString or TokenKind.UnterminatedString
                    or TokenKind.UnterminatedTripleQuotedString => _palette.String,
                TokenKind.IntegerLiteral or TokenKind.BasedIntegerLiteral or TokenKind.RealLiteral
                    or TokenKind.TimeLiteral => _palette.Number,
                TokenKind.CompilerDirective => _palette.Preprocessor,
                _ => null,
            };
            // Unterminated comments and strings still get their colour; zero-length tokens are
            // skipped.
            if (brush != null && token.Length > 0)
            {
                spans.Add((token.StartOffset, token.EndOffset, brush));
            }
        }
        return spans;
    }

    private List<(int, int, SolidColorBrush)> ScanVhdl(string text)
    {
        var spans = new List<(int, int, SolidColorBrush)>();
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            int start = i;
            // A -- comment runs to the end of the line, leaving the line break uncoloured.
            if (c == '-' && i + 1 < text.Length && text[i + 1] == '-')
            {
                while (i < text.Length && text[i] != '\n' && text[i] != '\r') i++;
                spans.Add((start, i, _palette.Comment));
            }
            else if (c == '/' && i + 1 < text.Length && text[i + 1] == '*')
            {
                // Block comments may span lines; an unclosed one colours to the end of the text.
                int close = text.IndexOf("*/", i + 2, System.StringComparison.Ordinal);
                i = close < 0 ? text.Length : close + 2;
                spans.Add((start, i, _palette.Comment));
            }
            else if (c == '"')
            {
                i++;
                while (i < text.Length && text[i] != '"' && text[i] != '\n') i++;
                // The closing quote is included only when found; a string cut by a line break ends
                // before it.
                if (i < text.Length && text[i] == '"') i++;
                spans.Add((start, i, _palette.String));
            }
            else if (char.IsDigit(c))
            {
                while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] is '_' or '#' or '.')) i++;
                // A number takes the letters, digits, underscores, hashes and dots that follow, so
                // 16#FF# or 1.5 becomes one span.
                spans.Add((start, i, _palette.Number));
            }
            else if (char.IsLetter(c))
            {
                while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_')) i++;
                // The whole word is consumed before the lookup, so a reserved word inside a longer
                // identifier is not coloured, and non-reserved words get no span.
                if (VhdlReservedWords.Contains(text.Substring(start, i - start)))
                {
                    spans.Add((start, i, _palette.Keyword));
                }
            }
            else if (c == '`')
            {
                // A backtick and the name after it form one directive span.
                i++;
                while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_')) i++;
                spans.Add((start, i, _palette.Preprocessor));
            }
            else
            {
                // Any other character is passed over one at a time.
                i++;
            }
        }
        return spans;
    }

    /// <summary>The reserved words of VHDL (IEEE 1076-2008), matched without regard to case.</summary>
    private static readonly HashSet<string> VhdlReservedWords = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "abs", "access", "after", "alias", "all", "and", "architecture", "array", "assert", "assume",
        "assume_guarantee", "attribute", "begin", "block", "body", "buffer", "bus", "case", "component",
        "configuration", "constant", "context", "cover", "default", "disconnect", "downto", "else", "elsif",
        "end", "entity", "exit", "fairness", "file", "for", "force", "function", "generate", "generic",
        "group", "guarded", "if", "impure", "in", "inertial", "inout", "is", "label", "library", "linkage",
        "literal", "loop", "map", "mod", "nand", "new", "next", "nor", "not", "null", "of", "on", "open",
        "or", "others", "out", "package", "parameter", "port", "postponed", "procedure", "process",
        "property", "protected", "pure", "range", "record", "register", "reject", "release", "rem",
        "report", "restrict", "restrict_guarantee", "return", "rol", "ror", "select", "sequence",
        "severity", "shared", "signal", "sla", "sll", "sra", "srl", "strong", "subtype", "then", "to",
        "transport", "type", "unaffected", "units", "until", "use", "variable", "vmode", "vprop", "vunit",
        "wait", "when", "while", "with", "xnor", "xor",
    };
}
