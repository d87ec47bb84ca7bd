// Stand-in for AvalonEdit's VisualLine (no registry here serves AvalonEdit): one document line laid out
// with WPF's TextFormatter as a single unwrapped text line, split into elements that colorizers change.
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Rendering;

/// <summary>A document line as laid out in the text view.</summary>
public sealed class VisualLine
{
    private readonly List<VisualLineElement> _elements = new();
    private readonly string _text;
    private TextLine? _textLine;

    internal VisualLine(TextDocument document, DocumentLine line, double visualTop, VisualLineElementTextRunProperties defaults)
    {
        Document = document;
        FirstDocumentLine = line;
        VisualTop = visualTop;
        _text = document.GetText(line.Offset, line.Length);
        if (_text.Length > 0)
            _elements.Add(new VisualLineElement(0, _text.Length, defaults.Clone()));
        Defaults = defaults;
    }

    public TextDocument Document { get; }

    public DocumentLine FirstDocumentLine { get; }

    /// <summary>Top of the line in document coordinates (the view's scroll offset not subtracted).</summary>
    public double VisualTop { get; }

    public double Height => Defaults.LineHeight;

    /// <summary>
    /// Holds at most one text line, because lines never wrap in this stub; AvalonEdit gives one
    /// text line per wrapped row.
    /// </summary>
    public ReadOnlyCollection<TextLine> TextLines =>
        (_textLine == null ? new List<TextLine>() : new List<TextLine> { _textLine }).AsReadOnly();

    internal VisualLineElementTextRunProperties Defaults { get; }

    internal IReadOnlyList<VisualLineElement> Elements => _elements;

    internal TextLine TextLine => _textLine!;

    /// <summary>
    /// The textLine argument is ignored: with one unwrapped text line, the visual line's own top or
    /// bottom is returned, where AvalonEdit measures from the given text line.
    /// </summary>
    public double GetTextLineVisualYPosition(TextLine textLine, VisualYPosition yPositionMode) =>
        yPositionMode == VisualYPosition.LineBottom ? VisualTop + Height : VisualTop;

    /// <summary>Runs <paramref name="action"/> on the elements between two document offsets, splitting them at the ends.</summary>
    internal void ChangePart(int startOffset, int endOffset, Action<VisualLineElement> action)
    {
        int start = Math.Max(0, startOffset - FirstDocumentLine.Offset);
        int end = Math.Min(_text.Length, endOffset - FirstDocumentLine.Offset);
        if (start >= end) return;
        SplitAt(start);
        SplitAt(end);
        foreach (var element in _elements)
            if (element.RelativeTextOffset >= start && element.RelativeTextOffset + element.Length <= end)
                action(element);
    }

    private void SplitAt(int relativeOffset)
    {
        for (int i = 0; i < _elements.Count; i++)
        {
            var element = _elements[i];
            if (relativeOffset <= element.RelativeTextOffset || relativeOffset >= element.RelativeTextOffset + element.Length)
                continue;
            int firstLength = relativeOffset - element.RelativeTextOffset;
            var second = new VisualLineElement(relativeOffset, element.Length - firstLength, element.TextRunProperties.Clone())
            {
                BackgroundBrush = element.BackgroundBrush,
            };
            element.Length = firstLength;
            _elements.Insert(i + 1, second);
            return;
        }
    }

    internal void Format(TextFormatter formatter)
    {
        _textLine?.Dispose();
        _textLine = formatter.FormatLine(new LineSource(this), 0, 1_000_000, new LineParagraphProperties(Defaults), null);
    }

    /// <summary>X position of the given column (1-based) inside the line.</summary>
    internal double XOfColumn(int column) =>
        _textLine!.GetDistanceFromCharacterHit(new CharacterHit(Math.Clamp(column - 1, 0, _text.Length), 0));

    /// <summary>Column (1-based) nearest to an x position inside the line.</summary>
    internal int ColumnOfX(double x)
    {
        var hit = _textLine!.GetCharacterHitFromDistance(x);
        return Math.Clamp(hit.FirstCharacterIndex + hit.TrailingLength, 0, _text.Length) + 1;
    }

    private sealed class LineSource(VisualLine line) : TextSource
    {
        public override TextRun GetTextRun(int textSourceCharacterIndex)
        {
            foreach (var element in line._elements)
            {
                if (textSourceCharacterIndex >= element.RelativeTextOffset &&
                    textSourceCharacterIndex < element.RelativeTextOffset + element.Length)
                {
                    int skip = textSourceCharacterIndex - element.RelativeTextOffset;
                    return new TextCharacters(line._text, textSourceCharacterIndex, element.Length - skip, element.TextRunProperties);
                }
            }
            return new TextEndOfParagraph(1);
        }

        public override TextSpan<CultureSpecificCharacterBufferRange> GetPrecedingText(int textSourceCharacterIndexLimit) =>
            new(0, new CultureSpecificCharacterBufferRange(CultureInfo.CurrentCulture, new CharacterBufferRange(string.Empty, 0, 0)));

        public override int GetTextEffectCharacterIndexFromTextSourceCharacterIndex(int textSourceCharacterIndex) =>
            textSourceCharacterIndex;
    }

    private sealed class LineParagraphProperties(VisualLineElementTextRunProperties defaults) : TextParagraphProperties
    {
        public override FlowDirection FlowDirection => FlowDirection.LeftToRight;
        public override TextAlignment TextAlignment => TextAlignment.Left;
        public override double LineHeight => 0;
        public override bool FirstLineInParagraph => true;
        public override TextRunProperties DefaultTextRunProperties => defaults;
        public override TextWrapping TextWrapping => TextWrapping.NoWrap;
        public override TextMarkerProperties? TextMarkerProperties => null;
        public override double Indent => 0;
        /// <summary>
        /// Puts tab stops every four guessed character widths of 0.6 em, where AvalonEdit uses the
        /// editor's indentation size times the measured width of a space.
        /// </summary>
        public override double DefaultIncrementalTab => 4 * defaults.FontRenderingEmSize * 0.6;
    }
}

/// <summary>A run of characters of a visual line with its own colours.</summary>
public sealed class VisualLineElement
{
    internal VisualLineElement(int relativeTextOffset, int length, VisualLineElementTextRunProperties properties)
    {
        RelativeTextOffset = relativeTextOffset;
        Length = length;
        TextRunProperties = properties;
    }

    /// <summary>Offset of the element from the start of the line.</summary>
    public int RelativeTextOffset { get; }

    internal int Length { get; set; }

    /// <summary>Brush drawn behind the element, or null.</summary>
    public Brush? BackgroundBrush { get; set; }

    public VisualLineElementTextRunProperties TextRunProperties { get; }
}

/// <summary>The font and colours one element is drawn with.</summary>
public sealed class VisualLineElementTextRunProperties : TextRunProperties
{
    private Brush _foreground;
    private Typeface _typeface;
    private readonly double _size;

    internal VisualLineElementTextRunProperties(Typeface typeface, double size, Brush foreground, double lineHeight)
    {
        _typeface = typeface;
        _size = size;
        _foreground = foreground;
        LineHeight = lineHeight;
    }

    internal double LineHeight { get; }

    public override Typeface Typeface => _typeface;
    public override double FontRenderingEmSize => _size;
    public override double FontHintingEmSize => _size;
    public override TextDecorationCollection? TextDecorations => null;
    public override Brush ForegroundBrush => _foreground;
    /// <summary>
    /// Always null in this stub, unlike AvalonEdit, where a colorizer can set it; a background here
    /// goes through VisualLineElement.BackgroundBrush, which the view draws as a rectangle behind
    /// the text.
    /// </summary>
    public override Brush? BackgroundBrush => null;
    public override CultureInfo CultureInfo => CultureInfo.CurrentCulture;
    public override TextEffectCollection? TextEffects => null;

    public void SetForegroundBrush(Brush brush) => _foreground = brush;

    public void SetTypeface(Typeface typeface) => _typeface = typeface;

    internal VisualLineElementTextRunProperties Clone() => new(_typeface, _size, _foreground, LineHeight);
}
