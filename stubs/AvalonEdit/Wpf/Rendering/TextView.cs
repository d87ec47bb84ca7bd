// Stand-in for AvalonEdit's TextView (no registry here serves AvalonEdit): draws the lines of the document
// that fit in the view, unwrapped, one below the other, with the background renderers and line transformers
// the code adds, the selection and the caret of its text area.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Rendering;

/// <summary>The part of the editor that shows the text.</summary>
public class TextView : FrameworkElement
{
    private readonly List<VisualLine> _visualLines = new();
    private readonly TextFormatter _formatter = TextFormatter.Create();
    private TextDocument? _document;
    private Vector _scrollOffset;
    private bool _visualLinesValid;

    public TextView()
    {
        var renderers = new ObservableCollection<IBackgroundRenderer>();
        renderers.CollectionChanged += OnLayerCollectionChanged;
        BackgroundRenderers = renderers;
        var transformers = new ObservableCollection<IVisualLineTransformer>();
        transformers.CollectionChanged += OnLayerCollectionChanged;
        LineTransformers = transformers;
        ClipToBounds = true;
        Cursor = Cursors.IBeam;
    }

    public TextDocument? Document
    {
        get => _document;
        set
        {
            if (ReferenceEquals(_document, value)) return;
            if (_document != null) _document.Changed -= OnDocumentChanged;
            _document = value;
            if (_document != null) _document.Changed += OnDocumentChanged;
            _scrollOffset = new Vector();
            Redraw();
        }
    }

    public IList<IBackgroundRenderer> BackgroundRenderers { get; }

    public IList<IVisualLineTransformer> LineTransformers { get; }

    /// <summary>
    /// Lays the lines out on demand, unlike AvalonEdit, whose getter throws
    /// VisualLinesInvalidException while the visual lines are invalid.
    /// </summary>
    public ReadOnlyCollection<VisualLine> VisualLines
    {
        get
        {
            EnsureVisualLines();
            return _visualLines.AsReadOnly();
        }
    }

    /// <summary>How far the view is scrolled, in document coordinates.</summary>
    public Vector ScrollOffset => _scrollOffset;

    public event EventHandler? ScrollOffsetChanged;

    public event EventHandler? VisualLinesChanged;

    /// <summary>Height of one line in the current font.</summary>
    public double DefaultLineHeight
    {
        get
        {
            var family = TextElement.GetFontFamily(this);
            return Math.Ceiling(TextElement.GetFontSize(this) * family.LineSpacing);
        }
    }

    /// <summary>Height of the whole document laid out.</summary>
    public double DocumentHeight => (_document?.LineCount ?? 1) * DefaultLineHeight;

    /// <summary>Draws the selection and the caret of the owning text area.</summary>
    internal Action<DrawingContext>? DrawSelection { get; set; }

    internal Action<DrawingContext>? DrawCaret { get; set; }

    /// <summary>Lays out the visible lines again if something changed since the last layout.</summary>
    public void EnsureVisualLines()
    {
        if (_visualLinesValid) return;
        _visualLinesValid = true;
        _visualLines.Clear();
        if (_document != null)
        {
            double lineHeight = DefaultLineHeight;
            int first = Math.Max(1, (int)(_scrollOffset.Y / lineHeight) + 1);
            int last = Math.Min(_document.LineCount, (int)((_scrollOffset.Y + Math.Max(ActualHeight, lineHeight)) / lineHeight) + 1);
            for (int number = first; number <= last; number++)
                _visualLines.Add(BuildLine(number, lineHeight));
        }
        VisualLinesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The visual line of a document line if it is in view, else null.</summary>
    public VisualLine? GetVisualLine(int documentLineNumber)
    {
        EnsureVisualLines();
        return _visualLines.FirstOrDefault(l => l.FirstDocumentLine.LineNumber == documentLineNumber);
    }

    /// <summary>The text position at a point given in document coordinates, or null past the end.</summary>
    public TextViewPosition? GetPosition(Point visualPosition)
    {
        if (_document == null || visualPosition.Y < 0) return null;
        double lineHeight = DefaultLineHeight;
        int number = (int)(visualPosition.Y / lineHeight) + 1;
        if (number > _document.LineCount) return null;
        var line = GetVisualLine(number) ?? BuildLine(number, lineHeight);
        return new TextViewPosition(number, line.ColumnOfX(Math.Max(0, visualPosition.X)));
    }

    /// <summary>The point, in document coordinates, of a text position.</summary>
    public Point GetVisualPosition(TextViewPosition position, VisualYPosition yPositionMode)
    {
        if (_document == null) return new Point();
        double lineHeight = DefaultLineHeight;
        int number = Math.Clamp(position.Line, 1, _document.LineCount);
        var line = GetVisualLine(number) ?? BuildLine(number, lineHeight);
        return new Point(line.XOfColumn(position.Column), line.GetTextLineVisualYPosition(line.TextLine, yPositionMode));
    }

    /// <summary>
    /// The layer argument is ignored here and the whole view is drawn again, where AvalonEdit
    /// redraws just that layer.
    /// </summary>
    public void InvalidateLayer(KnownLayer knownLayer) => InvalidateVisual();

    /// <summary>Lays out and draws every visible line again.</summary>
    public void Redraw()
    {
        _visualLinesValid = false;
        InvalidateVisual();
    }

    internal void SetScrollOffset(Vector offset)
    {
        double maxY = Math.Max(0, DocumentHeight - DefaultLineHeight);
        var clamped = new Vector(Math.Max(0, offset.X), Math.Clamp(offset.Y, 0, maxY));
        if (clamped == _scrollOffset) return;
        _scrollOffset = clamped;
        ScrollOffsetChanged?.Invoke(this, EventArgs.Empty);
        Redraw();
    }

    /// <summary>Scrolls so that the line and column are in view.</summary>
    internal void MakeVisible(int line, double x)
    {
        if (ActualHeight <= 0 || ActualWidth <= 0) return;
        double lineHeight = DefaultLineHeight;
        double top = (line - 1) * lineHeight;
        var offset = _scrollOffset;
        if (top < offset.Y) offset.Y = top;
        else if (top + lineHeight > offset.Y + ActualHeight) offset.Y = top + lineHeight - ActualHeight;
        if (x < offset.X) offset.X = x;
        else if (x > offset.X + ActualWidth - 10) offset.X = x - ActualWidth + 10;
        SetScrollOffset(offset);
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        Redraw();
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        if (e.Handled) return;
        // Scrolls a fixed three lines per wheel notch of 120, where AvalonEdit uses the system's
        // wheel-scroll-lines setting.
        SetScrollOffset(_scrollOffset - new Vector(0, e.Delta / 120.0 * 3 * DefaultLineHeight));
        e.Handled = true;
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        EnsureVisualLines();
        DrawLayer(drawingContext, KnownLayer.Background);
        drawingContext.PushTransform(new TranslateTransform(-_scrollOffset.X, -_scrollOffset.Y));
        foreach (var line in _visualLines)
        {
            foreach (var element in line.Elements)
            {
                if (element.BackgroundBrush == null) continue;
                foreach (var bounds in line.TextLine.GetTextBounds(element.RelativeTextOffset, element.Length))
                    drawingContext.DrawRectangle(element.BackgroundBrush, null,
                        new Rect(bounds.Rectangle.X, line.VisualTop, bounds.Rectangle.Width, line.Height));
            }
        }
        DrawSelection?.Invoke(drawingContext);
        drawingContext.Pop();
        DrawLayer(drawingContext, KnownLayer.Selection);
        drawingContext.PushTransform(new TranslateTransform(-_scrollOffset.X, -_scrollOffset.Y));
        foreach (var line in _visualLines)
            line.TextLine.Draw(drawingContext, new Point(0, line.VisualTop), InvertAxes.None);
        drawingContext.Pop();
        DrawLayer(drawingContext, KnownLayer.Text);
        drawingContext.PushTransform(new TranslateTransform(-_scrollOffset.X, -_scrollOffset.Y));
        DrawCaret?.Invoke(drawingContext);
        drawingContext.Pop();
        DrawLayer(drawingContext, KnownLayer.Caret);
    }

    private void DrawLayer(DrawingContext drawingContext, KnownLayer layer)
    {
        foreach (var renderer in BackgroundRenderers)
            if (renderer.Layer == layer)
                renderer.Draw(this, drawingContext);
    }

    private VisualLine BuildLine(int number, double lineHeight)
    {
        var typeface = new Typeface(TextElement.GetFontFamily(this), TextElement.GetFontStyle(this),
            TextElement.GetFontWeight(this), TextElement.GetFontStretch(this));
        var defaults = new VisualLineElementTextRunProperties(typeface, TextElement.GetFontSize(this),
            TextElement.GetForeground(this) ?? Brushes.Black, lineHeight);
        var line = new VisualLine(_document!, _document!.GetLineByNumber(number), (number - 1) * lineHeight, defaults);
        foreach (var transformer in LineTransformers)
            transformer.Transform(line);
        line.Format(_formatter);
        return line;
    }

    private void OnDocumentChanged(object? sender, DocumentChangeEventArgs e) => Redraw();

    private void OnLayerCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => Redraw();
}
