/*
 * Gives each caller its own restartable one-shot System.Threading.Timer. Schedule replaces the
 * pending callback and restarts the delay, so a burst of Schedule calls runs only the last
 * callback, once, after the last delay passes.
 */
namespace TalnoLor.FileWatching;

/// <summary>Creates debounce timers on the thread pool.</summary>
internal sealed class TimerDebounceFactory : IDebounceTimerFactory
{
    /// <summary>
    /// The key is not used: every call returns a new, independent timer.
    /// </summary>
    public IDebounceTimer Create(string key) => new DebounceTimer();

    private sealed class DebounceTimer : IDebounceTimer
    {
        private readonly object _gate = new();
        private Timer? _timer;
        private Action? _callback;

        public void Schedule(TimeSpan delay, Action callback)
        {
            lock (_gate)
            {
                _callback = callback;
                _timer ??= new Timer(_ => Fire());
                _timer.Change(delay, Timeout.InfiniteTimeSpan);
            }
        }

        public void Cancel()
        {
            lock (_gate) _timer?.Change(Timeout.Infinite, Timeout.Infinite);
        }

        public void Dispose()
        {
            lock (_gate)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        private void Fire()
        {
            Action? callback;
            // The callback is copied under the lock and run outside it, so other threads can
            // Schedule or Cancel while it runs.
            lock (_gate) callback = _callback;
            callback?.Invoke();
        }
    }
}
