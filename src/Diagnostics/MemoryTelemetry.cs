using System.Diagnostics;
using TalnoLor.Logging;

namespace TalnoLor.Diagnostics;

/// <summary>
/// Immutable point-in-time reading of the managed heap and process memory. Values are bytes.
/// </summary>
internal sealed record MemorySnapshot(
    string Label,
    long WorkingSetBytes,
    long PrivateBytes,
    long HeapTotalBytes,
    long HeapLiveBytes,
    long HeapCommittedBytes,
    long HeapFragmentedBytes,
    long LargeObjectHeapBytes,
    int Gen2Collections,
    CacheStatistics Cache,
    TalnoLor.Snapshots.SnapshotStatistics? Snapshots = null)
{
    public string Describe()
    {
        var text = $"{Label}: workingSet={Mb(WorkingSetBytes)} private={Mb(PrivateBytes)} heap={Mb(HeapTotalBytes)} " +
                   $"live={Mb(HeapLiveBytes)} committed={Mb(HeapCommittedBytes)} fragmented={Mb(HeapFragmentedBytes)} " +
                   $"loh={Mb(LargeObjectHeapBytes)} gen2={Gen2Collections}";

        // Cache can be null despite its type, because Read passes cache?.Statistics! when no cache
        // is given. This check keeps Describe from throwing then.
        return text
            + (Cache is null ? "" : " parseCache=[" + Cache.Describe() + "]")
            + (Snapshots is null ? "" : " snapshots=[" + Snapshots.Describe() + "]");
    }

    /// <summary>
    /// Rounds to whole megabytes in invariant culture; for example, 5,000,000 bytes is 4.77 MiB and
    /// prints as "5 MB".
    /// </summary>
    internal static string Mb(long bytes) =>
        (bytes / (1024.0 * 1024.0)).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " MB";
}

/// <summary>
/// Samples process and managed-heap figures and writes them to the application log.
/// </summary>
internal static partial class MemoryTelemetry
{
    public const string LogCategory = "Memory";

    private static long _peakWorkingSet;

    /// <summary>Highest working set recorded so far.</summary>
    public static long PeakWorkingSetBytes => Interlocked.Read(ref _peakWorkingSet);

    /// <summary>
    /// The snapshot repository reported alongside memory readings; null when none is bound.
    /// </summary>
    public static TalnoLor.Snapshots.AnalysisSnapshotRepository? SnapshotRepository { get; set; }

    /// <summary>
    /// Parsed-file count that marks a build as large enough for <see cref="CompactAfterLargeBuild"/>.
    /// </summary>
    public const int ColdBuildCompactionThreshold = 32;

    /// <summary>
    /// Requests large-object-heap compaction and runs one blocking, compacting gen2 collection, then
    /// logs the committed, fragmented and working-set sizes before and after. A compacting collection
    /// pauses every managed thread, so this must not run on the UI thread.
    /// </summary>
    public static void CompactAfterLargeBuild(int parsedFiles, HdlProjectAnalysisCache? cache = null,
        TalnoLor.Logging.IAppLogger? logger = null)
    {
        var log = logger ?? AppLog.Logger;
        // The before reading is taken ahead of the stopwatch, so the logged time covers only the
        // collection.
        var before = Read("before compaction", cache);
        var timer = Stopwatch.StartNew();

        try
        {
            // CompactOnce applies to the next blocking gen2 collection only, so it is set
            // immediately before the collect.
            System.Runtime.GCSettings.LargeObjectHeapCompactionMode =
                System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;

            GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException)
        {
            // On failure nothing is timed or read afterwards, and only the warning is logged.
            log.Warning(LogCategory, "The compaction after a large build could not run.", ex);
            return;
        }

        timer.Stop();
        var after = Read("after compaction", cache);
        log.Information(LogCategory,
            $"Compacted after a build that parsed {parsedFiles} file(s): {timer.ElapsedMilliseconds} ms; " +
            $"committed {MemorySnapshot.Mb(before.HeapCommittedBytes)} -> {MemorySnapshot.Mb(after.HeapCommittedBytes)}, " +
            $"fragmented {MemorySnapshot.Mb(before.HeapFragmentedBytes)} -> {MemorySnapshot.Mb(after.HeapFragmentedBytes)}, " +
            $"workingSet {MemorySnapshot.Mb(before.WorkingSetBytes)} -> {MemorySnapshot.Mb(after.WorkingSetBytes)}.");
    }

    /// <summary>Reads the process and managed-heap figures now, with the parse cache's and the snapshot repository's statistics, and records the peak working set.</summary>
    public static MemorySnapshot Read(string label, HdlProjectAnalysisCache? cache = null)
    {
        using var process = Process.GetCurrentProcess();
        long workingSet = process.WorkingSet64;
        long privateBytes = process.PrivateMemorySize64;
        GCMemoryInfo info = GC.GetGCMemoryInfo();
        // In GenerationInfo, index 3 is the large object heap. The length check keeps the figure
        // at 0 when fewer entries are reported.
        long largeObjectHeap = info.GenerationInfo.Length > 3 ? info.GenerationInfo[3].SizeAfterBytes : 0;

        long peak;
        // This is a lock-free maximum. It retries only while this reading is higher and another
        // thread moved the peak between the read and the exchange.
        do
        {
            peak = Interlocked.Read(ref _peakWorkingSet);
        }
        while (workingSet > peak && Interlocked.CompareExchange(ref _peakWorkingSet, workingSet, peak) != peak);

        return new MemorySnapshot(label, workingSet, privateBytes, info.HeapSizeBytes, GC.GetTotalMemory(false),
            info.TotalCommittedBytes, info.FragmentedBytes, largeObjectHeap, GC.CollectionCount(2),
            cache?.Statistics!, SnapshotRepository?.Statistics);
    }

    /// <summary>
    /// Returns the snapshot it logged so a caller can compare it with a later reading.
    /// </summary>
    public static MemorySnapshot Log(
        string label,
        HdlProjectAnalysisCache? cache = null,
        TalnoLor.Logging.IAppLogger? logger = null)
    {
        var snap = Read(label, cache);
        (logger ?? AppLog.Logger).Information(LogCategory, snap.Describe());
        return snap;
    }
}
