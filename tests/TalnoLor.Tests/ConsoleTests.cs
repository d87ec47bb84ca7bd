using TalnoLor.Logging;

namespace TalnoLor.Tests;

public class ConsoleTests
{
    private sealed class FixedClock(DateTimeOffset now) : IAppClock
    {
        public DateTimeOffset Now { get; } = now;
    }

    [Fact]
    public void SessionLogSplitsIntoPartsAndPrunesExpiredSessions()
    {
        string dir = Directory.CreateTempSubdirectory("rtl-log").FullName;
        var now = new DateTimeOffset(2026, 12, 10, 18, 0, 0, TimeSpan.Zero);
        string expired = Path.Combine(dir, FileAppLogger.FilePrefix + "20261001_120000.log");
        string recent = Path.Combine(dir, FileAppLogger.FilePrefix + "20261209_120000.log");
        File.WriteAllText(expired, "old");
        File.WriteAllText(recent, "recent");

        var log = new FileAppLogger(dir, clock: new FixedClock(now), maxPartBytes: 200);
        log.Information("Startup", "first line");
        log.Warning("File", "could not read", new IOException("disk gone"));
        log.Error("Project", "after the split");

        Assert.False(File.Exists(expired));
        Assert.True(File.Exists(recent));
        string first = Path.Combine(dir, FileAppLogger.FilePrefix + "20261210_180000.log");
        Assert.Contains("[INFO] [Startup] first line", File.ReadAllText(first));
        Assert.EndsWith(".2.log", log.CurrentLogPath);
        Assert.Contains("[ERROR] [Project] after the split", File.ReadAllText(log.CurrentLogPath));
        Assert.Contains("disk gone", File.ReadAllText(first) + File.ReadAllText(log.CurrentLogPath));
    }
}
