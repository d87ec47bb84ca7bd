using System.Collections.Generic;
using System.Linq;

using TalnoLor.HdlEngine;
using TalnoLor.Logging;

namespace TalnoLor;

/// <summary>Parse-cache notes gathered per file on worker threads and written to the log in project order.</summary>
internal static class CacheDiagnostics
{
    private const string LogCategory = "AnalysisCache";

    /// <summary>
    /// Each worker thread gets its own capture, so files parsed in parallel never mix their notes.
    /// On a thread with no open capture, notes are still returned but nothing is collected.
    /// </summary>
    [ThreadStatic]
    private static List<string>? _capture;

    /// <summary>Opens a capture on this thread; the notes of the files parsed until <see cref="EndCapture"/> gather in the list returned.</summary>
    public static List<string> BeginCapture() => _capture = new List<string>();

    /// <summary>Closes this thread's capture.</summary>
    public static void EndCapture() => _capture = null;

    /// <summary>The notes of one parsed file: every include it names that was missing when it was parsed, so its cached parse is redone once that file appears.</summary>
    public static List<string> FileIncluding(HdlParsedFileCacheEntry entry, string path)
    {
        // Includes are sorted ordinal-ignore-case, so one file's notes come out in the same order
        // on every run, whatever order the fingerprint map holds them in.
        List<string> notes = entry.IncludeFingerprints
            .Where(kv => kv.Value == "MISSING")
            .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
            .Select(kv => $"'{path}' includes '{kv.Key}', which was not found; its cached parse is redone when that file appears.")
            .ToList();
        // Notes are collected only while this thread has a capture open.
        _capture?.AddRange(notes);
        return notes;
    }

    /// <summary>Writes captured notes to the log, in their order, on the calling thread.</summary>
    public static void Replay(IEnumerable<string> notes)
    {
        foreach (string note in notes)
            AppLog.Logger.Information(LogCategory, note);
    }
}
