/*
 * Holds one failed jump to a source location and renders it two ways: a status-bar sentence chosen
 * by the failure kind, and one culture-independent log line that appends only the optional fields
 * holding data. Both factories turn null strings into empty ones, which the renderers rely on when
 * they test Length.
 */
using System.Globalization;

namespace TalnoLor.Diagnostics;

/// <summary>
/// Why a jump to a source location failed: one sentence for the status bar and one full line
/// for the log (kind, path, position and context, and the exception when there was one).
/// </summary>
internal sealed record NavigationFailureReport(
    NavigationFailureKind Kind,
    string DisplayName,
    string Path,
    int Line,
    int Column,
    string Context,
    string Origin,
    bool? FileExistsNow,
    Exception? Exception)
{
    /// <summary>
    /// For file-open failures: previousText becomes Context and sessionDisplay becomes Origin, and
    /// FileExistsNow is always set, so the log line always states yes or no.
    /// </summary>
    public static NavigationFailureReport For(NavigationFailureKind kind, string displayName, string path, int line, int column,
        string previousText, string sessionDisplay, bool fileExistsNow, Exception? exception)
        => new(kind, displayName ?? "", path ?? "", line, column, previousText ?? "", sessionDisplay ?? "", fileExistsNow, exception);

    /// <summary>
    /// For lookups: queriedModule becomes Context and feature becomes Origin, while FileExistsNow
    /// and Exception stay null, so the log line leaves both out.
    /// </summary>
    public static NavigationFailureReport For(NavigationFailureKind kind, string displayName, string path, int line, int column,
        string queriedModule, string feature)
        => new(kind, displayName ?? "", path ?? "", line, column, queriedModule ?? "", feature ?? "", null, null);

    public string UserMessage
    {
        get
        {
            // An empty display name reads as "the file", e.g. FileMissing gives "Cannot open the
            // file: the file no longer exists."
            string name = DisplayName.Length > 0 ? DisplayName : "the file";
            // Kinds not listed here get the generic "Could not go to the location" sentence.
            return Kind switch
            {
                NavigationFailureKind.FileMissing => $"Cannot open {name}: the file no longer exists.",
                NavigationFailureKind.FileInaccessible => $"Cannot open {name}: the file cannot be read.",
                NavigationFailureKind.InvalidPath => $"Cannot open {name}: the path is not valid.",
                NavigationFailureKind.NoLocation => "This item has no source location to open.",
                NavigationFailureKind.InvalidSpan => string.Create(CultureInfo.InvariantCulture,
                    $"Line {Line} is outside {name}; the file may have changed since the check."),
                NavigationFailureKind.SourceChanged => $"{name} has changed since the check; run the check again to refresh the location.",
                NavigationFailureKind.ExternalFileBlocked => $"{name} is outside the project and was not opened.",
                NavigationFailureKind.NavigationCancelled => "Navigation was cancelled.",
                NavigationFailureKind.EditorOpenFailure => $"The editor could not open {name}.",
                NavigationFailureKind.UnsupportedGeneratedLocation => "This location is inside generated text and cannot be opened.",
                _ => $"Could not go to the location in {name}.",
            };
        }
    }

    public string BuildLogMessage()
    {
        // Formatted with the invariant culture so the numbers do not depend on the current
        // culture.
        string text = string.Create(CultureInfo.InvariantCulture,
            $"Navigation failed: {Kind}; path='{Path}' line={Line} column={Column}");
        // Each optional field is appended only when it holds data, e.g. "Navigation failed:
        // FileMissing; path='a.sv' line=3 column=1; fileExistsNow=no".
        if (Context.Length > 0) text += "; context=" + Context;
        if (Origin.Length > 0) text += "; origin=" + Origin;
        if (FileExistsNow is { } exists) text += "; fileExistsNow=" + (exists ? "yes" : "no");
        // Only the exception's type name and message are logged, without its stack trace.
        if (Exception is not null) text += "; " + Exception.GetType().Name + ": " + Exception.Message;
        return text;
    }
}
