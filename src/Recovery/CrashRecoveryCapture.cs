namespace TalnoLor.Recovery;

/// <summary>
/// The last-chance snapshot: when an unhandled exception is about to end the process, the installed
/// capture runs once within <see cref="SweepBudget"/>.
/// </summary>
internal static class CrashRecoveryCapture
{
    private static Func<CrashCaptureResult>? _capture;
    private static int _ran;

    /// <summary>How long the crash-time capture may take.</summary>
    public static readonly TimeSpan SweepBudget = TimeSpan.FromSeconds(2);

    /// <summary>Installs the capture and hooks the unhandled-exception event once.</summary>
    public static void Install(Func<CrashCaptureResult> capture)
    {
        bool first = Interlocked.Exchange(ref _capture, capture) is null;
        Interlocked.Exchange(ref _ran, 0);
        if (first)
            AppDomain.CurrentDomain.UnhandledException += (_, _) => Run();
    }

    /// <summary>Removes the capture (clean shutdown).</summary>
    public static void Clear() => Interlocked.Exchange(ref _capture, null);

    private static void Run()
    {
        if (Interlocked.Exchange(ref _ran, 1) == 1) return;
        try { _capture?.Invoke(); }
        catch (Exception) { /* the process is already failing; the capture is best effort */ }
    }
}
