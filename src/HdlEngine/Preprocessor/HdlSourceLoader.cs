namespace TalnoLor.HdlEngine.Preprocessor;

/// <summary>
/// Load outcome for one HDL source. Check <see cref="Status"/> before using the result:
/// only <see cref="HdlSourceLoadStatus.Loaded"/> carries usable content.
/// </summary>
internal readonly record struct HdlSourceLoadOutcome(
    HdlSourceLoadStatus Status,
    HdlSourceLoadResult  Result,
    long                ObservedBytes,
    string?             FailureReason)
{
    public bool IsLoaded => Status == HdlSourceLoadStatus.Loaded;

    public static HdlSourceLoadOutcome Loaded(HdlSourceLoadResult result, long bytes)
        => new(HdlSourceLoadStatus.Loaded, result, bytes, null);

    /// <summary>
    /// Result is default here, so callers must check Status or IsLoaded before reading it.
    /// FailureReason is null.
    /// </summary>
    public static HdlSourceLoadOutcome TooLarge(long observedBytes)
        => new(HdlSourceLoadStatus.TooLarge, default, observedBytes, null);

    /// <summary>
    /// No size was observed, so ObservedBytes is reported as zero.
    /// </summary>
    public static HdlSourceLoadOutcome Unavailable(string reason)
        => new(HdlSourceLoadStatus.Unavailable, default, 0L, reason);
}
