/*
 * Wraps a System.IO FileSystemWatcher behind IFileWatcher so code that watches directories can be
 * given a substitute. Create builds one watcher per directory, and the nested Watcher forwards
 * every property, event subscription and Dispose call straight to it. Nothing is buffered or
 * filtered here, so events arrive on whatever thread the inner watcher raises them.
 */
using System.IO;

namespace TalnoLor.FileWatching;

/// <summary>Creates <see cref="FileSystemWatcher"/>-backed watchers.</summary>
internal sealed class RealFileWatcherFactory : IFileWatcherFactory
{
    /// <summary>
    /// The FileSystemWatcher constructor throws for an empty path or a directory that does not
    /// exist, and that exception reaches the caller. No events are raised until the caller sets
    /// EnableRaisingEvents to true.
    /// </summary>
    public IFileWatcher Create(string directoryPath) => new Watcher(new FileSystemWatcher(directoryPath));

    private sealed class Watcher : IFileWatcher
    {
        private readonly FileSystemWatcher _inner;

        public Watcher(FileSystemWatcher inner) => _inner = inner;

        public bool EnableRaisingEvents { get => _inner.EnableRaisingEvents; set => _inner.EnableRaisingEvents = value; }
        public NotifyFilters NotifyFilter { get => _inner.NotifyFilter; set => _inner.NotifyFilter = value; }
        public bool IncludeSubdirectories { get => _inner.IncludeSubdirectories; set => _inner.IncludeSubdirectories = value; }

        public event FileSystemEventHandler Changed { add => _inner.Changed += value; remove => _inner.Changed -= value; }
        public event FileSystemEventHandler Created { add => _inner.Created += value; remove => _inner.Created -= value; }
        public event FileSystemEventHandler Deleted { add => _inner.Deleted += value; remove => _inner.Deleted -= value; }
        public event RenamedEventHandler Renamed { add => _inner.Renamed += value; remove => _inner.Renamed -= value; }
        public event ErrorEventHandler Error { add => _inner.Error += value; remove => _inner.Error -= value; }

        public void Dispose() => _inner.Dispose();
    }
}
