/*
 * Groups watched files by full-path folder, with one watcher per folder created on the first
 * WatchFile and disposed when the folder's last file is unwatched. Raw change events for a watched
 * file reschedule that file's debounce timer. When the timer fires, Settle checks the disk and
 * turns the burst into Deleted, Recreated, Modified or nothing. A rename reports Renamed for the
 * old path at once and sends the new path through the same debounce. All state sits behind one
 * lock; FileEvent is raised outside it, health changes inside it.
 */
using System.IO;

namespace TalnoLor.FileWatching;

/// <summary>
/// Watches the files the editor and the project care about, one watcher per folder. Bursts of events for a
/// file are debounced into one <see cref="ExternalFileEvent"/>; the editor's own writes are recognised by
/// the stamp it announced and not reported. A watcher that fails marks its folder unavailable until retried.
/// </summary>
internal sealed class FileWatchManager
{
    /// <summary>
    /// Quiet period used when the constructor gets no debounce value.
    /// </summary>
    private static readonly TimeSpan DefaultDebounce = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// Guards the dictionaries below and each folder's watcher and health, shared by public calls
    /// and watcher and timer callbacks.
    /// </summary>
    private readonly object _gate = new();
    private readonly IFileWatcherFactory _watchers;
    private readonly IDebounceTimerFactory _timers;
    private readonly TimeSpan _debounce;
    /// <summary>
    /// Keyed by full folder path, compared case-insensitively like every path set here.
    /// </summary>
    private readonly Dictionary<string, DirectoryWatch> _directories = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One timer per file with an unsettled burst; CancelPending removes and disposes it.
    /// </summary>
    private readonly Dictionary<string, IDebounceTimer> _pending = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The last stamp announced per file; Settle drops a change only on an exact match of both
    /// write time and length.
    /// </summary>
    private readonly Dictionary<string, (DateTime WriteTimeUtc, long Length)> _selfWrites = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Files last seen absent, so a second settle while still absent reports nothing, and the
    /// file's return reports Recreated.
    /// </summary>
    private readonly HashSet<string> _missing = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Null arguments fall back to the real watcher and timer factories and the default debounce.
    /// </summary>
    public FileWatchManager(IFileWatcherFactory? watchers = null, IDebounceTimerFactory? timers = null, TimeSpan? debounce = null)
    {
        _watchers = watchers ?? new RealFileWatcherFactory();
        _timers = timers ?? new TimerDebounceFactory();
        _debounce = debounce ?? DefaultDebounce;
    }

    public event Action<ExternalFileEvent>? FileEvent;

    /// <summary>Raised with the folder and its new health when a watcher fails or is restored.</summary>
    public event Action<string, WatcherHealth>? DirectoryHealthChanged;

    public void WatchFile(string filePath)
    {
        // Normalised to a full path so the key matches the full paths that watcher events carry.
        string path = Path.GetFullPath(filePath);
        string directory = Path.GetDirectoryName(path)!;
        lock (_gate)
        {
            // A folder's entry is kept even when Start fails, with Unavailable health, so
            // RetryDirectory can restart it later.
            if (!_directories.TryGetValue(directory, out var watch))
            {
                watch = new DirectoryWatch(directory);
                _directories[directory] = watch;
                Start(watch);
            }
            watch.Files.Add(path);
        }
    }

    public void UnwatchFile(string filePath)
    {
        string path = Path.GetFullPath(filePath);
        string directory = Path.GetDirectoryName(path)!;
        lock (_gate)
        {
            // Pending timer, self-write stamp and missing flag are dropped first, so a file
            // watched again starts with no old state.
            CancelPending(path);
            _selfWrites.Remove(path);
            _missing.Remove(path);
            if (!_directories.TryGetValue(directory, out var watch)) return;
            watch.Files.Remove(path);
            // The watcher stays while any other file in the folder is still watched.
            if (watch.Files.Count > 0) return;
            watch.Watcher?.Dispose();
            _directories.Remove(directory);
        }
    }

    /// <summary>Announces the editor's own write: a change leaving the file with this stamp is not reported.</summary>
    public void NotifySelfWrite(string filePath, DateTime lastWriteTimeUtc, long length)
    {
        // Each call overwrites the previous stamp for the file.
        lock (_gate) _selfWrites[Path.GetFullPath(filePath)] = (lastWriteTimeUtc, length);
    }

    /// <summary>The health of the watcher of the file's folder, or null when nothing there is watched.</summary>
    public WatcherHealth? GetDirectoryHealth(string filePath)
    {
        string directory = Path.GetDirectoryName(Path.GetFullPath(filePath))!;
        lock (_gate) return _directories.TryGetValue(directory, out var watch) ? watch.Health : null;
    }

    /// <summary>Recreates a failed folder's watcher.</summary>
    public void RetryDirectory(string directory)
    {
        string key = Path.GetFullPath(directory);
        lock (_gate)
        {
            // Folders that have no entry are ignored.
            if (!_directories.TryGetValue(key, out var watch)) return;
            watch.Watcher?.Dispose();
            watch.Watcher = null;
            // A successful restart sets Healthy, which raises DirectoryHealthChanged only if the
            // folder was Unavailable.
            Start(watch);
        }
    }

    public void DisposeAll()
    {
        lock (_gate)
        {
            foreach (var watch in _directories.Values) watch.Watcher?.Dispose();
            foreach (var timer in _pending.Values) timer.Dispose();
            _directories.Clear();
            _pending.Clear();
        }
    }

    private void Start(DirectoryWatch watch)
    {
        WatcherHealth health;
        try
        {
            var watcher = _watchers.Create(watch.Directory);
            // Reports name, write-time and size changes in this folder only, not in its
            // subfolders.
            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size;
            watcher.IncludeSubdirectories = false;
            watcher.Changed += (_, e) => OnChange(e.FullPath);
            watcher.Created += (_, e) => OnChange(e.FullPath);
            watcher.Deleted += (_, e) => OnChange(e.FullPath);
            watcher.Renamed += (_, e) => OnRenamed(e.OldFullPath, e.FullPath);
            watcher.Error += (_, _) => OnError(watch);
            watcher.EnableRaisingEvents = true;
            watch.Watcher = watcher;
            health = WatcherHealth.Healthy;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // The watch keeps a null Watcher, and no events arrive until a retry succeeds.
            health = WatcherHealth.Unavailable;
        }
        SetHealth(watch, health);
    }

    private void OnError(DirectoryWatch watch)
    {
        lock (_gate)
        {
            watch.Watcher?.Dispose();
            watch.Watcher = null;
            SetHealth(watch, WatcherHealth.Unavailable);
        }
    }

    private void SetHealth(DirectoryWatch watch, WatcherHealth health)
    {
        // The event fires only on a real change of health.
        if (watch.Health == health) return;
        watch.Health = health;
        DirectoryHealthChanged?.Invoke(watch.Directory, health);
    }

    private void OnChange(string fullPath)
    {
        lock (_gate)
        {
            // Events for unwatched files in a watched folder are dropped here.
            if (!IsWatched(fullPath)) return;
            if (!_pending.TryGetValue(fullPath, out var timer))
            {
                timer = _timers.Create(fullPath);
                _pending[fullPath] = timer;
            }
            // Every event in a burst schedules the file's single timer again, so only that timer's
            // callback reaches Settle.
            timer.Schedule(_debounce, () => Settle(fullPath));
        }
    }

    private void OnRenamed(string oldPath, string newPath)
    {
        ExternalFileEvent? renamed = null;
        lock (_gate)
        {
            // The old path is marked missing, so if it reappears later it settles as Recreated.
            if (IsWatched(oldPath))
            {
                CancelPending(oldPath);
                _missing.Add(oldPath);
                renamed = new ExternalFileEvent(oldPath, ExternalFileEventKind.Renamed, newPath);
            }
        }
        if (renamed != null) FileEvent?.Invoke(renamed);
        // The new path settles like any change and is ignored unless it is itself watched.
        OnChange(newPath);
    }

    /// <summary>Classifies a settled burst of events for one file by what is on disk now.</summary>
    private void Settle(string path)
    {
        ExternalFileEvent? evt;
        lock (_gate)
        {
            // The timer is removed first, so the next event for this file creates a fresh one.
            CancelPending(path);
            if (!IsWatched(path)) return;
            FileInfo info;
            bool exists;
            try
            {
                info = new FileInfo(path);
                exists = info.Exists;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // If the file cannot be inspected, the burst ends with no event.
                return;
            }

            // Order matters: a file that was missing reports Recreated even if the editor wrote
            // it, and the self-write check applies only to files that existed before, e.g.
            // deleting twice reports Deleted once.
            if (!exists)
                evt = _missing.Add(path) ? new ExternalFileEvent(path, ExternalFileEventKind.Deleted) : null;
            else if (_missing.Remove(path))
                evt = new ExternalFileEvent(path, ExternalFileEventKind.Recreated);
            else if (_selfWrites.TryGetValue(path, out var own) && own.WriteTimeUtc == info.LastWriteTimeUtc && own.Length == info.Length)
                evt = null;
            else
                evt = new ExternalFileEvent(path, ExternalFileEventKind.Modified);
        }
        // Raised outside the lock, so handlers may call back into this class.
        if (evt != null) FileEvent?.Invoke(evt);
    }

    private bool IsWatched(string path)
    {
        string? directory = Path.GetDirectoryName(path);
        // Matches the event's full path against the stored set for its folder.
        return directory != null && _directories.TryGetValue(directory, out var watch) && watch.Files.Contains(path);
    }

    private void CancelPending(string path)
    {
        if (_pending.Remove(path, out var timer)) timer.Dispose();
    }

    private sealed class DirectoryWatch
    {
        public DirectoryWatch(string directory) => Directory = directory;

        public string Directory { get; }
        public HashSet<string> Files { get; } = new(StringComparer.OrdinalIgnoreCase);
        public IFileWatcher? Watcher { get; set; }
        /// <summary>
        /// Starts Healthy, so a first successful Start raises no health event.
        /// </summary>
        public WatcherHealth Health { get; set; } = WatcherHealth.Healthy;
    }
}
