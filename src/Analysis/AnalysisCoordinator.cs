using System;
using System.Collections.Generic;
using System.Threading;

namespace TalnoLor.Analysis
{
    /// <summary>
    /// Owns analysis sessions for the UI: at most one project operation at a time, plus one
    /// operation per open editor tab, and the displayed session log. Public API is plain C# so
    /// services never reference WPF types directly.
    /// </summary>
    internal sealed class AnalysisCoordinator
    {
        /// <summary>
        /// Guards every field below except _activeOperationCount, which is changed with Interlocked
        /// and read with Volatile so the process-wide gate never waits on this lock.
        /// </summary>
        private readonly object _lock = new();
        /// <summary>
        /// One counter serves both session ids and request ids, so ids are unique across both kinds
        /// and start at 1. It is always incremented under _lock.
        /// </summary>
        private long _nextRequestId;

        // Active operation registries (process-wide gate reads
        // ActiveOperationCount). Do not clear them in session cleanup.
        private readonly Dictionary<Guid, (long RequestId, CancellationTokenSource Cts)>
            _activeFileSlots = new();
        /// <summary>
        /// Counts begun-but-not-completed operations, not slots. Each Begin*Request increments it
        /// and each Complete*Request call decrements it once, so a superseded or cancelled
        /// operation still counts until its worker completes it.
        /// </summary>
        private int _activeOperationCount;

        // Project single-flight: request id, project identity and its cancellation source.
        private (long RequestId, object ProjectIdentity, CancellationTokenSource Cts)? _projectSlot;

        // ---- Session displayed slots (the log) ----

        private AnalysisSession? _currentFileSession;
        private AnalysisSession? _currentProjectSession;
        private AnalysisSession? _completedFileSession;
        private AnalysisSession? _completedProjectSession;

        /// <summary>The descriptor of the last manual request, kept so Re-run works after completion.</summary>
        private AnalysisRerunDescriptor? _lastManualRequest;

        // Last ended manual session per scope.
        private AnalysisSession? _lastEndedFileSession;
        private AnalysisSession? _lastEndedProjectSession;

        /// <summary>Raised outside the lock whenever a session changes.</summary>
        public event Action? SessionsChanged;

        /// <summary>
        /// Changes in this class replace the session with a new instance rather than mutating it,
        /// so a returned reference stays a consistent snapshot.
        /// </summary>
        public AnalysisSession? CurrentFileSession { get { lock (_lock) return _currentFileSession; } }
        public AnalysisSession? CurrentProjectSession { get { lock (_lock) return _currentProjectSession; } }
        public AnalysisSession? CompletedFileSession { get { lock (_lock) return _completedFileSession; } }
        public AnalysisSession? CompletedProjectSession { get { lock (_lock) return _completedProjectSession; } }
        public AnalysisRerunDescriptor? LastManualRequest { get { lock (_lock) return _lastManualRequest; } }

        /// <summary>The running session for a scope.</summary>
        public AnalysisSession? CurrentSession(AnalysisScope scope) =>
            scope != AnalysisScope.CurrentFile ? CurrentProjectSession : CurrentFileSession;

        /// <summary>
        /// Any scope other than CurrentFile maps to the project slots, as in CurrentSession.
        /// </summary>
        public AnalysisSession? CompletedSession(AnalysisScope scope) =>
            scope != AnalysisScope.CurrentFile ? CompletedProjectSession : CompletedFileSession;

        /// <summary>
        /// True when a Run button should be usable for the scope and target. While a manual run is
        /// in flight only its own target is blocked; the other target (and the other scope) may run.
        /// </summary>
        public bool CanStartManual(AnalysisScope scope, Guid targetId)
        {
            lock (_lock)
            {
                var slot = scope == AnalysisScope.CurrentFile
                    ? _currentFileSession : _currentProjectSession;
                // Nothing running, or an automatic run, never blocks a manual start.
                if (slot is not { IsRunning: true } || slot.Trigger != AnalysisTrigger.Manual)
                {
                    return true;
                }
                return slot.TargetId != targetId;
            }
        }

        /// <summary>Registers a session as the running one for its scope.</summary>
        public void BeginSession(AnalysisSession session)
        {
            lock (_lock)
            {
                // The previous session in the slot is replaced without being ended. Its later
                // Update or End calls then match no slot and are dropped.
                if (session.Scope == AnalysisScope.CurrentFile) _currentFileSession = session;
                else _currentProjectSession = session;

                if (session.Trigger == AnalysisTrigger.Manual)
                {
                    // Automatic sessions never overwrite the Re-run descriptor.
                    _lastManualRequest = session.ToRerunDescriptor();
                }
            }
            // Raised after releasing _lock so no handler runs while the lock is held.
            SessionsChanged?.Invoke();
        }

        /// <summary>
        /// Updates the running session for a scope (no-op if that session is no longer current, so
        /// a cancelled worker's late update cannot create a phantom row).
        /// </summary>
        public void UpdateSession(long sessionId, Func<AnalysisSession, AnalysisSession> transition)
        {
            bool raised = false;
            lock (_lock)
            {
                // Session ids are unique, so at most one of the two slots can match.
                if (_currentFileSession is { } fs && fs.SessionId == sessionId)
                {
                    // The transition runs inside _lock, so anything it blocks on blocks every
                    // other member too.
                    _currentFileSession = transition(fs);
                    raised = true;
                }
                else if (_currentProjectSession is { } ps && ps.SessionId == sessionId)
                {
                    _currentProjectSession = transition(ps);
                    raised = true;
                }
            }
            if (raised) SessionsChanged?.Invoke();
        }

        /// <summary>Ends the session by id — manual or automatic — stamping the terminal stage.</summary>
        public void EndSession(long sessionId, AnalysisOutcome outcome, int errorCount, int warningCount)
        {
            bool raised = false;
            lock (_lock)
            {
                AnalysisSession Stamp(AnalysisSession s)
                {
                    // An outcome outside the three mapped values keeps the session's current
                    // stage. EndedUtc and the counts are stamped either way.
                    return s with
                    {
                        Outcome = outcome,
                        Stage = outcome switch
                        {
                            AnalysisOutcome.Completed => AnalysisStage.Completed,
                            AnalysisOutcome.Cancelled => AnalysisStage.Cancelled,
                            AnalysisOutcome.Failed => AnalysisStage.Failed,
                            _ => s.Stage,
                        },
                        EndedUtc = DateTimeOffset.UtcNow,
                        ErrorCount = errorCount,
                        WarningCount = warningCount,
                    };
                }

                // Only the session in the scope's current slot may end here. A late call for a
                // session that is no longer current is discarded rather than overwriting the
                // completed slot.
                if (_currentFileSession is { } fs && fs.SessionId == sessionId)
                {
                    var ended = Stamp(fs);
                    if (outcome == AnalysisOutcome.Completed)
                    {
                        _completedFileSession = ended;
                    }
                    // All other outcomes: do NOT touch _completedFileSession — the last
                    // completed result still describes the workspace state.
                    _currentFileSession = null;
                    // Last-ended records manual sessions whatever their outcome, unlike the
                    // completed slot, which only takes Completed.
                    if (ended.Trigger == AnalysisTrigger.Manual) _lastEndedFileSession = ended;
                    raised = true;
                }
                else if (_currentProjectSession is { } ps && ps.SessionId == sessionId)
                {
                    var ended = Stamp(ps);
                    if (outcome == AnalysisOutcome.Completed)
                    {
                        _completedProjectSession = ended;
                    }
                    // All other outcomes: _completedProjectSession untouched.
                    _currentProjectSession = null;
                    if (ended.Trigger == AnalysisTrigger.Manual) _lastEndedProjectSession = ended;
                    raised = true;
                }
            }
            if (raised) SessionsChanged?.Invoke();
        }

        /// <summary>The last manual session that ended for a scope, whatever its outcome.</summary>
        public AnalysisSession? LastEndedSession(AnalysisScope scope)
        {
            lock (_lock)
            {
                return scope == AnalysisScope.CurrentFile ? _lastEndedFileSession : _lastEndedProjectSession;
            }
        }

        /// <summary>Records that cancellation was requested for the in-flight session of a scope.</summary>
        public void MarkCancellationRequested(AnalysisScope scope)
        {
            bool raised = false;
            lock (_lock)
            {
                // Only a running session is marked. A scope that is neither CurrentFile nor
                // ActiveProject changes nothing here, although CurrentSession treats such a scope
                // as project.
                if (scope == AnalysisScope.CurrentFile && _currentFileSession is { IsRunning: true } fs)
                {
                    _currentFileSession = fs with { CancellationRequested = true };
                    raised = true;
                }
                else if (scope == AnalysisScope.ActiveProject && _currentProjectSession is { IsRunning: true } ps)
                {
                    _currentProjectSession = ps with { CancellationRequested = true };
                    raised = true;
                }
            }
            if (raised) SessionsChanged?.Invoke();
        }

        /// <summary>
        /// Drops every displayed and pending reference to a target — called when a document or
        /// project identity ends, so history references to it cannot linger. Runtime-only; never
        /// clears the active-operation gate.
        /// </summary>
        public void ForgetTarget(AnalysisScope scope, Guid targetId)
        {
            bool raised = false;

            lock (_lock)
            {
                if (scope == AnalysisScope.CurrentFile)
                {
                    // File slots are matched by target id, so another tab's history stays.
                    if (_currentFileSession?.TargetId == targetId) { _currentFileSession = null; raised = true; }
                    if (_completedFileSession?.TargetId == targetId) { _completedFileSession = null; raised = true; }
                    if (_lastEndedFileSession?.TargetId == targetId) { _lastEndedFileSession = null; raised = true; }
                }
                else
                {
                    // Project slots are cleared whatever targetId is passed.
                    if (_currentProjectSession != null) { _currentProjectSession = null; raised = true; }
                    if (_completedProjectSession != null) { _completedProjectSession = null; raised = true; }
                    if (_lastEndedProjectSession != null) { _lastEndedProjectSession = null; raised = true; }
                }

                // The Re-run descriptor is dropped only if it names this exact scope and target.
                if (_lastManualRequest is { } last && last.Scope == scope && last.TargetId == targetId)
                {
                    _lastManualRequest = null;
                    raised = true;
                }
            }

            if (raised) SessionsChanged?.Invoke();
        }

        /// <summary>Allocates the next monotonic session id. Safe from any thread.</summary>
        public long NextSessionId()
        {
            // Taken under _lock rather than with Interlocked because Begin*Request increments the
            // same counter inside the lock.
            lock (_lock) { return ++_nextRequestId; }
        }

        /// <summary>
        /// Lock-free read. The value may already be stale by the time the caller acts on it.
        /// </summary>
        public int ActiveOperationCount => Volatile.Read(ref _activeOperationCount);

        /// <summary>
        /// Starts (or replaces) the active single-file operation for a document tab: supersedes
        /// any in-flight operation for the same tab, allocates a request id, and issues an
        /// operation-scoped cancellation token. Thread-safe.
        /// </summary>
        public AnalysisRequest BeginActiveFileRequest(Guid tabId)
        {
            lock (_lock)
            {
                if (_activeFileSlots.TryGetValue(tabId, out var old))
                {
                    // The superseded source is cancelled but not disposed here. Its worker still
                    // calls CompleteActiveFileRequest, which decrements the count without touching
                    // the newer slot.
                    CancelSafely(old.Cts);
                }

                long id = ++_nextRequestId;
                var cts = new CancellationTokenSource();
                _activeFileSlots[tabId] = (id, cts);
                // Example: two begins on one tab give a count of 2 and one slot. The count returns
                // to 0 only after both workers complete.
                Interlocked.Increment(ref _activeOperationCount);
                return new AnalysisRequest(id, AnalysisKind.ActiveFile, tabId, null, cts);
            }
        }

        public bool IsActiveFileRequestCurrent(Guid tabId, long requestId)
        {
            lock (_lock)
            {
                // False for a superseded or removed request, so its worker can tell its result is
                // stale.
                return _activeFileSlots.TryGetValue(tabId, out var slot) && slot.RequestId == requestId;
            }
        }

        public bool IsActiveFileRequestRunning(Guid tabId)
        {
            lock (_lock) return _activeFileSlots.ContainsKey(tabId);
        }

        /// <summary>
        /// Finishes an active-file operation. The slot is removed only when it still belongs to
        /// this request, so a stale callback cannot strip a newer operation from its tab. Tab data
        /// (StaticDiagnostics) is never cleared here.
        /// </summary>
        public void CompleteActiveFileRequest(Guid tabId, long requestId)
        {
            lock (_lock)
            {
                if (_activeFileSlots.TryGetValue(tabId, out var slot) && slot.RequestId == requestId)
                    _activeFileSlots.Remove(tabId);
            }
            // The count is decremented exactly once per begun request, here, whether or not the slot was still its own.
            Interlocked.Decrement(ref _activeOperationCount);
        }

        /// <summary>
        /// Removes the operation for a tab outright, cancelling it — for tab close/discard —
        /// without touching any preserved tab data.
        /// </summary>
        public void CancelActiveFileRequest(Guid tabId)
        {
            lock (_lock)
            {
                // Removes without decrementing. The worker's own CompleteActiveFileRequest still
                // decrements and then finds no slot.
                if (_activeFileSlots.Remove(tabId, out var slot))
                {
                    CancelSafely(slot.Cts);
                }
            }
        }

        private static void CancelSafely(CancellationTokenSource cts)
        {
            // Registered token callbacks run synchronously inside Cancel, and every caller here
            // holds _lock at that point.
            try { cts.Cancel(); }
            catch (ObjectDisposedException) { /* worker already finished and disposed it */ }
        }

        // ---------- project analysis ----------

        public AnalysisRequest BeginProjectRequest(object projectIdentity)
        {
            lock (_lock)
            {
                // Single flight: any new project request supersedes the old one, even for a
                // different project identity.
                if (_projectSlot is { } old)
                {
                    CancelSafely(old.Cts);
                }

                long id = ++_nextRequestId;
                var cts = new CancellationTokenSource();
                _projectSlot = (id, projectIdentity, cts);
                Interlocked.Increment(ref _activeOperationCount);
                return new AnalysisRequest(id, AnalysisKind.Project, null, projectIdentity, cts);
            }
        }

        public bool IsProjectRequestCurrent(long requestId, object projectIdentity)
        {
            lock (_lock)
            {
                // Identity is compared by reference, so an equal but distinct object does not
                // match.
                return _projectSlot is { } slot
                    && slot.RequestId == requestId
                    && ReferenceEquals(slot.ProjectIdentity, projectIdentity);
            }
        }

        /// <summary>
        /// Finishes the project operation. The slot is cleared only when it still belongs to this
        /// request, so a stale callback cannot strip a newer operation from it.
        /// </summary>
        public void CompleteProjectRequest(long requestId)
        {
            lock (_lock)
            {
                // A stale completion leaves a newer slot in place but still decrements the count
                // below.
                if (_projectSlot is { } slot && slot.RequestId == requestId)
                {
                    _projectSlot = null;
                }
            }
            // The count is decremented exactly once per begun request, here.
            Interlocked.Decrement(ref _activeOperationCount);
        }

        public bool IsProjectRunning
        {
            // Stays true after CancelProjectRequest until the worker completes.
            get { lock (_lock) return _projectSlot != null; }
        }

        /// <summary>
        /// Requests cancellation of the in-flight project operation, if any. The slot stays until
        /// its worker calls CompleteProjectRequest.
        /// </summary>
        public void CancelProjectRequest()
        {
            lock (_lock)
            {
                if (_projectSlot is { } slot)
                {
                    CancelSafely(slot.Cts);
                }
            }
        }

        public void CancelAllActiveFileRequests()
        {
            lock (_lock)
            {
                // Slots stay registered; each worker removes its own on completion.
                foreach (var slot in _activeFileSlots.Values)
                    CancelSafely(slot.Cts);
            }
        }

        /// <summary>Cancels every active-file and project operation.</summary>
        public void CancelAll()
        {
            // The two calls take _lock separately, so the pair is not atomic. A file request begun
            // after the first call is not cancelled.
            CancelAllActiveFileRequests();
            CancelProjectRequest();
        }
    }
}
