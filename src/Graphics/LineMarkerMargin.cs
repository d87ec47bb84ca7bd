/*
 * Draws a ">" glyph in an AvalonEdit margin beside each marked line that is currently built as a
 * visual line. Up and down buttons are placed at the top and bottom of the margin and raise
 * previous and next navigation events. A click in the band between them raises the clicked
 * document line number. SetMarkers stores the collection and repaints, and the text view's line
 * and scroll events also trigger a repaint. The buttons start disabled until SetNavigationEnabled
 * turns them on.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Rendering;
namespace TalnoLor;

internal static class LineMarkerMarginPathExtensions
{
    /// <summary>
    /// Uses a resource reference, so the stroke follows theme changes, and returns the same Path so
    /// the call can sit inside an object initializer.
    /// </summary>
    internal static Path WithThemeStroke(this Path path)
    {
        path.SetResourceReference(Path.StrokeProperty, "ThemeMutedTextBrush");
        return path;
    }
}

internal sealed class LineMarkerMargin : AbstractMargin
{
    /// <summary>
    /// AffectsRender makes any change repaint the glyphs. The constructor replaces the black
    /// default with a reference to the theme text brush.
    /// </summary>
    internal static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register(
        nameof(Foreground),
        typeof(Brush),
        typeof(LineMarkerMargin),
        new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender));
    private const double HorizontalPadding = 4;
    /// <summary>
    /// This size also sets the bands at the top and bottom where no glyph is drawn and clicks are
    /// not treated as line clicks.
    /// </summary>
    private const double ArrowButtonSize = 16;
    private readonly TextEditor _editor;
    private readonly Button _upButton;
    private readonly Button _downButton;

    /// <summary>
    /// Stays null until SetMarkers is called, and while it is null OnRender draws nothing.
    /// </summary>
    private EditorLineMarkerCollection? _markers;

    /// <summary>
    /// Receives the document line number of any clicked line, whether or not that line has a
    /// marker.
    /// </summary>
    internal event Action<int>? MarkerClicked;
    internal event Action? NavigatePreviousRequested;
    internal event Action? NavigateNextRequested;

    internal LineMarkerMargin(TextEditor editor)
    {
        _editor = editor;
        Cursor = Cursors.Arrow;
        SetResourceReference(ForegroundProperty, "ThemeTextBrush");
        AutomationProperties.SetName(this, "Line marker margin");
        _upButton = CreateArrowButton("Previous Marker", "M2,9 L7,4 L12,9");
        // Marking Click as handled stops it from bubbling to elements above the margin.
        _upButton.Click += (_, e) => { e.Handled = true; NavigatePreviousRequested?.Invoke(); };
        _downButton = CreateArrowButton("Next Marker", "M2,5 L7,10 L12,5");
        _downButton.Click += (_, e) => { e.Handled = true; NavigateNextRequested?.Invoke(); };
        // The margin is not a panel, so the buttons are attached by hand. VisualChildrenCount and
        // GetVisualChild must list them, or they are never rendered or hit-tested.
        AddVisualChild(_upButton);
        AddLogicalChild(_upButton);
        AddVisualChild(_downButton);
        AddLogicalChild(_downButton);
    }

    private Button CreateArrowButton(string name, string chevronGeometry)
    {
        var button = new Button
        {
            Width = ArrowButtonSize,
            Height = ArrowButtonSize,
            ToolTip = name,
            Focusable = true,
            Content = new Path
            {
                Data = Geometry.Parse(chevronGeometry),
                StrokeThickness = Icons.StrokeThickness,
                Stretch = Stretch.None,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Fill = Brushes.Transparent,
            }.WithThemeStroke(),
            IsEnabled = false,
        };
        // Without a running Application or this style, the button keeps the default look.
        if (Application.Current?.TryFindResource("MarkerGutterNavButton") is Style style)
        {
            button.Style = style;
        }
        AutomationProperties.SetName(button, name);
        return button;
    }

    internal void SetNavigationEnabled(bool enabled)
    {
        _upButton.IsEnabled = enabled;
        _downButton.IsEnabled = enabled;
    }

    internal Brush Foreground
    {
        get => (Brush)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    protected override int VisualChildrenCount => 2;

    protected override Visual GetVisualChild(int index) => index switch
    {
        0 => _upButton,
        1 => _downButton,
        _ => throw new ArgumentOutOfRangeException(nameof(index)),
    };

    internal void SetMarkers(EditorLineMarkerCollection? markers)
    {
        _markers = markers;
        InvalidateVisual();
    }

    /// <summary>
    /// Uses the editor's font and size, so the glyph matches the text height. It is rebuilt on each
    /// call, so the current Foreground and DPI are picked up.
    /// </summary>
    private FormattedText CreateGlyphText()
        => new(
            ">",
            CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface(_editor.FontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
            _editor.FontSize,
            Foreground,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);

    protected override void OnTextViewChanged(TextView oldTextView, TextView newTextView)
    {
        // Detaching from the old view first keeps a replaced view from triggering repaints of this
        // margin.
        if (oldTextView != null)
        {
            oldTextView.VisualLinesChanged -= OnTextViewVisualLinesChanged;
            oldTextView.ScrollOffsetChanged -= OnTextViewVisualLinesChanged;
        }

        base.OnTextViewChanged(oldTextView, newTextView);

        if (newTextView != null)
        {
            newTextView.VisualLinesChanged += OnTextViewVisualLinesChanged;
            newTextView.ScrollOffsetChanged += OnTextViewVisualLinesChanged;
        }

        InvalidateVisual();
    }

    private void OnTextViewVisualLinesChanged(object? sender, EventArgs e)
    {
        InvalidateVisual();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        _upButton.Measure(new Size(ArrowButtonSize, ArrowButtonSize));
        _downButton.Measure(new Size(ArrowButtonSize, ArrowButtonSize));
        var text = CreateGlyphText();
        // The width is the glyph width plus padding on both sides, at least 20, rounded up. A
        // glyph 7.3 wide gives 15.3, which becomes 20. A glyph 14.2 wide gives 22.2, which becomes
        // 23. A desired height of 0 leaves the height to the editor's layout.
        var width = Math.Ceiling(Math.Max(text.WidthIncludingTrailingWhitespace + (HorizontalPadding * 2), 20));
        return new Size(width, 0);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Centres the buttons horizontally. Clamping to 0 keeps them inside the margin when it is
        // narrower or shorter than a button.
        var x = Math.Max(0, (finalSize.Width - ArrowButtonSize) / 2);
        _upButton.Arrange(new Rect(x, 0, ArrowButtonSize, ArrowButtonSize));
        _downButton.Arrange(new Rect(x, Math.Max(0, finalSize.Height - ArrowButtonSize), ArrowButtonSize, ArrowButtonSize));
        return finalSize;
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var textView = TextView;
        if (textView is null)
        {
            return;
        }

        var renderSize = RenderSize;
        // The transparent fill makes the whole margin hit-testable, so clicks on empty space still
        // reach OnMouseLeftButtonDown.
        drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, renderSize.Width, renderSize.Height));
        if (_markers == null || _markers.Markers.Count == 0)
        {
            return;
        }

        // Only line tops between the two button bands get a glyph. With a height of 400, tops from
        // 16 to 384 qualify.
        double usableTop = ArrowButtonSize;
        double usableBottom = Math.Max(0, renderSize.Height - ArrowButtonSize);

        FormattedText? glyphText = null;
        foreach (var marker in _markers.Markers)
        {
            // GetVisualLine gives null for lines that are not currently built, such as lines
            // scrolled out of view, so those markers are skipped.
            var visualLine = textView.GetVisualLine(marker.CurrentLine);
            if (visualLine is null)
                continue;

            // Created lazily, so no text is formatted unless at least one marker is on a built
            // line.
            glyphText ??= CreateGlyphText();
            // The top of the line's first wrapped row, minus the vertical scroll offset, gives the
            // same y position that the text has in the text view.
            double lineTop = visualLine.GetTextLineVisualYPosition(visualLine.TextLines[0], VisualYPosition.LineTop) - textView.ScrollOffset.Y;
            if (lineTop < usableTop || lineTop > usableBottom)
            {
                continue;
            }
            double markerX = Math.Max(0, (renderSize.Width - glyphText.WidthIncludingTrailingWhitespace) / 2);
            drawingContext.DrawText(glyphText, new Point(markerX, lineTop));
        }
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        // A click already handled, such as a press on one of the buttons, is not treated as a line
        // click.
        if (e.Handled)
        {
            return;
        }

        var textView = TextView;
        if (textView is null)
        {
            return;
        }
        // Clicks that the hit test places outside the document band between the buttons are
        // ignored.
        if (!LineMarkerGutterHitTest.IsDocumentRegion(e.GetPosition(this).Y, ActualHeight, ArrowButtonSize))
        {
            return;
        }

        // Finds the visual line under the click in text view coordinates and takes its first
        // document line, which is the one a folded visual line starts with.
        var clickPosition = e.GetPosition(textView);
        ICSharpCode.AvalonEdit.Document.DocumentLine? clickedLine = null;
        foreach (var visualLine in textView.VisualLines)
        {
            double lineTop = visualLine.VisualTop - textView.ScrollOffset.Y;
            double lineBottom = lineTop + visualLine.Height;
            if (clickPosition.Y >= lineTop && clickPosition.Y < lineBottom)
            {
                clickedLine = visualLine.FirstDocumentLine;
                break;
            }
        }

        // A click below the last visual line finds no line, so the event is left unhandled and
        // MarkerClicked is not raised.
        if (clickedLine is not null)
        {
            e.Handled = true;
            MarkerClicked?.Invoke(clickedLine.LineNumber);
        }
    }
}
