/*
 * Tests the window-independent logic behind the app's dialogs. Support and external links open
 * through a launcher delegate that captures the ProcessStartInfo instead of starting a process.
 * The hex view is checked by formatting one row.
 */
using System.Diagnostics;
using TalnoLor.Files.Binary;
using TalnoLor.Logging;

namespace TalnoLor.Tests;

/// <summary>The non-WPF halves of the app's windows: Report a Problem, About, the hex view surface.</summary>
public class AppWindowsTests
{
    /// <summary>
    /// Logger that keeps only warning messages so a test can count them; every other level is
    /// discarded and both log paths are empty.
    /// </summary>
    private sealed class SilentLogger : IAppLogger
    {
        public List<string> Warnings { get; } = new();
        public void Information(string category, string message) { }
        public void Warning(string category, string message, Exception exception = null) => Warnings.Add(message);
        public void Error(string category, string message, Exception exception = null) { }
        public void Critical(string category, string message, Exception exception = null) { }
        public string LogDirectory => string.Empty;
        public string CurrentLogPath => string.Empty;
    }

    [Fact]
    public void ReportAProblemOpensAMailToSupportWithTheProductInTheSubject()
    {
        ProcessStartInfo? launched = null;

        // The delegate only stores the start info, so the assertions read the exact mailto URI
        // that would be handed to the shell.
        var result = WindowsUrlLauncher.Open(SupportInfo.SupportMailto, info => launched = info, new SilentLogger());

        Assert.Equal(UrlLaunchResult.Success, result);
        Assert.StartsWith("mailto:" + SupportInfo.SupportAddress, launched!.FileName);
        Assert.Contains(Uri.EscapeDataString(AppInfo.FullDisplayName), launched.FileName);
        Assert.True(launched.UseShellExecute);
    }

    [Fact]
    public void AboutRefusesAnAddressThatIsNotAWebOrMailLink()
    {
        var logger = new SilentLogger();
        bool launched = false;

        // A file URI is neither a web link nor a mail link, so Open refuses it without calling the
        // delegate and logs exactly one warning.
        var result = WindowsUrlLauncher.Open("file:///C:/Windows/notepad.exe", _ => launched = true, logger);

        Assert.Equal(UrlLaunchResult.InvalidUri, result);
        Assert.False(launched);
        Assert.Single(logger.Warnings);
    }

    [Fact]
    public void HexViewRowShowsOffsetHexPairsAndDecodedText()
    {
        var layout = HexRowLayout.For(16, 20);

        // Offset 16 prints as eight hex digits, 00000010. Bytes 0x41 and 0x7E print as A and ~ in
        // the text column, while 0x00 and 0xFF print as dots.
        var row = layout.FormatRow(16, new byte[] { 0x41, 0x00, 0x7E, 0xFF }, HexTextDecoding.Ascii);

        Assert.Equal("00000010", row.Offset);
        Assert.Equal("41 00 7E FF", row.Hex);
        Assert.Equal("A.~.", row.Text);
        // Each byte takes three characters in the hex string, so byte 3 begins at index 9, and the
        // layout's column arithmetic must agree with that.
        Assert.Equal(layout.HexColumnOf(3) - layout.HexStartColumn, row.Hex.LastIndexOf("FF", StringComparison.Ordinal));
    }
}
