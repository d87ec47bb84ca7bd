using System.IO;

namespace TalnoLor.FileWatching;

/// <summary>
/// Watches the open folder, all levels, for files and folders created, deleted or renamed by other
/// programs, and asks once per burst for the tree to be reconciled. The IDE's own writes, announced
/// beforehand, do not trigger it. A failed watcher reports itself unavailable until retried.
/// </summary>
internal sealed class FolderTreeWatcher : IDisposable
{
    private static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(400);
    private static readonly TimeSpan SelfWriteWindow = TimeSpan.FromSeconds(2);

    private readonly object _gate = new();
    private readonly IFileWatcherFactory _watchers;
    private readonly IDebounceTimer _timer;
    private readonly Dictionary<string, DateTime> _selfWrites = new(StringComparer.OrdinalIgnoreCase);
    private IFileWatcher? _watcher;
    private string? _folder;

    public FolderTreeWatcher(IFileWatcherFactory? watchers = null, IDebounceTimerFactory? timers = null)
    {
        _watchers = watchers ?? new RealFileWatcherFactory();
        _timer = (timers ?? new TimerDebounceFactory()).Create("folder");
    }

    /// <summary>Raised, debounced, when the tree no longer matches the disk.</summary>
    public event Action? ReconcileRequested;

    public event Action<WatcherHealth>? HealthChanged;

    public WatcherHealth Health { get; private set; } = WatcherHealth.Healthy;

    public void Watch(string folderPath)
    {
        lock (_gate)
        {
            _folder = folderPath;
            StartLocked();
        }
    }

    /// <summary>Restarts a failed watcher.</summary>
    public void RetryNow()
    {
        lock (_gate)
        {
            if (_folder is null) return;
            SetHealth(WatcherHealth.Retrying);
            StartLocked();
        }
    }

    /// <summary>Announces that the IDE is about to write <paramref name="path"/> itself.</summary>
    public void NotifySelfWrite(string? path)
    {
        if (string.IsNullOrEmpty(path)) return;
        lock (_gate) _selfWrites[Path.GetFullPath(path)] = DateTime.UtcNow + SelfWriteWindow;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _watcher?.Dispose();
            _watcher = null;
            _timer.Dispose();
        }
    }

    private void StartLocked()
    {
        _watcher?.Dispose();
        _watcher = null;
        try
        {
            var watcher = _watchers.Create(_folder!);
            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName;
            watcher.IncludeSubdirectories = true;
            watcher.Created += (_, e) => OnChange(e.FullPath);
            watcher.Deleted += (_, e) => OnChange(e.FullPath);
            watcher.Renamed += (_, e) => { OnChange(e.OldFullPath); OnChange(e.FullPath); };
            watcher.Error += (_, _) => OnError();
            watcher.EnableRaisingEvents = true;
            _watcher = watcher;
            SetHealth(WatcherHealth.Healthy);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            SetHealth(WatcherHealth.Unavailable);
        }
    }

    private void OnChange(string path)
    {
        lock (_gate)
        {
            if (_selfWrites.TryGetValue(path, out var until) && DateTime.UtcNow <= until)
                return;
            _timer.Schedule(Debounce, () => ReconcileRequested?.Invoke());
        }
    }

    private void OnError()
    {
        lock (_gate)
        {
            _watcher?.Dispose();
            _watcher = null;
            SetHealth(WatcherHealth.Unavailable);
        }
    }

    private void SetHealth(WatcherHealth health)
    {
        if (Health == health) return;
        Health = health;
        HealthChanged?.Invoke(health);
    }
}
