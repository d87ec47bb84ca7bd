/*
 * Checks the logging and console model. It covers the file logger's size-based parts and session
 * pruning under a fixed clock, the filtering, searching and exporting of console entries, and the
 * support text for reporting a problem.
 */
using TalnoLor.ConsoleModel;
using TalnoLor.Logging;

namespace TalnoLor.Tests;

public class ConsoleTests
{
    /// <summary>
    /// Clock that always returns the time it was built with, so log file names and entry timestamps
    /// are predictable.
    /// </summary>
    private sealed class FixedClock(DateTimeOffset now) : IAppClock
    {
        public DateTimeOffset Now { get; } = now;
    }

    [Fact]
    public void SessionLogSplitsIntoPartsAndPrunesExpiredSessions()
    {
        string dir = Directory.CreateTempSubdirectory("rtl-log").FullName;
        var now = new DateTimeOffset(2026, 12, 10, 18, 0, 0, TimeSpan.Zero);
        // Two session logs already exist: one stamped well before the fixed clock and one stamped
        // the day before it. Only the older one is expected to be pruned.
        string expired = Path.Combine(dir, FileAppLogger.FilePrefix + "20261001_120000.log");
        string recent = Path.Combine(dir, FileAppLogger.FilePrefix + "20261209_120000.log");
        File.WriteAllText(expired, "old");
        File.WriteAllText(recent, "recent");

        // A 200-byte part limit is small enough that these three entries, including the exception
        // text, spill over into a second part.
        var log = new FileAppLogger(dir, clock: new FixedClock(now), maxPartBytes: 200);
        log.Information("Startup", "first line");
        log.Warning("File", "could not read", new IOException("disk gone"));
        log.Error("Project", "after the split");

        Assert.False(File.Exists(expired));
        Assert.True(File.Exists(recent));
        // The first part is named from the clock's time, and the current part after the split
        // carries a .2 suffix.
        string first = Path.Combine(dir, FileAppLogger.FilePrefix + "20261210_180000.log");
        Assert.Contains("[INFO] [Startup] first line", File.ReadAllText(first));
        Assert.EndsWith(".2.log", log.CurrentLogPath);
        Assert.Contains("[ERROR] [Project] after the split", File.ReadAllText(log.CurrentLogPath));
        Assert.Contains("disk gone", File.ReadAllText(first) + File.ReadAllText(log.CurrentLogPath));
    }

    [Fact]
    public void SeverityFilterAndSearchNarrowTheViewAndTheExportKeepsItsScope()
    {
        var buffer = new ConsoleBuffer();
        var t = new DateTimeOffset(2026, 12, 10, 18, 0, 0, TimeSpan.Zero);
        var app = buffer.StartSession(ConsoleSessionType.Application, "RTLStation", t);
        var run = buffer.StartSession(ConsoleSessionType.FileAnalysis, "File: top.v", t);
        buffer.Append(app, "Project opened", ConsoleSeverity.Information, ConsoleSource.Project, ConsoleCategory.General, t);
        buffer.Append(run, "Undeclared signal 'clk'", ConsoleSeverity.Error, ConsoleSource.FileAnalysis,
            ConsoleCategory.Analysis, t, "declare it first", new ConsoleSourceLocation("/w/top.v", 12, 3));
        buffer.Append(run, "Unused signal 'rst'", ConsoleSeverity.Warning, ConsoleSource.FileAnalysis, ConsoleCategory.Analysis, t);
        // Ending a session succeeds only once; a second end returns false, even with a different
        // state.
        Assert.True(buffer.EndSession(run, ConsoleSessionState.Completed, t));
        Assert.False(buffer.EndSession(run, ConsoleSessionState.Failed, t));

        var snapshot = buffer.Snapshot();
        var errors = ConsoleViewProjection.Project(snapshot,
            ConsoleFilter.None with { Severities = new HashSet<ConsoleSeverity> { ConsoleSeverity.Error } });
        Assert.Equal("1 of 3 entries", errors.ResultText);
        // The query matches despite its surrounding spaces and upper case, so it is trimmed and
        // compared without regard to case.
        var search = ConsoleViewProjection.Project(snapshot, ConsoleFilter.None with { Query = "  TOP.V " });
        Assert.Equal(2, search.ShownCount); // the session name matches both of the run's entries

        // The export header states the visible count and that a filter is active. An entry with a
        // location and a detail spans three lines.
        string text = ConsoleExportFormatter.FormatEntries(errors.Entries, snapshot, ConsoleExportFormatter.VisibleScopeHeader(errors));
        string[] lines = text.Split(Environment.NewLine);
        Assert.Equal("# RTLStation console - visible entries: 1 of 3 entries (filtered)", lines[0]);
        Assert.Equal("2026-12-10 18:00:00.000 +00:00 [Error] [File Analysis] [File: top.v] Undeclared signal 'clk'", lines[1]);
        Assert.Equal("    at /w/top.v:12:3", lines[2]);
        Assert.Equal("    declare it first", lines[3]);
    }

    [Fact]
    public void ReportAProblemInformationNamesVersionLogAndMailAddress()
    {
        // Logging one line first gives the logger a current log file for the support information
        // to name.
        AppLog.Logger.Information("Test", "support information");

        string info = SupportInfo.BuildDiagnosticInformation();

        Assert.StartsWith(AppInfo.FullDisplayName, info);
        Assert.Contains("Log folder: " + AppLog.Logger.LogDirectory, info);
        Assert.Contains("Log file: " + FileAppLogger.FilePrefix, info);
        Assert.StartsWith("mailto:" + SupportInfo.SupportAddress + "?subject=", SupportInfo.SupportMailto);
    }
}
