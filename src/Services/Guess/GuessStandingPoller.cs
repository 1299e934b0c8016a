using GI_Subtitles.Services.Network;
using static GI_Subtitles.Common.Logger;

namespace GI_Subtitles.Services.Guess;

/// <summary>
/// How one standing read turned out, for the cadence. Every outcome maps to an interval in
/// <see cref="GuessStandingPoller.NextDelay"/>.
/// </summary>
public enum GuessPollOutcome
{
    /// <summary>The answer holds a global placing — polled at the regular interval.</summary>
    Read,

    /// <summary>The player played this month but holds no global placing — polled at the regular interval.</summary>
    Unplaced,

    /// <summary>The worker answered but there is no placing to show — polled at the idle interval.</summary>
    NoStanding,

    /// <summary>No guess session is saved, so nothing was sent — rechecked at the no-session interval.</summary>
    NoSession,

    /// <summary>The worker refused (401/403) — polled at the regular interval.</summary>
    Refused,

    /// <summary>No answer at all, or a read already in flight — backed off by failure count.</summary>
    Failed,
}

/// <summary>
/// Keeps the standing read up to date: reads on a timer, skips the request while no session is saved,
/// and backs off on failures.
/// </summary>
/// <remarks>
/// The schedule is derived from each answer — the worker's own <c>poll</c> cadence — so a client build
/// never owns the interval.
/// </remarks>
public sealed class GuessStandingPoller : IDisposable
{
    /// <summary>
    /// Polls on a one-shot timer that each tick re-arms, so a slow read never overlaps the next
    /// tick.
    /// </summary>
    private readonly Func<CancellationToken, Task<GuessStanding>> _fetch;
    private readonly Func<bool> _hasSession;
    private readonly Func<GuessStanding, GuessPollSchedule> _schedule;
    private System.Threading.Timer _timer;
    private CancellationTokenSource _cts;
    private int _failures;
    // A read is skippable while one is in flight.
    private int _polling;
    private bool _disposed;

    // Start/Stop/Dispose and the timer callback run on different threads; this lock keeps a tick that
    // finishes after Stop or Dispose from re-arming a timer that was already disposed.
    private readonly object _gate = new();

    /// <summary>The last answer the poll loop fetched — what <see cref="Schedule"/> reads the current interval from.</summary>
    private GuessStanding _last;

    /// <param name="fetch">The worker call that reads the standing.</param>
    /// <param name="hasSession">
    /// Cheap and synchronous: true only when a guess session is saved. While it is false the read is
    /// skipped before anything is sent. Null counts as always true.
    /// </param>
    /// <param name="schedule">
    /// The cadence for the answer just fetched; when null, the schedule is resolved from the answer's own
    /// <see cref="GuessStanding.PollEvery"/> and <see cref="GuessStanding.PollIdle"/>.
    /// </param>
    public GuessStandingPoller(Func<CancellationToken, Task<GuessStanding>> fetch,
                               Func<bool> hasSession,
                               Func<GuessStanding, GuessPollSchedule> schedule = null)
    {
        _fetch = fetch ?? throw new ArgumentNullException(nameof(fetch));
        // Without a session check every tick goes straight to the fetch.
        _hasSession = hasSession ?? (static () => true);
        // The default schedule reads the last answer's own cadence; a null answer passes nulls and
        // gets the resolver's fallbacks.
        _schedule = schedule ?? (static s => GuessPollSchedule.Resolve(GuessPollPins.None, s?.PollEvery, s?.PollIdle));
    }

    /// <summary>Raised with each standing read through this poller.</summary>
    public event Action<GuessStanding> StandingRead;

    /// <summary>True while the schedule is running (between <see cref="Start"/> and <see cref="Stop"/>/<see cref="Dispose"/>).</summary>
    public bool IsRunning { get { lock (_gate) { return _timer is not null; } } }

    /// <summary>The cadence for the state as last read.</summary>
    public GuessPollSchedule Schedule => _schedule(Volatile.Read(ref _last));

    /// <summary>Starts reading after <see cref="GuessPollSchedule.FirstDelay"/>. Safe to call again — it restarts cleanly.</summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_disposed) return;
            // A restart tears down the previous timer and token first, so an old read in flight is
            // cancelled and cannot re-arm.
            StopLocked();
            _failures = 0;
            _cts = new CancellationTokenSource();
            // Due time FirstDelay with an infinite period: the timer fires once and TickAsync
            // decides the next delay.
            _timer = new System.Threading.Timer(
                static state => _ = ((GuessStandingPoller)state).TickAsync(),
                this, Schedule.FirstDelay, System.Threading.Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>Stops reading and cancels a read in flight.</summary>
    public void Stop() { lock (_gate) { StopLocked(); } }

    private void StopLocked()
    {
        // Cancelling before disposing the token lets a read in flight observe cancellation;
        // TickAsync then sees the timer gone and stops.
        _timer?.Dispose();
        _timer = null;
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    private async Task TickAsync()
    {
        CancellationToken ct;
        // The token is captured under the lock so a concurrent Stop cannot dispose it between the
        // check and the read.
        lock (_gate) { if (_timer is null || _cts is null) return; ct = _cts.Token; }
        GuessPollOutcome outcome;
        try { outcome = await PollOnceAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        // Re-armed only while still running: a Stop() or Dispose() during the read leaves the timer alone.
        lock (_gate)
        {
            // Checking both the timer and the captured token keeps a tick from an earlier Start
            // re-arming the new timer.
            if (_timer is null || ct.IsCancellationRequested) return;
            // _failures was updated by the read itself, so the back-off reflects this tick's
            // result.
            _timer.Change(NextDelay(outcome, _failures, Schedule), System.Threading.Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// One read — the logic kept off the timer handler so it can be driven directly. A read that is
    /// already in flight is skipped (<see cref="GuessPollOutcome.Failed"/>), never queued.
    /// </summary>
    public async Task<GuessPollOutcome> PollOnceAsync(CancellationToken ct)
    {
        // Single-flight: a second read while one is still in flight is skipped.
        if (Interlocked.Exchange(ref _polling, 1) == 1)
            return GuessPollOutcome.Failed;
        try
        {
        // The session check runs before any request; without a session nothing is sent and the
        // failure count is left as it is.
        if (!_hasSession())
        {
            // Logged once per run of no-session reads; the flag resets as soon as a session is
            // seen.
            if (!_noSessionLogged) Log.Info($"Guess standing: not signed in, nothing sent; checking again every {Schedule.NoSessionRecheck}.");
            _noSessionLogged = true;
            return GuessPollOutcome.NoSession;
        }
        _noSessionLogged = false;

        GuessStanding standing;
        try
        {
            standing = await _fetch(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw; // Stop(), not an outage — do not log or back off for it.
        }
        catch (UnauthorizedException)
        {
            // A refusal is an answer, not an outage, so it clears the back-off instead of growing
            // it.
            _failures = 0;
            Log.Info($"Guess standing: the server did not accept the session (401). Skipped, the session is left alone; next read in {NextDelay(GuessPollOutcome.Refused, 0, Schedule)}.");
            return GuessPollOutcome.Refused;
        }
        catch (ForbiddenException)
        {
            _failures = 0;
            Log.Info($"Guess standing: refused (403). Skipped; next read in {NextDelay(GuessPollOutcome.Refused, 0, Schedule)}.");
            return GuessPollOutcome.Refused;
        }
        catch (Exception ex)
        {
            // Each consecutive failure lengthens the retry; the count resets on any answer,
            // including a refusal.
            _failures++;
            Log.Info($"Guess standing unavailable ({ex.GetType().Name}: {ex.Message}); retry in {NextDelay(GuessPollOutcome.Failed, _failures, Schedule)}.");
            return GuessPollOutcome.Failed;
        }
        // Reached only when the worker answered; a null answer still resets the failure count.
        _failures = 0;
        if (standing is null)
        {
            // The worker answered but there is no standing to show, so the read backs off to the idle interval.
            Log.Info($"Guess standing: the answer held no standing; next read in {NextDelay(GuessPollOutcome.NoStanding, 0, Schedule)}."); return GuessPollOutcome.NoStanding;
        }

        // Stored before the handler runs so Schedule and subscribers already see the new cadence.
        Volatile.Write(ref _last, standing);
        // A throwing subscriber is logged and does not turn a good read into a failure.
        try { StandingRead?.Invoke(standing); }
        catch (Exception ex) { Log.Warn("Guess standing handler failed: " + ex.Message); }
        return OutcomeOf(standing);
        }
        finally
        {
            // Released in finally so a throw or cancellation cannot leave every later read skipped
            // as in flight.
            Volatile.Write(ref _polling, 0);
        }
    }

    /// <summary>
    /// How a fetched answer reads, for the cadence: a global placing is <see cref="GuessPollOutcome.Read"/>,
    /// a play this month without one is <see cref="GuessPollOutcome.Unplaced"/>, anything else
    /// <see cref="GuessPollOutcome.NoStanding"/>.
    /// </summary>
    public static GuessPollOutcome OutcomeOf(GuessStanding standing) =>
        standing?.Global is not null ? GuessPollOutcome.Read
            : standing?.PlayedThisMonth is true ? GuessPollOutcome.Unplaced
                : GuessPollOutcome.NoStanding;

    /// <summary>
    /// How long to wait after the given answer, with no failures counted.
    /// </summary>
    public TimeSpan DelayAfter(GuessStanding standing)
        => NextDelay(OutcomeOf(standing), failures: 0, _schedule(standing));

    /// <summary>How long to wait after a read before the next one.</summary>
    /// <param name="outcome">How the read went (<see cref="OutcomeOf"/> for a fetched answer).</param>
    /// <param name="failures">Consecutive failures, including this one.</param>
    /// <param name="schedule">The cadence as currently known; null uses <see cref="GuessPollSchedule.Default"/>.</param>
    public static TimeSpan NextDelay(GuessPollOutcome outcome, int failures, GuessPollSchedule schedule)
    {
        // A null schedule falls back to the default rather than throwing.
        schedule ??= GuessPollSchedule.Default;
        return outcome switch
    {
        GuessPollOutcome.Read => schedule.Interval,
        GuessPollOutcome.Unplaced => schedule.Interval,
        // Nothing ranked: poll at the idle interval.
        GuessPollOutcome.NoStanding => schedule.IdleInterval,
        // No guess session yet: recheck for one without sending anything.
        GuessPollOutcome.NoSession => schedule.NoSessionRecheck,
        // The worker said no (401/403): back to the regular interval.
        GuessPollOutcome.Refused => schedule.Interval,
        // Genuine outages back off by failure count.
        _ => schedule.RetryAfter(failures),
    };
    }

    private bool _noSessionLogged;

    public void Dispose()
    {
        // Marking disposed under the lock makes any later Start a no-op.
        lock (_gate) { _disposed = true; StopLocked(); }
    }
}
