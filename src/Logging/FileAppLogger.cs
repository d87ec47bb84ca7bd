using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace TalnoLor.Logging;

/// <summary>
/// Writes one log file per session, named <see cref="FilePrefix"/> plus the start date and time; a
/// long session continues into numbered parts (.2, .3, ...). At startup it keeps the archive within
/// count, age and size caps. Logging never throws.
/// </summary>
internal sealed class FileAppLogger : IAppLogger
{
    /// <summary>The start of every session log's file name.</summary>
    public const string FilePrefix = "RTLStation_";

    private const string StampFormat = "yyyyMMdd_HHmmss";
    private const string Extension = ".log";

    /// <summary>The most session files kept at startup.</summary>
    public const int MaxFiles = 30;

    /// <summary>The most bytes all kept log files may hold together.</summary>
    public const long MaxArchiveBytes = 100L * 1024 * 1024;

    /// <summary>The size at which a session continues into its next part.</summary>
    public const long DefaultMaxPartBytes = 10L * 1024 * 1024;

    /// <summary>The oldest log kept at startup.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(30);

    private readonly object _gate = new();
    private readonly ILogFileSystem _fs;
    private readonly IAppClock _clock;
    private readonly long _maxPartBytes;
    private readonly string _baseName;
    private int _part = 1;

    public FileAppLogger(string logDirectory, ILogFileSystem? fileSystem = null, IAppClock? clock = null,
        long maxPartBytes = DefaultMaxPartBytes)
    {
        LogDirectory = logDirectory;
        _fs = fileSystem ?? new RealLogFileSystem();
        _clock = clock ?? new SystemClock();
        _maxPartBytes = maxPartBytes;
        DateTimeOffset started = _clock.Now;
        _baseName = FilePrefix + started.ToString(StampFormat, CultureInfo.InvariantCulture);
        try
        {
            if (!_fs.DirectoryExists(logDirectory))
                _fs.CreateDirectory(logDirectory);
            PruneArchive(started);
        }
        catch (Exception)
        {
            // The log folder is best effort: the session still runs without it.
        }
    }

    public string LogDirectory { get; }

    public string CurrentLogPath
    {
        get { lock (_gate) return PartPath(_part); }
    }

    public void Information(string category, string message) => Write("INFO", category, message, null, false);

    public void Warning(string category, string message, Exception exception = null) =>
        Write("WARN", category, message, exception, false);

    public void Error(string category, string message, Exception exception = null) =>
        Write("ERROR", category, message, exception, true);

    public void Critical(string category, string message, Exception exception = null) =>
        Write("CRITICAL", category, message, exception, true);

    private string PartPath(int part) =>
        Path.Combine(LogDirectory, _baseName + (part > 1 ? "." + part.ToString(CultureInfo.InvariantCulture) : "") + Extension);

    private void Write(string level, string category, string message, Exception? exception, bool writeThrough)
    {
        var line = new StringBuilder();
        line.Append(_clock.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture))
            .Append(" [").Append(level).Append("] [").Append(category).Append("] ").Append(message);
        if (exception != null)
            line.AppendLine().Append(exception);
        line.AppendLine();
        string text = line.ToString();

        lock (_gate)
        {
            try
            {
                if (!_fs.DirectoryExists(LogDirectory))
                    _fs.CreateDirectory(LogDirectory);
                string path = PartPath(_part);
                if (_fs.FileExists(path) && _fs.GetFileLength(path) + text.Length > _maxPartBytes)
                {
                    _part++;
                    path = PartPath(_part);
                }
                _fs.Append(path, text, writeThrough);
            }
            catch (Exception)
            {
                // A log that cannot be written must not take the application down.
            }
        }
    }

    /// <summary>Deletes the oldest session files beyond the count, age and total-size caps.</summary>
    private void PruneArchive(DateTimeOffset now)
    {
        var sessions = new List<(string Name, DateTime Started, List<string> Files)>();
        foreach (var group in _fs.EnumerateFiles(LogDirectory, FilePrefix + "*" + Extension)
                     .GroupBy(SessionName, StringComparer.OrdinalIgnoreCase))
        {
            if (group.Key is null || group.Key == _baseName)
                continue;
            if (!DateTime.TryParseExact(group.Key.Substring(FilePrefix.Length), StampFormat,
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var started))
                continue;
            sessions.Add((group.Key, started, group.ToList()));
        }

        long total = 0;
        int kept = 0;
        foreach (var session in sessions.OrderByDescending(s => s.Started))
        {
            long size = session.Files.Sum(f => _fs.FileExists(f) ? _fs.GetFileLength(f) : 0);
            bool keep = kept < MaxFiles - 1
                        && now.DateTime - session.Started <= MaxAge
                        && total + size <= MaxArchiveBytes;
            if (keep)
            {
                kept++;
                total += size;
                continue;
            }
            foreach (var file in session.Files)
            {
                try { _fs.Delete(file); }
                catch (Exception) { }
            }
        }
    }

    /// <summary>The session part of a log file name (prefix and stamp), or null for a foreign file.</summary>
    private static string? SessionName(string path)
    {
        string name = Path.GetFileName(path);
        int length = FilePrefix.Length + StampFormat.Length;
        return name.Length >= length + Extension.Length && name.StartsWith(FilePrefix, StringComparison.OrdinalIgnoreCase)
            ? name.Substring(0, length)
            : null;
    }
}
