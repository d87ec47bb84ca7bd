/*
 * Covers the refresh bookkeeping behind the main window and a constraint-file check. Each refresh
 * pass gets a ticket, and only the ticket of the running pass can end it. A pass that ends stale
 * or unfinished leaves a refresh still required.
 */
using System.Threading;
using TalnoLor.ConstraintEngine;
using TalnoLor.Project;

namespace TalnoLor.Tests;

public class MainWindowTests
{
    [Fact]
    public void ProjectRefresh_StaleOrUnfinishedPassLeavesRefreshRequired_AndOldTicketIsIgnored()
    {
        var state = new ProjectRefreshState();
        Assert.True(state.TryBeginRefresh(out long first));
        Assert.False(state.TryBeginRefresh(out _));
        state.CompleteRefreshAsStale(first);
        Assert.False(state.IsRefreshing);
        Assert.True(state.RefreshRequired);

        Assert.True(state.TryBeginRefresh(out long second));
        state.CompleteRefresh(first);          // an old pass finishing late changes nothing
        Assert.True(state.IsRefreshing);
        // Ending the current pass without completing it stops the refresh but keeps it marked as
        // required.
        state.EndRefreshIfUnfinished(second);
        Assert.True(state.RefreshRequired);

        Assert.True(state.TryBeginRefresh(out long third));
        state.CompleteRefresh(third);
        state.EndRefreshIfUnfinished(third);   // the finally after a completed pass
        Assert.False(state.RefreshRequired);
    }

    [Fact]
    public void ProjectRefresh_DeferredRebuildAfterProjectChangeStaysMarked()
    {
        var state = new ProjectRefreshState();
        // After a project change a rebuild is owed. Declining it while refresh-after-changes is
        // off keeps the mark, until a later permitted rebuild clears it.
        state.ResetForProjectChange();
        Assert.False(state.ShouldRebuild(isProjectOpen: true, refreshAfterChanges: false));
        Assert.True(state.MustRebuildNext);
        Assert.True(state.ShouldRebuild(isProjectOpen: true, refreshAfterChanges: true));
        Assert.False(state.MustRebuildNext);
    }

    [Fact]
    public void ConstraintCheck_ReportsUnclosedBraceAndListsCommands()
    {
        // The second line opens a brace that never closes.
        const string xdc = "create_clock -period 10 [get_ports clk]\nset_property PACKAGE_PIN {W5 [get_ports clk]\n";
        var result = ConstraintAnalysisService.Check("top.xdc", xdc, ConstraintDialect.Xdc, CancellationToken.None);

        Assert.Contains(result.Diagnostics, d => d.Language == RtlLanguage.Constraint);
        Assert.Equal("create_clock", result.Structure[0].Name);
        Assert.Equal(1, result.Structure[0].LineNumber);
    }
}
