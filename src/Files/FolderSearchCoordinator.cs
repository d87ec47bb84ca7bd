namespace TalnoLor.Files;

/// <summary>
/// Keeps one search of a panel current: each request gets a generation and a cancellation token, a
/// newer request cancels the older one, and only the current generation may publish its results.
/// </summary>
internal sealed class FolderSearchCoordinator : IDisposable
{
    private readonly object _gate = new();
    private long _generation;
    private CancellationTokenSource? _cts;

    /// <summary>Starts a request, cancelling the one before it.</summary>
    public (long Generation, CancellationToken Token) BeginRequest()
    {
        lock (_gate)
        {
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            return (++_generation, _cts.Token);
        }
    }

    /// <summary>Cancels the running request, if any; its results will not be published.</summary>
    public void CancelOutstanding()
    {
        lock (_gate)
        {
            _cts?.Cancel();
            _generation++;
        }
    }

    /// <summary>Whether the request is still the current one.</summary>
    public bool MayPublish(long generation)
    {
        lock (_gate) return generation == _generation && _cts is { IsCancellationRequested: false };
    }

    /// <summary>Classifies how a finished request ended.</summary>
    public FolderSearchOutcome Classify(long generation, Exception? failure, bool rootIsCurrent)
    {
        lock (_gate)
        {
            if (generation != _generation)
                return FolderSearchOutcome.Superseded;
            if (failure is OperationCanceledException || _cts is { IsCancellationRequested: true })
                return FolderSearchOutcome.Canceled;
        }
        if (!rootIsCurrent)
            return FolderSearchOutcome.Superseded;
        return failure switch
        {
            null => FolderSearchOutcome.Completed,
            DirectoryNotFoundException => FolderSearchOutcome.RootUnavailable,
            _ => FolderSearchOutcome.Failed,
        };
    }

    /// <summary>Releases the request's token once it has been handled.</summary>
    public void CompleteRequest(long generation)
    {
        lock (_gate)
        {
            if (generation != _generation || _cts is null) return;
            _cts.Dispose();
            _cts = null;
        }
    }

    /// <summary>What to show for an outcome, or null when a completed scan needs no note.</summary>
    public static string? MessageFor(FolderSearchOutcome outcome, FolderScanResult? scan = null) => outcome switch
    {
        FolderSearchOutcome.Completed when scan is { IsPartial: true } => DescribePartial(scan),
        FolderSearchOutcome.Completed => null,
        FolderSearchOutcome.Canceled => FolderPanelMessages.For(FolderPanelState.SearchCanceled),
        FolderSearchOutcome.RootUnavailable => FolderPanelMessages.For(FolderPanelState.FolderUnavailable),
        FolderSearchOutcome.Superseded => null,
        _ => FolderPanelMessages.For(FolderPanelState.SearchError),
    };

    public void Dispose()
    {
        lock (_gate)
        {
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
        }
    }

    private static string DescribePartial(FolderScanResult scan)
    {
        var parts = new List<string>();
        if (scan.HitFileLimit) parts.Add($"only the first {scan.Files.Count:N0} files were searched");
        if (scan.HitDepthLimit) parts.Add("deeply nested folders were not searched");
        if (scan.UnreadableDirectories > 0) parts.Add($"{scan.UnreadableDirectories} folder(s) could not be read");
        return "Partial results: " + string.Join(", ", parts) + ".";
    }
}
