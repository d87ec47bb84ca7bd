// Stand-in for AvalonEdit (no registry here serves AvalonEdit): the layers of the text view and the
// background renderers drawn on them, holding only what RTLStation uses.
using System.Windows.Media;

namespace ICSharpCode.AvalonEdit.Rendering;

/// <summary>The layers of the text view, drawn in this order.</summary>
public enum KnownLayer
{
    Background,
    Selection,
    Text,
    Caret,
}

/// <summary>Where on a visual line a y position is taken.</summary>
public enum VisualYPosition
{
    LineTop,
    LineBottom,
}

/// <summary>Draws behind (or over) the text of the view on one layer.</summary>
public interface IBackgroundRenderer
{
    KnownLayer Layer { get; }

    void Draw(TextView textView, DrawingContext drawingContext);
}

/// <summary>Changes the elements of a visual line before it is drawn (colorizers).</summary>
public interface IVisualLineTransformer
{
    void Transform(VisualLine line);
}
