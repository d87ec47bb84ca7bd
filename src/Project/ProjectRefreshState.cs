namespace TalnoLor.Project;

/// <summary>
/// State of the project hierarchy refresh: whether a pass runs (and which ticket it holds),
/// whether a refresh is pending, and whether a project change asks for a full rebuild next.
/// </summary>
internal sealed class ProjectRefreshState
{
    private long _ticket;

    /// <summary>Whether a refresh pass is running.</summary>
    public bool IsRefreshing { get; private set; }

    /// <summary>The ticket of the running (or last started) pass.</summary>
    public long CurrentTicket => _ticket;

    /// <summary>Whether the tree is out of date and waits for a refresh.</summary>
    public bool RefreshRequired { get; private set; }

    /// <summary>Whether a project change (open / new / close) asked for a full rebuild that has not run yet.</summary>
    public bool MustRebuildNext { get; private set; }

    /// <summary>Starts a pass unless one is already running.</summary>
    public bool TryBeginRefresh(out long ticket)
    {
        if (IsRefreshing)
        {
            ticket = _ticket;
            return false;
        }

        ticket = ++_ticket;
        IsRefreshing = true;
        return true;
    }

    /// <summary>The pass with <paramref name="ticket"/> published its result: the tree is up to date.</summary>
    public void CompleteRefresh(long ticket)
    {
        if (!IsCurrent(ticket)) return;
        IsRefreshing = false;
        RefreshRequired = false;
        MustRebuildNext = false;
    }

    /// <summary>The pass with <paramref name="ticket"/> finished but the project changed meanwhile: a refresh is still required.</summary>
    public void CompleteRefreshAsStale(long ticket)
    {
        if (!IsCurrent(ticket)) return;
        IsRefreshing = false;
        RefreshRequired = true;
    }

    /// <summary>Ends the pass with <paramref name="ticket"/> if it was cancelled or failed before completing; the refresh stays required.</summary>
    public void EndRefreshIfUnfinished(long ticket)
    {
        if (!IsCurrent(ticket)) return;
        IsRefreshing = false;
        RefreshRequired = true;
    }

    /// <summary>Marks a pending refresh without running one.</summary>
    public void MarkRefreshRequired() => RefreshRequired = true;

    /// <summary>The tree was rebuilt outside a pass (e.g. no project open): nothing is pending.</summary>
    public void MarkUpToDate()
    {
        RefreshRequired = false;
        MustRebuildNext = false;
    }

    /// <summary>A project was opened, created or closed: the next rebuild is a full one and nothing of the old project is pending.</summary>
    public void ResetForProjectChange()
    {
        RefreshRequired = false;
        MustRebuildNext = true;
    }

    /// <summary>
    /// Whether a requested rebuild runs now: always with no project open, otherwise only when
    /// refresh-after-changes is on. A deferred rebuild keeps <see cref="MustRebuildNext"/> marked.
    /// </summary>
    public bool ShouldRebuild(bool isProjectOpen, bool refreshAfterChanges)
    {
        if (isProjectOpen && !refreshAfterChanges)
            return false;

        MustRebuildNext = false;
        return true;
    }

    private bool IsCurrent(long ticket) => IsRefreshing && ticket == _ticket;
}
