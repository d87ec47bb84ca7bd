// Stand-in for AvalonEdit's FoldingMargin (no registry here serves AvalonEdit): only the brushes of the
// fold markers, inherited down from the editor as in AvalonEdit.
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.Folding;

/// <summary>The margin that shows the fold markers.</summary>
public class FoldingMargin : AbstractMargin
{
    public static readonly DependencyProperty FoldingMarkerBrushProperty =
        DependencyProperty.RegisterAttached("FoldingMarkerBrush", typeof(Brush), typeof(FoldingMargin),
            new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty FoldingMarkerBackgroundBrushProperty =
        DependencyProperty.RegisterAttached("FoldingMarkerBackgroundBrush", typeof(Brush), typeof(FoldingMargin),
            new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty SelectedFoldingMarkerBrushProperty =
        DependencyProperty.RegisterAttached("SelectedFoldingMarkerBrush", typeof(Brush), typeof(FoldingMargin),
            new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty SelectedFoldingMarkerBackgroundBrushProperty =
        DependencyProperty.RegisterAttached("SelectedFoldingMarkerBackgroundBrush", typeof(Brush), typeof(FoldingMargin),
            new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.Inherits));
}
