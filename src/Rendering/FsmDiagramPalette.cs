namespace TalnoLor;

/// <summary>
/// The colours and font of a FSM diagram. Values are deliberately WPF-free colour strings
/// (for example <c>"#4361EE"</c>): the SVG writer embeds them as literal values so the image
/// needs no theme resources installed. Keeping this immutable lets the writers be tested with
/// fixed colours.
/// 
/// A documentation-export palette: near-white with dark strokes regardless of the app theme,
/// so that exports pasted into specifications read the same everywhere.
/// </summary>
internal sealed record FsmDiagramPalette(
    string Background,
    string NodeFill,
    string NodeBorder,
    string NodeText,
    string Accent,
    string Edge,
    string LabelText,
    string FontFamily)
{
    /// <summary>
    /// Only the font varies per call; every colour is fixed, so exports look the same whatever the
    /// app theme. The SVG writer uses Accent for both the reset-state outline and the reset marker.
    /// </summary>
    internal static FsmDiagramPalette DocumentationLight(string fontFamily) => new(
        Background: "#FFFFFF",   // diagram sheet colour
        NodeFill: "#FCFCFC",     // state box fill
        NodeBorder: "#B4B4B4",   // state box outline
        NodeText: "#1E1E1E",     // state names
        Accent: "#4361EE",       // reset-state ring and reset-vector colour
        Edge: "#555555",         // transition lines and arrowheads
        LabelText: "#555555",    // transition-condition text
        FontFamily: fontFamily);
}
