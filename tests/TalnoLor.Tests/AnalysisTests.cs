using TalnoLor.HdlEngine.Analysis;

namespace TalnoLor.Tests;

public class AnalysisTests
{
    private static HdlFsm ThreeStateFsm() => new()
    {
        Name = "state",
        ModuleName = "ctrl",
        StateVariableName = "state",
        NextStateVariableName = "next_state",
        States =
        [
            new HdlFsmState("RUN", 20, 13, 3, 20, true, "2'd1"),
            new HdlFsmState("IDLE", 18, 13, 3, 14, true, "2'd0"),
            new HdlFsmState("DONE", 22, 13, 3, 25, true, "2'd2"),
        ],
        Transitions =
        [
            new HdlFsmTransition("IDLE", "RUN", "start", 18, 30),
            new HdlFsmTransition("RUN", "DONE", "last", 20, 30),
            new HdlFsmTransition("DONE", "IDLE", null, 22, 20),
            new HdlFsmTransition("RUN", "RUN", "!last", 20, 40),
        ],
        ResetStateName = "IDLE",
    };

    [Fact]
    public void FsmLayoutPlacesStatesFromResetDownTheSpine()
    {
        HdlFsm fsm = ThreeStateFsm();
        var sizes = fsm.States.Select(_ => new FsmNodeSize(60, 26)).ToList();

        FsmDiagramLayoutResult layout = FsmDiagramLayout.Compute(fsm, sizes);

        Assert.Equal(["IDLE", "RUN", "DONE"], layout.Nodes.Select(n => n.StateName));
        Assert.True(layout.Nodes[0].IsReset);
        Assert.True(layout.Nodes[0].Y < layout.Nodes[1].Y && layout.Nodes[1].Y < layout.Nodes[2].Y);
        Assert.Equal(4, layout.Edges.Count);
        Assert.True(layout.Edges.Single(e => e.FromState == "RUN" && e.ToState == "RUN").IsSelfLoop);
        FsmEdgeLayout back = layout.Edges.Single(e => e.FromState == "DONE");
        Assert.True(back.ApexX < layout.Nodes[2].X, "a backward edge runs left of the spine");
        Assert.NotNull(layout.ResetMarker);
        Assert.True(layout.CanvasWidth > 60 && layout.CanvasHeight > 3 * 26);
    }

    [Fact]
    public void FsmLayoutRejectsMissingSizes()
    {
        Assert.Throws<ArgumentException>(() =>
            FsmDiagramLayout.Compute(ThreeStateFsm(), [new FsmNodeSize(60, 26)]));
    }
}
