using System;
using System.Collections.Generic;
using System.Linq;
using TalnoLor.HdlEngine.Analysis;

namespace TalnoLor;

/// <summary>
/// Computes where every state box and every transition of a finite state machine is
/// drawn inside its own canvas. The diagram is not a graph drawing: states sit on one
/// vertical spine in breadth-first order from the reset state, forward and self transitions
/// bulge to the right of the spine on their own parallel lanes, and transitions that go
/// backwards run back up along lanes to the left. The layout is deterministic, so the same
/// FSM always scrolls and hit tests against the same geometry.
/// </summary>
/// <remarks>
/// All work is geometric and UI free: the renderer measures text and hands the sizes in,
/// this class only decides placement, so it stays fully unit testable.
/// </remarks>
internal static class FsmDiagramLayout
{
    /// <summary>
    /// The gap between the drawn elements and the canvas's edges.
    /// </summary>
    private const double Margin = 16d;

    /// <summary>
    /// The vertical gap between two vertically adjacent state boxes, before a condition
    /// label is allowed to make that particular gap taller.
    /// </summary>
    private const double RowGap = 46d;

    /// <summary>
    /// The head room a diagram with a reset-target state needs above its topmost box, so
    /// the reset entry stem has somewhere to descend from.
    /// </summary>
    private const double TopMarginWithReset = 44d;

    /// <summary>
    /// The lateral distance of the first forward or backward lane from the spine.
    /// </summary>
    private const double BulgeBase = 26d;

    /// <summary>
    /// How far each further forward or backward lane lies beyond the previous one.
    /// </summary>
    private const double BulgeStep = 16d;

    /// <summary>
    /// How far past a state box a self loop bulges at its widest point.
    /// </summary>
    private const double SelfLoopExtent = 30d;

    /// <summary>
    /// How much further out each additional self loop of the same state bulges.
    /// </summary>
    private const double SelfLoopStep = 14d;

    /// <summary>
    /// The gap between a label and the lane or box it sits beside, and between stacked labels.
    /// </summary>
    private const double LabelGap = 6d;

    /// <summary>
    /// How far back from its tip an arrowhead's wings sit.
    /// </summary>
    private const double ArrowLength = 8d;

    /// <summary>
    /// How far each arrowhead wing sits from the route.
    /// </summary>
    private const double ArrowHalfWidth = 4d;

    /// <summary>
    /// The height above the reset-target state box at which the reset entry dot sits.
    /// </summary>
    private const double ResetDotRise = 26d;

    /// <summary>
    /// The radius of the reset entry dot.
    /// </summary>
    private const double ResetDotRadius = 4d;

    /// <summary>
    /// Where a forward edge leaves and enters the right edges of its boxes, as a fraction
    /// of the box height from the top.
    /// </summary>
    private const double BowAnchor = 0.15;

    /// <summary>
    /// Where a self loop leaves the right edge of its box, as a fraction of the box height.
    /// </summary>
    private const double LoopStart = 0.3;

    /// <summary>
    /// Where a self loop returns to the right edge of its box, as a fraction of the box height.
    /// </summary>
    private const double LoopEnd = 0.8;

    /// <summary>
    /// The widest a condition label is drawn.
    /// </summary>
    internal const double LabelMaxWidth = 150d;

    /// <summary>
    /// Computes the full placement of one FSM's diagram.
    /// </summary>
    /// <param name="fsm">
    /// The finite state machine to lay out, exactly as the HDL parser recovered it; its
    /// transitions, in declaration order, supply every edge's route.
    /// </param>
    /// <param name="nodeSizes">
    /// One measured box size per state, in <see cref="HdlFsm.States"/> declaration order.
    /// </param>
    /// <returns>
    /// Every box, every transition route and its label placement, the reset entry marker,
    /// and the total drawn extent of the diagram.
    /// </returns>
    public static FsmDiagramLayoutResult Compute(HdlFsm fsm, IReadOnlyList<FsmNodeSize> nodeSizes)
    {
        // A fresh array of nullable sizes holds only nulls, so this lays out every transition
        // without a label.
        return Compute(fsm, nodeSizes, new FsmLabelSize?[fsm.Transitions.Count]);
    }

    /// <summary>
    /// Computes the full placement of one FSM's diagram, accounting for the condition
    /// label every conditional transition carries along its route.
    /// </summary>
    /// <param name="fsm">
    /// The finite state machine to lay out, exactly as the HDL parser recovered it; its
    /// transitions, in declaration order, supply every edge's route.
    /// </param>
    /// <param name="nodeSizes">
    /// One measured box size per state, in <see cref="HdlFsm.States"/> declaration order.
    /// </param>
    /// <param name="labelSizes">
    /// One condition-label size per transition, in <see cref="HdlFsm.Transitions"/>
    /// declaration order; null for a transition without a condition.
    /// </param>
    /// <returns>
    /// Every box, every transition route with its label's placed position, the reset
    /// entry marker, and the total drawn extent of the diagram.
    /// </returns>
    public static FsmDiagramLayoutResult Compute(
        HdlFsm fsm,
        IReadOnlyList<FsmNodeSize> nodeSizes,
        IReadOnlyList<FsmLabelSize?> labelSizes)
    {
        // Sizes and label sizes are paired with states and transitions by position, so both counts
        // must match exactly.
        if (nodeSizes.Count != fsm.States.Count)
        {
            throw new ArgumentException("One measured size per state is required.", nameof(nodeSizes));
        }
        if (labelSizes.Count != fsm.Transitions.Count)
        {
            throw new ArgumentException(
                "One label size (or null) per transition is required.", nameof(labelSizes));
        }

        IReadOnlyList<string> ordered = OrderStates(fsm);
        Dictionary<string, int> rank = ordered
            .Select((name, i) => (name, i))
            .ToDictionary(p => p.name, p => p.i, StringComparer.Ordinal);
        // Sizes are looked up by name from here on because spine order differs from declaration
        // order; ToDictionary throws if two states share a name.
        Dictionary<string, FsmNodeSize> sizeByName = fsm.States
            .Select((s, i) => (s.Name, size: nodeSizes[i]))
            .ToDictionary(p => p.Name, p => p.size, StringComparer.Ordinal);

        // Max throws on an empty sequence, so an FSM with no states gets a zero-width spine.
        double spineWidth = ordered.Count == 0 ? 0d : ordered.Max(n => sizeByName[n].Width);

        // Classify every transition's shape up front, and number the transitions that
        // share the same source-and-target pair in declaration order.
        List<Edge> edges = new(fsm.Transitions.Count);
        Dictionary<(string From, string To), int> parallelSeen = new();
        for (int i = 0; i < fsm.Transitions.Count; i++)
        {
            HdlFsmTransition transition = fsm.Transitions[i];
            int fromIndex = rank[transition.FromState];
            int toIndex = rank[transition.ToState];
            (string From, string To) pair = (transition.FromState, transition.ToState);
            // Counts earlier transitions with the same source and target: the first gets 0, the
            // second 1, and so on.
            int parallelIndex = parallelSeen.GetValueOrDefault(pair);
            parallelSeen[pair] = parallelIndex + 1;

            // Self is tested first, so a self loop is never a spine piece. Only the first
            // transition to the immediately following state draws as the straight spine; a further
            // one with the same pair has a nonzero parallel index and becomes a Forward bow, so
            // the two do not draw on top of each other.
            EdgeKind kind = fromIndex == toIndex ? EdgeKind.Self
                : toIndex == fromIndex + 1 && parallelIndex == 0 ? EdgeKind.Spine
                : toIndex > fromIndex ? EdgeKind.Forward
                : EdgeKind.Backward;
            // A label size is taken only when the transition has condition text, so a size
            // supplied for an unconditional transition is ignored.
            FsmLabelSize? labelSize =
                string.IsNullOrEmpty(transition.ConditionText) ? null : labelSizes[i];
            edges.Add(new Edge(
                i, transition, fromIndex, toIndex, parallelIndex, kind, labelSize));
        }
        // The comparer ends on the unique declaration index, so the order is total and the
        // unstable List.Sort gives the same lane assignment on every run.
        edges.Sort((x, y) => x.FromIndex == y.FromIndex
            ? (x.ToIndex == y.ToIndex
                ? x.TransitionIndex.CompareTo(y.TransitionIndex)
                : x.ToIndex.CompareTo(y.ToIndex))
            : x.FromIndex.CompareTo(y.FromIndex));

        // Self loops claim the right gutter of their own state first, fanning outwards
        // by their index among that state's loops, so they never compete for a lane.
        double[] gutter = new double[ordered.Count];
        foreach (Edge e in edges.Where(e => e.Kind == EdgeKind.Self))
        {
            // Loops of one state fan out at 30, 44, 58 and so on; gutter keeps each state's widest
            // so forward lanes and loop labels can clear it.
            e.Lane = SelfLoopExtent + (e.ParallelIndex * SelfLoopStep);
            gutter[e.FromIndex] = Math.Max(gutter[e.FromIndex], e.Lane);
        }

        // Forward lanes each clear the self loops of every state spanned by their own edge,
        // and advance past the previous lane by at least BulgeStep, so forward edges do not
        // overlap along their bows. Backward lanes simply step outwards one after another.
        double maxForwardLane = 0d;
        double backwardLane = 0d;
        double maxBackwardLane = 0d;
        foreach (Edge e in edges)
        {
            switch (e.Kind)
            {
                case EdgeKind.Forward:
                    double blocked = 0d;
                    for (int k = e.FromIndex; k <= e.ToIndex; k++)
                    {
                        blocked = Math.Max(blocked, gutter[k]);
                    }
                    // A lane never sits closer than BulgeBase, and clears by BulgeStep the widest
                    // self loop on any state from source to target inclusive: a gutter of 30 gives
                    // 46, and no loops give 26.
                    double floor = Math.Max(BulgeBase, blocked > 0d ? blocked + BulgeStep : 0d);
                    // Edges are sorted by source, then target, then declaration order, and each
                    // forward lane is at least BulgeStep past the one before, even when their
                    // spans do not overlap. Two plain forward edges get lanes 26 and 42; if the
                    // second spans a state with one self loop (gutter 30), its floor is 46, so it
                    // takes 46.
                    e.Lane = maxForwardLane > 0d
                        ? Math.Max(floor, maxForwardLane + BulgeStep)
                        : floor;
                    maxForwardLane = e.Lane;
                    break;
                case EdgeKind.Backward:
                    // Backward lanes are handed out in sorted order at 26, 42, 58 and so on, each
                    // one step beyond the last, with no test of which spans overlap.
                    e.Lane = backwardLane > 0d ? backwardLane + BulgeStep : BulgeBase;
                    backwardLane = e.Lane;
                    maxBackwardLane = Math.Max(maxBackwardLane, e.Lane);
                    break;
            }
        }

        // Each gap between two rows grows to fit the stacked labels of the transitions
        // that run from the upper row straight to the lower one.
        double[] rowGaps = new double[Math.Max(ordered.Count - 1, 0)];
        for (int k = 0; k < rowGaps.Length; k++)
        {
            int between = k;
            double spineLabelHeight = StackHeight(
                edges.Where(e => e.FromIndex == between && e.ToIndex == between + 1 && e.HasLabel));
            // Every gap is at least RowGap, or the label stack plus 12 when that is taller: three
            // 14-high labels stack to 54 and make a 66 gap.
            rowGaps[k] = Math.Max(RowGap, spineLabelHeight + 12d);
        }

        double widestBackwardLabel = edges
            .Where(e => e.Kind == EdgeKind.Backward && e.HasLabel)
            .Select(e => e.Size!.Value.Width)
            .DefaultIfEmpty(0d)
            .Max();
        // Backward lanes and their labels extend left of the spine, so this whole width is
        // reserved between the left margin and the widest box. A widest lane of 42 with a widest
        // label of 100 reserves 148.
        double backwardExtent = maxBackwardLane + (widestBackwardLabel > 0d ? widestBackwardLabel + LabelGap : 0d);
        // Every box is centred on this one vertical line, so boxes of different widths line up.
        double centerX = Margin + backwardExtent + (spineWidth / 2d);
        double spineLeft = centerX - (spineWidth / 2d);
        double spineRight = centerX + (spineWidth / 2d);
        // The extra head room depends only on a reset name being set, even when it names no
        // declared state and no marker is drawn.
        double topMargin = fsm.ResetStateName != null ? TopMarginWithReset : Margin;

        List<FsmNodeLayout> nodes = new();
        double y = topMargin;
        for (int i = 0; i < ordered.Count; i++)
        {
            string name = ordered[i];
            FsmNodeSize size = sizeByName[name];
            bool isReset = string.Equals(name, fsm.ResetStateName, StringComparison.Ordinal);
            nodes.Add(new FsmNodeLayout(
                name, centerX - (size.Width / 2d), y, size.Width, size.Height, isReset));
            // The last row adds no gap below it.
            y += size.Height + (i < rowGaps.Length ? rowGaps[i] : 0d);
        }
        Dictionary<string, FsmNodeLayout> nodeByName = nodes.ToDictionary(n => n.StateName, StringComparer.Ordinal);

        foreach (Edge e in edges)
        {
            FsmNodeLayout from = nodeByName[e.Transition.FromState];
            FsmNodeLayout to = nodeByName[e.Transition.ToState];
            switch (e.Kind)
            {
                case EdgeKind.Self:
                    e.StartX = from.X + from.Width;
                    e.StartY = from.Y + (from.Height * LoopStart);
                    e.EndX = from.X + from.Width;
                    e.EndY = from.Y + (from.Height * LoopEnd);
                    // A self loop's apex is measured from its own box's right edge, the same base
                    // the gutter is measured from.
                    e.ApexX = from.X + from.Width + e.Lane;
                    break;
                case EdgeKind.Spine:
                    e.StartX = from.CenterX;
                    e.StartY = from.Y + from.Height;
                    e.EndX = to.CenterX;
                    e.EndY = to.Y;
                    e.ApexX = (e.StartX + e.EndX) / 2d;
                    break;
                case EdgeKind.Forward:
                    e.StartX = from.X + from.Width;
                    e.StartY = from.Y + (from.Height * BowAnchor);
                    e.EndX = to.X + to.Width;
                    e.EndY = to.Y + (to.Height * BowAnchor);
                    // Forward apexes are measured from the widest box's right edge, not the source
                    // box's, so every forward lane clears every box on the spine.
                    e.ApexX = spineRight + e.Lane;
                    break;
                default:
                    e.StartX = from.X;
                    // Backward routes leave and enter the left edges at 85% of box height, while
                    // forward routes use the right edges near the top.
                    e.StartY = from.Y + (from.Height * 0.85d);
                    e.EndX = to.X;
                    e.EndY = to.Y + (to.Height * 0.85d);
                    e.ApexX = spineLeft - e.Lane;
                    break;
            }
            e.ApexY = (e.StartY + e.EndY) / 2d;
            // A quadratic curve's midpoint is the mean of its endpoints' midpoint and its
            // control point, so this control point makes the curve pass through the apex.
            e.ControlX = (2d * e.ApexX) - ((e.StartX + e.EndX) / 2d);
            // ApexY is the mean of StartY and EndY, so a control point at the same height keeps
            // the curve's midpoint on the apex. For a start and end at x 100 and an apex at 130,
            // the control point sits at x 160.
            e.ControlY = e.ApexY;
        }

        // Labels of transitions into the next row stack in the gap between the two boxes,
        // right of the spine or of the widest forward lane among them.
        for (int i = 0; i < rowGaps.Length; i++)
        {
            int between = i;
            List<Edge> labelled = edges
                .Where(e => e.FromIndex == between && e.ToIndex == between + 1 && e.HasLabel)
                .ToList();
            if (labelled.Count == 0)
            {
                continue;
            }
            double widestForwardLane = labelled
                .Where(e => e.Kind == EdgeKind.Forward)
                .Select(e => e.Lane)
                .DefaultIfEmpty(0d)
                .Max();
            // Labels go right of the widest labelled forward lane into the next row when there is
            // one, otherwise just right of the centre line where the straight spine piece runs.
            double labelLeft = widestForwardLane > 0d ? spineRight + widestForwardLane + LabelGap : centerX + LabelGap;
            double stackTop = nodes[i].Y + nodes[i].Height;
            double requiredHeight = StackHeight(labelled);
            // Centres the stack in the gap; since the gap is at least the stack height plus 12,
            // the stack's top stays at least 6 below the upper box.
            double labelTop = stackTop + ((rowGaps[i] - requiredHeight) / 2d);
            foreach (Edge e in labelled)
            {
                e.LabelX = labelLeft;
                e.LabelY = labelTop;
                labelTop += e.Size!.Value.Height + LabelGap;
            }
        }

        // A state's self loop labels stack beside it, past its widest loop.
        foreach (IGrouping<int, Edge> loops
            in edges.Where(e => e.Kind == EdgeKind.Self && e.HasLabel).GroupBy(e => e.FromIndex))
        {
            FsmNodeLayout host = nodes[loops.Key];
            List<Edge> stacked = loops.ToList();
            // Every loop label of a state starts past that state's widest loop, so no label
            // crosses any of its loops.
            double labelLeft = host.X + host.Width + gutter[loops.Key] + LabelGap;
            double stackY = host.CenterY - (StackHeight(stacked) / 2d);
            foreach (Edge e in stacked)
            {
                e.LabelX = labelLeft;
                e.LabelY = stackY;
                stackY += e.Size!.Value.Height + LabelGap;
            }
        }

        // The remaining forward and backward labels sit beside their lane's apex: right of
        // a forward lane, left of a backward one.
        foreach (Edge e in edges.Where(e => e.HasLabel
            && (e.Kind is EdgeKind.Forward or EdgeKind.Backward)
            && e.ToIndex != e.FromIndex + 1))
        {
            FsmLabelSize size = e.Size!.Value;
            e.LabelX = e.Kind == EdgeKind.Forward
                ? e.ApexX + LabelGap
                : e.ApexX - LabelGap - size.Width;
            e.LabelY = e.ApexY - (size.Height / 2d);
        }

        // Finally every label is pushed down past any box or earlier label it overlaps.
        List<Rect> labels = new();
        List<Rect> rects = nodes.Select(n => new Rect(n.X, n.Y, n.Width, n.Height)).ToList();
        foreach (Edge e in edges.Where(e => e.HasLabel))
        {
            Rect labelRect = new Rect(e.LabelX, e.LabelY, e.Size!.Value.Width, e.Size!.Value.Height);
            int remaining = rects.Count + labels.Count + 1;
            // The number of passes is capped at one more than the number of obstacles, so the push
            // always ends even if a label keeps landing on something; after the last pass it may
            // still overlap.
            while (remaining-- > 0)
            {
                Rect overlapped = rects.Concat(labels).FirstOrDefault(o => o.Intersects(labelRect));
                // FirstOrDefault yields a default Rect of zero width when nothing overlaps, which
                // is how the search signals it is done.
                if (overlapped.Width <= 0d)
                {
                    break;
                }
                // Only the label's top moves, never its left edge, so a label slides straight down
                // below the first box or earlier label it hits. Labels are checked in sorted edge
                // order, so an earlier edge's label keeps its spot.
                labelRect = labelRect with { Y = overlapped.Y + overlapped.Height + LabelGap };
            }
            e.LabelY = labelRect.Y;
            labels.Add(labelRect);
        }

        // The arrowhead of each route follows the curve's final tangent, from its control
        // point to its end.
        List<FsmEdgeLayout> edgeLayouts = new(edges.Count);
        // A quadratic curve ends heading from its control point toward its end point, so that pair
        // gives the arrow's direction. A Spine edge's control point is its midpoint, which lies on
        // the straight line.
        foreach (Edge e in edges)
        {
            (double arrowLeftX, double arrowLeftY, double arrowRightX, double arrowRightY) =
                ArrowBase(e.ControlX, e.ControlY, e.EndX, e.EndY);
            edgeLayouts.Add(new FsmEdgeLayout(
                e.TransitionIndex,
                e.Transition.FromState,
                e.Transition.ToState,
                e.Kind == EdgeKind.Self,
                e.Transition.ConditionText,
                e.StartX,
                e.StartY,
                e.ControlX,
                e.ControlY,
                e.EndX,
                e.EndY,
                e.ApexX,
                e.ApexY,
                e.HasLabel ? e.LabelX : 0d,
                e.HasLabel ? e.LabelY : 0d,
                e.HasLabel ? e.Size!.Value.Width : 0d,
                e.HasLabel ? e.Size!.Value.Height : 0d,
                arrowLeftX,
                arrowLeftY,
                arrowRightX,
                arrowRightY));
        }

        FsmResetMarkerLayout? resetMarker = null;
        // The marker is drawn only when the reset name matches a placed box.
        if (fsm.ResetStateName != null && nodeByName.TryGetValue(fsm.ResetStateName, out FsmNodeLayout reset))
        {
            double markerX = reset.CenterX;
            double markerEndY = reset.Y;
            // The dot sits 26 above the box top; with the reset state first at y 44, the dot lands
            // at y 18.
            double markerStartY = reset.Y - ResetDotRise;
            (double arrowLeftX, double arrowLeftY, double arrowRightX, double arrowRightY) =
                ArrowBase(markerX, markerStartY, markerX, markerEndY);
            resetMarker = new FsmResetMarkerLayout(
                markerX,
                markerStartY,
                markerX,
                markerEndY,
                arrowLeftX,
                arrowLeftY,
                arrowRightX,
                arrowRightY);
        }

        double totalWidth = nodes.Select(n => n.X + n.Width).DefaultIfEmpty(0d).Max();
        double totalHeight = nodes.Select(n => n.Y + n.Height).DefaultIfEmpty(0d).Max();
        foreach (FsmEdgeLayout e in edgeLayouts)
        {
            // Backward apexes lie left of the spine and never widen the canvas here; their room is
            // already part of centerX.
            totalWidth = Math.Max(totalWidth, e.ApexX + 4d);
            totalHeight = Math.Max(totalHeight, Math.Max(e.StartY, e.EndY));
            if (e.HasLabel)
            {
                totalWidth = Math.Max(totalWidth, e.LabelX + e.LabelWidth);
                totalHeight = Math.Max(totalHeight, e.LabelY + e.LabelHeight);
            }
        }
        if (resetMarker is not null)
        {
            totalWidth = Math.Max(totalWidth, resetMarker.DotX + ResetDotRadius);
        }

        return new FsmDiagramLayoutResult
        {
            Nodes = nodes,
            Edges = edgeLayouts,
            ResetMarker = resetMarker,
            CanvasWidth = totalWidth + Margin,
            CanvasHeight = totalHeight + Margin,
        };
    }

    /// <summary>
    /// The summed drawn height of several condition labels sharing one stacking column,
    /// with a spacer between each one.
    /// </summary>
    /// <param name="labelled">
    /// The labelled edges stacked together.
    /// </param>
    /// <returns>
    /// The total height, or zero when no edge is labelled.
    /// </returns>
    private static double StackHeight(IEnumerable<Edge> labelled)
    {
        double total = 0d;
        int count = 0;
        foreach (Edge e in labelled)
        {
            total += e.Size!.Value.Height;
            count++;
        }
        // Three labels 14 high give 42 plus two gaps of 6, 54 in all.
        return count == 0 ? 0d : total + ((count - 1) * LabelGap);
    }

    /// <summary>
    /// Orders every state along the vertical spine by a breadth-first walk through the
    /// transitions, starting from the reset-target state (or the first declared state when
    /// there is none), which is therefore always the first box at the top of the spine.
    /// States the walk never reaches follow afterwards, in their declaration order.
    /// </summary>
    /// <param name="fsm">
    /// The finite state machine whose states to order.
    /// </param>
    /// <returns>
    /// The state names, reachable states first and then anything the walk could not reach.
    /// </returns>
    internal static IReadOnlyList<string> OrderStates(HdlFsm fsm)
    {
        List<string> declared = fsm.States.Select(s => s.Name).ToList();
        // An FSM without states yields an empty order.
        if (declared.Count == 0)
        {
            return declared;
        }

        // The walk starts at the reset state only when it is declared, otherwise at the first
        // declared state.
        string start = fsm.ResetStateName != null && declared.Contains(fsm.ResetStateName)
            ? fsm.ResetStateName
            : declared[0];

        List<string> ordered = new();
        HashSet<string> seen = new(StringComparer.Ordinal);
        Queue<string> queue = new();
        queue.Enqueue(start);
        seen.Add(start);
        while (queue.Count > 0)
        {
            string current = queue.Dequeue();
            ordered.Add(current);
            // Targets are queued in transition declaration order, so states at the same depth keep
            // that order. Every transition is scanned once per dequeued state.
            foreach (HdlFsmTransition transition in fsm.Transitions)
            {
                if (string.Equals(transition.FromState, current, StringComparison.Ordinal)
                    && seen.Add(transition.ToState))
                {
                    queue.Enqueue(transition.ToState);
                }
            }
        }
        // Unreached states follow in declaration order, so every declared state appears exactly
        // once.
        foreach (string name in declared)
        {
            if (seen.Add(name))
            {
                ordered.Add(name);
            }
        }
        return ordered;
    }

    /// <summary>
    /// The two wing points of an arrowhead pointing along the direction from one point
    /// toward its tip: perpendicular to that direction and <see cref="ArrowLength"/> back
    /// along it.
    /// </summary>
    /// <param name="fromX">
    /// The x coordinate the arrowhead points away from (the direction's origin).
    /// </param>
    /// <param name="fromY">
    /// The y coordinate the arrowhead points away from.
    /// </param>
    /// <param name="tipX">
    /// The x coordinate the arrowhead's tip sits at (the end of the path it terminates).
    /// </param>
    /// <param name="tipY">
    /// The y coordinate the arrowhead's tip sits at.
    /// </param>
    /// <returns>
    /// The left wing's coordinate and then the right wing's, in that order.
    /// </returns>
    private static (double LeftX, double LeftY, double RightX, double RightY) ArrowBase(
        double fromX,
        double fromY,
        double tipX,
        double tipY)
    {
        double dx = tipX - fromX;
        double dy = tipY - fromY;
        double length = Math.Sqrt(dx * dx + dy * dy);
        // A zero-length direction falls back to pointing along positive y, so the division below
        // stays finite.
        if (length < 0.001d)
        {
            dx = 0d;
            dy = 1d;
            length = 1d;
        }
        dx /= length;
        dy /= length;
        double baseX = tipX - (dx * ArrowLength);
        double baseY = tipY - (dy * ArrowLength);
        double perpX = -dy;
        double perpY = dx;
        // Pointing along positive y with the tip at (0, 0), the base is (0, -8) and the wings land
        // at (-4, -8) and (4, -8).
        return (
            baseX + (perpX * ArrowHalfWidth),
            baseY + (perpY * ArrowHalfWidth),
            baseX - (perpX * ArrowHalfWidth),
            baseY - (perpY * ArrowHalfWidth));
    }

    /// <summary>
    /// One transition's place in the layout pass: where it comes from, where it goes, and
    /// the geometry each pass adds on top.
    /// </summary>
    private sealed class Edge
    {
        /// <summary>
        /// Creates an edge, with no geometry yet: that is filled in as the layout pass
        /// walks through its stages.
        /// </summary>
        /// <param name="transitionIndex">
        /// The transition's position in the FSM's declaration order.
        /// </param>
        /// <param name="transition">
        /// The transition itself, as the HDL parser recorded it.
        /// </param>
        /// <param name="fromIndex">
        /// The position of the source state along the spine.
        /// </param>
        /// <param name="toIndex">
        /// The position of the target state along the spine.
        /// </param>
        /// <param name="parallelIndex">
        /// How many transitions with the same source and target state come before this one.
        /// </param>
        /// <param name="kind">
        /// The route shape this transition draws.
        /// </param>
        /// <param name="size">
        /// The measured size of the transition's condition label, or null when it has no
        /// condition.
        /// </param>
        public Edge(
            int transitionIndex,
            HdlFsmTransition transition,
            int fromIndex,
            int toIndex,
            int parallelIndex,
            EdgeKind kind,
            FsmLabelSize? size)
        {
            TransitionIndex = transitionIndex;
            Transition = transition;
            FromIndex = fromIndex;
            ToIndex = toIndex;
            ParallelIndex = parallelIndex;
            Kind = kind;
            Size = size;
        }

        /// <summary>
        /// The transition's position in the FSM's declaration order.
        /// </summary>
        public int TransitionIndex { get; }

        /// <summary>
        /// The transition itself, as the HDL parser recorded it.
        /// </summary>
        public HdlFsmTransition Transition { get; }

        /// <summary>
        /// The position of the source state along the spine.
        /// </summary>
        public int FromIndex { get; }

        /// <summary>
        /// The position of the target state along the spine.
        /// </summary>
        public int ToIndex { get; }

        /// <summary>
        /// How many transitions with the same source and target state come before this one.
        /// </summary>
        public int ParallelIndex { get; }

        /// <summary>
        /// The route shape this transition draws.
        /// </summary>
        public EdgeKind Kind { get; }

        /// <summary>
        /// The measured size of the transition's condition label, or null when it has no
        /// condition.
        /// </summary>
        public FsmLabelSize? Size { get; }

        /// <summary>
        /// The lateral distance this edge's route is pushed out from the spine at its
        /// widest point.
        /// </summary>
        public double Lane { get; set; }

        /// <summary>
        /// The x coordinate where the route leaves the source box.
        /// </summary>
        public double StartX { get; set; }

        /// <summary>
        /// The y coordinate where the route leaves the source box.
        /// </summary>
        public double StartY { get; set; }

        /// <summary>
        /// The x coordinate where the route enters the target box.
        /// </summary>
        public double EndX { get; set; }

        /// <summary>
        /// The y coordinate where the route enters the target box.
        /// </summary>
        public double EndY { get; set; }

        /// <summary>
        /// The x coordinate of the quadratic curve's control point.
        /// </summary>
        public double ControlX { get; set; }

        /// <summary>
        /// The y coordinate of the quadratic curve's control point.
        /// </summary>
        public double ControlY { get; set; }

        /// <summary>
        /// The x coordinate of the route's widest point.
        /// </summary>
        public double ApexX { get; set; }

        /// <summary>
        /// The y coordinate of the route's widest point.
        /// </summary>
        public double ApexY { get; set; }

        /// <summary>
        /// The left edge of the condition label's placed position.
        /// </summary>
        public double LabelX { get; set; }

        /// <summary>
        /// The top edge of the condition label's placed position.
        /// </summary>
        public double LabelY { get; set; }

        /// <summary>
        /// Whether the route carries a non-empty, measured condition label.
        /// </summary>
        public bool HasLabel
        {
            get
            {
                FsmLabelSize? size = Size;
                // Zero width or height counts as no label, so such an edge skips label placement
                // and the overlap push.
                return size.HasValue
                    && size.Value is { Width: > 0d, Height: > 0d };
            }
        }
    }

    /// <summary>
    /// One transition's drawn route shape, decided entirely from the two states' spine
    /// positions before any geometry is assigned.
    /// </summary>
    private enum EdgeKind
    {
        /// <summary>
        /// A transition whose target is its own source, drawn bulging off the side.
        /// </summary>
        Self,

        /// <summary>
        /// The first transition from a state to the immediately following one, drawn as the
        /// straight piece of the spine itself.
        /// </summary>
        Spine,

        /// <summary>
        /// Any other forward transition: a jump past the next state, or a further
        /// transition to the next state, drawn bulging to the right.
        /// </summary>
        Forward,

        /// <summary>
        /// A transition back toward an earlier state, drawn up along a lane on the left.
        /// </summary>
        Backward,
    }

    /// <summary>
    /// An axis-aligned rectangle, used to test whether one placed label lands on top of a
    /// box or an already-placed label. Touching edges do not count as overlapping.
    /// </summary>
    /// <param name="X">
    /// The rectangle's left edge.
    /// </param>
    /// <param name="Y">
    /// The rectangle's top edge.
    /// </param>
    /// <param name="Width">
    /// The rectangle's width.
    /// </param>
    /// <param name="Height">
    /// The rectangle's height.
    /// </param>
    private readonly record struct Rect(double X, double Y, double Width, double Height)
    {
        /// <summary>
        /// Tests whether this rectangle overlaps another one, sharing any interior area
        /// (a shared edge alone does not count).
        /// </summary>
        /// <param name="other">
        /// The rectangle to test against.
        /// </param>
        /// <returns>
        /// Whether the two rectangles intersect.
        /// </returns>
        public bool Intersects(Rect other)
        {
            // Strict comparisons mean rectangles that only share an edge do not intersect.
            return X < other.X + other.Width
                && other.X < X + Width
                && Y < other.Y + other.Height
                && other.Y < Y + Height;
        }
    }
}
