/*
 * Drives `FileWatchManager` with fake watchers and a debounce timer that runs each callback at
 * once. Events raised by hand are therefore classified synchronously against the real file on
 * disk. `FakeWatcher` raises `Changed` or `Error` on request. `Watchers` records every watcher it
 * creates, which lets the test see that a retry builds a fresh one.
 */
using TalnoLor.FileWatching;

namespace TalnoLor.Tests;

public class FileWatchTests
{
    private sealed class FakeWatcher : IFileWatcher
    {
        public bool EnableRaisingEvents { get; set; }
        public NotifyFilters NotifyFilter { get; set; }
        public bool IncludeSubdirectories { get; set; }
        public event FileSystemEventHandler? Changed;
        public event FileSystemEventHandler? Created;
        public event FileSystemEventHandler? Deleted;
        public event RenamedEventHandler? Renamed;
        public event ErrorEventHandler? Error;
        /// <summary>
        /// `FileSystemEventArgs` needs the directory and the file name separately, so the path is
        /// split.
        /// </summary>
        public void Change(string path) => Changed?.Invoke(this, new(WatcherChangeTypes.Changed, Path.GetDirectoryName(path)!, Path.GetFileName(path)));
        /// <summary>
        /// Raises the watcher's `Error` event to put the manager into its failure path.
        /// </summary>
        public void Fail() => Error?.Invoke(this, new ErrorEventArgs(new IOException("buffer overflow")));
        public void Dispose() { }
    }

    private sealed class Watchers : IFileWatcherFactory
    {
        public List<FakeWatcher> Created { get; } = [];
        public IFileWatcher Create(string directoryPath) { var w = new FakeWatcher(); Created.Add(w); return w; }
    }

    /// <summary>
    /// One object serves as both factory and timer. `Schedule` ignores the delay and runs the
    /// callback inside the call that raised the event.
    /// </summary>
    private sealed class Immediate : IDebounceTimerFactory, IDebounceTimer
    {
        public IDebounceTimer Create(string key) => this;
        public void Schedule(TimeSpan delay, Action callback) => callback();
        public void Cancel() { }
        public void Dispose() { }
    }

    [Fact]
    public void ChangesOnDiskAreReportedExceptTheEditorsOwnWrite()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("rtl-watch").FullName, "top.v");
        File.WriteAllText(path, "module top; endmodule");
        var watchers = new Watchers();
        var manager = new FileWatchManager(watchers, new Immediate());
        var events = new List<ExternalFileEvent>();
        var health = new List<WatcherHealth>();
        manager.FileEvent += events.Add;
        manager.DirectoryHealthChanged += (_, h) => health.Add(h);
        manager.WatchFile(path);
        var watcher = watchers.Created.Single();

        var info = new FileInfo(path);
        // Registering the write time and length of the editor's own write makes the next change
        // event, which sees that same state, produce no external event.
        manager.NotifySelfWrite(path, info.LastWriteTimeUtc, info.Length);
        watcher.Change(path);
        Assert.Empty(events);

        File.WriteAllText(path, "module top(input a); endmodule");
        // A real content change is reported as `Modified`. The first event after deletion is
        // reported as `Deleted`, but the second event finds the same missing state and adds
        // nothing. Writing the file again is reported as `Recreated`.
        watcher.Change(path);
        File.Delete(path);
        watcher.Change(path);
        watcher.Change(path); // a second event for the same deletion is not a second deletion
        File.WriteAllText(path, "module top; endmodule");
        watcher.Change(path);
        Assert.Equal([ExternalFileEventKind.Modified, ExternalFileEventKind.Deleted, ExternalFileEventKind.Recreated],
            events.Select(e => e.Kind));

        // A watcher error marks the directory `Unavailable`. `RetryDirectory` creates a second
        // watcher and returns the directory to `Healthy`. Both transitions are raised, in that
        // order.
        watcher.Fail();
        Assert.Equal(WatcherHealth.Unavailable, manager.GetDirectoryHealth(path));
        manager.RetryDirectory(Path.GetDirectoryName(path)!);
        Assert.Equal(WatcherHealth.Healthy, manager.GetDirectoryHealth(path));
        Assert.Equal([WatcherHealth.Unavailable, WatcherHealth.Healthy], health);
        Assert.Equal(2, watchers.Created.Count);
    }
}
