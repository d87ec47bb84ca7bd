namespace TalnoLor;

/// <summary>
/// The bounds of a FSM diagram picture export: how large the picture is drawn
/// (<see cref="Scale"/>) and how big a drawing surface that may need
/// (<see cref="MaxPixels"/>). They live here, away from the WPF writer, so the ceiling is tested
/// without a live WPF surface.
/// </summary>
internal static class FsmPngExportLimits
{
    /// <summary>Pixels per device-independent unit: the picture is twice the on-screen diagram size.</summary>
    internal const double Scale = 2.0;

    /// <summary>
    /// The ceiling on a picture's pixel count.
    /// 20,000,000 pixels is about 80 MB of 32-bit bitmap data.
    /// </summary>
    internal const long MaxPixels = 20_000_000;

    /// <summary>
    /// The picture's pixel dimensions for a given canvas, each at least one pixel.
    /// False when the canvas is empty or the ceiling is exceeded.
    /// </summary>
    public static bool TryGetPixelSize(
        double canvasWidth,
        double canvasHeight,
        out int pixelWidth,
        out int pixelHeight)
    {
        // Ceiling rounds a partial pixel up, so a width of 100.3 units gives 201 pixels, not 200.
        // Max lifts a zero or negative canvas to one pixel.
        pixelWidth = Math.Max(1, (int)Math.Ceiling(canvasWidth * Scale));
        pixelHeight = Math.Max(1, (int)Math.Ceiling(canvasHeight * Scale));
        // The outputs are set even when this returns false. The product is taken as long because
        // two int sides can overflow int; 5000 x 4000 is exactly the ceiling.
        return canvasWidth > 0
               && canvasHeight > 0
               && (long)pixelWidth * pixelHeight <= MaxPixels;
    }
}
