namespace TalnoLor.Recovery;

/// <summary>Turns the Recovery section of the settings into the limits the recovery service runs with.</summary>
internal static class RecoverySettingsMapper
{
    private const long Megabyte = 1024L * 1024;

    public static RecoveryLimits ToLimits(AppSettings settings)
    {
        var idle = TimeSpan.FromSeconds(settings.RecoveryIdleDelaySeconds);
        var ceiling = TimeSpan.FromSeconds(settings.RecoveryMaxIntervalSeconds);
        return new RecoveryLimits
        {
            MaxAgeDays = settings.RecoveryMaxAgeDays,
            MaxEntryCount = settings.RecoveryMaxEntryCount,
            MaxTotalBytes = settings.RecoveryMaxTotalMegabytes * Megabyte,
            MaxSnapshotBytes = Math.Min(settings.RecoveryMaxSnapshotMegabytes, settings.RecoveryMaxTotalMegabytes) * Megabyte,
            IdleDelay = idle,
            // The ceiling must exceed the idle delay, or throttling and "every time" become the same.
            MaxInterval = ceiling > idle ? ceiling : idle + TimeSpan.FromSeconds(10),
        };
    }
}
