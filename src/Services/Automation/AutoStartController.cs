using System;

namespace GI_Subtitles.Services.Automation
{
    /// <summary>
    /// Decides, in one place, whether translation should be running right now.
    /// </summary>
    /// <remarks>
    /// <see cref="IAutoStartHost"/> is the only thing that knows what each gate looks like; this class only decides, and it never
    /// names a gate's meaning. Single-threaded: every method must be called from one thread, the UI thread in the app.
    ///
    /// <para>Only a session this controller started is stopped by it, and only when the game closes; a session the user started is
    /// left running.</para>
    ///
    /// <para>Reactions are discrete events. There is no timer that keeps re-checking: the constructor settles the phase, and every
    /// later change arrives as a call.</para>
    /// </remarks>
    public sealed class AutoStartController
    {
        /// <summary>How long after a refused or externally stopped start no new start is tried.</summary>
        public static readonly TimeSpan RetryCooldown = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Evaluate and the user calls go through this host to ask whether translation runs, which
        /// gate is closed, and to start or stop it.
        /// </summary>
        private readonly IAutoStartHost _host;
        private readonly Func<DateTimeOffset> _clock;

        private bool _enabled;
        private bool _paused;
        private bool _inHostCall;
        private DateTimeOffset? _failedAt;
        private readonly System.Collections.Generic.Queue<Action> _deferred = new();

        public AutoStartController(IAutoStartHost host, bool enabled, Func<DateTimeOffset>? clock = null)
        {
            ArgumentNullException.ThrowIfNull(host);
            _host = host;
            // The clock is injectable so the retry cooldown can be driven without waiting five
            // real seconds.
            _clock = clock ?? (() => DateTimeOffset.UtcNow);
            _enabled = enabled;
            // The constructor settles the phase once from the host's running flag; later changes
            // come only through the public calls.
            State = !enabled ? AutoStartState.Disabled
                  : host.IsTranslationRunning ? AutoStartState.Translating
                  : AutoStartState.WaitingForGame;
        }

        /// <summary>What translation is doing now, as far as this controller knows.</summary>
        public AutoStartState State { get; private set; }

        /// <summary>The gate keeping it that way; <see cref="StartGate.None"/> unless <see cref="State"/> is <see cref="AutoStartState.Blocked"/>.</summary>
        public StartGate BlockingGate { get; private set; }

        /// <summary>True only while a session this controller started is running. A session the user started is never this.</summary>
        public bool StartedByController { get; private set; }

        /// <summary>Whether the game window was last reported in the foreground.</summary>
        public bool IsGameForeground { get; private set; }

        /// <summary>The last known process state, including while the feature is off.</summary>
        public bool IsGameRunning { get; private set; }

        public event EventHandler? StateChanged;

        /// <summary>
        /// Reports from outside (enabled, foreground, game running) are queued when they arrive
        /// during a host call, so a host that reports back while starting or stopping is not lost.
        /// </summary>
        public void SetEnabled(bool enabled) => Run(() => ApplyEnabled(enabled), deferIfReentrant: true);

        public void OnGameForeground(bool isForeground) => Run(() => ApplyForeground(isForeground), deferIfReentrant: true);

        public void OnGameRunningChanged(bool isRunning) => Run(() => ApplyGameRunning(isRunning), deferIfReentrant: true);

        /// <summary>A gate may have changed; re-ask. Ignored if asked from inside a host call.</summary>
        public void OnGatesChanged() => Run(Evaluate, deferIfReentrant: false);

        /// <summary>
        /// User and external stop or start reports made from inside a host call are dropped rather
        /// than queued.
        /// </summary>
        public void OnUserStarted() => Run(ApplyUserStarted, deferIfReentrant: false);

        public void OnUserStopped() => Run(ApplyUserStopped, deferIfReentrant: false);

        public void OnTranslationStoppedExternally() => Run(ApplyStoppedExternally, deferIfReentrant: false);

        private void Run(Action step, bool deferIfReentrant)
        {
            // Running a step while the host is mid-call would re-enter Evaluate and could start
            // translation twice.
            if (_inHostCall)
            {
                if (deferIfReentrant) _deferred.Enqueue(step);
                return;
            }

            // The state and gate are taken before the step so StateChanged fires once per outer
            // call, after deferred steps have run, and only on a real change.
            var previousState = State;
            var previousGate = BlockingGate;
            step();
            while (_deferred.Count > 0) _deferred.Dequeue()();
            if (State != previousState || BlockingGate != previousGate) StateChanged?.Invoke(this, EventArgs.Empty);
        }

        private void ApplyEnabled(bool enabled)
        {
            if (_enabled == enabled) return;
            _enabled = enabled;
            // Turning the feature off gives up ownership, so a later game close will not stop a
            // session that was running when it was switched off.
            if (!enabled) StartedByController = false;
            Evaluate();
        }

        private void ApplyForeground(bool isForeground)
        {
            if (IsGameForeground == isForeground) return;
            IsGameForeground = isForeground;
            Evaluate();
        }

        private void ApplyGameRunning(bool isRunning)
        {
            if (isRunning)
            {
                // A repeated "running" report is ignored; a "not running" report always re-runs
                // the stop and evaluation.
                if (IsGameRunning) return;
                IsGameRunning = true;
                Evaluate();
                return;
            }

            IsGameRunning = false;
            // A closed game cannot be in front, so the foreground flag is cleared with it.
            IsGameForeground = false;
            // Only a session this controller started is stopped here; one the user started keeps
            // running after the game closes.
            if (StartedByController && _host.IsTranslationRunning)
            {
                StartedByController = false;
                // Ownership is dropped before the host call so a re-entrant report made while
                // stopping sees it already gone.
                CallHost(_host.StopTranslation);
            }
            Evaluate();
        }

        private void ApplyUserStarted()
        {
            // A user start clears the pause, so later foreground changes may auto-start again
            // after this session ends.
            _paused = false;
            StartedByController = false;
            SetState(_enabled ? AutoStartState.Translating : AutoStartState.Disabled);
        }

        private void ApplyUserStopped()
        {
            // A user stop pauses auto-start until the user starts again; Evaluate then reports
            // PausedByUser instead of starting.
            _paused = true;
            StartedByController = false;
            SetState(_enabled ? AutoStartState.PausedByUser : AutoStartState.Disabled);
        }

        private void ApplyStoppedExternally()
        {
            StartedByController = false;
            // An external stop starts the cooldown, so the controller does not restart at once
            // what something else just stopped.
            _failedAt = _clock();
            Evaluate();
        }

        private void Evaluate()
        {
            if (!_enabled)
            {
                SetState(AutoStartState.Disabled);
                return;
            }

            if (_host.IsTranslationRunning)
            {
                SetState(AutoStartState.Translating);
                return;
            }

            // Nothing is running here, so no session can be ours.
            StartedByController = false;
            if (_paused)
            {
                SetState(AutoStartState.PausedByUser);
                return;
            }
            if (!IsGameForeground)
            {
                SetState(AutoStartState.WaitingForGame);
                return;
            }

            var blocker = CallHost(_host.FirstClosedGate);
            // The cooldown also reports Blocked; the gate is then None when every gate is open.
            if (blocker != StartGate.None || InRetryCooldown())
            {
                SetState(AutoStartState.Blocked, blocker);
                return;
            }

            bool started = false;
            try { started = CallHost(_host.StartThroughGates); }
            finally
            {
                // A refused start counts against the cooldown whether it refused quietly or by throwing.
                if (!started) _failedAt = _clock();
            }
            StartedByController = started;
            if (started) SetState(AutoStartState.Translating);
            else SetState(AutoStartState.Blocked, CallHost(_host.FirstClosedGate));
        }

        private bool InRetryCooldown()
        {
            if (_failedAt is not { } failed) return false;
            var now = _clock();
            if (now < failed)
            {
                // A clock that has gone backwards must not hold a retry off for its own distance; the cooldown restarts from now.
                _failedAt = now;
                return true;
            }
            // Example: a failure at 10:00:00 holds retries until 10:00:05; the first check at or
            // after that clears the mark.
            if (now - failed < RetryCooldown) return true;
            _failedAt = null;
            return false;
        }

        private void SetState(AutoStartState state, StartGate gate = StartGate.None)
        {
            State = state;
            // The gate is kept only in Blocked, so BlockingGate stays None in every other state.
            BlockingGate = state == AutoStartState.Blocked ? gate : StartGate.None;
        }

        /// <summary>
        /// Calls the host with re-entry marked, so calls made back from inside it are deferred or dropped by <c>Run</c>.
        /// </summary>
        private T CallHost<T>(Func<T> call)
        {
            _inHostCall = true;
            try { return call(); }
            finally { _inHostCall = false; }
        }

        private void CallHost(Action call)
        {
            _inHostCall = true;
            try { call(); }
            finally { _inHostCall = false; }
        }
    }
}
