using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using GI_Subtitles.Services.Network;
using GI_Subtitles.Services.Observability;
using static GI_Subtitles.Common.Logger;

namespace GI_Subtitles.Services.Codes;

/// <summary>
/// Reads the current redeem code list on a schedule, keeps the latest one
/// per game, and tells whoever is listening when it changes.
///
/// Reads run on timer threads and await with <c>ConfigureAwait(false)</c>,
/// so nothing here captures a <c>SynchronizationContext</c>. That keeps the
/// tick free of a GUI dependency and lets it be driven directly in tests.
/// </summary>
public sealed class CodesPoller : IDisposable
{
    private readonly Func<string, CancellationToken, Task<RedeemCodeList>> _fetch;
    private readonly Func<string?> _game;
    private readonly Func<bool> _isActive;
    private readonly Func<CodesSchedule> _schedule;
    private readonly Func<DateTimeOffset> _now;

    private readonly object _gate = new();
    private Timer? _timer;
    private CancellationTokenSource? _cts;
    private readonly Dictionary<string, CodesSnapshot> _lists = new(StringComparer.Ordinal);

    // 0/1 via Interlocked. A second tick never reads while one is on the wire.
    private int _polling;
    private int _refreshPending;

    private int _failures;
    private DateTimeOffset _backoffUntil = DateTimeOffset.MinValue;
    private CodesFetchOutcome? _lastLoggedFailure;
    private bool _disposed;

    /// <summary>
    /// Fired on a worker thread after every successful read, changed or not.
    /// Subscribers marshal to the UI themselves.
    /// </summary>
    public event Action<CodesSnapshot>? ListRead;

    /// <summary>
    /// Fired on a worker thread after every failed read with what went wrong.
    /// </summary>
    public event Action<CodesFetchOutcome>? ReadFailed;

    /// <param name="fetch">One read of the list: the game, a cancellation token, the list or <c>null</c>.</param>
    /// <param name="game">The game being read, <c>null</c> when none is.</param>
    /// <param name="isActive">False stops reads; no network happens while false.</param>
    /// <param name="schedule">The current <see cref="CodesSchedule"/>, read per tick so a config change lands at the next tick.</param>
    public CodesPoller(
        Func<string, CancellationToken, Task<RedeemCodeList>> fetch,
        Func<string?> game,
        Func<bool>? isActive = null,
        Func<CodesSchedule>? schedule = null,
        Func<DateTimeOffset>? now = null)
    {
        _fetch = fetch ?? throw new ArgumentNullException(nameof(fetch));
        _game = game ?? throw new ArgumentNullException(nameof(game));
        _isActive = isActive ?? (() => true);
        _schedule = schedule ?? (() => CodesSchedule.Default);
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>The schedule the next tick would use.</summary>
    public CodesSchedule Schedule => _schedule();

    /// <summary>True while a read is on the wire.</summary>
    public bool IsReading => Volatile.Read(ref _polling) == 1;

    /// <summary>Consecutive failed reads; zero after a success.</summary>
    public int Failures => Volatile.Read(ref _failures);

    /// <summary>
    /// When the next read is allowed, <see cref="DateTimeOffset.MinValue"/> when
    /// reads are allowed now.
    /// </summary>
    public DateTimeOffset BackoffUntil { get { lock (_gate) return _backoffUntil; } }

    /// <summary>The latest list read for <paramref name="game"/>, if one has been read.</summary>
    public CodesSnapshot? Last(string? game)
    {
        // A null game has no entry, which spares the dictionary a null key.
        if (game is null) return null;
        lock (_gate)
            return _lists.TryGetValue(game, out var snapshot) ? snapshot : null;
    }

    /// <summary>
    /// Starts the first read after <c>Codes.FirstDelaySeconds</c> and repeats on
    /// <c>Codes.RefreshMinutes</c>.
    /// </summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            StopLocked();
            _cts = new CancellationTokenSource();
            // The timer is one-shot: every tick sets its own next due time, so a slow read never
            // stacks a second callback behind it.
            _timer = new Timer(_ => _ = TickAsync(), null, Schedule.FirstDelay, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>Stops reads. The last reads stay for the card.</summary>
    public void Stop()
    {
        lock (_gate)
            StopLocked();
    }

    /// <summary>
    /// The Redeem section came into view. Raises the last list read, then reads
    /// now when the list is absent or older than one <see cref="CodesSchedule.Interval"/>
    /// and no back-off is running; otherwise leaves the next tick where it is,
    /// so switching sections back and forth never reloads before its time.
    /// </summary>
    /// <returns>True when a read was requested.</returns>
    public bool RequestRefresh()
    {
        var game = _game();
        var last = Last(game);
        // The cached list is raised before any checks, so the card fills at once even when no read
        // follows.
        if (last is not null)
            Raise(last);

        if (game is null)
            return false;

        var now = _now();
        lock (_gate)
        {
            if (_timer is null || _disposed)
                return false;
            // A list younger than one Interval is served from memory; switching sections back and
            // forth therefore never triggers a read.
            if (last is not null && now - last.ReadAt < Schedule.Interval)
                return false;
            if (now < _backoffUntil)
                return false;

            _refreshPending = 1;
            // While a read is on the wire the timer is left alone: that read's tick sees the
            // pending flag and decides the due time, so two reads never overlap.
            if (!IsReading)
                _timer.Change(TimeSpan.Zero, Timeout.InfiniteTimeSpan);
            return true;
        }
    }

    private void StopLocked()
    {
        _timer?.Dispose();
        _timer = null;
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    private async Task TickAsync()
    {
        CancellationToken ct;
        lock (_gate)
        {
            // A tick queued just before Stop finds the timer or token gone and does nothing.
            if (_timer is null || _cts is null)
                return;
            ct = _cts.Token;
        }

        (CodesFetchOutcome Outcome, TimeSpan Next) result;
        try
        {
            result = await PollOnceAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            // Nothing above this task, and an exception here would be a
            // background thread's unhandled one. The next tick still runs.
            Log.Warn($"Codes: read failed unexpectedly ({ex.GetType().Name}: {ex.Message}).");
            // An unexpected error is rescheduled one Interval out so the poller keeps going
            // instead of stopping silently.
            result = (CodesFetchOutcome.BadResponse, Schedule.Interval);
        }

        // Busy: the tick that was already reading schedules its own next tick.
        if (result.Outcome == CodesFetchOutcome.Busy)
            return;

        lock (_gate)
        {
            // Stop or Dispose may have run while the read was awaited; rescheduling a cancelled or
            // disposed timer here would restart reads after Stop.
            if (_timer is null || ct.IsCancellationRequested)
                return;

            // A pending refresh runs now unless the last read is still within
            // one Interval: the earliest reader wins, later ones wait for the
            // due time already chosen.
            var due = result.Next;
            // Clearing the flag with Exchange means a refresh requested while this read was on the
            // wire is consumed exactly once, here, and never leaks into a later tick.
            if (Interlocked.Exchange(ref _refreshPending, 0) == 1 && NeedsRead())
                due = TimeSpan.Zero;

            _timer.Change(due, Timeout.InfiniteTimeSpan);
        }
    }

    private bool NeedsRead()
    {
        var game = _game();
        if (game is null || !_isActive())
            return false;
        var now = _now();
        if (now < _backoffUntil)
            return false;
        var last = Last(game);
        return last is null || now - last.ReadAt >= Schedule.Interval;
    }

    /// <summary>
    /// One read of the current game's list. Public so tests drive the lifecycle,
    /// the failure counter and the back-off without a timer.
    /// </summary>
    /// <returns>What happened and when the next read should be attempted.</returns>
    public async Task<(CodesFetchOutcome Outcome, TimeSpan Next)> PollOnceAsync(CancellationToken ct)
    {
        var schedule = Schedule;

        // The exchange both claims the read and tells whether another read already holds it; a
        // caller that loses only marks a refresh pending, so the running tick picks it up when it
        // reschedules.
        if (Interlocked.Exchange(ref _polling, 1) == 1)
        {
            Interlocked.Exchange(ref _refreshPending, 1);
            return (CodesFetchOutcome.Busy, schedule.Interval);
        }

        try
        {
            var game = _game();
            if (game is null || !_isActive())
                return (CodesFetchOutcome.Skipped, schedule.Interval);

            var watch = Stopwatch.StartNew();
            TimeSpan? serverWait = null;
            try
            {
                var list = await _fetch(game, ct).ConfigureAwait(false)
                    ?? throw new CodesFormatException("no body", null);
                return (Succeeded(game, list, watch.Elapsed), schedule.Interval);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (RateLimitedException rateLimited)
            {
                serverWait = rateLimited.RetryAfter;
                return Failed(game, CodesFetchOutcome.RateLimited,
                    $"the server asked to wait {rateLimited.RetryAfter.TotalSeconds:N0} s", watch.Elapsed, serverWait, schedule);
            }
            catch (Exception ex)
            {
                return Failed(game, Classify(ex), $"{ex.GetType().Name}: {Describe(ex)}", watch.Elapsed, serverWait, schedule);
            }
        }
        finally
        {
            Volatile.Write(ref _polling, 0);
        }
    }

    private CodesFetchOutcome Succeeded(string game, RedeemCodeList list, TimeSpan took)
    {
        // Exchange returns the count before reset, so the recovery line can say how many reads
        // failed in a row, e.g. 3.
        var recovered = Interlocked.Exchange(ref _failures, 0);

        CodesSnapshot snapshot = new(game, list, _now());
        CodesSnapshot? previous;
        lock (_gate)
        {
            _lists.TryGetValue(game, out previous);
            _lists[game] = snapshot;
            // A success clears back-off at once so RequestRefresh and NeedsRead allow the next
            // read on schedule.
            _backoffUntil = DateTimeOffset.MinValue;
        }

        if (recovered > 0)
        {
            Log.Info($"Codes: api reachable again after {recovered} failed read(s).");
            // Forgetting the last logged kind makes the next failure of any kind log at Warn again
            // rather than Debug.
            _lastLoggedFailure = null;
        }

        if (IsDebugEnabled)
            Log.Debug($"Codes: {game} read in {took.TotalMilliseconds:N0} ms ({list.Active.Count} active, {list.ExpiredCount} expired).");

        // A change is judged by Checked and the ordered active code strings only; a reread with
        // the same codes logs nothing at Info.
        if (previous is null || !SameCodes(previous.List, list))
            Log.Info($"Codes: {game} {(previous is null ? "first read" : "list changed")}: {list.Active.Count} active, {list.ExpiredCount} expired in 30 days, checked {list.CheckedAt?.ToString("u") ?? "never"}.");

        Raise(snapshot);
        return CodesFetchOutcome.Read;
    }

    private (CodesFetchOutcome Outcome, TimeSpan Next) Failed(
        string game, CodesFetchOutcome failure, string detail, TimeSpan took, TimeSpan? serverWait, CodesSchedule schedule)
    {
        var failures = Interlocked.Increment(ref _failures);
        var wait = NextDelay(failure, failures, serverWait, schedule);
        // The back-off end is absolute time, e.g. the second failure with default steps at 12:00
        // sets 12:15.
        lock (_gate)
            _backoffUntil = _now() + wait;

        Logged(game, failure, failures, wait, detail, took);
        try
        {
            ReadFailed?.Invoke(failure);
        }
        catch (Exception ex)
        {
            Log.Warn($"Codes: card update failed: {ex.Message}");
        }
        return (failure, wait);
    }

    /// <summary>
    /// One line on the first failure of a run and on its end; every repeat
    /// goes to Debug. A burst of identical lines is what this exists to avoid.
    /// </summary>
    private void Logged(string game, CodesFetchOutcome failure, int failures, TimeSpan wait, string detail, TimeSpan took)
    {
        // Only a change of failure kind logs at Warn and adds a breadcrumb; alternating kinds
        // therefore log every time.
        if (_lastLoggedFailure != failure)
        {
            _lastLoggedFailure = failure;
            Log.Warn($"Codes: {game} list unavailable ({failure}, {detail}); next try in {wait}. Repeats of this are logged at Debug.");
            Breadcrumb(game, failure, wait);
        }
        else if (IsDebugEnabled)
        {
            Log.Debug($"Codes: {game} still unavailable ({failure}, failure {failures} in a row, {took.TotalMilliseconds:N0} ms); next try in {wait}.");
        }
    }

    // The URL and response body never go on the breadcrumb.
    private static void Breadcrumb(string game, CodesFetchOutcome failure, TimeSpan wait)
    {
        if (!CrashReportingService.IsEnabled)
            return;
        try
        {
            Sentry.SentrySdk.AddBreadcrumb(
                message: $"codes list unavailable: {failure}",
                category: "codes",
                type: "http",
                data: new Dictionary<string, string>
                {
                    ["game"] = game,
                    ["kind"] = failure.ToString(),
                    ["next_try_s"] = ((int)wait.TotalSeconds).ToString()
                },
                level: Sentry.BreadcrumbLevel.Warning);
        }
        catch
        {
            // Reporting off, or the writer not up yet.
        }
    }

    private void Raise(CodesSnapshot snapshot)
    {
        try
        {
            ListRead?.Invoke(snapshot);
        }
        catch (Exception ex)
        {
            Log.Warn($"Codes: card update failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Why a read failed, by where the failure happened. Split apart so the
    /// breadcrumb and the card say which one it is.
    /// </summary>
    public static CodesFetchOutcome Classify(Exception ex) => ex switch
    {
        RateLimitedException => CodesFetchOutcome.RateLimited,
        ApiUnavailableException { InnerException: HttpRequestException { StatusCode: { } code } }
            when (int)code >= 500 => CodesFetchOutcome.ServerFailed,
        ApiUnavailableException or HttpRequestException or TimeoutException or OperationCanceledException => CodesFetchOutcome.NetworkFailed,
        _ => CodesFetchOutcome.BadResponse
    };

    /// <summary>
    /// How long to wait after a read. One place, so the card, the next tick and
    /// the tests agree.
    /// </summary>
    /// <param name="failures">Consecutive failed reads so far; ignored on success.</param>
    /// <param name="serverWait">A 429 <c>Retry-After</c>, if the server gave one.</param>
    public static TimeSpan NextDelay(CodesFetchOutcome outcome, int failures, TimeSpan? serverWait, CodesSchedule? schedule)
    {
        schedule ??= CodesSchedule.Default;
        // Non-failures always wait one Interval and never touch the retry steps.
        if (outcome is CodesFetchOutcome.Read or CodesFetchOutcome.Skipped or CodesFetchOutcome.Busy)
            return schedule.Interval;
        // Failures below one still pick the first retry step, so a zero or negative count never
        // indexes before the list.
        return schedule.RetryAfter(Math.Max(1, failures), serverWait);
    }

    private static bool SameCodes(RedeemCodeList a, RedeemCodeList b) =>
        a.Checked == b.Checked && a.Active.Select(c => c.Code).SequenceEqual(b.Active.Select(c => c.Code), StringComparer.Ordinal);

    private static string Describe(Exception ex)
        => ex.InnerException is { } inner ? $"{ex.Message} ({inner.Message})" : ex.Message;

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            StopLocked();
        }
    }
}

/// <summary>
/// The bounds on how often the codes list is read. Every value a config file
/// can move goes through <see cref="Resolve"/>, so a zero, a negative or an
/// absurd value is clamped instead of hammering the api or waiting a week
/// between reads.
/// </summary>
public sealed record CodesSchedule(TimeSpan FirstDelay, TimeSpan Interval, IReadOnlyList<TimeSpan> Retry)
{
    /// <summary>The shipped defaults.</summary>
    public static readonly CodesSchedule Default = new(
        TimeSpan.FromSeconds(3),
        TimeSpan.FromMinutes(30),
        new[] { TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(30) });

    /// <summary>The most retry steps accepted; a longer list is cut off.</summary>
    public const int MaxRetrySteps = 8;

    /// <summary>How many intervals old a list gets before it is marked old.</summary>
    public const int StaleIntervals = 2;

    /// <summary>Lowest accepted <see cref="Retry"/> step.</summary>
    public static readonly TimeSpan MinRetry = TimeSpan.FromMinutes(1);

    /// <summary>Longest accepted <see cref="Retry"/> step: six hours.</summary>
    public static readonly TimeSpan MaxRetry = TimeSpan.FromHours(6);

    /// <summary>Longest accepted <see cref="FirstDelay"/>: five minutes.</summary>
    public static readonly TimeSpan MaxFirstDelay = TimeSpan.FromMinutes(5);

    /// <summary>Lowest accepted <see cref="Interval"/>: ten minutes.</summary>
    public static readonly TimeSpan MinInterval = TimeSpan.FromMinutes(10);

    /// <summary>Longest accepted <see cref="Interval"/>: six hours.</summary>
    public static readonly TimeSpan MaxInterval = TimeSpan.FromHours(6);

    /// <summary>Longest retry wait that a server <c>Retry-After</c> can push it to.</summary>
    public static readonly TimeSpan MaxRetryAfter = TimeSpan.FromHours(6);

    /// <summary>A list older than this is marked old on screen.</summary>
    public TimeSpan StaleAfter => TimeSpan.FromTicks(Interval.Ticks * StaleIntervals);

    /// <summary>Substitutes the defaults and clamps anything out of bounds.</summary>
    public static CodesSchedule Resolve(CodesSchedulePins? pins)
    {
        pins ??= CodesSchedulePins.None;
        var defaults = Default;

        // An empty or absent retry list keeps the defaults, so the indexing in RetryAfter never
        // meets a zero-length list.
        var retry = pins.RetryMinutes is { Count: > 0 } steps
            ? steps.Take(MaxRetrySteps).Select(m => Clamp(TimeSpan.FromMinutes(m), MinRetry, MaxRetry)).ToArray()
            : defaults.Retry;

        return new CodesSchedule(
            Clamp(pins.FirstDelaySeconds is { } first ? TimeSpan.FromSeconds(first) : defaults.FirstDelay, TimeSpan.Zero, MaxFirstDelay),
            Clamp(pins.RefreshMinutes is { } refresh ? TimeSpan.FromMinutes(refresh) : defaults.Interval, MinInterval, MaxInterval),
            retry);
    }

    /// <summary>The wait after the <paramref name="failures"/>th consecutive failure, uncapped.</summary>
    public TimeSpan RetryAfter(int failures) =>
        Retry[Math.Clamp(failures - 1, 0, Retry.Count - 1)];

    /// <summary>
    /// Same, but a server-supplied <c>Retry-After</c> (seconds on a 429) can
    /// only lengthen the wait, and still stays within six hours.
    /// </summary>
    public TimeSpan RetryAfter(int failures, TimeSpan? serverRetryAfter)
    {
        var own = RetryAfter(failures);
        if (serverRetryAfter is not { } wait)
            return own;
        // A server wait is clamped to six hours and only ever lengthens the own step; a 60 s
        // Retry-After after the first failure still waits 5 minutes.
        var c = Clamp(wait, TimeSpan.Zero, MaxRetryAfter);
        return c > own ? c : own;
    }

    /// <summary>
    /// Record equality would compare the Retry list by reference; comparing it by sequence lets two
    /// resolved schedules with the same steps be equal.
    /// </summary>
    public bool Equals(CodesSchedule? other) =>
        other is not null
        && FirstDelay == other.FirstDelay
        && Interval == other.Interval
        && Retry.SequenceEqual(other.Retry);

    /// <summary>
    /// Only the step count is hashed, which stays consistent with the sequence comparison in
    /// Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(FirstDelay, Interval, Retry.Count);

    private static TimeSpan Clamp(TimeSpan v, TimeSpan min, TimeSpan max) =>
        v < min ? min : v > max ? max : v;
}

/// <summary>
/// The schedule's overrides, exactly as typed in the config. Only the three
/// keys below are read; the rest of the config is ignored.
/// </summary>
public sealed record CodesSchedulePins(int? FirstDelaySeconds, int? RefreshMinutes, IReadOnlyList<int>? RetryMinutes)
{
    public const string FirstDelaySecondsKey = "Codes.FirstDelaySeconds";
    public const string RefreshMinutesKey = "Codes.RefreshMinutes";
    public const string RetryMinutesKey = "Codes.RetryMinutes";

    /// <summary>
    /// A key that is absent yields null here, so it falls back to the default just like a malformed
    /// value.
    /// </summary>
    public static CodesSchedulePins FromConfig() => From(key =>
        Core.Config.Config.Has(key) ? Core.Config.Config.Get<System.Text.Json.Nodes.JsonNode?>(key, null) : null);

    /// <summary>
    /// Reads the three keys through <paramref name="read"/>, which returns the
    /// stored node or <c>null</c>. A key that exists with a malformed value is
    /// nothing at all, so a typo cannot zero the schedule.
    /// </summary>
    public static CodesSchedulePins From(Func<string, System.Text.Json.Nodes.JsonNode?> read)
    {
        static int? Number(System.Text.Json.Nodes.JsonNode? n)
        {
            if (n is not System.Text.Json.Nodes.JsonValue v)
                return null;
            if (v.TryGetValue<int>(out var i))
                return i;
            if (v.TryGetValue<double>(out var d) && double.IsFinite(d))
                return (int)Math.Clamp(Math.Round(d), int.MinValue, int.MaxValue);
            return null;
        }

        int[]? steps = null;
        if (read(RetryMinutesKey) is System.Text.Json.Nodes.JsonArray arr)
            steps = arr.Select(Number).Where(n => n is not null).Select(n => n!.Value).ToArray();

        return new CodesSchedulePins(Number(read(FirstDelaySecondsKey)), Number(read(RefreshMinutesKey)), steps);
    }

    public static readonly CodesSchedulePins None = new(null, null, null);
}
