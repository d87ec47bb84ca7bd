namespace TalnoLor.Import
{
    /// <summary>
    /// Keeps at most one folder import current: a new one, a cancel or a project change supersedes the
    /// running one, and results of a request that is no longer current are dropped by the caller.
    /// </summary>
    internal sealed class FolderImportCoordinator
    {
        private readonly object _gate = new();
        /// <summary>
        /// Holds every begun id until Complete, including superseded ones still draining;
        /// _currentId holds only the latest.
        /// </summary>
        private readonly HashSet<long> _active = [];
        /// <summary>
        /// Ids start at 1, so a _currentId of 0 means no request is current.
        /// </summary>
        private long _nextId;
        private long _currentId;
        private RtlProject? _currentProject;
        private CancellationTokenSource? _currentSource;

        /// <summary>One import run: its id and the token that cancels it.</summary>
        internal sealed class Request : IDisposable
        {
            private readonly CancellationTokenSource _source;

            internal Request(long requestId, CancellationTokenSource source)
            {
                RequestId = requestId;
                _source = source;
            }

            internal long RequestId { get; }

            internal CancellationToken CancellationToken => _source.Token;

            public void Dispose() => _source.Dispose();
        }

        /// <summary>True while a request has begun and not completed.</summary>
        internal bool IsRunning
        {
            get { lock (_gate) return _active.Count > 0; }
        }

        /// <summary>How many requests have begun and not completed (cancelled ones still draining included).</summary>
        internal int ActiveOperationCount
        {
            get { lock (_gate) return _active.Count; }
        }

        /// <summary>Starts a request for <paramref name="project"/>, cancelling the one before.</summary>
        internal Request Begin(RtlProject project)
        {
            lock (_gate)
            {
                // The previous run is only cancelled; its Request disposes its own source.
                _currentSource?.Cancel();
                var source = new CancellationTokenSource();
                long id = ++_nextId;
                _currentId = id;
                _currentProject = project;
                _currentSource = source;
                _active.Add(id);
                return new Request(id, source);
            }
        }

        /// <summary>True when the request is still the current one and is for the same project.</summary>
        internal bool IsCurrent(long requestId, RtlProject? project)
        {
            // Project is compared by reference, and a cancelled source makes even the latest id
            // stale.
            lock (_gate) return requestId == _currentId && ReferenceEquals(project, _currentProject) && _currentSource is { IsCancellationRequested: false };
        }

        /// <summary>Cancels the current request, if any.</summary>
        internal void Cancel()
        {
            lock (_gate)
            {
                _currentSource?.Cancel();
                // The id stays in _active until Complete, so IsRunning remains true while the
                // cancelled run drains.
                _currentId = 0;
                _currentProject = null;
                _currentSource = null;
            }
        }

        /// <summary>Marks a request finished.</summary>
        internal void Complete(long requestId)
        {
            lock (_gate)
            {
                _active.Remove(requestId);
                // A superseded request finishing late must not clear the newer current one.
                if (requestId == _currentId)
                {
                    _currentId = 0;
                    _currentProject = null;
                    _currentSource = null;
                }
            }
        }
    }
}
