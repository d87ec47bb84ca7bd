/*
 * Builds a hand-made layout of two states joined by one labelled edge and renders it to SVG. It
 * then checks that the states, the transition, the escaped label and the reset state's ring all
 * reach the markup, and that the inline form leaves out the XML prolog.
 */
namespace TalnoLor.Tests;

public class FsmExportTests
{
    [Fact]
    public void SvgHoldsStatesTransitionAndLabel()
    {
        var layout = new FsmDiagramLayoutResult
        {
            Nodes =
            [
                new FsmNodeLayout("IDLE", 10, 10, 80, 30, IsReset: true),
                new FsmNodeLayout("RUN", 150, 10, 80, 30, IsReset: false),
            ],
            Edges =
            [
                new FsmEdgeLayout(0, "IDLE", "RUN", false, "start && ok", 90, 25, 120, 5, 150, 25,
                    120, 5, 100, 0, 60, 12, 144, 22, 144, 28),
            ],
            CanvasWidth = 240.5,
            CanvasHeight = 60,
        };
        // The label contains &&, so the title assertion below can check that each ampersand is
        // escaped as &amp;.
        var picture = new FsmDiagramPicture("ctrl", "state", layout, ["IDLE", "RUN"],
            [new FsmLabelText("start && ok", ["start && ok"], false)],
            FsmDiagramPalette.DocumentationLight("Segoe UI"), 12, 10);

        string svg = FsmSvgWriter.Write(picture);

        Assert.StartsWith("<?xml", svg);
        Assert.Contains("width=\"240.5\"", svg);
        Assert.Contains("data-state=\"IDLE\"", svg);
        Assert.Contains(">RUN</text>", svg);
        Assert.Contains("data-from=\"IDLE\" data-to=\"RUN\"", svg);
        Assert.Contains("<title>start &amp;&amp; ok</title>", svg);
        Assert.Contains("stroke=\"#4361EE\"", svg); // the reset state's ring
        Assert.DoesNotContain("<?xml", FsmSvgWriter.WriteInline(picture));
    }
}
