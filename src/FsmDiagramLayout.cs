/*
 * Holds the finished geometry of a state-machine diagram: each edge stores its curve's start,
 * control and end points, an apex, a label box and two arrowhead base points, and the result
 * gathers nodes, edges, an optional reset marker and the canvas size.
 */
using System.Collections.Generic;
using System.Windows;

namespace TalnoLor
{
    // ── Result types ─────────────────────────────────────────────────────
    internal sealed record FsmEdgeLayout(
        int TransitionIndex,
        string FromState,
        string ToState,
        bool IsSelfLoop,
        string Condition,
        double StartX,
        double StartY,
        double ControlX,
        double ControlY,
        double EndX,
        double EndY,
        double ApexX,
        double ApexY,
        double LabelX,
        double LabelY,
        double LabelWidth,
        double LabelHeight,
        double ArrowBase1X,
        double ArrowBase1Y,
        double ArrowBase2X,
        double ArrowBase2Y)
    {
        /// <summary>
        /// A label counts only when both sides are positive; width 40 with height 0 gives false.
        /// </summary>
        public bool HasLabel => LabelWidth > 0 && LabelHeight > 0;
    }

    internal sealed record FsmResetMarkerLayout(
        double DotX,
        double DotY,
        double EndX,
        double EndY,
        double ArrowBase1X,
        double ArrowBase1Y,
        double ArrowBase2X,
        double ArrowBase2Y)
    {
    }

    internal sealed class FsmDiagramLayoutResult
    {
        public required IReadOnlyList<FsmNodeLayout> Nodes { get; init; }
        public required IReadOnlyList<FsmEdgeLayout> Edges { get; init; }
        /// <summary>
        /// Left null when no reset marker is laid out.
        /// </summary>
        public FsmResetMarkerLayout? ResetMarker { get; init; } = null;
        /// <summary>
        /// Both canvas dimensions must be set when the object is created.
        /// </summary>
        public required double CanvasWidth { get; init; }
        public required double CanvasHeight { get; init; }
    }
}
