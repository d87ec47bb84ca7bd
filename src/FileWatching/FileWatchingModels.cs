using System;
using System.IO;

namespace TalnoLor.FileWatching;

/// <summary>Kind of an external change to a watched file.</summary>
internal enum ExternalFileEventKind
{
    Modified,
    Deleted,
    Renamed,
    Recreated
}

/// <summary>Timer that runs a callback once after a delay, restarting on each schedule.</summary>
internal interface IDebounceTimer : IDisposable
{
    /// <summary>
    /// Each schedule restarts the delay, so a burst of calls ends in one callback.
    /// </summary>
    void Schedule(TimeSpan delay, Action callback);
    void Cancel();
}

internal interface IDebounceTimerFactory
{
    IDebounceTimer Create(string key);
}

/// <summary>Abstraction over a file-system watcher.</summary>
internal interface IFileWatcher : IDisposable
{
    /// <summary>
    /// Members follow System.IO.FileSystemWatcher, which raises events only while
    /// EnableRaisingEvents is true.
    /// </summary>
    bool EnableRaisingEvents { get; set; }
    NotifyFilters NotifyFilter { get; set; }
    bool IncludeSubdirectories { get; set; }

    event FileSystemEventHandler Changed;
    event FileSystemEventHandler Created;
    event FileSystemEventHandler Deleted;
    event RenamedEventHandler Renamed;
    /// <summary>
    /// Follows FileSystemWatcher.Error, which fires when watching can no longer continue, for
    /// example on an internal buffer overflow.
    /// </summary>
    event ErrorEventHandler Error;
}

internal interface IFileWatcherFactory
{
    IFileWatcher Create(string directoryPath);
}

/// <summary>Health of the file watching service.</summary>
internal enum WatcherHealth
{
    Healthy,
    Unavailable,
    Retrying
}
