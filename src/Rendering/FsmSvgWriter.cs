using System.Text;

namespace TalnoLor;

/// <summary>
/// Writes a FSM picture geometry as a standalone SVG image: an XML declaration, the SVG
/// namespace, title and description elements, a single background rectangle, then transitions,
/// arrowheads, condition labels, the optional reset marker, and finally state boxes. Also
/// supports <b>inline writing</b> (<see cref="WriteInline(FsmDiagramPicture)"/>) producing the
/// same visual body for embedding: the root element gets a <c>fsm-diagram-svg</c> class, an
/// accessible label, a minimum width and a <c>font-family</c> fallback chain, and the XML
/// declaration and namespace are omitted.
/// 
/// Colour and font values are embedded as literal values, so the SVG renders identically in
/// browsers, image viewers, and vector drawing applications without the application theme.
/// 
/// Every number goes through one invariant formatter: locale-dependent decimals
/// (comma instead of dot) would make the SVG unreadable in viewers.
/// </summary>
internal static class FsmSvgWriter
{
    internal const string SvgNamespace = "http://www.w3.org/2000/svg";

    /// <summary>Edge (transition direction) line and arrowhead stroke width.</summary>
    internal const double EdgeStrokeWidth = 1.4;

    /// <summary>
    /// State box outline stroke width; the reset box uses <see cref="FsmDiagramPalette.Accent"/>
    /// value instead of the standard <see cref="FsmDiagramPalette.NodeBorder"/> colour.
    /// </summary>
    internal const double NodeStrokeWidth = 1.2;

    /// <summary>Corner rounding of the state boxes (equal x and y radius, i.e. circular arcs).</summary>
    internal const double NodeCornerRadius = 13.0;

    /// <summary>
    /// Radius of the filled dot drawn at the start of the reset vector
    /// <see cref="FsmResetMarkerLayout"/>.
    /// </summary>
    internal const double ResetDotRadius = 4.0;

    /// <summary>
    /// The bold <c>font-weight</c> applied to state names.
    /// </summary>
    internal const string StateNameWeight = "600";

    /// <summary>
    /// Where a label line's baseline sits within that line, as a share of the line's height.
    /// </summary>
    private const double BaselineShare = 0.8;

    /// <summary>
    /// Share of a node's font size by which an SVG state name's baseline is offset
    /// below the box vertical centre, so the text appears vertically centred.
    /// </summary>
    private const double CentredBaselineShare = 0.35;

    /// <summary>
    /// Upper bound of the minimum width (pixels) of the inline SVG: a diagram narrower than this
    /// keeps its own width, a wider one is not shrunk below this value by its container.
    /// </summary>
    internal const double InlineMinimumWidth = 640;

    /// <summary>
    /// Generic <c>font-family</c> fallback chain appended to the palette's family in inline
    /// markup, for hosts where that family does not exist.
    /// </summary>
    internal const string InlineFontFallback = "system-ui, sans-serif";

    /// <summary>Writes a standalone SVG image with XML declaration and namespace.</summary>
    public static string Write(FsmDiagramPicture picture)
    {
        return Write(picture, inline: false);
    }

    /// <summary>
    /// Inline markup for embedding: no XML declaration, class <c>fsm-diagram-svg</c>,
    /// minimum width, and <c>font-family</c> with fallbacks.
    /// </summary>
    public static string WriteInline(FsmDiagramPicture picture)
    {
        return Write(picture, inline: true);
    }

    /// <summary>
    /// Both public entry points share this body. Only the root element differs; everything after it
    /// is identical.
    /// </summary>
    private static string Write(FsmDiagramPicture picture, bool inline)
    {
        ArgumentNullException.ThrowIfNull(picture);

        var layout = picture.Layout;
        // The state loop indexes NodeTexts by node position, so a count mismatch is rejected
        // before any output is built. Labels are not checked here; each edge looks its label up
        // separately.
        if (picture.NodeTexts.Count != layout.Nodes.Count)
        {
            throw new ArgumentException(
                "One text per laid-out node is required.", nameof(picture));
        }

        var palette = picture.Palette;
        var sb = new StringBuilder();
        // Names are kept raw here and escaped at each use, because a name may contain XML-special
        // characters.
        var title = "State machine " + picture.FsmName + " in module " + picture.ModuleName;

        if (inline)
        {
            // The namespace is omitted because an HTML parser gives an embedded svg element its
            // namespace itself.
            sb.Append("<svg class=\"fsm-diagram-svg\" role=\"img\" aria-label=\"")
              .Append(Escape(title)).Append('"')
              .Append(" width=\"").Append(N(layout.CanvasWidth)).Append('"')
              .Append(" height=\"").Append(N(layout.CanvasHeight)).Append('"')
              .Append(" viewBox=\"0 0 ").Append(N(layout.CanvasWidth)).Append(' ')
              .Append(N(layout.CanvasHeight)).Append('"')
              .Append(" style=\"min-width: ")
              .Append(N(Math.Min(layout.CanvasWidth, InlineMinimumWidth)))
              .Append("px\"")
              .Append(" font-family=\"")
              .Append(Escape(palette.FontFamily + ", " + InlineFontFallback))
              .Append("\">\n");
        }
        else
        {
            sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n");
            sb.Append("<svg xmlns=\"").Append(SvgNamespace).Append("\" version=\"1.1\"")
              .Append(" width=\"").Append(N(layout.CanvasWidth)).Append('"')
              .Append(" height=\"").Append(N(layout.CanvasHeight)).Append('"')
              .Append(" viewBox=\"0 0 ").Append(N(layout.CanvasWidth)).Append(' ')
              .Append(N(layout.CanvasHeight)).Append('"')
              .Append(" font-family=\"").Append(Escape(palette.FontFamily)).Append("\">\n");
        }

        sb.Append("  <title>").Append(Escape(title)).Append("</title>\n");
        sb.Append("  <desc>")
          .Append(Escape("Generated by RTLStation 2026.3 (v1.0.74)."))
          .Append("</desc>\n");
        // This rectangle comes first, so it lies beneath everything. Its colour is reused for the
        // label halos.
        sb.Append("  <rect class=\"fsm-background\" x=\"0\" y=\"0\" width=\"")
          .Append(N(layout.CanvasWidth)).Append("\" height=\"").Append(N(layout.CanvasHeight))
          .Append("\" fill=\"").Append(Escape(palette.Background)).Append("\"/>\n");

        // Transitions and arrowheads are drawn before the state boxes, so the boxes sit on top.
        sb.Append("  <g class=\"fsm-transitions\">\n");
        foreach (var edge in layout.Edges)
        {
            // Each transition is a quadratic Bezier: it moves to the start point, then curves
            // through the control point to the end point.
            sb.Append("    <path class=\"fsm-transition\"")
              .Append(" data-from=\"").Append(Escape(edge.FromState)).Append('"')
              .Append(" data-to=\"").Append(Escape(edge.ToState)).Append('"')
              .Append(" d=\"M ").Append(N(edge.StartX)).Append(',').Append(N(edge.StartY))
              .Append(" Q ").Append(N(edge.ControlX)).Append(',').Append(N(edge.ControlY))
              .Append(' ').Append(N(edge.EndX)).Append(',').Append(N(edge.EndY)).Append('"')
              .Append(" fill=\"none\" stroke=\"").Append(Escape(palette.Edge))
              .Append("\" stroke-width=\"").Append(N(EdgeStrokeWidth)).Append("\"/>\n");
            // The arrowhead's tip is the curve's end point, and its two base points come from the
            // layout.
            AppendArrow(sb, "fsm-arrow", palette.Edge, edge.EndX, edge.EndY, edge.ArrowBase1X,
                edge.ArrowBase1Y, edge.ArrowBase2X, edge.ArrowBase2Y);

            if (!edge.HasLabel)
            {
                continue;
            }

            // Labels are indexed by the transition index, not by edge order. A list too short for
            // that index yields no label instead of an exception.
            var label = picture.Labels.Count > edge.TransitionIndex
                ? picture.Labels[edge.TransitionIndex]
                : null;
            // An empty label is skipped so that no text-less halo rectangle is drawn.
            if (label is null || label.Lines.Count == 0)
            {
                continue;
            }

            // The halo is painted in the background colour over the transition line, so the text
            // on it stays readable.
            sb.Append("    <rect class=\"fsm-label-halo\" x=\"").Append(N(edge.LabelX))
              .Append("\" y=\"").Append(N(edge.LabelY))
              .Append("\" width=\"").Append(N(edge.LabelWidth))
              .Append("\" height=\"").Append(N(edge.LabelHeight))
              .Append("\" fill=\"").Append(Escape(palette.Background))
              .Append("\"/>\n");
            sb.Append("    <text class=\"fsm-label\" font-size=\"")
              .Append(N(picture.LabelFontSize)).Append("\" fill=\"")
              .Append(Escape(palette.LabelText)).Append("\">");
            // The full condition in a <title> element (rendered as a native tooltip by the browser).
            sb.Append("<title>").Append(Escape(label.Full)).Append("</title>");

            // Lines share the label height equally. A height of 30 with 2 lines gives 15 per line,
            // with baselines at LabelY+12 and LabelY+27.
            var lineHeight = edge.LabelHeight / label.Lines.Count;
            for (var i = 0; i < label.Lines.Count; i++)
            {
                // Every tspan restarts at LabelX, so all lines are left-aligned, and each has an
                // absolute y.
                sb.Append("<tspan x=\"").Append(N(edge.LabelX))
                  .Append("\" y=\"")
                  .Append(N(edge.LabelY + (lineHeight * (i + BaselineShare))))
                  .Append("\">").Append(Escape(label.Lines[i])).Append("</tspan>");
            }

            sb.Append("</text>\n");
        }

        sb.Append("  </g>\n");

        // The reset marker is drawn after the transitions and before the states, so any state box
        // it overlaps covers it.
        var reset = layout.ResetMarker;
        if (reset is not null)
        {
            sb.Append("  <g class=\"fsm-reset-marker\">\n");
            sb.Append("    <circle cx=\"").Append(N(reset.DotX)).Append("\" cy=\"")
              .Append(N(reset.DotY)).Append("\" r=\"").Append(N(ResetDotRadius))
              .Append("\" fill=\"").Append(Escape(palette.Accent)).Append("\"/>\n");
            sb.Append("    <line x1=\"").Append(N(reset.DotX)).Append("\" y1=\"")
              .Append(N(reset.DotY)).Append("\" x2=\"").Append(N(reset.EndX))
              .Append("\" y2=\"").Append(N(reset.EndY))
              .Append("\" stroke=\"").Append(Escape(palette.Accent))
              .Append("\" stroke-width=\"").Append(N(EdgeStrokeWidth)).Append("\"/>\n");
            AppendArrow(sb, "fsm-reset-arrow", palette.Accent, reset.EndX, reset.EndY,
                reset.ArrowBase1X, reset.ArrowBase1Y, reset.ArrowBase2X, reset.ArrowBase2Y);
            sb.Append("  </g>\n");
        }

        sb.Append("  <g class=\"fsm-states\">\n");
        // The index i addresses both Nodes and NodeTexts, which relies on the count check above.
        for (var i = 0; i < layout.Nodes.Count; i++)
        {
            var node = layout.Nodes[i];
            sb.Append("    <rect class=\"fsm-state\" data-state=\"")
              .Append(Escape(node.StateName)).Append('"')
              .Append(" x=\"").Append(N(node.X)).Append("\" y=\"").Append(N(node.Y))
              .Append("\" width=\"").Append(N(node.Width))
              .Append("\" height=\"").Append(N(node.Height))
              .Append("\" rx=\"").Append(N(NodeCornerRadius)).Append("\" ry=\"")
              .Append(N(NodeCornerRadius))
              .Append("\" fill=\"").Append(Escape(palette.NodeFill))
              .Append("\" stroke=\"").Append(Escape(node.IsReset ? palette.Accent : palette.NodeBorder))
              .Append("\" stroke-width=\"").Append(N(NodeStrokeWidth)).Append("\"/>\n");
            // The baseline is moved down by 0.35 of the font size. At font size 14 and a centre of
            // 50, y is 54.9. The text-anchor attribute centres the name horizontally on CenterX.
            sb.Append("    <text class=\"fsm-state-name\" x=\"").Append(N(node.CenterX))
              .Append("\" y=\"")
              .Append(N(node.CenterY + (picture.NodeFontSize * CentredBaselineShare)))
              .Append("\" text-anchor=\"middle\" font-size=\"")
              .Append(N(picture.NodeFontSize)).Append("\" font-weight=\"")
              .Append(StateNameWeight)
              .Append("\" fill=\"")
              .Append(Escape(palette.NodeText)).Append("\">")
              .Append(Escape(picture.NodeTexts[i])).Append("</text>\n");
        }

        sb.Append("  </g>\n");
        sb.Append("</svg>\n");
        return sb.ToString();
    }

    private static void AppendArrow(
        StringBuilder sb,
        string cssClass,
        string fill,
        double tipX,
        double tipY,
        double b1x,
        double b1y,
        double b2x,
        double b2y)
    {
        // Only fill is escaped; the class name goes in verbatim, and both callers pass literals.
        sb.Append("    <polygon class=\"").Append(cssClass).Append("\" points=\"")
          .Append(N(tipX)).Append(',').Append(N(tipY)).Append(' ')
          .Append(N(b1x)).Append(',').Append(N(b1y)).Append(' ')
          .Append(N(b2x)).Append(',').Append(N(b2y))
          .Append("\" fill=\"").Append(Escape(fill)).Append("\"/>\n");
    }

    /// <summary>At most two decimals in the invariant culture: the same file on every machine.</summary>
    internal static string N(double value) =>
        value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Escapes a string as XML character data or attribute value; a null value becomes empty.
    /// </summary>
    internal static string Escape(string value)
    {
        // The ampersand is replaced first, so the entities produced by the later replacements are
        // not escaped a second time.
        return (value ?? "")
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;")
            .Replace("\"", "&quot;")
            .Replace("'", "&apos;");
    }
}
