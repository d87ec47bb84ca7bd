namespace TalnoLor;

/// <summary>Where a click on the line marker gutter lands: between the two arrow buttons is the document region.</summary>
internal static class LineMarkerGutterHitTest
{
    /// <summary>Whether a click at <paramref name="y"/> falls between the top and bottom arrow buttons of a gutter <paramref name="height"/> tall.</summary>
    internal static bool IsDocumentRegion(double y, double height, double arrowButtonSize) =>
        y >= arrowButtonSize && y < height - arrowButtonSize;
}
